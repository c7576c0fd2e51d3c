/*
 * Builds in code a three-tab dialog that edits the VERI*FACTU settings, shows the state of records
 * sent to the AEAT and runs the export, signing, event-log and integrity operations. Cargar fills
 * the controls from the stored configuration and Guardar writes them back. HayCambiosSinGuardar
 * compares the controls with that stored configuration, so sending and consulting refuse to run
 * until the user saves. The «Envíos» tab rebuilds itself through CargarEnvios after every save,
 * send or correction. Long operations run on Task.Run and use UseWaitCursor as a shared busy flag,
 * which also decides whether the «Subsanar» button may be enabled.
 */
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Verifactu;

namespace Zalvolin.Views
{
    /// <summary>
    ///     Configuración VERI*FACTU: modalidad del sistema informático y conexión con la AEAT. La
    ///     pestaña «Envíos» muestra el estado de los registros remitidos y permite enviar, consultar
    ///     un mes en la AEAT y subsanar. La pestaña «Exportar registros» exporta los registros,
    ///     verifica la cadena y, en la modalidad No VERI*FACTU, firma, exporta eventos y comprueba
    ///     la integridad.
    /// </summary>
    public class frmVerifactu : Form
    {
        #region Textos

        /// <summary>
        /// Shown by MostrarExplicacion while rbVerifactu is checked; unlike most labels it is not
        /// passed through T, so it stays in Spanish whatever language is active.
        /// </summary>
        private const string TextoVerifactu =
            "Cada registro de alta o de anulación se remite a la AEAT en cuanto se genera. A cambio, " +
            "no hace falta firmar electrónicamente los registros ni conservarlos en el programa. " +
            "Las facturas llevan el código QR y la frase «VERI*FACTU».\r\n" +
            "Zalvolin envía los registros solo, en segundo plano (tras emitir, anular o rectificar y " +
            "cada minuto), con el certificado indicado abajo. El estado de cada registro está en la " +
            "pestaña «Envíos».";

        /// <summary>
        /// Shown by MostrarExplicacion whenever rbVerifactu is not checked; like TextoVerifactu it
        /// bypasses T.
        /// </summary>
        private const string TextoNoVerifactu =
            "Los registros no se remiten: el programa debe conservarlos íntegros y legibles durante " +
            "el plazo de prescripción, firmarlos electrónicamente, llevar un registro de eventos y " +
            "entregarlos a la AEAT si los requiere. Las facturas llevan el QR, sin la frase " +
            "«VERI*FACTU».\r\n" +
            "Zalvolin conserva y encadena los registros y los exporta (pestaña «Exportar registros»). " +
            "Cada registro se firma electrónicamente (XAdES) con el certificado indicado abajo y el " +
            "programa anota en un registro de eventos, también firmado, el arranque y cierre, las " +
            "exportaciones y las anomalías que detecte. Si no hay un certificado válido, las facturas " +
            "se emiten igual y los registros quedan pendientes de firma (aviso en la barra de estado).";

        /// <summary>
        /// Fixed note under the explanation, placed once in the constructor and never changed
        /// afterwards.
        /// </summary>
        private const string TextoPlazos =
            "Obligatorio antes del 1-ene-2027 (contribuyentes del Impuesto sobre Sociedades) y del " +
            "1-jul-2027 (resto), según el RD-ley 15/2025.";

        #endregion

        #region Controles

        /// <summary>
        /// rbVerifactu and rbNoVerifactu share one GroupBox, so checking one unchecks the other;
        /// every mode decision below reads only rbVerifactu.Checked.
        /// </summary>
        private readonly RadioButton rbVerifactu;
        private readonly RadioButton rbNoVerifactu;
        /// <summary>
        /// Its text is swapped between TextoVerifactu and TextoNoVerifactu each time either radio
        /// button changes.
        /// </summary>
        private readonly Label lblExplicacion;
        private readonly Label lblCertificado;
        private readonly Label lblInstalacion;
        /// <summary>
        /// Filled by MostrarUrl from the selected environment and certificate type; it stays empty
        /// until both combos have a selection.
        /// </summary>
        private readonly Label lblUrl;
        /// <summary>
        /// Item order matters: index 0 is "pruebas" and index 1 is "produccion", and Cargar selects
        /// by index.
        /// </summary>
        private readonly ComboBox cmbEntorno;
        /// <summary>
        /// Item order matters: index 0 is "persona" and index 1 is "sello", and Cargar selects by
        /// index.
        /// </summary>
        private readonly ComboBox cmbTipoCertificado;
        /// <summary>
        /// The first item carries a null code for «Todas las series», and that null goes straight
        /// into the export filter.
        /// </summary>
        private readonly ComboBox cmbSerie;
        private readonly TextBox txtCertificado;
        private readonly TextBox txtPassword;
        private readonly TextBox txtRequerimiento;
        private readonly TextBox txtResultado;
        private readonly DateTimePicker dtpDesde;
        private readonly DateTimePicker dtpHasta;
        private readonly Button btnExportar;
        private readonly Button btnVerificar;
        private readonly Button btnGuardar;
        private readonly Button btnCerrar;
        private readonly Button btnFirmar;
        private readonly Button btnEventos;
        private readonly Button btnIntegridad;
        /// <summary>
        /// Read in ExportarAsync and ExportarEventosAsync, so one checkbox controls the loose
        /// signed files of both exports.
        /// </summary>
        private readonly CheckBox chkSueltos;
        private readonly TabControl tabs;
        private readonly TabPage tabEnvios;
        /// <summary>
        /// Mode as last loaded or saved in this window, either "verifactu" or "no_verifactu";
        /// Guardar compares against it to decide on the confirmation and the event-log entries,
        /// then updates it.
        /// </summary>
        private string _modoInicial;

        // Pestaña «Envíos»
        private readonly Label lblEstadoEnvio;
        private readonly ComboBox cmbFiltroEnvios;
        private readonly DataGridView dgvEnvios;
        private readonly TextBox txtEnvios;
        private readonly DateTimePicker dtpMesConsulta;
        private readonly Button btnEnviar;
        private readonly Button btnReintentar;
        private readonly Button btnActualizar;
        private readonly Button btnConsultar;
        private readonly Button btnSubsanar;
        /// <summary>
        /// Rows currently bound to dgvEnvios; CargarEnvios replaces the whole list on every refresh
        /// rather than editing it.
        /// </summary>
        private List<FilaRegistroEnvio> _filas = new();
        /// <summary>
        /// Text of the last 15 sends, built by MostrarHistorial and appended under every row
        /// detail, or shown alone when no row is selected.
        /// </summary>
        private string _historialEnvios = "";

        #endregion

        #region Constructor

        /// <summary>
        /// Localized text lookup: returns the translation for the key, with the Spanish default as
        /// the fallback.
        /// </summary>
        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        /// <summary>
        /// Opens on the first tab, «Modalidad y conexión», because both flags are false.
        /// </summary>
        public frmVerifactu() : this(false, false) { }

        /// <param name="pestana">Pestaña que se muestra al abrir (Envíos o Exportar registros).</param>
        public frmVerifactu(PestanaVerifactu pestana)
            : this(pestana == PestanaVerifactu.Envios, pestana == PestanaVerifactu.Exportar) { }

