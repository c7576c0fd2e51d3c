/*
 * Provides the client-record tab for composing and sending email, SMS and WhatsApp messages and
 * for listing what was already sent to that client. The constructor builds the whole layout once,
 * and Cargar switches the tab to a client, filling the contact fields and reloading consent and
 * history. Templates, the SMS segment counter and the consent combo all write to or read the
 * shared _clienteId, _plantilla and chkComercial state. Each send snapshots the form values, asks
 * for consent confirmation through ConfirmarConsentimiento, disables the send buttons while it
 * runs, and then reloads the history grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Sms;
using FontAwesome.Sharp;

namespace Zalvolin.Views
{
    /// <summary>
    ///     Pestaña «Comunicaciones» de la ficha del cliente: email, SMS y WhatsApp con plantillas,
    ///     consentimiento de comunicaciones comerciales y lista de lo ya enviado.
    /// </summary>
    public class ucComunicacionCliente : UserControl
    {
        /// <summary>
        /// Every visible string goes through IdiomaManager with a built-in default, so a missing
        /// translation key still shows the default text.
        /// </summary>
        private static string T(string clave, string defecto)
        {
            return IdiomaManager.GetTexto(clave, defecto);
        }

        /// <summary>
        /// WhatsApp has no permission key of its own here: holding either the email or the SMS
        /// permission is enough.
        /// </summary>
        private static bool PuedeWhatsApp()
        {
            return PermisosService.Puede("comunicaciones.email") || PermisosService.Puede("comunicaciones.sms");
        }

        /// <summary>
        /// Called with true once at build time and again after each send, and with false while a
        /// send is in progress.
        /// </summary>
        private void HabilitarEnvios(bool habilitar)
        {
            btnEmail.Enabled = habilitar && PermisosService.Puede("comunicaciones.email");
            btnSms.Enabled = habilitar && PermisosService.Puede("comunicaciones.sms");
            btnWhatsApp.Enabled = habilitar && PuedeWhatsApp();
            foreach (var c in new Control[] { btnEmail, btnSms, btnWhatsApp })
            {
                // The no-permission tooltip is set only when the buttons are being enabled and
                // this one stays disabled for lack of permission. During a send (habilitar false)
                // every tooltip is cleared, because the buttons are off for a different reason.
                _tipPermiso.SetToolTip(c, habilitar && !c.Enabled ? PermisosUi.TextoSinPermiso : "");
            }
        }

        /// <summary>
        /// A single service instance serves the list, consent, template, send and WhatsApp calls.
        /// </summary>
        private readonly ComunicacionesService _svc = new ComunicacionesService();
        private readonly ToolTip _tipPermiso = new ToolTip { ShowAlways = true };
        /// <summary>
        /// Null while the client is unsaved or the id is not positive. Every action checks it first
        /// and returns when it is null.
        /// </summary>
        private int? _clienteId;
        /// <summary>
        /// The template that produced the current text. It decides whether the short-version link
        /// appears, is passed along with each send, and goes back to Libre after a send or a client
        /// change.
        /// </summary>
        private PlantillaMensaje _plantilla = PlantillaMensaje.Libre;
        /// <summary>
        /// Set while CargarConsentimiento changes the combo, so that the SelectedIndexChanged this
        /// raises is not taken as a user choice and saved.
        /// </summary>
        private bool _cargandoConsentimiento;
        /// <summary>
        /// The font that AplicarEstilos last scaled the titles and buttons for. It lets repeated
        /// Cargar calls skip the re-layout when the font is unchanged.
        /// </summary>
        private Font _fuenteEstilos;

        // Lo que va en el envío (izquierda)
        private readonly Panel pnlContenido;
        private readonly Label lblSinGuardar;
        private readonly Label lblTituloNuevo;
        private readonly Label lblTituloLista;
        private readonly Label lblEstadoEnvio;
        private readonly Label lblConsentimientoFecha;
        private readonly Label lblResumen;
        private readonly Label lblContador;
        private readonly LinkLabel lnkGsm7;
        private readonly LinkLabel lnkCorto;
        private readonly TextBox txtPara;
        private readonly TextBox txtTelefono;
        private readonly TextBox txtAsunto;
        private readonly TextBox txtMensaje;
        private readonly CheckBox chkComercial;
        private readonly ComboBox cmbConsentimiento;
        private readonly IconButton btnEmail;
        private readonly IconButton btnSms;
        private readonly IconButton btnWhatsApp;
        private readonly Button[] _botonesPlantilla;
        // Lo enviado (derecha)
        private readonly DataGridView dg;

        private static readonly Color ColorPanel = Color.FromArgb(247, 248, 250);

        private static readonly Color ColorEmail = Color.FromArgb(0, 120, 212);
        private static readonly Color ColorSms = Color.FromArgb(118, 74, 188);
        private static readonly Color ColorWhatsApp = Color.FromArgb(37, 160, 90);

        public ucComunicacionCliente()
        {
            Dock = DockStyle.Fill;

            // The label helper uses a top margin of 7 so the caption sits level with the text box
            // beside it, whose top margin is 3.
            Label Etq(string texto) => new Label
            {
                AutoSize = true,
                Text = texto,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 7, 8, 0)
            };

            lblSinGuardar = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.DimGray,
                Visible = false,
                Text = T("Comunicacion_GuardeCliente", "Guarde el cliente para enviarle comunicaciones.")
            };

            // ----------------------------------------------------------------- izquierda: envío
            var izq = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = ColorPanel, ColumnCount = 2, Padding = new Padding(12, 8, 12, 10), Margin = Padding.Empty };
            izq.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            izq.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            int fila = 0;
            // Adds one row to the left-hand grid and advances fila. With no caption the control
            // spans both columns, and with a caption the caption goes in column 0 and the control
            // in column 1.
            void AgregarFila(Control etiqueta, Control control, SizeType tipo = SizeType.AutoSize, float alto = 0)
            {
                izq.RowStyles.Add(new RowStyle(tipo, alto));
                if (etiqueta != null) izq.Controls.Add(etiqueta, 0, fila);
                izq.Controls.Add(control, etiqueta != null ? 1 : 0, fila);
                if (etiqueta == null) izq.SetColumnSpan(control, 2);
                fila++;
            }

            lblTituloNuevo = new Label { AutoSize = true, Text = T("Comunicacion_NuevoMensaje", "Nuevo mensaje"), Margin = new Padding(0, 0, 0, 6) };
            AgregarFila(null, lblTituloNuevo);

            var fpPlantillas = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
            fpPlantillas.Controls.Add(new Label { AutoSize = true, Text = T("Comunicacion_Plantillas", "Plantillas:"), Margin = new Padding(0, 7, 6, 0) });
            _botonesPlantilla = new[]
            {
                BotonPlantilla(fpPlantillas, T("Comunicacion_PlantillaDeuda", "Recordatorio de deuda"), PlantillaMensaje.RecordatorioDeuda),
                BotonPlantilla(fpPlantillas, T("Comunicacion_PlantillaBienvenida", "Bienvenida"), PlantillaMensaje.Bienvenida),
                BotonPlantilla(fpPlantillas, T("Comunicacion_PlantillaBono", "Bono por caducar"), PlantillaMensaje.BonoPorCaducar),
                BotonPlantilla(fpPlantillas, T("Comunicacion_PlantillaBlanco", "En blanco"), PlantillaMensaje.Libre)
            };
            AgregarFila(null, fpPlantillas);

            txtPara = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            AgregarFila(Etq(T("Comunicacion_Email", "Email")), txtPara);

            txtTelefono = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            AgregarFila(Etq(T("Comunicacion_Telefono", "Teléfono (SMS y WhatsApp)")), txtTelefono);

            txtAsunto = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3), MaxLength = 200 };
            AgregarFila(Etq(T("Comunicacion_Asunto", "Asunto")), txtAsunto);

            txtMensaje = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Margin = new Padding(0, 3, 0, 3) };
            txtMensaje.TextChanged += (s, e) => ActualizarContador();
            // This is the only Percent row, so the message box takes all the height the auto-sized
            // rows leave over.
            AgregarFila(null, txtMensaje, SizeType.Percent, 100);

            var fpContador = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
            lblContador = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 2, 10, 0) };
            lnkGsm7 = new LinkLabel { AutoSize = true, Text = T("Comunicacion_QuitarAcentos", "Quitar acentos (160 por SMS)"), Margin = new Padding(0, 2, 10, 0), Visible = false };
            lnkGsm7.LinkClicked += (s, e) => QuitarAcentos();
            lnkCorto = new LinkLabel { AutoSize = true, Text = T("Comunicacion_TextoCorto", "Versión corta para SMS"), Margin = new Padding(0, 2, 0, 0), Visible = false };
            // The short-version link regenerates the current template with corto set to true.
            // Because the link shows only when the text spans more than one SMS, the overwrite
            // confirmation in AplicarPlantilla always appears first.
            lnkCorto.LinkClicked += (s, e) => AplicarPlantilla(_plantilla, true);
            fpContador.Controls.AddRange(new Control[] { lblContador, lnkGsm7, lnkCorto });
            AgregarFila(null, fpContador);

            chkComercial = new CheckBox { AutoSize = true, Text = T("Comunicacion_EsComercial", "Es una comunicación comercial o promocional"), Margin = new Padding(0, 4, 0, 2) };
            AgregarFila(null, chkComercial);

            var fpConsentimiento = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 2, 0, 6) };
            fpConsentimiento.Controls.Add(new Label { AutoSize = true, Text = T("Comunicacion_Consentimiento", "Acepta comunicaciones comerciales:"), Margin = new Padding(0, 7, 6, 0) });
            cmbConsentimiento = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(0, 3, 6, 0) };
            // The item order (no record, yes, no) must match the index mapping in
            // CargarConsentimiento: null gives 0, true gives 1 and false gives 2.
            cmbConsentimiento.Items.AddRange(new object[]
            {
                new UiKit.Item<bool?>(T("Comunicacion_NoConsta", "No consta"), null),
                new UiKit.Item<bool?>(T("Comunicacion_Si", "Sí"), true),
                new UiKit.Item<bool?>(T("Comunicacion_No", "No"), false)
            });
            // This also fires when the index is set from code, so CambiarConsentimiento relies on
            // _cargandoConsentimiento to skip those changes.
            cmbConsentimiento.SelectedIndexChanged += (s, e) => CambiarConsentimiento();
            fpConsentimiento.Controls.Add(cmbConsentimiento);
            lblConsentimientoFecha = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 7, 0, 0) };
            fpConsentimiento.Controls.Add(lblConsentimientoFecha);
            AgregarFila(null, fpConsentimiento);

            // Los tres envíos caben todos en una fila en cualquier ventana normal: cada uno es la
            // marca de su propio canal, y el aviso de comunicación comercial lo comparten los tres.
            var fpEnvio = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            btnEmail = BotonGrande(IconChar.PaperPlane, T("Comunicacion_EnviarEmail", "Enviar email"), ColorEmail);
            btnSms = BotonGrande(IconChar.CommentSms, T("Comunicacion_EnviarSms", "Enviar SMS"), ColorSms);
            btnWhatsApp = BotonGrande(IconChar.Whatsapp, T("Comunicacion_WhatsApp", "WhatsApp"), ColorWhatsApp);
            // The click handlers check the permission again instead of relying only on the
            // disabled state that HabilitarEnvios sets.
            btnEmail.Click += async (s, e) => { if (PermisosUi.Exigir(this, "comunicaciones.email")) await EnviarEmail(); };
            btnSms.Click += async (s, e) => { if (PermisosUi.Exigir(this, "comunicaciones.sms")) await EnviarSms(); };
            // When neither email nor SMS permission is held, Exigir is called with the SMS key
            // only so that it can show its refusal.
            btnWhatsApp.Click += (s, e) => { if (PuedeWhatsApp()) AbrirWhatsApp(); else PermisosUi.Exigir(this, "comunicaciones.sms"); };
            // Sets the initial enabled state and tooltips from the permissions. It runs here
            // because the three buttons now exist.
            HabilitarEnvios(true);
            lblEstadoEnvio = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(6, 14, 0, 0) };
            fpEnvio.Controls.AddRange(new Control[] { btnEmail, btnSms, btnWhatsApp, lblEstadoEnvio });
            fpEnvio.WrapContents = true;   // si la ventana es estrecha bajan, no se recortan
            AgregarFila(null, fpEnvio);

            // ------------------------------------------------------------ derecha: lo ya enviado
            var pnlDerecha = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 0, 0), Margin = Padding.Empty };
            lblTituloLista = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Text = T("Comunicacion_Enviadas", "Comunicaciones enviadas") };

            dg = UiKit.Rejilla(true);
            dg.Columns.Add(UiKit.Col(nameof(Comunicacion.FechaHora), T("Comunicacion_ColFecha", "Fecha"), 115, "dd/MM/yyyy HH:mm"));
            dg.Columns.Add(UiKit.Col(nameof(Comunicacion.CanalMostrar), T("Comunicacion_ColCanal", "Canal"), 75));
            dg.Columns.Add(UiKit.Col(nameof(Comunicacion.Asunto), T("Comunicacion_ColAsunto", "Asunto"), 180, null, false, false, true));
            dg.Columns.Add(UiKit.Col(nameof(Comunicacion.Destino), T("Comunicacion_ColDestino", "Destino"), 140));
            dg.Columns.Add(UiKit.Col(nameof(Comunicacion.ResultadoMostrar), T("Comunicacion_ColResultado", "Resultado"), 120));
            // Rows with an error result are painted crimson, simulated rows gray, and every other
            // result black, so failures stand out in the history.
            dg.RowPrePaint += (s, e) =>
            {
                // A negative index is the header row, which has no bound item.
                if (e.RowIndex < 0) return;
                var c = dg.Rows[e.RowIndex].DataBoundItem as Comunicacion;
                if (c != null) dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = c.Resultado == "error" ? Color.Crimson : (c.Resultado == "simulado" ? Color.Gray : Color.Black);
            };
            dg.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                var c = dg.Rows[e.RowIndex].DataBoundItem as Comunicacion;
                if (c != null) MostrarDetalle(FindForm(), c);
            };
            // The summary text is filled in by CargarLista
            lblResumen = new Label { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), BackColor = SystemColors.ControlLight };

            // The Fill grid is added first and the docked labels after it. WinForms docks the
            // later-added controls first, so the title takes the top and the summary the bottom
            // before the grid fills the space left between them.
            pnlDerecha.Controls.Add(dg);
            pnlDerecha.Controls.Add(lblResumen);
            pnlDerecha.Controls.Add(lblTituloLista);

            var raiz = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            // The split is 52 to 48: composing on the left, history on the right.
            raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            raiz.Controls.Add(izq, 0, 0);
            raiz.Controls.Add(pnlDerecha, 1, 0);

            pnlContenido = new Panel { Dock = DockStyle.Fill };
            pnlContenido.Controls.Add(raiz);
            // pnlContenido and lblSinGuardar both fill the control. Cargar keeps exactly one of
            // them visible, depending on whether there is a client id.
            Controls.Add(pnlContenido);
            Controls.Add(lblSinGuardar);
        }

        private Button BotonPlantilla(FlowLayoutPanel padre, string texto, PlantillaMensaje p)
        {
            var b = new Button
            {
                Text = texto,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 2, 6, 2),
                Padding = new Padding(4, 1, 4, 1),
                Cursor = Cursors.Hand
            };
            // Each button captures its own template value, and a click runs through
            // AplicarPlantilla with the overwrite confirmation.
            b.Click += (s, e) => AplicarPlantilla(p);
            padre.Controls.Add(b);
            return b;
        }

        private static IconButton BotonGrande(IconChar icono, string texto, Color color)
        {
            var b = new IconButton();
            b.IconChar = icono;
            b.IconColor = Color.White;
            b.IconSize = 22;
            b.ForeColor = Color.White;
            b.BackColor = color;
            b.FlatStyle = FlatStyle.Flat;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            // The leading space separates the text from the icon drawn before it.
            b.Text = " " + texto;
            b.Size = new Size(140, 44);
            b.Margin = new Padding(0, 4, 8, 0);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Non-positive and null ids are treated alike: both show the "save the client first"
        /// message and stop before any repository call.
        /// </summary>
        public void Cargar(int? clienteId)
        {
            // Compares the normalised id, so going from client 5 to 0 counts as a change (5
            // against null), while reloading 5 with 5 does not.
            bool clienteCambiado = _clienteId != (clienteId > 0 ? clienteId : null);
            _clienteId = clienteId > 0 ? clienteId : null;

            bool falta = !_clienteId.HasValue;
            lblSinGuardar.Visible = falta;
            pnlContenido.Visible = !falta;
            if (falta) return;

            // Runs before the data load so that the button sizes match the font the control has
            // inherited by now.
            AplicarEstilos();
            try
            {
                var cliente = ClienteRepository.GetById(_clienteId.Value);
                // An unknown id returns early and leaves the fields as they were, with no error
                // shown.
                if (cliente == null) return;

                // Con el mismo cliente solo se rellenan los campos vacíos; lo escrito por el
                // usuario no se pisa.
                if (clienteCambiado || txtPara.Text.Length == 0)
                    txtPara.Text = (cliente.Email ?? "").Trim();
                if (clienteCambiado || txtTelefono.Text.Length == 0)
                {
                    // A non-null result is shown with a leading "+". Otherwise the raw, trimmed
                    // Telefono1 is used, or an empty string when that is null.
                    var tf = ComunicacionesService.TelefonoParaWhatsApp(cliente);
                    txtTelefono.Text = tf != null ? "+" + tf : (cliente.Telefono1 ?? "").Trim();
                }
                // Only a real client change clears the draft and resets the template, so reopening
                // the same client keeps unfinished work.
                if (clienteCambiado)
                {
                    txtAsunto.Clear();
                    txtMensaje.Clear();
                    chkComercial.Checked = false;
                    _plantilla = PlantillaMensaje.Libre;
                }

                // The counter is refreshed even when the text was kept, and consent and history
                // are always reloaded from storage.
                ActualizarContador();
                CargarConsentimiento();
                CargarLista();
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        /// <summary>
        /// Builds bold fonts one and two points above the control font, and grows the title,
        /// summary and send buttons to fit them.
        /// </summary>
        private void AplicarEstilos()
        {
            var f = Font;
            // Equals compares the font values, so a new Font object with the same settings does
            // not trigger another re-layout.
            if (Equals(f, _fuenteEstilos)) return;
            _fuenteEstilos = f;
            lblTituloNuevo.Font = new Font(f.FontFamily, f.Size + 2, FontStyle.Bold);
            lblTituloLista.Font = new Font(f.FontFamily, f.Size + 2, FontStyle.Bold);
            lblTituloLista.Height = Math.Max(28, lblTituloLista.Font.Height + 10);
            lblResumen.Height = Math.Max(26, f.Height + 10);
            var fNeg = new Font(f.FontFamily, f.Size + 1, FontStyle.Bold);
            foreach (var b in new[] { btnEmail, btnSms, btnWhatsApp })
            {
                b.Font = fNeg;
                // Width is the measured text plus the icon size plus 28 pixels of padding, with a
                // minimum of 140. Height is the bold font height plus 22, with a minimum of 44.
                // For example, a 100-pixel text with the 22-pixel icon gives 150.
                b.Size = new Size(Math.Max(140, TextRenderer.MeasureText(b.Text, fNeg).Width + b.IconSize + 28), Math.Max(44, fNeg.Height + 22));
            }
        }

        // ------------------------------------------------------------------ datos

        private void CargarLista()
        {
            if (!_clienteId.HasValue) return;
            var lista = _svc.Listar(_clienteId.Value);
            dg.DataSource = lista;
            // Failed sends are counted so the summary can add "n con error" only when there is at
            // least one.
            int errores = lista.Count(c => c.Resultado == "error");
            lblResumen.Text = $"{lista.Count} comunicación(es)" + (errores > 0 ? $" · {errores} con error" : "") + "   (doble clic para ver el mensaje)";
        }

        private void CargarConsentimiento()
        {
            // Callers reach this only once _clienteId has a value, so .Value is not checked here.
            var c = _svc.Consentimiento(_clienteId.Value);
            _cargandoConsentimiento = true;
            try
            {
                // A null Acepta selects "No consta", true selects "Sí" and false selects "No",
                // following the item order set in the constructor.
                cmbConsentimiento.SelectedIndex = !c.Acepta.HasValue ? 0 : (c.Acepta.Value ? 1 : 2);
                // The date label is emptied when no date is stored, so an earlier client's date
                // does not remain.
                lblConsentimientoFecha.Text = c.Fecha.HasValue ? "(anotado el " + c.Fecha.Value.ToString("dd/MM/yyyy") + ")" : "";
            }
            finally { _cargandoConsentimiento = false; }
        }

        private void CambiarConsentimiento()
        {
            if (_cargandoConsentimiento || !_clienteId.HasValue) return;
            // Only a UiKit.Item<bool?> selection is saved. With no selection the method returns
            // without saving.
            if (!(cmbConsentimiento.SelectedItem is UiKit.Item<bool?> elegido)) return;
            try
            {
                _svc.EstablecerConsentimiento(_clienteId.Value, elegido.Valor);
                // Reloads after saving so the label shows the date now stored next to the chosen
                // value.
                CargarConsentimiento();
                Avisos.Exito(this, T("Comunicacion_ConsentimientoGuardado", "Consentimiento para comunicaciones comerciales guardado."));
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
                // On failure the combo is reloaded so it shows the stored value again, not the
                // choice that failed to save.
                CargarConsentimiento();
            }
        }

        // ----------------------------------------------------------- escritura del mensaje

        private void AplicarPlantilla(PlantillaMensaje p, bool corto = false)
        {
            if (!_clienteId.HasValue) return;
            // Asks before overwriting only when the subject or body has non-blank text. Whitespace
            // alone is replaced without asking.
            if (txtMensaje.Text.Trim().Length > 0 || txtAsunto.Text.Trim().Length > 0)
            {
                if (!UiKit.Confirmar(FindForm(), T("Comunicacion_ReemplazarTexto", "Se sustituirá el asunto y el texto que ha escrito. ¿Continuar?"))) return;
            }
            try
            {
                var m = _svc.Generar(p, _clienteId.Value, corto: corto);
                // Stores the template the service reports, which may differ from the one
                // requested, so the later link and send logic follow the generated message.
                _plantilla = m.Plantilla;
                txtAsunto.Text = m.Asunto;
                // Line breaks are normalised: CRLF is first folded to LF so nothing doubles, then
                // every LF becomes Environment.NewLine, which a multiline TextBox needs to show a
                // break. For example, "a\r\nb" becomes "a\nb" and then "a\r\nb".
                txtMensaje.Text = (m.Cuerpo ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                chkComercial.Checked = m.Comercial;
                txtMensaje.Focus();
                // For the short version the caret goes to the end of the text. For a full template
                // it goes to the start.
                txtMensaje.Select(corto ? txtMensaje.TextLength : 0, 0);
                ActualizarContador();
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        private void ActualizarContador()
        {
            RecuentoSms c = ContadorSms.Contar(txtMensaje.Text);
            // Zero segments is how an empty message is detected, here and in EnviarSms, so the
            // label then shows the general limits instead of counts.
            if (c.Segmentos == 0)
                lblContador.Text = T("Comunicacion_ContadorVacio", "SMS: 160 caracteres por mensaje (70 si lleva acentos como á, í, ó, ú).");
            else
                lblContador.Text = string.Format(
                    c.EsUnicode ? T("Comunicacion_ContadorUcs2", "{0} caracteres · {1} SMS · con acentos o símbolos: {2} por SMS")
                                : T("Comunicacion_ContadorGsm7", "{0} caracteres · {1} SMS · {2} por SMS"),
                    c.Caracteres, c.Segmentos, c.PorSegmento);
            // The amber colour starts at more than 3 segments, the same threshold at which
            // EnviarSms asks for confirmation.
            lblContador.ForeColor = c.Segmentos > 3 ? Color.FromArgb(170, 90, 0) : Color.DimGray;
            // Si con los acentos cambia de cantidad de SMS se ofrece la versión sin ellos.
            lnkGsm7.Visible = c.EsUnicode && ContadorSms.Contar(ContadorSms.AdaptarAGsm7(txtMensaje.Text)).Segmentos < c.Segmentos;
            // The short version is offered only for template-generated text that needs more than
            // one SMS.
            lnkCorto.Visible = _plantilla != PlantillaMensaje.Libre && c.Segmentos > 1;
        }

        private void QuitarAcentos()
        {
            // Each \n in the adapted text is widened to Environment.NewLine before the text goes
            // back into the box, and the caret is then put at the end.
            txtMensaje.Text = ContadorSms.AdaptarAGsm7(txtMensaje.Text).Replace("\n", Environment.NewLine);
            txtMensaje.Focus();
            txtMensaje.Select(txtMensaje.TextLength, 0);
        }

        // --------------------------------------------------------------- envíos

        /// <summary>True si se puede enviar: nada que avisar, o el operador acepta tras leerlo.</summary>
        private bool ConfirmarConsentimiento()
        {
            // A null notice means there is nothing to warn about for this client and this
            // commercial flag, so the send goes ahead without a dialog.
            var aviso = _svc.AvisoConsentimiento(_clienteId.Value, chkComercial.Checked);
            if (aviso == null) return true;
            // No (Button2) is the default button, so pressing Enter does not confirm a commercial
            // send.
            return MessageBox.Show(FindForm(), aviso, T("Comunicacion_TituloRgpd", "Comunicación comercial"),
                       MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private async Task EnviarEmail()
        {
            if (!_clienteId.HasValue) return;
            try
            {
                // A non-null string describes a configuration problem. It is thrown as a
                // business-rule exception so that the same catch shows it as every other pre-send
                // error.
                string aviso = _svc.Email.ComprobarConfiguracion();
                if (aviso != null) throw new ReglaNegocioException(aviso);
                if (!ConfirmarConsentimiento()) return;
            }
            catch (Exception ex) { UiKit.Error(this, ex); return; }

            // The form values are copied into locals before Task.Run, because the background
            // thread must not read the controls and the user may edit them while the send runs.
            int id = _clienteId.Value;
            string para = txtPara.Text, asunto = txtAsunto.Text, cuerpo = txtMensaje.Text;
            var plantilla = _plantilla;
            bool comercial = chkComercial.Checked;

            // The buttons stay disabled until the finally block, which stops a second click from
            // sending twice.
            HabilitarEnvios(false);
            lblEstadoEnvio.Text = T("Comunicacion_Enviando", "Enviando…");
            try
            {
                await Task.Run(() => _svc.EnviarEmail(id, para, asunto, cuerpo, plantilla, comercial));
                // The tab may have been closed while the send was awaited, and touching disposed
                // controls would throw.
                if (IsDisposed) return;
                Avisos.Exito(this, string.Format(T("Comunicacion_EmailEnviado", "Email enviado a {0}."), para.Trim()));
                txtAsunto.Clear();
                txtMensaje.Clear();
                chkComercial.Checked = false;
                _plantilla = PlantillaMensaje.Libre;
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                UiKit.Error(this, ex);
            }
            finally
            {
                if (!IsDisposed)
                {
                    HabilitarEnvios(true);
                    lblEstadoEnvio.Text = "";
                    // A failure while reloading the list is ignored, so it cannot cover up the
                    // result of the send that was just shown.
                    try { CargarLista(); } catch (Exception) { }
                }
            }
        }

        private async Task EnviarSms()
        {
            if (!_clienteId.HasValue) return;
            // Counted once before any check. The same count drives the empty-text check and the
            // more-than-3 confirmation.
            RecuentoSms c = ContadorSms.Contar(txtMensaje.Text);
            try
            {
                string aviso = _svc.ComprobarConfiguracionSms();
                if (aviso != null) throw new ReglaNegocioException(aviso);
                // A null result from NormalizarTelefono means the number is rejected, and the send
                // stops with the example-format message.
                if (ComunicacionesService.NormalizarTelefono(txtTelefono.Text, "34") == null)
                    throw new ReglaNegocioException(T("Comunicacion_TelefonoNoValido", "Indique un teléfono válido (por ejemplo, 600 11 22 33 o +34 600 11 22 33)."));
                if (c.Segmentos == 0)
                    throw new ReglaNegocioException(T("Comunicacion_EscribaTexto", "Escriba el texto del mensaje."));
                // Long messages need explicit confirmation because each segment is charged.
                // Declining returns without an error and keeps the text for editing.
                if (c.Segmentos > 3 && !UiKit.Confirmar(FindForm(), string.Format(T("Comunicacion_ConfirmarSegmentos", "El mensaje ocupa {0} SMS y el proveedor cobra cada uno. Puede acortarlo, quitar los acentos o usar la versión corta de la plantilla.\n\n¿Enviarlo así?"), c.Segmentos))) return;
                if (!ConfirmarConsentimiento()) return;
            }
            catch (Exception ex) { UiKit.Error(this, ex); return; }

            int id = _clienteId.Value;
            string tel = txtTelefono.Text;
            string asunto = txtAsunto.Text, texto = txtMensaje.Text;
            var plantilla = _plantilla;
            bool comercial = chkComercial.Checked;

            HabilitarEnvios(false);
            lblEstadoEnvio.Text = T("Comunicacion_Enviando", "Enviando…");
            try
            {
                // This awaits the service's own async method directly. The values it uses were
                // copied above, as in EnviarEmail.
                Comunicacion com = await _svc.EnviarSmsAsync(id, tel, texto, plantilla, comercial, asunto);
                if (IsDisposed) return;
                // A simulated result is reported as information, not success, and the destination
                // is shown with a "+" before it.
                if (com.Resultado == "simulado")
                    Avisos.Info(this, string.Format(T("Comunicacion_SmsSimulado", "SMS simulado a +{0}: no se ha enviado (proveedor simulado o modo de prueba)."), com.Destino));
                else
                    Avisos.Exito(this, string.Format(T("Comunicacion_SmsEnviado", "SMS enviado a +{0} ({1} SMS)."), com.Destino, com.Segmentos ?? 1));
                txtAsunto.Clear();
                txtMensaje.Clear();
                chkComercial.Checked = false;
                _plantilla = PlantillaMensaje.Libre;
                // Runs again after _plantilla is reset, because the TextChanged from Clear ran
                // while the old template was still set.
                ActualizarContador();
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                UiKit.Error(this, ex);
            }
            finally
            {
                if (!IsDisposed)
                {
                    HabilitarEnvios(true);
                    lblEstadoEnvio.Text = "";
                    try { CargarLista(); } catch (Exception) { }
                }
            }
        }

        private void AbrirWhatsApp()
        {
            if (!_clienteId.HasValue) return;
            // The WhatsApp path runs on the UI thread and does not disable the send buttons.
            try
            {
                // The phone notice is fetched first but shown only after the empty-text check, so
                // an empty message fails before any confirmation appears.
                string aviso = ComunicacionesService.AvisoAntesDeWhatsApp(txtTelefono.Text);
                if (string.IsNullOrWhiteSpace(txtMensaje.Text))
                    throw new ReglaNegocioException(T("Comunicacion_EscribaTexto", "Escriba el texto del mensaje."));
                if (aviso != null && !UiKit.Confirmar(FindForm(), aviso)) return;
                if (!ConfirmarConsentimiento()) return;
                // The service receives every form value and returns the string that is then handed
                // to the shell.
                string url = _svc.PrepararWhatsApp(_clienteId.Value, txtTelefono.Text, txtMensaje.Text, _plantilla, chkComercial.Checked, txtAsunto.Text);
                // UseShellExecute makes Windows open the string with its associated program, not
                // run it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Avisos.Info(this, ComunicacionesService.TextoWhatsAppAbierto(txtTelefono.Text));
                // The history is reloaded after the external program has been opened.
                CargarLista();
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        /// <summary>Muestra una comunicación ya enviada: el mensaje tal como se mandó y cómo fue.</summary>
        public static void MostrarDetalle(IWin32Window owner, Comunicacion c)
        {
            // Static, so any window can show a record. The using block disposes the modal form
            // once ShowDialog returns.
            using (var form = new Form
            {
                Text = $"{c.CanalMostrar} · {c.FechaHora:dd/MM/yyyy HH:mm}",
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(560, 420),
                ShowInTaskbar = false
            })
            {
                string resumen = $"Destino: {c.Destino}\r\nAsunto: {c.Asunto}\r\nResultado: {c.ResultadoMostrar}"
                    + (c.Comercial ? "\r\nComunicación comercial" : "");
                // Provider, segment count, reference and cost are added only for the "sms"
                // channel, and the reference and cost only when they are not empty.
                if (c.Canal == "sms")
                    resumen += "\r\nProveedor: " + c.Proveedor + (c.Segmentos.HasValue ? $" · {c.Segmentos} SMS" : "")
                        + (string.IsNullOrEmpty(c.Referencia) ? "" : " · referencia " + c.Referencia)
                        + (string.IsNullOrEmpty(c.Coste) ? "" : " · coste " + c.Coste);
                var txt = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BackColor = SystemColors.Window,
                    Text = resumen + "\r\n\r\n" + (c.Mensaje ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
                };
                var pie = new Panel { Dock = DockStyle.Bottom, Height = 42 };
                var btnCerrar = new Button
                {
                    Text = "Cerrar",
                    DialogResult = DialogResult.Cancel,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    Size = new Size(90, 28),
                    Location = new Point(460, 7)
                };
                pie.Controls.Add(btnCerrar);
                form.Controls.Add(txt);
                form.Controls.Add(pie);
                // With CancelButton set, Esc closes the dialog. The button's DialogResult.Cancel
                // also ends the modal loop on click.
                form.CancelButton = btnCerrar;
                form.ShowDialog(owner);
            }
        }
    }
}
