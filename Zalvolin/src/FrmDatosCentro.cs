/*
 * Fills a fixed-size dialog with the business's invoice details from the stored configuration, the
 * direct-debit creditor from SepaService and the shared logo, and writes them back when Guardar is
 * pressed. The constructor lays out three group boxes with Row and then calls Cargar, so every
 * text box exists before it is filled. Logo edits stay in memory in _logoPng, flagged by
 * _logoCambiado, until Guardar writes them. Saving runs in a fixed order: configuration, licence
 * refresh, logo, then creditor. The dialog closes with OK only when all of these succeed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin;

/// <summary>Datos del centro: el origen de los datos fiscales de las facturas (razón social, NIF,
/// domicilio) y de la domiciliación SEPA (IBAN, id. acreedor).</summary>
public class frmDatosCentro : Form
{
    /// <summary>
    /// Each box is created and placed by Row in the constructor, so all are set before Cargar runs.
    /// </summary>
    private readonly TextBox txtFiscal, txtComercial, txtNif, txtDireccion, txtCp, txtPoblacion, txtProvincia,
                             txtTelefono, txtEmail, txtWeb, txtIban, txtBic, txtIdAcreedor;
    private readonly SepaService _sepa = new SepaService();
    private PictureBox? picLogo;
    private Label? lblLogoEstado;
    private Button? btnQuitarLogo;
    /// <summary>
    /// Logo bytes currently shown, as returned by ObtenerOpcional or Normalizar; null means no
    /// logo.
    /// </summary>
    private byte[]? _logoPng;
    /// <summary>
    /// Set once the user loads or removes a logo, so Guardar leaves the stored logo alone when
    /// nothing was touched.
    /// </summary>
    private bool _logoCambiado;

    /// <summary>
    /// Looks up text by key through IdiomaManager, passing the Spanish wording as the default.
    /// </summary>
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    public frmDatosCentro()
    {
        Text = "Datos del centro"; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(620, 590);

        var gbF = new GroupBox { Text = "Datos fiscales (aparecen en las facturas)", Location = new Point(12, 10), Size = new Size(596, 270) };
        // Row advances y by 30 per row. Traced through: Razón social at 24, C. postal and
        // Población share 144, Teléfono and Email share 204, and Web sits at 234, inside the
        // 270-high box.
        int y = 24;
        txtFiscal    = Row(gbF, "Razón social *", 440, ref y);
        txtComercial = Row(gbF, "Nombre comercial", 440, ref y);
        txtNif       = Row(gbF, "NIF / CIF *", 140, ref y);
        txtDireccion = Row(gbF, "Dirección", 440, ref y);
        txtCp        = Row(gbF, "C. postal", 80, ref y, false);
        txtPoblacion = Row(gbF, "Población", 260, ref y, true, 320);
        txtProvincia = Row(gbF, "Provincia", 200, ref y);
        txtTelefono  = Row(gbF, "Teléfono", 120, ref y, false);
        txtEmail     = Row(gbF, "Email", 220, ref y, true, 360);
        txtWeb       = Row(gbF, "Web", 440, ref y);

        var gbLogo = new GroupBox { Text = T("Centro_Logotipo", "Logotipo del centro"), Location = new Point(12, 290), Size = new Size(596, 118) };
        picLogo = new PictureBox { Location = new Point(12, 24), Size = new Size(170, 82), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
        gbLogo.Controls.Add(picLogo);
        var btnCargarLogo = gbLogo.Poner(new Button { Text = T("Centro_LogoCargar", "Cargar logotipo…") }, 194, 24, 140);
        btnQuitarLogo = gbLogo.Poner(new Button { Text = T("Centro_LogoQuitar", "Quitar") }, 340, 24, 90);
        lblLogoEstado = new Label { AutoSize = true, Location = new Point(440, 29), ForeColor = Color.DimGray };
        gbLogo.Controls.Add(lblLogoEstado);
        gbLogo.Controls.Add(new Label { AutoSize = false, Size = new Size(390, 48), ForeColor = Color.DimGray,   // Mono no envuelve con MaximumSize
                                        Location = new Point(194, 58),
                                        Text = T("Centro_LogoInfo", "Sale en las facturas A4, los tickets y los informes. Se guarda en la base de datos, así que lo usan todos los equipos. PNG, JPG o BMP.") });
        btnCargarLogo.Click += (s, e) => CargarLogo();
        // Removing only clears the in-memory copy and marks it changed; the stored logo is removed
        // later by Guardar through Quitar.
        btnQuitarLogo.Click += (s, e) => { _logoPng = null; _logoCambiado = true; MostrarLogo(); };

        var gbB = new GroupBox { Text = "Datos bancarios (domiciliación SEPA)", Location = new Point(12, 418), Size = new Size(596, 130) };
        y = 24;
        txtIban       = Row(gbB, "IBAN del centro", 260, ref y);
        txtBic        = Row(gbB, "BIC (opcional)", 120, ref y);
        txtIdAcreedor = Row(gbB, "Id. acreedor SEPA", 200, ref y, false);
        // y is still 84 because the last Row did not advance, so the hint at y+3 = 87 lines up
        // with the Id. acreedor box.
        gbB.Poner(new Label { Text = "vacío = se calcula del NIF", AutoSize = true, ForeColor = Color.DimGray }, 350, y + 3, 200);

        var btnGuardar = this.Poner(new Button { Text = "Guardar" }, 432, 556, 85);
        var btnCancelar = this.Poner(new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 523, 556, 85);
        btnGuardar.Click += (s, e) => Guardar();

        Controls.Add(gbF); Controls.Add(gbLogo); Controls.Add(gbB);
        AcceptButton = btnGuardar; CancelButton = btnCancelar;
        Cargar();
    }

    private void Cargar()
    {
        // With no configuration or no stored centre data, an empty DatosCentro fills the boxes.
        var c = ConfigManager.Cargar()?.datosCentro ?? new DatosCentro();
        txtFiscal.Text = c.nombre_fiscal; txtComercial.Text = c.nombre_comercial; txtNif.Text = c.nif;
        txtDireccion.Text = c.direccion; txtCp.Text = c.cp; txtPoblacion.Text = c.poblacion;
        txtProvincia.Text = c.provincia; txtTelefono.Text = c.telefono; txtEmail.Text = c.email;
        txtWeb.Text = c.web;
        try
        {
            var ac = _sepa.ObtenerAcreedor();
            if (ac != null)
            {
                txtIban.Text = ac.Iban; txtBic.Text = ac.Bic;
                // A blank box becomes null in Guardar, so an identifier equal to the one derived
                // from the current NIF is saved back as null rather than as literal text.
                var coincide = !string.IsNullOrWhiteSpace(c.nif) && ac.Identificador == SepaService.IdentificadorAcreedor(c.nif);
                txtIdAcreedor.Text = coincide ? "" : ac.Identificador; // solo el que difiere del calculado
            }
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        // The logo is read after the creditor block, so it loads even when reading the creditor
        // throws.
        _logoPng = LogotipoCentroService.ObtenerOpcional();
        MostrarLogo();
    }

    /// <summary>Pinta el logotipo en el cuadro y muestra sus dimensiones (o avisa de que no hay).</summary>
    private void MostrarLogo()
    {
        // Disposes the previous bitmap before replacing it, so repeated redraws do not leave
        // images undisposed.
        if (picLogo!.Image is { } anterior) { picLogo.Image = null; anterior.Dispose(); }
        // With no logo, the remove button is disabled because there is nothing to remove.
        if (_logoPng is null) { lblLogoEstado!.Text = T("Centro_LogoSin", "Sin logotipo"); btnQuitarLogo!.Enabled = false; return; }
        // El cuadro se queda con una copia en memoria, independiente del flujo de origen.
        using (var ms = new System.IO.MemoryStream(_logoPng))
        using (var origen = Image.FromStream(ms))
            picLogo.Image = new Bitmap(origen);
        // Dimensions are read from the copied bitmap, so they describe the decoded image rather
        // than the file.
        var size = picLogo.Image.Size;
        lblLogoEstado!.Text = string.Format(T("Centro_LogoDimensiones", "{0} × {1} puntos"), size.Width, size.Height);
        btnQuitarLogo!.Enabled = true;
    }

    private void CargarLogo()
    {
        using var dlg = new OpenFileDialog
        {
            Title = T("Centro_LogoElegir", "Elegir logotipo"),
            Filter = T("Centro_LogoFiltro", "Imágenes|*.png;*.jpg;*.jpeg;*.bmp"),
            CheckFileExists = true
        };
        // Cancelling the file dialog leaves the current logo and the changed flag untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The limit is 15 * 1024 * 1024 = 15,728,640 bytes, and larger files are rejected
            // before being read into memory.
            if (new System.IO.FileInfo(dlg.FileName).Length > LogotipoCentroService.TamanoMaximoOrigen)
                throw new ReglaNegocioException(T("Centro_LogoGrande", "La imagen es demasiado grande (máximo 15 MB). Elija una más pequeña."));
            // _logoCambiado is set only after Normalizar returns, so a file it rejects leaves the
            // previous logo in place; its two out values are not needed here.
            _logoPng = LogotipoCentroService.Normalizar(System.IO.File.ReadAllBytes(dlg.FileName), out _, out _);
            _logoCambiado = true;
            MostrarLogo();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void Guardar()
    {
        // Only the business name and NIF are mandatory, and the check runs before anything is
        // loaded or written.
        if (string.IsNullOrWhiteSpace(txtFiscal.Text) || string.IsNullOrWhiteSpace(txtNif.Text))
        { MessageBox.Show(this, "La razón social y el NIF son obligatorios (aparecen en todas las facturas).", "Datos del centro", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        try
        {
            var cfg = ConfigManager.Cargar();
            // Each save builds a fresh DatosCentro, with blank optional fields stored as null
            // through Nulo. Fax has no box here, so it is copied from the previous data to keep it
            // from being lost.
            cfg.datosCentro = new DatosCentro
            {
                nombre_fiscal = txtFiscal.Text.Trim(), nombre_comercial = Nulo(txtComercial),
                nif = Iban.Limpiar(txtNif.Text), direccion = Nulo(txtDireccion), cp = Nulo(txtCp),
                poblacion = Nulo(txtPoblacion), provincia = Nulo(txtProvincia),
                telefono = Nulo(txtTelefono), email = Nulo(txtEmail), web = Nulo(txtWeb),
                fax = cfg.datosCentro?.fax
            };
            // The configuration is written first. If a later step throws, it stays saved, the
            // error is reported through UiKit.Error, and the dialog remains open.
            ConfigManager.Guardar(cfg);
            LicenciaService.Refrescar();
            if (_logoCambiado)  // se graba junto con el resto, pero solo si hubo cambios
            {
                if (_logoPng is null) LogotipoCentroService.Quitar();
                else LogotipoCentroService.Guardar(_logoPng);
            }
            // The creditor is written only when an IBAN is entered; a blank IBAN leaves the stored
            // creditor untouched.
            if (!string.IsNullOrWhiteSpace(txtIban.Text))
                _sepa.GuardarAcreedor(new Acreedor
                {
                    Nombre = cfg.datosCentro.nombre_fiscal, Iban = txtIban.Text, Bic = Nulo(txtBic),
                    Identificador = string.IsNullOrWhiteSpace(txtIdAcreedor.Text) ? null : txtIdAcreedor.Text.Trim()
                });
            // Reached only after every save step has succeeded.
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>
    /// Trims the text and turns empty or whitespace-only input into null.
    /// </summary>
    private static string? Nulo(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();

    // Etiqueta a la izquierda y el cuadro de texto en la misma fila; devuelve el TextBox.
    private static TextBox Row(GroupBox g, string etiqueta, int ancho, ref int y, bool nuevaFila = true, int x = 140)
    {
        // Labels in the default column sit at x 12. For a second field on a shared row, the label
        // goes 85 pixels left of the box; for example, Población at x 320 gets its label at 235.
        g.Etiqueta(etiqueta, x == 140 ? 12 : x - 85, y);
        var tb = g.Poner(new TextBox(), x, y, ancho);
        // Passing nuevaFila as false keeps y, so the next Row call lands on the same line.
        if (nuevaFila) y += 30;
        return tb;
    }
}