        /// <param name="abrirEnvios">Muestra al abrir directamente la pestaña «Envíos».</param>
        /// <param name="abrirExportar">Muestra al abrir directamente la pestaña «Exportar registros».</param>
        public frmVerifactu(bool abrirEnvios, bool abrirExportar = false)
        {
            // The whole layout is built here by hand with absolute positions; UiKit.Poner places a
            // control in a parent at the given position and width and hands the same control back,
            // which is why its result can be stored in the readonly fields.
            Text = T("Verifactu_Titulo", "VERI*FACTU");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            // Fixed dialog size; the tab control and the footer buttons below are positioned to
            // fit inside these 1000×620 pixels.
            ClientSize = new Size(1000, 620);

            tabs = new TabControl { Location = new Point(8, 8), Size = new Size(984, 564) };
            var tabModo = new TabPage(T("Verifactu_TabModo", "Modalidad y conexión"));
            tabEnvios = new TabPage(T("VerifactuEnvio_Tab", "Envíos"));
            var tabExport = new TabPage(T("Verifactu_TabExportar", "Exportar registros"));
            // Tab order is modo, envíos, exportar; the constructor's final step selects a tab by
            // reference, so reordering here does not affect that choice.
            tabs.TabPages.Add(tabModo);
            tabs.TabPages.Add(tabEnvios);
            tabs.TabPages.Add(tabExport);
            Controls.Add(tabs);

            // Pestaña «Modalidad y conexión»
            var grupo = UiKit.Poner(tabModo, new GroupBox
            {
                Text = T("Verifactu_Modalidad", "Modalidad del sistema de facturación"), Height = 222
            }, 8, 8, 960);

            rbVerifactu = UiKit.Poner(grupo, new RadioButton
            { Text = "VERI*FACTU: cada registro se envía a la AEAT automáticamente", AutoSize = false }, 12, 22, 930);
            rbNoVerifactu = UiKit.Poner(grupo, new RadioButton
            { Text = "No VERI*FACTU: los registros se conservan en Zalvolin y se exportan cuando se necesiten", AutoSize = false }, 12, 46, 930);
            lblExplicacion = UiKit.Poner(grupo, new Label { AutoSize = false, Height = 100, ForeColor = Color.DimGray }, 30, 74, 916);
            UiKit.Poner(grupo, new Label { Text = TextoPlazos, AutoSize = false, Height = 20, ForeColor = Color.DimGray }, 30, 176, 916);
            // Opens the AEAT FAQ page through frmAyuda.AbrirUrl with this form as owner;
            // LinkClicked is subscribed on the LinkLabel that Poner returns.
            UiKit.Poner(grupo, new LinkLabel { Text = "Preguntas frecuentes de la AEAT sobre las dos modalidades", AutoSize = true }, 30, 197, 400)
                .LinkClicked += (s, e) => frmAyuda.AbrirUrl("https://sede.agenciatributaria.gob.es/Sede/iva/sistemas-informaticos-facturacion-verifactu/preguntas-frecuentes/sistemas-verifactu.html", this);
            // Both radio buttons are wired, because unchecking one and checking the other each
            // raise CheckedChanged.
            rbVerifactu.CheckedChanged += (s, e) => MostrarExplicacion();
            rbNoVerifactu.CheckedChanged += (s, e) => MostrarExplicacion();

            // Conexión con la AEAT (envío directo)
            var conexion = UiKit.Poner(tabModo, new GroupBox
            { Text = T("Verifactu_Conexion", "Conexión con la AEAT (envío directo)"), Height = 268 }, 8, 238, 960);
            UiKit.Etiqueta(conexion, "Entorno", 12, 26);
            // Drop-down lists only, so the selected item is always one of the UiKit.Item values
            // added here or nothing.
            cmbEntorno = UiKit.Poner(conexion, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 150, 26, 300);
            cmbEntorno.Items.Add(new UiKit.Item<string>("Pruebas (preproducción de la AEAT)", "pruebas"));
            cmbEntorno.Items.Add(new UiKit.Item<string>("Producción", "produccion"));
            UiKit.Etiqueta(conexion, T("VerifactuEnvio_TipoCertificado", "Tipo de certificado"), 12, 58);
            cmbTipoCertificado = UiKit.Poner(conexion, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 150, 58, 300);
            cmbTipoCertificado.Items.Add(new UiKit.Item<string>(T("VerifactuEnvio_CertPersona", "Persona o entidad (representante)"), "persona"));
            cmbTipoCertificado.Items.Add(new UiKit.Item<string>(T("VerifactuEnvio_CertSello", "Sello de entidad"), "sello"));
            UiKit.Etiqueta(conexion, "Certificado", 12, 90);
            txtCertificado = UiKit.Poner(conexion, new TextBox(), 150, 90, 680);
            // The browse button is not stored in a field; its only job is to call
            // ElegirCertificado.
            UiKit.Poner(conexion, new Button { Text = "Examinar…" }, 838, 89, 110).Click += (s, e) => ElegirCertificado();
            UiKit.Etiqueta(conexion, "Contraseña", 12, 122);
            // Masked entry; the text is compared and saved as typed, without trimming, unlike the
            // certificate path.
            txtPassword = UiKit.Poner(conexion, new TextBox { UseSystemPasswordChar = true }, 150, 122, 200);
            UiKit.Poner(conexion, new Label { Text = "se guarda cifrada", AutoSize = true, ForeColor = Color.DimGray }, 358, 125, 120);
            UiKit.Poner(conexion, new Button { Text = "Comprobar certificado" }, 150, 154, 170).Click += (s, e) => ComprobarCertificado();
            lblCertificado = UiKit.Poner(conexion, new Label { AutoSize = false, Height = 34 }, 328, 152, 620);
            lblUrl = UiKit.Poner(conexion, new Label { AutoSize = false, Height = 20, ForeColor = Color.DimGray }, 12, 194, 936);
            UiKit.Poner(conexion, new Label
            {
                Text = T("VerifactuEnvio_NotaEntorno", "Los registros se envían al entorno elegido: «Pruebas» solo a la preproducción de la AEAT y «Producción» solo a la real. Una base de datos envía a un único entorno: haga las pruebas en una base de datos aparte. El entorno decide también a qué servicio de cotejo apunta el QR de las facturas."),
                AutoSize = false, Height = 48, ForeColor = Color.DimGray
            }, 12, 214, 936);
            // Changing either the environment or the certificate type refreshes the service
            // address label, because UrlServicio depends on both.
            cmbEntorno.SelectedIndexChanged += (s, e) => MostrarUrl();
            cmbTipoCertificado.SelectedIndexChanged += (s, e) => MostrarUrl();

            // Filled in Cargar with the program version and the installation number.
            lblInstalacion = UiKit.Poner(tabModo, new Label { AutoSize = false, Height = 20, ForeColor = Color.DimGray }, 12, 512, 950);

            // Pestaña «Envíos»
            lblEstadoEnvio = UiKit.Poner(tabEnvios, new Label { AutoSize = false, Height = 36 }, 12, 8, 950);

            UiKit.Etiqueta(tabEnvios, T("VerifactuEnvio_Mostrar", "Mostrar"), 12, 50);
            cmbFiltroEnvios = UiKit.Poner(tabEnvios, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 80, 48, 200);
            cmbFiltroEnvios.Items.Add(new UiKit.Item<string[]>(T("VerifactuEnvio_FiltroTodos", "Todos"), null));
            cmbFiltroEnvios.Items.Add(new UiKit.Item<string[]>(T("VerifactuEnvio_FiltroPendientes", "Pendientes"), new[] { "pendiente", "error_comunicacion" }));
            cmbFiltroEnvios.Items.Add(new UiKit.Item<string[]>(T("VerifactuEnvio_FiltroRechazados", "Rechazados"), new[] { "rechazado" }));
            cmbFiltroEnvios.Items.Add(new UiKit.Item<string[]>(T("VerifactuEnvio_FiltroConErrores", "Aceptados con errores"), new[] { "aceptado_errores" }));
            cmbFiltroEnvios.Items.Add(new UiKit.Item<string[]>(T("VerifactuEnvio_FiltroCorrectos", "Correctos"), new[] { "correcto" }));
            // The index is set before the handler on the next line is attached, so no load runs
            // while the grid further down has not been created yet.
            cmbFiltroEnvios.SelectedIndex = 0;
            cmbFiltroEnvios.SelectedIndexChanged += (s, e) => CargarEnvios();

            btnEnviar = UiKit.Poner(tabEnvios, new Button { Text = T("VerifactuEnvio_EnviarAhora", "Enviar ahora") }, 300, 46, 120);
            btnReintentar = UiKit.Poner(tabEnvios, new Button { Text = T("VerifactuEnvio_Reintentar", "Reintentar") }, 428, 46, 110);
            btnActualizar = UiKit.Poner(tabEnvios, new Button { Text = T("VerifactuEnvio_Actualizar", "Actualizar") }, 546, 46, 110);
            btnSubsanar = UiKit.Poner(tabEnvios, new Button { Text = T("VerifactuEnvio_Subsanar", "Subsanar…"), Enabled = false }, 664, 46, 110);
            btnSubsanar.Click += (s, e) => Subsanar();
            // Applies the "verifactu.subsanar" permission to the button; ActualizarBotonSubsanar
            // still checks PermisosService.Puede on every selection change.
            PermisosUi.Aplicar(btnSubsanar, "verifactu.subsanar");

            // Both buttons share EnviarAsync; the flag only decides whether retry pauses are reset
            // first.
            btnEnviar.Click += async (s, e) => await EnviarAsync(false);
            btnReintentar.Click += async (s, e) => await EnviarAsync(true);
            btnActualizar.Click += (s, e) => CargarEnvios();

            var tipEnvio = new ToolTip();
            tipEnvio.SetToolTip(btnEnviar, T("VerifactuEnvio_EnviarAyuda", "Envía ya los registros pendientes, respetando el tiempo de espera que pide la AEAT."));
            // The correction tooltip is added only for users allowed to correct, matching the
            // permission check on the button.
            if (PermisosService.Puede("verifactu.subsanar"))
                tipEnvio.SetToolTip(btnSubsanar, T("VerifactuEnvio_SubsanarAyuda", "Genera un registro nuevo que sustituye al rechazado (o al alta aceptada con errores) seleccionado (el original y la factura no se modifican) y lo envía."));
            tipEnvio.SetToolTip(btnReintentar, T("VerifactuEnvio_ReintentarAyuda", "Reintenta los registros con error de comunicación sin esperar la pausa tras el último fallo."));

            UiKit.Etiqueta(tabEnvios, T("VerifactuEnvio_ConsultarMes", "Consultar el mes"), 12, 82);
            // Month picker: only Year and Month are read by ConsultarAsync, so the day part never
            // matters.
            dtpMesConsulta = UiKit.Poner(tabEnvios, new DateTimePicker
            { Format = DateTimePickerFormat.Custom, CustomFormat = "MM/yyyy", ShowUpDown = true }, 130, 80, 100);
            btnConsultar = UiKit.Poner(tabEnvios, new Button { Text = T("VerifactuEnvio_Consultar", "Consultar en la AEAT") }, 238, 79, 170);
            btnConsultar.Click += async (s, e) => await ConsultarAsync();

            // UiKit.Rejilla's docking is overridden so the grid sits at a fixed position and
            // height between the buttons and the detail box.
            dgvEnvios = UiKit.Rejilla(true);
            dgvEnvios.Dock = DockStyle.None;
            dgvEnvios.Height = 300;
            UiKit.Poner(tabEnvios, dgvEnvios, 12, 112, 952);
            // The first argument of each column is the name that FormatearEstado and the bound
            // FilaRegistroEnvio rows are matched against; "EstadoTexto" in particular must keep
            // this name for the colouring to work.
            dgvEnvios.Columns.Add(UiKit.Col("Id", "Nº", 40, null, true));
            dgvEnvios.Columns.Add(UiKit.Col("Generado", T("VerifactuEnvio_ColGenerado", "Generado"), 140));
            dgvEnvios.Columns.Add(UiKit.Col("Tipo", T("VerifactuEnvio_ColTipo", "Tipo"), 70));
            dgvEnvios.Columns.Add(UiKit.Col("Factura", T("VerifactuEnvio_ColFactura", "Factura"), 105));
            dgvEnvios.Columns.Add(UiKit.Col("EstadoTexto", T("VerifactuEnvio_ColEstado", "Estado"), 120));
            dgvEnvios.Columns.Add(UiKit.Col("Codigo", T("VerifactuEnvio_ColCodigo", "Código"), 55));
            dgvEnvios.Columns.Add(UiKit.Col("Error", T("VerifactuEnvio_ColError", "Error"), 200, rellenar: true));
            // Columns[Count - 1] is the «Error» column just added; it fills the spare width but
            // never shrinks below 120 pixels.
            dgvEnvios.Columns[dgvEnvios.Columns.Count - 1].MinimumWidth = 120;
            dgvEnvios.Columns.Add(UiKit.Col("Csv", "CSV", 125));
            dgvEnvios.Columns.Add(UiKit.Col("FechaEnvio", T("VerifactuEnvio_ColEnviado", "Enviado"), 120));
            // Colours are chosen from the raw Estado value of the bound row, not from the
            // displayed text.
            dgvEnvios.CellFormatting += FormatearEstado;
            // Every selection change rewrites the detail box and re-evaluates the «Subsanar»
            // button.
            dgvEnvios.SelectionChanged += (s, e) => MostrarDetalleSeleccionado();

            // Shared output area: row details, the send history and the AEAT month query all write
            // here, each replacing the previous text.
            txtEnvios = UiKit.Poner(tabEnvios, new TextBox
            { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 112 }, 12, 418, 952);

            // Pestaña «Exportar registros»
            UiKit.Poner(tabExport, new Label
            {
                Text =
                    "Genera los registros de facturación (altas y anulaciones) en el XML del esquema " +
                    "oficial de la AEAT (SuministroLR, con huella encadenada) y un CSV para Excel que puede " +
                    "pasar a su gestor. El XML sirve para conservar los registros y entregarlos si la AEAT los requiere; " +
                    "la exportación no firma ni envía nada.\r\n" +
                    "La aplicación gratuita de facturación de la AEAT no permite importar facturas de " +
                    "otros programas (solo clientes y productos), así que no hay un formato para pasarle " +
                    "las facturas de Zalvolin.",
                AutoSize = false, Height = 100,
                ForeColor = Color.DimGray
            }, 12, 10, 950);

            UiKit.Etiqueta(tabExport, "Desde", 12, 118);
            // dtpDesde and dtpHasta are shared by the record export and the event export; no check
            // here keeps Desde before Hasta.
            dtpDesde = UiKit.Poner(tabExport, new DateTimePicker
            { Format = DateTimePickerFormat.Short }, 110, 118, 120);
            UiKit.Etiqueta(tabExport, "Hasta", 250, 118);
            dtpHasta = UiKit.Poner(tabExport, new DateTimePicker
            { Format = DateTimePickerFormat.Short }, 300, 118, 120);
            chkSueltos = UiKit.Poner(tabExport, new CheckBox
            { Text = T("VerifactuNo_UnArchivoPorRegistro", "Un archivo por registro firmado (para VALIDe)"), AutoSize = false }, 450, 118, 500);
            new ToolTip().SetToolTip(chkSueltos, T("VerifactuNo_UnArchivoPorRegistroAyuda",
                "Escribe además cada registro firmado en su propio XML, en la subcarpeta «Firmados». " +
                "El archivo que agrupa varios registros no se puede verificar en VALIDe; cada registro suelto sí."));
            UiKit.Etiqueta(tabExport, "Serie", 12, 150);
            cmbSerie = UiKit.Poner(tabExport, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 110, 150, 310);
            UiKit.Etiqueta(tabExport, "Requerimiento", 12, 182);
            // The requirement reference is capped at 18 characters; a blank box becomes null in
            // the export filter.
            txtRequerimiento = UiKit.Poner(tabExport, new TextBox { MaxLength = 18 }, 110, 182, 160);
            UiKit.Poner(tabExport, new Label
            { Text = "solo si la AEAT le ha requerido los registros (referencia)", AutoSize = true, ForeColor = Color.DimGray }, 278, 185, 360);

            btnExportar = UiKit.Poner(tabExport, new Button { Text = "Exportar…" }, 110, 218, 120);
            btnVerificar = UiKit.Poner(tabExport, new Button { Text = "Verificar cadena" }, 238, 218, 140);
            // Export and verification go to separate handlers; ExportarAsync disables both buttons
            // while it runs.
            btnExportar.Click += async (s, e) => await ExportarAsync();
            btnVerificar.Click += (s, e) => VerificarCadena();
            btnFirmar = UiKit.Poner(tabExport, new Button { Text = T("VerifactuNo_FirmarPendientes", "Firmar pendientes") }, 386, 218, 140);
            btnEventos = UiKit.Poner(tabExport, new Button { Text = T("VerifactuNo_ExportarEventos", "Exportar eventos…") }, 534, 218, 140);
            btnIntegridad = UiKit.Poner(tabExport, new Button { Text = T("VerifactuNo_Integridad", "Comprobar integridad") }, 682, 218, 160);
            var tip = new ToolTip();
            tip.SetToolTip(btnFirmar, T("VerifactuNo_FirmarAyuda", "Firma con el certificado configurado los registros de facturación y de evento que están pendientes de firma (modalidad No VERI*FACTU)."));
            tip.SetToolTip(btnEventos, T("VerifactuNo_EventosAyuda", "Exporta el registro de eventos del sistema informático del periodo elegido (XML del esquema EventosSIF de la AEAT)."));
            tip.SetToolTip(btnIntegridad, T("VerifactuNo_IntegridadAyuda", "Comprueba las huellas, la cadena, las fechas y las firmas de los registros de facturación y de evento, y anota el resultado en el registro de eventos."));
            // The three No VERI*FACTU buttons are disabled together by ActivarBotonesNo while any
            // one of them runs.
            btnFirmar.Click += async (s, e) => await FirmarPendientesAsync();
            btnEventos.Click += async (s, e) => await ExportarEventosAsync();
            btnIntegridad.Click += async (s, e) => await ComprobarIntegridadAsync();
            txtResultado = UiKit.Poner(tabExport, new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Height = 260
            }, 12, 256, 950);

