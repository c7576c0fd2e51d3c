/*
 * Shows the licence state that LicenciaService computed (holder, NIF, dates, days left, modules,
 * client limit and its grace period, and the Descripcion line) and lets the user install a pasted
 * token or remove the installed one. Both go through LicenciaService.Instalar/Quitar, which save
 * the configuration and recompute the state; the form then rereads the cached properties. No
 * token is made or checked here: the signature check lives in LicenciaService.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;

namespace Zalvolin.Views;

/// <summary>
/// Estado de la licencia e instalación o retirada del token (menú «Ver licencia», barra de estado y
/// franja del límite de clientes).
/// </summary>
public class frmLicencia : FormBase
{
    private readonly TableLayoutPanel tabla;
    private readonly TextBox txtToken;
    private readonly Button btnQuitar;

    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    public frmLicencia()
    {
        RecordarPosicion = false;
        Text = T("Licencia_Titulo", "Licencia");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(580, 520);

        // Datos de la licencia en dos columnas (etiqueta / valor), como «Acerca de».
        tabla = new TableLayoutPanel
        {
            Location = new Point(16, 12),
            Size = new Size(548, 250),
            ColumnCount = 2,
            AutoScroll = true,
        };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(tabla);

        UiKit.Etiqueta(this, T("Licencia_Pegar", "Para instalar una licencia, pegue aquí el texto que le ha enviado su proveedor:"), 16, 270);
        txtToken = UiKit.Poner(this, new TextBox
        {
            Name = "txtToken",
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 150,
            Font = new Font(FontFamily.GenericMonospace, 8.5f),
        }, 16, 296, 548);

        var btnInstalar = UiKit.Poner(this, new Button { Name = "btnInstalar", Text = T("Licencia_Instalar", "Instalar licencia"), Height = 30 }, 16, 466, 140);
        btnInstalar.Click += (s, e) => Instalar();
        btnQuitar = UiKit.Poner(this, new Button { Name = "btnQuitar", Text = T("Licencia_Quitar", "Quitar licencia"), Height = 30 }, 164, 466, 140);
        btnQuitar.Click += (s, e) => Quitar();
        var cerrar = UiKit.Poner(this, new Button { Text = T("Texto_Cerrar", "Cerrar"), DialogResult = DialogResult.Cancel, Height = 30 }, 464, 466, 100);
        CancelButton = cerrar;

        // El estado se recalcula al abrir, para que el número de clientes y los días estén al día.
        try { LicenciaService.Refrescar(); }
        catch (Exception ex) { Helpers.Logger.Escribir("Refresco de la licencia: " + ex.Message); }
        Mostrar();
    }

    /// <summary>Vuelve a rellenar la tabla con las propiedades que dejó calculadas LicenciaService.</summary>
    private void Mostrar()
    {
        tabla.SuspendLayout();
        tabla.Controls.Clear();
        tabla.RowCount = 0;

        // Verde si es válida, rojo si solo permite consultar y ámbar en el resto (demostración, límite).
        Color color = LicenciaService.Estado == EstadoLicencia.Valida ? Color.SeaGreen
            : LicenciaService.SoloLectura ? Color.Crimson : Color.DarkOrange;
        Fila(T("Licencia_Estado", "Estado"), LicenciaService.Descripcion(), color, true);

        Licencia l = LicenciaService.Actual;
        Fila(T("Licencia_Titular", "Titular"), l == null ? "—" : Valor(l.Cliente));
        Fila(T("Licencia_Nif", "NIF"), l == null ? "—" : Valor(l.Nif));
        if (l != null && !string.IsNullOrWhiteSpace(l.Email)) Fila(T("Licencia_Email", "Correo"), l.Email);
        Fila(T("Licencia_Vigencia", "Vigencia"), l == null ? "—" : string.Format(T("Licencia_VigenciaValor", "Del {0:d} al {1:d}"), l.Desde, l.Hasta));
        Fila(T("Licencia_Dias", "Días restantes"), l == null ? "—"
            : LicenciaService.DiasRestantes >= 0 ? LicenciaService.DiasRestantes.ToString()
            : string.Format(T("Licencia_CaducadaHace", "Caducada hace {0} día(s)"), -LicenciaService.DiasRestantes));
        if (l != null && l.VersionMaxima > 0) Fila(T("Licencia_Version", "Versiones cubiertas"), string.Format(T("Licencia_VersionValor", "Hasta la {0}.x"), l.VersionMaxima));

        // Sin licencia leída (demostración) todos los módulos están disponibles.
        string modulos = l == null
            ? T("Licencia_TodosDemo", "Todos (nivel de demostración)")
            : l.Modulos == null || l.Modulos.Count == 0 ? "—" : string.Join(", ", l.Modulos.Select(m => LicenciaUi.Nombre(m)));
        Fila(T("Licencia_Modulos", "Módulos"), modulos);

        string clientes = string.Format(T("Licencia_ClientesValor", "{0} de {1} permitidos"), LicenciaService.TotalClientes, LicenciaService.MaximoClientes);
        if (LicenciaService.Situacion == SituacionLimite.EnGracia)
            clientes += " · " + string.Format(T("Licencia_Gracia", "quedan {0} día(s) de gracia"), LicenciaService.DiasGraciaRestantes);
        else if (LicenciaService.Situacion == SituacionLimite.GraciaAgotada)
            clientes += " · " + T("Licencia_GraciaAgotada", "periodo de gracia agotado");
        Fila(T("Licencia_Clientes", "Clientes"), clientes, LicenciaService.Situacion == SituacionLimite.Normal ? (Color?)null : Color.Crimson);

        if (!string.IsNullOrEmpty(LicenciaService.NifCentro))
            Fila(T("Licencia_NifCentro", "NIF del centro"), LicenciaService.NifCentro);

        tabla.ResumeLayout();
        // Solo se puede quitar lo que está guardado (aunque no sea válido).
        btnQuitar.Enabled = !string.IsNullOrWhiteSpace(ConfigManager.Cargar()?.config?.licencia);
    }

    private static string Valor(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    private void Fila(string etiqueta, string valor, Color? color = null, bool negrita = false)
    {
        var lblEtiqueta = new Label { Text = etiqueta, AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 4, 12, 4) };
        var lblValor = new Label { Text = valor, AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(0, 4, 0, 4) };
        if (color.HasValue) lblValor.ForeColor = color.Value;
        if (negrita) lblValor.Font = new Font(Font, FontStyle.Bold);
        tabla.Controls.Add(lblEtiqueta, 0, tabla.RowCount);
        tabla.Controls.Add(lblValor, 1, tabla.RowCount);
        tabla.RowCount++;
    }

    private void Instalar()
    {
        string texto = txtToken.Text.Trim();
        if (texto.Length == 0)
        {
            MessageBox.Show(this, T("Licencia_PegarPrimero", "Pegue primero el texto de la licencia."),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // Instalar verifica la firma antes de guardar: un texto no válido no sustituye a la
            // licencia instalada.
            EstadoLicencia estado = LicenciaService.Instalar(texto);
            if (estado == EstadoLicencia.Invalida)
            {
                MessageBox.Show(this, T("Licencia_NoValida", "El texto no es una licencia válida. Compruebe que lo ha pegado entero."),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            txtToken.Clear();
            Mostrar();
            string mensaje = T("Licencia_Instalada", "Licencia instalada.") + "\n\n" + LicenciaService.Descripcion();
            if (LicenciaService.NifRellenadoDeLicencia != null)
                mensaje += "\n\n" + string.Format(T("Licencia_NifRellenado", "Se ha puesto el NIF {0} en los datos del centro."), LicenciaService.NifRellenadoDeLicencia);
            MessageBox.Show(this, mensaje, Text, MessageBoxButtons.OK,
                LicenciaService.SoloLectura ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            UiKit.Error(this, ex);
        }
    }

    private void Quitar()
    {
        if (!UiKit.Confirmar(this, string.Format(T("Licencia_ConfirmarQuitar",
                "¿Quitar la licencia instalada? El programa pasará al nivel de demostración (hasta {0} clientes)."),
                LicenciaService.ClientesDemo))) return;
        try
        {
            LicenciaService.Quitar();
            Mostrar();
        }
        catch (Exception ex)
        {
            UiKit.Error(this, ex);
        }
    }
}
