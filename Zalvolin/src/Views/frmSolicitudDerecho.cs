/*
 * Collects a data-protection rights request, or the reply to an existing one, and hands it to
 * RgpdService. The private constructor picks the mode from whether a request to answer was passed
 * and builds only that mode's controls in a two-column grid. Guardar reads those same controls,
 * calls the service, and closes with OK only if the call succeeds.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services;
using static Zalvolin.Views.UiKit;

namespace Zalvolin.Views;

/// <summary>
/// Registro de las solicitudes de derechos RGPD y de su respuesta.
/// Con cliente puntual o sin él para otros titulares.
/// </summary>
public class frmSolicitudDerecho : Form
{
    /// <summary>
    /// Looks up the interface text for the key and falls back to the given Spanish default.
    /// </summary>
    private static string T(string clave, string defecto)
        => IdiomaManager.GetTexto(clave, defecto);

    private readonly RgpdService _svc = new();
    private readonly SolicitudDerecho? _responder;   // si no es null, se responde en lugar de crear
    private readonly int? _clienteId;
    /// <summary>
    /// Each mode creates only its own controls. Solicitante, medio, detalle and tipo exist only for
    /// a new request, the radio buttons and respuesta only when replying, and dtpFecha in both. The
    /// others stay null, and Guardar touches only its mode's set.
    /// </summary>
    private readonly TextBox txtSolicitante, txtMedio, txtDetalle, txtRespuesta;
    private readonly ComboBox cmbTipo;
    private readonly DateTimePicker dtpFecha;
    private readonly RadioButton rbAtendida, rbDenegada;

    /// <summary>Nueva solicitud, asociada al cliente indicado (o «de otra persona»).</summary>
    public frmSolicitudDerecho(int? clienteId) : this(clienteId, null)
    {
    }

    /// <summary>Registrar la respuesta a una solicitud existente.</summary>
    public frmSolicitudDerecho(SolicitudDerecho responder) : this(responder?.ClienteId, responder)
    {
    }

    private frmSolicitudDerecho(int? clienteId, SolicitudDerecho? responder)
    {
        _clienteId = clienteId;
        _responder = responder;
        var esNueva = responder == null;
        Text = esNueva
            ? T("Rgpd_SolicitudNueva", "Nueva solicitud de derechos")
            : T("Rgpd_SolicitudResponder", "Responder a la solicitud");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var fuente = FormBase.FuenteAplicacion;
        if (fuente != null) Font = fuente;

        var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(12), Dock = DockStyle.Fill };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));

        // The name is empty when there is no client id or no client is found. Trim drops the stray
        // space when one part is empty, so "Ana" plus "" gives "Ana".
        var cli = clienteId.HasValue ? ClienteRepository.GetById(clienteId.Value) : null;
        var nombre = cli == null ? "" : (cli.Nombre + " " + cli.Apellidos).Trim();

        if (esNueva)
        {
            txtSolicitante = new TextBox { Text = nombre, Dock = DockStyle.Fill };
            Fila(T("Rgpd_Solicitante", "Solicitante"), txtSolicitante);
            cmbTipo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            foreach (var tipo in TipoDerecho.Todos)
                cmbTipo.Items.Add(new Item<string>(TipoDerecho.Nombre(tipo), tipo));
            cmbTipo.SelectedIndex = 0;
            Fila(T("Rgpd_Derecho", "Derecho"), cmbTipo);
            // Today at 00:00 plus one day minus one second gives 23:59:59 today, so any time today
            // is allowed and future dates are not.
            dtpFecha = new DateTimePicker { Format = DateTimePickerFormat.Short, MaxDate = DateTime.Today.AddDays(1).AddSeconds(-1), Value = DateTime.Today, Width = 130 };
            Fila(T("Rgpd_FechaRecepcion", "Recibida el"), dtpFecha);
            txtMedio = new TextBox { Dock = DockStyle.Fill };
            Fila(T("Rgpd_MedioSolicitud", "Medio"), txtMedio);
            txtDetalle = new TextBox { Multiline = true, Height = 80, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            Fila(T("Rgpd_Detalle", "Qué pide"), txtDetalle);
            var ayuda = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = Color.DimGray,
                Text = T("Rgpd_SolicitudAyuda",
                    "Hay que responder en un mes desde la recepción (art. 12.3 RGPD), ampliable dos meses " +
                    "más si es compleja, avisando dentro del primer mes. Compruebe la identidad de quien la " +
                    "presenta. Para el acceso o la portabilidad use «Exportar sus datos» en la ficha; para la " +
                    "supresión, «Anonimizar cliente».")
            };
            // An empty label fills the first column so the help text sits under the inputs.
            Fila("", ayuda);
        }
        else
        {
            // Read-only summary of the request being answered, with the detail on its own line
            // only when there is one.
            var resumen = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Text = $"{responder!.TipoMostrar} · {responder.Solicitante} · {responder.FechaSolicitud:dd/MM/yyyy} (plazo hasta el {responder.FechaLimite:dd/MM/yyyy})"
                    + (string.IsNullOrWhiteSpace(responder.Detalle) ? "" : Environment.NewLine + responder.Detalle)
            };
            Fila(T("Rgpd_Solicitud", "Solicitud"), resumen);
            var opciones = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            rbAtendida = new RadioButton { Text = T("Rgpd_Atendida", "Atendida"), AutoSize = true, Checked = true };
            rbDenegada = new RadioButton { Text = T("Rgpd_Denegada", "Denegada (motivada)"), AutoSize = true };
            opciones.Controls.Add(rbAtendida);
            opciones.Controls.Add(rbDenegada);
            Fila(T("Rgpd_Resultado", "Resultado"), opciones);
            // The reply date cannot come before the day the request was received. The initial
            // value is the later of today and that day.
            var recibida = responder.FechaSolicitud.Date;
            dtpFecha = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                MinDate = recibida,
                MaxDate = DateTime.Today.AddDays(1).AddSeconds(-1),
                Value = DateTime.Today < recibida ? recibida : DateTime.Today,
                Width = 130
            };
            Fila(T("Rgpd_FechaRespuesta", "Respondida el"), dtpFecha);
            txtRespuesta = new TextBox { Multiline = true, Height = 90, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            Fila(T("Rgpd_Respuesta", "Respuesta"), txtRespuesta);
        }

        // RightToLeft places the first button added, Cancelar, furthest right.
        var pie = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        var cancelar = new Button { Text = T("Opciones_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel, AutoSize = true };
        var guardar = new Button { Text = T("Opciones_Guardar", "Guardar"), AutoSize = true };
        // Guardar has no DialogResult, so clicking it alone does not close the form; only a
        // successful Guardar does.
        guardar.Click += (_, _) => Guardar();
        pie.Controls.Add(cancelar);
        pie.Controls.Add(guardar);
        // A filler label takes the first column so the buttons line up under the input column.
        t.Controls.Add(new Label { AutoSize = true });
        t.Controls.Add(pie);
        Controls.Add(t);
        // Escape closes the dialog with Cancel.
        CancelButton = cancelar;

        // With two columns, each call fills one row: the caption goes in column 0 and the control
        // in column 1. The caption's larger top margin (6 against 3) roughly lines its text up
        // with the control's.
        void Fila(string etiqueta, Control c)
        {
            t.Controls.Add(new Label { Text = etiqueta, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) });
            c.Margin = new Padding(0, 3, 0, 3);
            t.Controls.Add(c);
        }
    }

    /// <summary>
    /// Saves according to the mode chosen in the constructor. Any exception is shown by UiKit.Error
    /// and the dialog stays open with what was typed.
    /// </summary>
    private void Guardar()
    {
        try
        {
            if (_responder == null)
            {
                // The time part is dropped so only the reception day is stored.
                _svc.RegistrarSolicitud(new SolicitudDerecho
                {
                    ClienteId = _clienteId,
                    Solicitante = txtSolicitante.Text,
                    Tipo = (cmbTipo.SelectedItem as Item<string>)?.Valor,
                    FechaSolicitud = dtpFecha.Value.Date,
                    Medio = txtMedio.Text,
                    Detalle = txtDetalle.Text
                });
            }
            else
            {
                // Passes the request id, true when answered as granted and false when refused, the
                // reply text and the reply day.
                _svc.Responder(_responder.Id, rbAtendida.Checked, txtRespuesta.Text, dtpFecha.Value.Date);
            }
            // Reached only after the service call returns without throwing, so callers can treat
            // OK as saved.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}