            // Pie
            var hoy = DateTime.Today;
            // Default period is the whole previous month: the first of this month minus one month
            // to the day before the first of this month; in January both ends fall in December of
            // the previous year.
            dtpDesde.Value = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
            dtpHasta.Value = new DateTime(hoy.Year, hoy.Month, 1).AddDays(-1);
            // The query month defaults to the current month.
            dtpMesConsulta.Value = new DateTime(hoy.Year, hoy.Month, 1);
            btnGuardar = UiKit.Poner(this, new Button { Text = "Guardar" }, 814, 582, 85);
            // DialogResult Cancel together with CancelButton lets Esc or «Cerrar» close the window
            // without saving and without any unsaved-changes prompt.
            btnCerrar = UiKit.Poner(this, new Button { Text = "Cerrar", DialogResult = DialogResult.Cancel }, 907, 582, 85);
            btnGuardar.Click += (s, e) => Guardar();
            CancelButton = btnCerrar;

            // Cargar must run before CargarEnvios so the combos and the series list are filled;
            // CargarEnvios reads the saved configuration, not these controls.
            Cargar();
            CargarEnvios();

            // «Envíos» wins if both flags are set; with neither, the first tab stays selected.
            if (abrirEnvios)
                tabs.SelectedTab = tabEnvios;
            else if (abrirExportar)
                tabs.SelectedTab = tabExport;
        }

