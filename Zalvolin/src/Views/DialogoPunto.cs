/*
 * Edits one access point: its name, the card reader it listens to (or any reader), its function
 * (access or reception) and, for access points, the USB relay that opens the door: serial number,
 * channel (0 for none) and pulse length. The reader and relay lists offer what is connected now,
 * and both boxes also take a typed value, so a point can be set up before its device is plugged
 * in. Aceptar checks the point on its own with PuntosAcceso.Validar and only then builds Punto;
 * the list-wide checks stay with DialogoPuntosAcceso.
 */
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Infrastructure.Pcsc;
using Zalvolin.Infrastructure.Rele;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>Un punto de acceso: lector, función y relé.</summary>
public sealed class DialogoPunto : Form
{
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    private static string Cualquiera => T("Puntos_Cualquiera", "(cualquiera)");

    private readonly TextBox _nombre;
    private readonly ComboBox _lector;
    private readonly ComboBox _funcion;
    private readonly ComboBox _serie;
    private readonly NumericUpDown _canal;
    private readonly NumericUpDown _ms;

    /// <summary>El punto recibido hasta que se acepta; después, uno nuevo con lo editado.</summary>
    public PuntoAcceso Punto { get; private set; }

    public DialogoPunto(PuntoAcceso punto)
    {
        Punto = punto ?? new PuntoAcceso();
        Text = T("Punto_Titulo", "Punto de acceso");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(470, 262);

        UiKit.Etiqueta(this, T("Punto_Nombre", "Nombre"), 14, 14);
        _nombre = UiKit.Poner(this, new TextBox { Text = Punto.nombre ?? "" }, 150, 14, 306);

        UiKit.Etiqueta(this, T("Punto_Lector", "Lector"), 14, 46);
        _lector = UiKit.Poner(this, new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, 150, 46, 306);
        _lector.Items.Add(Cualquiera);
        foreach (var l in Lectores()) _lector.Items.Add(l);
        _lector.Text = string.IsNullOrWhiteSpace(Punto.lector) ? Cualquiera : Punto.lector.Trim();

        UiKit.Etiqueta(this, T("Punto_Funcion", "Función"), 14, 78);
        _funcion = UiKit.Poner(this, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 150, 78, 306);
        _funcion.Items.AddRange(new object[]
        {
            T("Puntos_Acceso", "Acceso") + " — " + T("Punto_FuncionAcceso", "registra la entrada y abre el relé"),
            T("Puntos_Recepcion", "Recepción") + " — " + T("Punto_FuncionRecepcion", "abre la ficha del socio"),
        });
        _funcion.SelectedIndex = PuntosAcceso.NormalizarFuncion(Punto.funcion) == PuntosAcceso.FuncionRecepcion ? 1 : 0;

        UiKit.Etiqueta(this, T("Punto_Serie", "Relé (n.º de serie)"), 14, 110);
        _serie = UiKit.Poner(this, new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, 150, 110, 306);
        foreach (var r in Reles()) _serie.Items.Add(r.Serie);
        _serie.Text = Punto.rele_serie ?? "";

        UiKit.Etiqueta(this, T("Punto_Canal", "Canal"), 14, 142);
        _canal = UiKit.Poner(this, new NumericUpDown { Minimum = 0, Maximum = 8 }, 150, 142, 60);
        _canal.Value = Math.Max(0, Math.Min(8, Punto.rele_canal));
        UiKit.Etiqueta(this, T("Punto_CanalCero", "(0 = sin relé)"), 218, 142);

        UiKit.Etiqueta(this, T("Punto_Pulso", "Pulso (ms)"), 14, 174);
        _ms = UiKit.Poner(this, new NumericUpDown
        {
            Minimum = (decimal)ControlPuerta.DuracionMinima.TotalMilliseconds,
            Maximum = (decimal)ControlPuerta.DuracionMaxima.TotalMilliseconds,
            Increment = 100,
        }, 150, 174, 80);
        _ms.Value = Math.Max(_ms.Minimum, Math.Min(_ms.Maximum, Punto.rele_ms));

        var aceptar = UiKit.Poner(this, new Button { Text = T("Texto_Aceptar", "Aceptar") }, 270, 222, 90);
        var cancelar = UiKit.Poner(this, new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel }, 366, 222, 90);
        AcceptButton = aceptar;
        CancelButton = cancelar;
        aceptar.Click += (_, _) => Aceptar();

        _funcion.SelectedIndexChanged += (_, _) => Ajustar();
        _canal.ValueChanged += (_, _) => Ajustar();
        Ajustar();
    }

    /// <summary>
    /// A reception point opens no relay, so its relay fields are cleared and locked; with no
    /// channel the serial and the pulse have nothing to act on.
    /// </summary>
    private void Ajustar()
    {
        bool recepcion = _funcion.SelectedIndex == 1;
        if (recepcion) _canal.Value = 0;
        _canal.Enabled = !recepcion;
        _serie.Enabled = _ms.Enabled = !recepcion && _canal.Value > 0;
    }

    private void Aceptar()
    {
        string lector = _lector.Text.Trim();
        var candidato = new PuntoAcceso
        {
            nombre = _nombre.Text.Trim(),
            lector = lector.Length == 0 || lector == Cualquiera ? null : lector,
            funcion = _funcion.SelectedIndex == 1 ? PuntosAcceso.FuncionRecepcion : PuntosAcceso.FuncionAcceso,
            rele_canal = (int)_canal.Value,
            rele_serie = _canal.Value > 0 && _serie.Text.Trim().Length > 0 ? _serie.Text.Trim() : null,
            rele_ms = (int)_ms.Value,
        };
        string problema = PuntosAcceso.Validar(new List<PuntoAcceso> { candidato });
        if (problema != null)
        {
            UiKit.Error(this, new ReglaNegocioException(problema));
            return;
        }
        Punto = candidato;
        DialogResult = DialogResult.OK;
    }

    /// <summary>Los lectores conectados ahora; sin servicio de tarjetas, ninguno.</summary>
    private static List<string> Lectores()
    {
        try { return PcscLector.ListarLectores(); }
        catch (Exception ex)
        {
            Logger.Escribir("Lista de lectores: " + ex.Message);
            return new List<string>();
        }
    }

    /// <summary>Los relés USB conectados ahora.</summary>
    private static List<ReleUsb> Reles()
    {
        try { return ReleUsbHid.Listar(); }
        catch (Exception ex)
        {
            Logger.Escribir("Lista de relés: " + ex.Message);
            return new List<ReleUsb>();
        }
    }
}