        #endregion

        #region Carga y guardado

        /// <summary>
        /// Reads the stored configuration once and mirrors it into the controls; it adds series
        /// items, so it is meant to run only once, from the constructor.
        /// </summary>
        private void Cargar()
        {
            var cfg = ConfigManager.Cargar();
            var v = VerifactuOpciones.De(cfg);

            // Normalizes the stored mode to one of the two strings used throughout the form, so
            // any value EsModoVerifactu rejects counts as "no_verifactu".
            _modoInicial = VerifactuOpciones.EsModoVerifactu(v) ? "verifactu" : "no_verifactu";
            rbVerifactu.Checked = _modoInicial == "verifactu";
            // Set explicitly as well, so one of the two buttons is always checked even when the
            // first assignment does not change anything.
            rbNoVerifactu.Checked = !rbVerifactu.Checked;
            // Setting this index raises SelectedIndexChanged and calls MostrarUrl while
            // cmbTipoCertificado still has index -1, so the guard in MostrarUrl returns early and
            // the label is filled by the explicit call at the end.
            cmbEntorno.SelectedIndex = VerifactuOpciones.EsEntornoPruebas(v) ? 0 : 1;
            cmbTipoCertificado.SelectedIndex = VerifactuOpciones.EsCertificadoSello(v) ? 1 : 0;
            // The path is shown as stored and may be null; HayCambiosSinGuardar treats null as an
            // empty string.
            txtCertificado.Text = v.certificado_ruta;
            // The password comes back through VerifactuOpciones.PasswordCertificado, and Guardar
            // writes it back through PonerPasswordCertificado.
            txtPassword.Text = VerifactuOpciones.PasswordCertificado(v);
            lblInstalacion.Text = $"Programa: Zalvolin {SistemaInformatico.Version}   ·   " +
                                  $"Número de instalación: {VerifactuOpciones.NumeroInstalacion(cfg)}";

            // Added before the try, so the combo always has this entry and the SelectedIndex = 0
            // below is valid even when the series cannot be read.
            cmbSerie.Items.Add(new UiKit.Item<string>("Todas las series", null));
            try
            {
                // La serie «Sin serie» (LEG) no se lista en el filtro de registros.
                var series = new FacturasRepository().ObtenerSeries(false);
                // Codes are compared exactly, so only a series coded "LEG" is left out of the
                // filter.
                foreach (var serie in series.Where(s => s.Codigo != "LEG"))
                    cmbSerie.Items.Add(new UiKit.Item<string>(serie.Codigo + " · " + serie.Descripcion, serie.Codigo));
            }
            catch (Exception ex) { Logger.Escribir("VERI*FACTU (series): " + ex.Message); }
            cmbSerie.SelectedIndex = 0;
            // Called explicitly because assigning Checked raises no event when the value does not
            // change.
            MostrarExplicacion();
            MostrarUrl();
        }

        private void MostrarExplicacion() =>
            lblExplicacion.Text = rbVerifactu.Checked ? TextoVerifactu : TextoNoVerifactu;

        /// <summary>
        /// Falls back to the test environment when nothing is selected, so a null item never counts
        /// as production.
        /// </summary>
        private bool PruebasElegido => ((cmbEntorno.SelectedItem as UiKit.Item<string>)?.Valor ?? "pruebas") == "pruebas";

        /// <summary>
        /// A missing selection counts as a personal certificate, because only the exact value
        /// "sello" returns true.
        /// </summary>
        private bool SelloElegido => (cmbTipoCertificado.SelectedItem as UiKit.Item<string>)?.Valor == "sello";

        /// <summary>Muestra a dónde se enviarán los registros según el entorno y el certificado elegidos.</summary>
        private void MostrarUrl()
        {
            // Guard for the moments when either combo has no selection yet, such as the first
            // SelectedIndexChanged during Cargar.
            if (cmbEntorno.SelectedIndex < 0 || cmbTipoCertificado.SelectedIndex < 0) return;
            lblUrl.Text = T("VerifactuEnvio_Direccion", "Dirección del servicio: ")
                          + VerifactuOpciones.UrlServicio(PruebasElegido, SelloElegido);
        }

        private void ElegirCertificado()
        {
            // Filters to .pfx and .p12 files but also allows any file; the chosen path is only
            // copied into the text box and is not checked here.
            using var dlg = new OpenFileDialog
            {
                Filter = "Certificados (*.pfx;*.p12)|*.pfx;*.p12|Todos los archivos|*.*",
                Title = "Certificado electrónico"
            };
            // Starts browsing in the folder of the current path; GetDirectoryName can throw on a
            // malformed path, and then the dialog simply opens with its default folder.
            if (!string.IsNullOrWhiteSpace(txtCertificado.Text))
                try { dlg.InitialDirectory = Path.GetDirectoryName(txtCertificado.Text); } catch { }
            if (dlg.ShowDialog(this) == DialogResult.OK)
                txtCertificado.Text = dlg.FileName;
        }

        /// <summary>
        /// Checks the certificate in the text boxes as typed, which may differ from the saved one;
        /// nothing is stored here.
        /// </summary>
        private void ComprobarCertificado()
        {
            try
            {
                var info = VerifactuOpciones.ComprobarCertificado(txtCertificado.Text.Trim(), txtPassword.Text);
                lblCertificado.Text = VerifactuOpciones.Describir(info);
                // Red when the certificate has expired or has no private key, green otherwise; the
                // description text comes from VerifactuOpciones.Describir in both cases.
                lblCertificado.ForeColor = info.Caducado || !info.TieneClavePrivada ? Color.Crimson : Color.SeaGreen;
            }
            catch (Exception ex)
            {
                // On failure the label is cleared, so no earlier green result stays on screen next
                // to the error.
                lblCertificado.Text = "";
                UiKit.Error(this, ex);
            }
        }

        /// <summary>True si hay cambios de configuración que todavía no están guardados.</summary>
        private bool HayCambiosSinGuardar()
        {
            // Reloads the configuration on each call, so the comparison is with what is stored now
            // and not with what the window loaded at start.
            var v = VerifactuOpciones.De(ConfigManager.Cargar());
            // Compares the five settings Guardar writes; any single difference makes sending and
            // consulting refuse to run.
            var modoNuevo = rbVerifactu.Checked ? "verifactu" : "no_verifactu";
            var modoActual = VerifactuOpciones.EsModoVerifactu(v) ? "verifactu" : "no_verifactu";
            return modoNuevo != modoActual
                   || PruebasElegido != VerifactuOpciones.EsEntornoPruebas(v)
                   || SelloElegido != VerifactuOpciones.EsCertificadoSello(v)
                   || txtCertificado.Text.Trim() != (v.certificado_ruta ?? "")
                   || txtPassword.Text != VerifactuOpciones.PasswordCertificado(v);
        }

        /// <summary>
        /// Saves the five connection settings, writes the related entries to the No VERI*FACTU
        /// event log in the right order around the mode change, and then refreshes the sending
        /// state.
        /// </summary>
        private void Guardar()
        {
            var modo = rbVerifactu.Checked ? "verifactu" : "no_verifactu";
            // The confirmation appears only when the mode differs from the one last saved in this
            // window; answering no aborts before anything is written.
            if (modo != _modoInicial
                && !UiKit.Confirmar(this,
                    "Va a cambiar la modalidad del sistema de facturación.\n\n" +
                    "Si ya ha remitido registros a la AEAT en modalidad VERI*FACTU, debe mantenerla " +
                    "hasta el final del año natural (preguntas frecuentes de la AEAT). El cambio " +
                    "afecta al QR y a la leyenda de las facturas que se impriman desde ahora.\n\n¿Cambiar la modalidad?"))
                return;

            try
            {
                var cfg = ConfigManager.Cargar();
                // cfg and v are loaded before the controls are copied in, so the list of changes
                // below is built against the stored values.
                var v = VerifactuOpciones.De(cfg);

                // Resumen para el registro de eventos de la modalidad No VERI*FACTU (se anota solo
                // si el sistema sigue en esa modalidad tras guardar).
                var cambios = new List<string>();
                if (modo != _modoInicial)
                    cambios.Add("Modalidad: " + (modo == "verifactu" ? "VERI*FACTU" : "No VERI*FACTU"));
                if (PruebasElegido != VerifactuOpciones.EsEntornoPruebas(v))
                    cambios.Add("Entorno: " + (PruebasElegido ? "pruebas" : "producción"));
                if (SelloElegido != VerifactuOpciones.EsCertificadoSello(v))
                    cambios.Add("Tipo de certificado: " + (SelloElegido ? "sello" : "persona"));
                // A new certificate path hides a password change in the summary, because of the
                // else-if: for example, a changed path and a changed password give only
                // «Certificado cambiado».
                if (txtCertificado.Text.Trim() != (v.certificado_ruta ?? ""))
                    cambios.Add("Certificado cambiado");
                else if (txtPassword.Text != VerifactuOpciones.PasswordCertificado(v))
                    cambios.Add("Contraseña del certificado cambiada");
                // When leaving No VERI*FACTU, the end event is written first, while the stored
                // configuration is still in that mode.
                if (_modoInicial == "no_verifactu" && modo != _modoInicial)
                    RegistroEventosService.RegistrarFin();

                v.modo = modo;
                v.entorno = PruebasElegido ? "pruebas" : "produccion";
                v.tipo_certificado = SelloElegido ? "sello" : "persona";
                // A blank path is stored as null rather than as an empty string; otherwise it is
                // stored trimmed.
                v.certificado_ruta = string.IsNullOrWhiteSpace(txtCertificado.Text) ? null : txtCertificado.Text.Trim();
                VerifactuOpciones.PonerPasswordCertificado(v, txtPassword.Text);

                // Saving must come before Aplicar and before any start event, so that the services
                // already see the new mode.
                ConfigManager.Guardar(cfg);
                VerifactuOpciones.Aplicar(cfg);
                // Events are logged only if the system stays in, or enters, No VERI*FACTU after
                // saving.
                if (modo == "no_verifactu")
                {
                    // Entering No VERI*FACTU writes a start event.
                    if (_modoInicial != modo)
                        RegistroEventosService.RegistrarInicio();
                    // The «Modalidad» line is left out, because the start or end event already
                    // records the switch. Example: going from VERI*FACTU to No VERI*FACTU and
                    // changing the environment writes a start event plus «Config. VERI*FACTU:
                    // Entorno: …».
                    var otros = cambios.Where(c => !c.StartsWith("Modalidad:", StringComparison.Ordinal)).ToList();
                    if (otros.Count > 0)
                        RegistroEventosService.RegistrarOtro("Config. VERI*FACTU: " + string.Join("; ", otros));
                }
                // From now on, later saves in this window compare against the mode just written,
                // so switching back asks for confirmation again.
                _modoInicial = modo;
                Avisos.Exito(this, T("Verifactu_Guardado", "Configuración VERI*FACTU guardada."));
                // Refreshes the tab because whether sending is active, and to which host, depends
                // on the configuration just saved.
                CargarEnvios();
                // Asks the sending service to send straight away with the new configuration
                // instead of waiting for its next cycle.
                VerifactuEnvioService.SolicitarEnvio();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        #endregion

        #region Pestaña «Envíos»

        /// <summary>
        /// Reloads the grid, the status line and the history from the repository and the saved
        /// configuration; any failure is logged and its message replaces the status line, leaving
        /// the rest as it was.
        /// </summary>
        private void CargarEnvios()
        {
            try
            {
                var repo = new RegistrosVerifactuRepository();
                var param = VerifactuEnvioService.ParametrosDeConfiguracion();

                var estados = (cmbFiltroEnvios.SelectedItem as UiKit.Item<string[]>)?.Valor;
                _filas = repo.Listar(estados);

                // The source is cleared before the new list is bound, so the grid rebinds from
                // scratch; rebinding can change the selection and redraw the detail box with the
                // old history, which MostrarHistorial then corrects.
                dgvEnvios.DataSource = null;
                dgvEnvios.DataSource = _filas;

                var control = repo.LeerControl();
                // Counts are for the NIF in the send parameters, while the grid list above is not
                // filtered by NIF.
                var cuentas = repo.Contar(param.NifEmisor);

                var partes = new List<string>();
                // When active, the line shows the environment and only the host of the service
                // URL; new Uri throws on a malformed URL and that ends up in the catch below.
                partes.Add(param.Activo
                    ? string.Format(T("VerifactuEnvio_EstadoActivo", "Envío automático activo · {0} ({1})"),
                        param.Pruebas ? T("VerifactuEnvio_EntornoPruebas", "pruebas") : T("VerifactuEnvio_EntornoProduccion", "producción"),
                        new Uri(param.Url).Host)
                    : T("VerifactuEnvio_EstadoInactivo", "Envío automático desactivado: ") + param.Motivo);
                partes.Add(string.Format(T("VerifactuEnvio_Recuento", "{0} pendiente(s) · {1} rechazado(s) · {2} con errores"),
                    cuentas.Pendientes, cuentas.Rechazados, cuentas.ConErrores));
                // A next-send time is shown only while it is still in the future; {0:T} formats it
                // as a long time in the current culture.
                if (control.ProximoEnvio.HasValue && control.ProximoEnvio.Value > DateTime.Now)
                    partes.Add(string.Format(T("VerifactuEnvio_Proximo", "siguiente envío desde las {0:T}"), control.ProximoEnvio.Value));
                // The last error goes on a second line, with its retry time when there is one;
                // with no error the status stays on one line.
                var error = string.IsNullOrEmpty(control.UltimoError)
                    ? ""
                    : Environment.NewLine + T("VerifactuEnvio_UltimoError", "Último error: ") + control.UltimoError
                      + (control.ProximoReintento.HasValue
                          ? string.Format(T("VerifactuEnvio_ReintentoA", " (reintento a las {0:T})"), control.ProximoReintento.Value)
                          : "");
                lblEstadoEnvio.Text = string.Join(" · ", partes) + error;
                // Red as soon as there is one rejection or a last error; otherwise the normal text
                // colour.
                lblEstadoEnvio.ForeColor = cuentas.Rechazados > 0 || !string.IsNullOrEmpty(control.UltimoError)
                    ? Color.Crimson
                    : SystemColors.ControlText;

                // Sending, retrying and consulting are possible only while automatic sending is
                // active; «Actualizar» stays enabled either way.
                btnEnviar.Enabled = btnReintentar.Enabled = btnConsultar.Enabled = param.Activo;

                MostrarHistorial(repo);
            }
            catch (Exception ex)
            {
                Logger.Escribir("VERI*FACTU (envíos): " + ex.Message);
                lblEstadoEnvio.Text = ex.Message;
            }
        }

        private void MostrarHistorial(RegistrosVerifactuRepository repo)
        {
            // Takes the 15 most recent sends; with none, the history is replaced by a short
            // notice.
            var ultimos = repo.UltimosEnvios(15);
            if (ultimos.Count == 0)
            {
                _historialEnvios = T("VerifactuEnvio_SinEnvios", "Todavía no se ha enviado nada a la AEAT desde esta base de datos.");
                MostrarDetalleSeleccionado();
                return;
            }
            var lineas = new List<string> { T("VerifactuEnvio_Historial", "Últimos envíos:") };
            // One line per send; the CSV is added when present, and the message only when it is
            // not empty and not the same as the result, so the same text is not printed twice.
            lineas.AddRange(ultimos.Select(e => $"{e.Fecha} · {e.Entorno} · {e.Registros} reg. · {e.Resultado}"
                + (string.IsNullOrEmpty(e.Csv) ? "" : " · CSV " + e.Csv)
                + (string.IsNullOrEmpty(e.Mensaje) || e.Mensaje == e.Resultado ? "" : " · " + e.Mensaje)));
            _historialEnvios = string.Join(Environment.NewLine, lineas);
            // Redraws the detail box so it shows the history just built, whether or not a row is
            // selected.
            MostrarDetalleSeleccionado();
        }

        /// <summary>Muestra abajo el detalle del registro seleccionado en la rejilla.</summary>
        private void MostrarDetalleSeleccionado()
        {
            // Runs first so the button follows the selection even when no row is selected and the
            // method returns early.
            ActualizarBotonSubsanar();

            // With no bound row selected, the box shows only the send history.
            if (dgvEnvios.CurrentRow?.DataBoundItem is not FilaRegistroEnvio f)
            {
                txtEnvios.Text = _historialEnvios;
                return;
            }
            // Builds type, invoice and state, then each optional part only when it has a value.
            // For example, a rejected correctable alta with code and error gives a header line,
            // the error line, the correction advice from TextoSubsanacion and then the history.
            txtEnvios.Text =
                $"{f.Tipo} {f.Factura} · {f.EstadoTexto}"
                + (string.IsNullOrEmpty(f.Codigo) ? "" : " · código " + f.Codigo)
                + string.Format(T("VerifactuEnvio_Intentos", " · {0} intento(s)"), f.Intentos)
                + (string.IsNullOrEmpty(f.Csv) ? "" : " · CSV " + f.Csv)
                + (string.IsNullOrEmpty(f.FechaEnvio) ? "" : " · " + f.FechaEnvio)
                + (string.IsNullOrEmpty(f.Error) ? "" : Environment.NewLine + f.Error)
                + (string.IsNullOrEmpty(f.Marcas) ? "" : Environment.NewLine + f.Marcas
                    + (f.SustituyeA.HasValue ? string.Format(T("VerifactuEnvio_SustituyeA", " · sustituye al registro nº {0}"), f.SustituyeA) : ""))
                + (!f.Subsanable
                    ? (((f.Estado == "rechazado" || f.Estado == "aceptado_errores") && f.SustituidoPor.HasValue)
                        ? Environment.NewLine + Environment.NewLine +
                          string.Format(T("VerifactuEnvio_SustituidoPor", "Este registro ya se ha sustituido por el registro nº {0}."), f.SustituidoPor)
                        : "")
                    : Environment.NewLine + Environment.NewLine + TextoSubsanacion(f))
                + Environment.NewLine + Environment.NewLine
                + _historialEnvios;
        }

        /// <summary>Lo que hay que hacer con un registro que no se ha admitido, según el estado y el código.</summary>
        private static string TextoSubsanacion(FilaRegistroEnvio f)
        {
            if (f.Estado == "aceptado_errores")
            {
                // The time-only advice is chosen when ClasificarError puts the code in the Hora
                // class; any other code of an accepted-with-errors record gets the name-and-NIF
                // advice.
                return VerifactuSubsanacion.ClasificarError(f.Codigo) == VerifactuSubsanacion.CausaErrorAceptado.HoraRegistro
                    ? T("VerifactuEnvio_SubsanacionHora",
                        "La AEAT aceptó este registro con un error en su fecha y hora (la hora del equipo no coincidía " +
                        "con la de la AEAT). Pulse «Subsanar» para generar el mismo registro con la fecha y hora " +
                        "actuales (Subsanación S, RechazoPrevio N); no hay que corregir ningún dato. Compruebe antes " +
                        "que el reloj del equipo está en hora.")
                    : T("VerifactuEnvio_SubsanacionAceptado",
                        "La AEAT aceptó este registro con errores. «Subsanar» genera un alta nueva con la misma clave " +
                        "(Subsanación S, RechazoPrevio N) en la que solo puede corregir el nombre y el NIF del cliente, " +
                        "y con la fecha y hora actuales. Si el error es de otro dato de la factura (importes, fecha, tipo de " +
                        "IVA…) no se arregla aquí: hay que rectificar la factura (o anularla). Consulte el código " +
                        "del error en el documento de validaciones de la AEAT.");
            }
            return T("VerifactuEnvio_Subsanacion",
                "La AEAT no ha admitido este registro. Pulse «Subsanar» para generar un registro nuevo que lo " +
                "sustituye (en un alta puede corregir el nombre y el NIF del cliente solo en el registro; la factura " +
                "no cambia). Si el error está en la propia factura, rectifíquela.");
        }

        /// <summary>Solo se puede subsanar el registro seleccionado si es subsanable, hay permiso y
        /// no hay otra operación en marcha.</summary>
        private void ActualizarBotonSubsanar()
        {
            // UseWaitCursor is the busy flag: while any send, export, signing or check runs, the
            // button stays disabled even when the selection changes.
            btnSubsanar.Enabled = PermisosService.Puede("verifactu.subsanar")
                                        && !UseWaitCursor
                                        && dgvEnvios.CurrentRow?.DataBoundItem is FilaRegistroEnvio fila && fila.Subsanable;
        }

        /// <summary>Pide los datos del destinatario, genera el registro de subsanación y lo envía.</summary>
        private void Subsanar()
        {
            // Checked again here, because the row under the cursor may have changed since the
            // button was enabled.
            if (dgvEnvios.CurrentRow?.DataBoundItem is not FilaRegistroEnvio f || !f.Subsanable)
                return;
            // The permission is checked again when the button is pressed, not only when it is
            // enabled.
            if (!PermisosUi.Exigir(this, "verifactu.subsanar"))
                return;
            try
            {
                // Both stay null unless the user confirms the name and NIF dialog; the time
                // correction and the cancellation correction are called with nulls.
                string subsaNombre = null, subsaNif = null;
                // Time-error altas only need confirming, because they are resent with the same
                // data and the current date and time.
                if (f.Tipo == "Alta" && f.Estado == "aceptado_errores"
                                       && VerifactuSubsanacion.ClasificarError(f.Codigo) == VerifactuSubsanacion.CausaErrorAceptado.HoraRegistro)
                {
                    if (!UiKit.Confirmar(this, string.Format(T("VerifactuEnvio_ConfirmarSubsanarHora",
                                    "La AEAT aceptó el alta de {0} con un error en la fecha y hora del registro. Se " +
                                    "generará un alta nueva con los mismos datos y la fecha y hora actuales " +
                                    "(subsanación) y se enviará a la AEAT. ¿Continuar?"), f.Factura)))
                        return;
                }
                else if (f.Tipo == "Alta")
                {
                    // Other altas read the recipient from the original record; the dialog appears
                    // only when there is one and dest.Lleva is set, otherwise a plain confirmation
                    // is asked.
                    var dest = VerifactuSubsanacion.DestinatarioDe(f.Id);
                    if (dest != null && dest.Lleva)
                    {
                        if (!PedirDestinatario(f.Factura, dest, out subsaNombre, out subsaNif))
                            return;
                    }
                    else if (!UiKit.Confirmar(this, string.Format(T("VerifactuEnvio_ConfirmarSubsanarAlta",
                                    "Se generará un registro de alta nuevo de {0} que sustituye al rechazado y se " +
                                    "enviará a la AEAT. ¿Continuar?"), f.Factura)))
                        return;
                }
                else if (!UiKit.Confirmar(this, string.Format(T("VerifactuEnvio_ConfirmarReenviarAnulacion",
                                "Se generará un registro de anulación nuevo de {0} que sustituye al rechazado y se " +
                                "enviará a la AEAT. ¿Continuar?"), f.Factura)))
                    return;

                // Creates the replacement record and returns its number; the grid is reloaded and
                // a send is requested so it goes out without waiting.
                var nuevoId = VerifactuSubsanacion.Subsanar(f.Id, subsaNombre, subsaNif);
                Avisos.Exito(this, string.Format(T("VerifactuEnvio_Subsanado", "Registro nº {0} generado; se enviará a la AEAT."), nuevoId));
                CargarEnvios();
                VerifactuEnvioService.SolicitarEnvio();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>Diálogo mínimo de subsanación del alta: nombre y NIF del cliente como constan en
        /// el registro.</summary>
        private bool PedirDestinatario(string factura, DestinatarioRegistro dest, out string nombre, out string nif)
        {
            // The out values stay null when the dialog is cancelled, and the caller then returns
            // without correcting.
            nombre = null;
            nif = null;

            using var dlg = new Form
            {
                Text = T("VerifactuEnvio_SubsanarTitulo", "Subsanar alta") + " · " + factura,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                ClientSize = new Size(460, 190)
            };
            UiKit.Poner(dlg, new Label
            {
                Text = T("VerifactuEnvio_SubsanarTexto", "Corrija el destinatario que se enviará a la AEAT en el registro nuevo. La factura emitida no se modifica."),
                AutoSize = false, Height = 40, ForeColor = Color.DimGray
            }, 12, 10, 436);
            UiKit.Etiqueta(dlg, T("VerifactuEnvio_SubsanarNombre", "Nombre o razón social"), 12, 62);
            // Fields start from the values in the original record; null values are shown as empty
            // boxes.
            var txtNombre = UiKit.Poner(dlg, new TextBox { MaxLength = 120, Text = dest.Nombre ?? "" }, 160, 60, 288);
            UiKit.Etiqueta(dlg, "NIF", 12, 94);
            var txtNif = UiKit.Poner(dlg, new TextBox { MaxLength = 20, Text = dest.Nif ?? "" }, 160, 92, 160);
            var btnOk = UiKit.Poner(dlg, new Button { Text = T("VerifactuEnvio_SubsanarAceptar", "Subsanar y enviar"), DialogResult = DialogResult.OK }, 200, 145, 140);
            var btnCancelar = UiKit.Poner(dlg, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 348, 145, 100);
            dlg.AcceptButton = btnOk;
            dlg.CancelButton = btnCancelar;

            // Enter accepts and Esc cancels through AcceptButton and CancelButton.
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return false;
            // Values are trimmed, so a box left blank returns an empty string, not null.
            nombre = txtNombre.Text.Trim();
            nif = txtNif.Text.Trim();
            return true;
        }

        /// <summary>Da color a la columna de estado según el estado del registro.</summary>
        private void FormatearEstado(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // RowIndex below zero is the header row; only the state column is coloured.
            if (e.RowIndex < 0 || dgvEnvios.Columns[e.ColumnIndex].Name != "EstadoTexto")
                return;
            if (dgvEnvios.Rows[e.RowIndex].DataBoundItem is not FilaRegistroEnvio f) return;
            // "pendiente" and any state not listed keep the grid's default colour.
            switch (f.Estado)
            {
                case "correcto":
                    e.CellStyle.ForeColor = Color.SeaGreen;
                    break;
                case "aceptado_errores":
                    e.CellStyle.ForeColor = Color.DarkOrange;
                    break;
                case "rechazado":
                    e.CellStyle.ForeColor = Color.Crimson;
                    break;
                case "error_comunicacion":
                    e.CellStyle.ForeColor = Color.Peru;
                    break;
            }
        }

        /// <summary>
        /// Turns the busy state of the «Envíos» tab on or off; the cursor is set first because
        /// ActualizarBotonSubsanar reads UseWaitCursor.
        /// </summary>
        private void Ocupado(bool si)
        {
            UseWaitCursor = si;
            // Ending the busy state re-enables all four buttons, even when sending is inactive;
            // EnviarAsync runs CargarEnvios afterwards, which restores the enabled state that
            // depends on param.Activo.
            btnEnviar.Enabled = btnReintentar.Enabled = btnConsultar.Enabled = btnActualizar.Enabled = !si;
            if (si) btnSubsanar.Enabled = false;
            else ActualizarBotonSubsanar();
        }

        private async Task EnviarAsync(bool reintentar)
        {
            // Sending uses the stored configuration, so unsaved edits in the controls stop the
            // send instead of being silently ignored.
            if (HayCambiosSinGuardar())
            {
                Avisos.Aviso(this, T("VerifactuEnvio_GuardarAntes",
                    "Guarde antes la configuración: el envío usa la configuración guardada."));
                return;
            }
            Ocupado(true);
            try
            {
                var servicio = new VerifactuEnvioService();
                // The retry path clears the pause after the last failure before sending; the plain
                // send keeps it.
                if (reintentar) servicio.ReiniciarReintentos();
                // Task.Run unwraps the task the async lambda returns, so r is the send result and
                // the window stays responsive while it runs.
                var r = await Task.Run(() => servicio.EnviarPendientesAsync(true));
                // Only one message is shown, chosen in this order: rejections, then a
                // communication error, then a completed send, and otherwise the reason the send
                // was skipped; with rejections only the first rejection message is quoted.
                if (r.Rechazados > 0)
                    Avisos.Aviso(this, string.Format(T("VerifactuEnvio_AvisoRechazados", "VERI*FACTU: la AEAT ha rechazado {0} registro(s). {1}"),
                        r.Rechazados, r.MensajesRechazo.FirstOrDefault()));
                else if (!string.IsNullOrEmpty(r.Error))
                    Avisos.Aviso(this, T("VerifactuEnvio_AvisoError", "No se ha podido enviar; se reintentará: ") + r.Error);
                else if (r.Ejecutado)
                    Avisos.Exito(this, string.Format(T("VerifactuEnvio_AvisoHecho", "Enviado a la AEAT: {0} correcto(s), {1} con errores. Quedan {2} pendiente(s)."),
                        r.Correctos, r.ConErrores, r.Pendientes));
                else
                    Avisos.Info(this, r.MotivoOmitido);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { Ocupado(false); CargarEnvios(); }
        }

        private async Task ConsultarAsync()
        {
            if (HayCambiosSinGuardar())
            {
                Avisos.Aviso(this, T("VerifactuEnvio_GuardarAntes",
                    "Guarde antes la configuración: el envío usa la configuración guardada."));
                return;
            }
            // Year and month are read on the UI thread before the work moves to the thread pool.
            var ejercicio = dtpMesConsulta.Value.Year;
            var mes = dtpMesConsulta.Value.Month;
            Ocupado(true);
            try
            {
                var registros = await Task.Run(() => new VerifactuEnvioService().ConsultarAsync(ejercicio, mes));
                var lineas = new List<string>
                {
                    string.Format(T("VerifactuEnvio_ConsultaCabecera", "Registros que constan en la AEAT para {0:00}/{1}: {2}"),
                        mes, ejercicio, registros.Count)
                };
                lineas.AddRange(registros.Select(r =>
                    $"{r.NumSerie} · {r.FechaExpedicion} · {r.TipoFactura} · {r.ImporteTotal} · {r.Estado}"
                    + (string.IsNullOrEmpty(r.CodigoError) ? "" : " · [" + r.CodigoError + "] " + r.DescripcionError)));
                // The result replaces the detail box; selecting another row afterwards overwrites
                // it with that row's detail.
                txtEnvios.Text = string.Join(Environment.NewLine, lineas);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { Ocupado(false); }
        }

        #endregion

        #region Exportación

        private async Task ExportarAsync()
        {
            // Loads the configuration fresh, so the NIF and company names come from what is
            // stored, not from anything edited in this window.
            var cfg = ConfigManager.Cargar();
            // A missing or blank NIF stops the export before the folder is asked for; otherwise it
            // is passed through Iban.Limpiar before it goes into the filter.
            var nifCfg = string.IsNullOrWhiteSpace(cfg.datosCentro?.nif) ? null : Iban.Limpiar(cfg.datosCentro.nif);
            if (nifCfg == null)
            {
                MessageBox.Show(this, "Falta el NIF del centro (Opciones → Datos del centro).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string carpeta;
            using (var dlg = new FolderBrowserDialog
            {
                Description = "Carpeta donde guardar los registros exportados",
                UseDescriptionForTitle = true
            })
            {
                // Cancelling the folder dialog ends the export without changing anything.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                carpeta = dlg.SelectedPath;
            }

            // Every control value is read on the UI thread into the filter before Task.Run,
            // because the worker must not touch the controls.
            var filtro = new FiltroExportacionVerifactu
            {
                NifEmisor = nifCfg,
                Desde = dtpDesde.Value.Date,
                Hasta = dtpHasta.Value.Date,
                Serie = (cmbSerie.SelectedItem as UiKit.Item<string>)?.Valor,
                RefRequerimiento = string.IsNullOrWhiteSpace(txtRequerimiento.Text) ? null : txtRequerimiento.Text.Trim()
            };
            // The fiscal name is used when present; otherwise the trade name, which may itself be
            // empty.
            var nombreEmisor = !string.IsNullOrWhiteSpace(cfg.datosCentro?.nombre_fiscal)
                ? cfg.datosCentro.nombre_fiscal
                : cfg.datosCentro?.nombre_comercial;
            var sistema = VerifactuOpciones.Sistema(cfg);
            var sueltos = chkSueltos.Checked;

            // Only the export and verify buttons are disabled; the busy cursor also keeps
            // «Subsanar» disabled through ActualizarBotonSubsanar.
            btnExportar.Enabled = btnVerificar.Enabled = false;
            UseWaitCursor = true;
            try
            {
                var r = await Task.Run(() => VerifactuExportacion.Exportar(filtro, carpeta, nombreEmisor, sistema, sueltos));
                var lineas = new List<string>
                {
                    $"{r.Registros} registro(s): {r.Altas} alta(s) y {r.Anulaciones} anulación(es).",
                    "Cadena de huellas: " + (r.CadenaCorrecta ? "correcta." : "NO CORRECTA."),
                    ""
                };
                lineas.AddRange(r.ArchivosXml.Select(a => "XML: " + a));
                // Only the folder of the first loose file is shown, followed by the total count of
                // loose files.
                if (r.ArchivosFirmados.Count > 0)
                    lineas.Add($"Registros firmados sueltos ({r.ArchivosFirmados.Count}): {Path.GetDirectoryName(r.ArchivosFirmados[0])}");
                lineas.Add("CSV: " + r.ArchivoCsv);
                if (r.Avisos.Count > 0)
                {
                    lineas.Add("");
                    lineas.Add("Avisos:");
                    lineas.AddRange(r.Avisos.Select(a => "• " + a));
                }
                txtResultado.Text = string.Join(Environment.NewLine, lineas);
                // The success notice points at the CSV file.
                Avisos.ExitoArchivo(this, $"Registros VERI*FACTU exportados ({r.Registros}).", r.ArchivoCsv);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally
            {
                UseWaitCursor = false;
                btnExportar.Enabled = btnVerificar.Enabled = true;
            }
        }

        #endregion

        #region Modalidad No VERI*FACTU (firma, eventos e integridad)

        /// <summary>
        /// Disables or enables the three No VERI*FACTU buttons and sets the shared busy cursor to
        /// the opposite state, which also blocks «Subsanar» while they run.
        /// </summary>
        private void ActivarBotonesNo(bool activos)
        {
            btnFirmar.Enabled = btnEventos.Enabled = btnIntegridad.Enabled = activos;
            UseWaitCursor = !activos;
        }

        /// <summary>Contexto de las operaciones de la modalidad No VERI*FACTU; lanza si no se aplican.</summary>
        private static ContextoSistema ContextoNoVerifactu()
        {
            // The mode is taken from ContextoSistema.Actual(); the radio buttons are not looked
            // at, so an unsaved choice has no effect here.
            var ctx = ContextoSistema.Actual();
            // The exceptions are thrown inside the callers' try blocks, so UiKit.Error shows them
            // and the finally blocks re-enable the buttons.
            if (!ctx.NoVerifactu)
                throw new ReglaNegocioException(IdiomaManager.GetTexto("VerifactuNo_SoloNoVerifactu",
                    "La firma y el registro de eventos son propios de la modalidad No VERI*FACTU. Elija esa modalidad y pulse «Guardar»."));
            if (string.IsNullOrWhiteSpace(ctx.NifEmisor))
                throw new ReglaNegocioException("Falta el NIF del centro (Opciones → Datos del centro).");
            return ctx;
        }

        /// <summary>Firma con el certificado configurado los registros de facturación y de
        /// evento pendientes de firma.</summary>
        private async Task FirmarPendientesAsync()
        {
            ActivarBotonesNo(false);
            try
            {
                var ctx = ContextoNoVerifactu();
                // Signing runs on the thread pool with the context taken on the UI thread.
                var r = await Task.Run(() => FirmaRegistrosService.FirmarPendientesConfigurado(ctx));
                var lineas = new List<string>
                {
                    $"Firmados: {r.RegistrosFirmados} registro(s) de facturación y {r.EventosFirmados} de evento.",
                    $"Pendientes de firma: {r.Pendientes}."
                };
                // Any reason the service gives, for example about the certificate, is added under
                // the counts.
                if (!string.IsNullOrEmpty(r.Motivo))
                    lineas.Add(r.Motivo);
                txtResultado.Text = string.Join(Environment.NewLine, lineas);
                // Success only when nothing is left pending; otherwise a warning points to the
                // certificate.
                if (r.Pendientes == 0)
                    Avisos.Exito(this, T("VerifactuNo_FirmaCompleta", "Todos los registros están firmados."));
                else
                    Avisos.Aviso(this, T("VerifactuNo_FirmaIncompleta", "Quedan registros pendientes de firma. Revise el certificado."));
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { ActivarBotonesNo(true); }
        }

        /// <summary>Exporta el registro de eventos del periodo elegido al XML EventosSIF de la AEAT.</summary>
        private async Task ExportarEventosAsync()
        {
            ActivarBotonesNo(false);
            try
            {
                // The context is checked before the folder dialog, so the wrong mode fails without
                // asking for a folder.
                var ctx = ContextoNoVerifactu();
                string carpeta;
                using (var dlg = new FolderBrowserDialog
                {
                    Description = "Carpeta donde guardar el registro de eventos",
                    UseDescriptionForTitle = true
                })
                {
                    // This return sits inside the try, so the finally still re-enables the buttons
                    // when the dialog is cancelled.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    carpeta = dlg.SelectedPath;
                }
                // The dates and the checkbox are read before Task.Run, on the UI thread.
                var desde = dtpDesde.Value.Date;
                var hasta = dtpHasta.Value.Date;
                var sueltos = chkSueltos.Checked;
                var r = await Task.Run(() => RegistroEventosService.ExportarEventos(ctx, desde, hasta, carpeta, sueltos));
                var lineas = new List<string>
                {
                    $"{r.Eventos} evento(s) exportados.",
                    "XML: " + r.Archivo
                };
                if (r.ArchivosFirmados.Count > 0)
                    lineas.Add($"Eventos firmados sueltos ({r.ArchivosFirmados.Count}): {Path.GetDirectoryName(r.ArchivosFirmados[0])}");
                // Events that are not signed are still exported; the warning only lists how many.
                if (r.SinFirmar > 0)
                    lineas.Add($"Aviso: {r.SinFirmar} evento(s) están pendientes de firma; fírmelos antes de entregarlos.");
                txtResultado.Text = string.Join(Environment.NewLine, lineas);
                Avisos.ExitoArchivo(this, $"Registro de eventos exportado ({r.Eventos}).", r.Archivo);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { ActivarBotonesNo(true); }
        }

        /// <summary>Comprueba los registros de facturación y de evento y anota el resultado en el
        /// registro de eventos.</summary>
        private async Task ComprobarIntegridadAsync()
        {
            ActivarBotonesNo(false);
            try
            {
                var ctx = ContextoNoVerifactu();
                // The check also writes its result to the event log, so running it adds an event
                // each time.
                var r = await Task.Run(() => RegistroEventosService.ComprobarYRegistrar(ctx));
                var lineas = new List<string>
                {
                    $"Registros de facturación: {r.RegistrosFacturacion} ({r.RegistrosFirmados} firmados, {r.RegistrosPendientesFirma} pendientes de firma).",
                    $"Registros de evento: {r.RegistrosEvento} ({r.EventosFirmados} firmados, {r.EventosPendientesFirma} pendientes de firma).",
                    r.Correcta ? "No se han detectado anomalías." : "ANOMALÍAS DETECTADAS (quedan anotadas en el registro de eventos):"
                };
                // At most 50 anomalies are listed, billing-record anomalies first: with 40 of
                // those and 30 event anomalies, all 40 and the first 10 event ones are shown.
                lineas.AddRange(r.AnomaliasRegistros.Concat(r.AnomaliasEventos).Take(50)
                    .Select(a => "• [" + a.Tipo + "] " + a.Detalle));
                txtResultado.Text = string.Join(Environment.NewLine, lineas);
                // The notice depends only on r.Correcta, not on how many anomalies are listed.
                if (r.Correcta)
                    Avisos.Exito(this, T("VerifactuNo_IntegridadCorrecta", "Integridad correcta."));
                else
                    Avisos.Aviso(this, T("VerifactuNo_IntegridadAnomalias", "Se han detectado anomalías. Revise el detalle."));
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { ActivarBotonesNo(true); }
        }

        /// <summary>
        /// Runs synchronously on the UI thread; while it runs the window does not respond and no
        /// busy state is set.
        /// </summary>
        private void VerificarCadena()
        {
            try
            {
                // Returns whether the chain is valid, how many records were checked and a
                // description of the first failing record.
                var (ok, registros, primeraFallida) = VerifactuService.VerificarCadena();
                if (ok)
                    Avisos.Info(this, $"Cadena de huellas correcta ({registros} registros).");
                else
                    MessageBox.Show(this, "La cadena de huellas NO es correcta.\n\n" + primeraFallida,
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        #endregion
    }
}
