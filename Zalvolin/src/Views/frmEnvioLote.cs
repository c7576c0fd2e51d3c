/*
 * Batch SMS or email window over EnvioLoteService. The user picks a group (debtors, passes, an
 * activity, all active clients or a hand-made list), the channel and a template with markers.
 * «Vista previa» runs Candidatos and VistaPrevia on a worker thread, asks the SMS balance for SMS,
 * and turns the preview into a LoteEnvio with CrearLote: the grid shows that lote, so excluded
 * clients appear as Omitido rows with their reason. «Enviar» sends the pending items through
 * EnviarAsync at the chosen rate, with progress, cancel, the service's stop after repeated
 * failures, and a retry of the failed ones. «Informe» writes InformeResultado as a PDF. Any change
 * to the group, channel or text drops the preview, so what is sent is always what was previewed.
 */
using System.Threading;
using System.Threading.Tasks;
using FontAwesome.Sharp;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Sms;

namespace Zalvolin.Views;

/// <summary>
/// Envío en lote de SMS o email a un grupo de clientes: vista previa con las exclusiones y su
/// motivo, envío a ritmo regular que se puede cancelar, reintento de los fallidos e informe.
/// </summary>
public class frmEnvioLote : FormBase
{
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Checked in two places: at construction, to enable or disable the send and retry buttons, and
    /// again in Enviar, just before anything goes out.
    /// </summary>
    private const string Permiso = "comunicaciones.lote";

    /// <summary>
    /// One service for the whole life of the window. The preview uses it on a worker thread and the
    /// send uses it from EnviarAsync, but the _calculando and _enviando flags keep the two from
    /// running at the same time.
    /// </summary>
    private readonly EnvioLoteService _svc = new();

    // --- grupo ---
    private readonly ComboBox cmbGrupo, cmbActividad;
    /// <summary>
    /// Criterios reads every group control, whether or not it is visible. MostrarGrupo only hides
    /// the ones that do not belong to the chosen group.
    /// </summary>
    private readonly NumericUpDown numMinimo;
    private readonly CheckBox chkVencidas, chkPorCaducar, chkAgotados, chkBajas;
    private readonly DateTimePicker dtpReferencia;
    private readonly Label lblMinimo, lblReferencia, lblActividad, lblLista;
    private readonly Button btnAnadirCliente, btnVaciarLista;

    // --- canal y mensaje ---
    private readonly RadioButton rbSms, rbEmail;
    /// <summary>
    /// The first item of cmbMarcador is a prompt, not a marker. InsertarMarcador acts only on
    /// UiKit.Item&lt;string&gt; entries and puts the index back to 0 after each insertion.
    /// </summary>
    private readonly ComboBox cmbPlantilla, cmbMarcador;
    private readonly CheckBox chkComercial, chkGsm7;
    private readonly NumericUpDown numRitmo;
    private readonly Label lblContador;
    private readonly Panel pnlAsunto;
    /// <summary>
    /// txtMensaje is read-only. MostrarMensaje fills it with the personalised message, or the
    /// exclusion reason, of the row selected in the grid.
    /// </summary>
    private readonly TextBox txtAsunto, txtTexto, txtMensaje;

    // --- resultado ---
    private readonly DataGridView dg;
    private readonly Label lblResumen;
    private readonly ProgressBar barraProgreso;
    private readonly IconButton btnVista, btnEnviar, btnCancelar, btnReintentar, btnInforme;

    /// <summary>Los clientes de la lista a mano (grupo «Lista de clientes»).</summary>
    private readonly List<int> _lista = new();

    /// <summary>La plantilla predefinida puesta en pantalla: si el texto sigue igual, se puede cambiar sin preguntar.</summary>
    private PlantillaLote? _cargada;

    /// <summary>El campo (asunto o texto) donde se inserta el marcador elegido.</summary>
    private TextBox _campoMarcador;

    /// <summary>La vista previa vigente y el lote que sale de ella; null si algo ha cambiado desde entonces.</summary>
    private VistaPreviaLote? _vista;
    /// <summary>
    /// _lote is built from _vista by CrearLote, and the grid is bound to its items. While a send
    /// runs, the send works on this same object, and the grid is only redrawn with Invalidate,
    /// never rebound.
    /// </summary>
    private LoteEnvio? _lote;

    /// <summary>
    /// A new source is created for each send and disposed in that send's finally block. Both the
    /// cancel button and AlCerrar cancel it, and the token reaches EnviarAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// _enviando and _calculando stop repeated clicks from starting a second preview or send while
    /// one is running. _cargando silences Invalidar and CambiarPlantilla while the constructor sets
    /// the starting values.
    /// </summary>
    private bool _enviando, _calculando, _cargando;
    private readonly bool _puedeEnviar;
    /// <summary>
    /// True only when the window is opened with ready-made criteria; the Shown handler then
    /// computes the preview by itself.
    /// </summary>
    private readonly bool _previaAlAbrir;

    /// <summary>
    /// Without criteria, the group falls back to Morosos in Seleccionar, and no preview is computed
    /// when the window appears.
    /// </summary>
    public frmEnvioLote() : this(null, PlantillaMensaje.RecordatorioDeuda) { }

    /// <summary>Abre el envío con el grupo y la plantilla ya elegidos, y calcula la vista previa al mostrarse.</summary>
    public frmEnvioLote(CriteriosLote? criterios, PlantillaMensaje plantilla)
    {
        // Set first and cleared only just before the final Invalidar, so that setting starting
        // values cannot drop a preview or ask about replacing the text.
        _cargando = true;
        _previaAlAbrir = criterios != null;
        Text = T("EnvioLote_Titulo", "Envío en lote (SMS y email)");
        ClientSize = new Size(1100, 700);
        MinimumSize = new Size(860, 520);

        // ------------------------------------------------------------ barra
        var barra = UiKit.BarraHerramientas();
        // The async handlers await methods that catch their own errors and show them, so no
        // exception escapes to the button event.
        btnVista = UiKit.BotonBarra(barra, IconChar.Search, T("EnvioLote_VistaPrevia", "Vista previa"), async (s, e) => await CalcularVistaPrevia(), 120);
        btnEnviar = UiKit.BotonBarra(barra, IconChar.PaperPlane, T("EnvioLote_Enviar", "Enviar…"), async (s, e) => await Enviar(false), 105);
        // Cancel only signals the token. The send stops when EnviarAsync notices it, and the work
        // after its await runs as usual.
        btnCancelar = UiKit.BotonBarra(barra, IconChar.Ban, T("EnvioLote_Cancelar", "Cancelar envío"), (s, e) => _cts?.Cancel(), 130);
        btnReintentar = UiKit.BotonBarra(barra, IconChar.RotateLeft, T("EnvioLote_Reintentar", "Reintentar fallidos"), async (s, e) => await Enviar(true), 150);
        btnInforme = UiKit.BotonBarra(barra, IconChar.FilePdf, T("EnvioLote_Informe", "Informe"), (s, e) => Informe(), 100);
        UiKit.BotonBarra(barra, IconChar.Xmark, T("Cerrar", "Cerrar"), (s, e) => Close(), 90);
        // Only the result for the send button is kept. ActualizarBotones uses that one value to
        // gate both send and retry.
        _puedeEnviar = PermisosUi.Aplicar(btnEnviar, Permiso);
        PermisosUi.Aplicar(btnReintentar, Permiso);

        // ------------------------------------------------------------ grupo
        var pnlGrupo = UiKit.PanelFiltros();
        UiKit.Fila(pnlGrupo, new Label { Text = T("EnvioLote_Grupo", "Enviar a") });
        cmbGrupo = UiKit.Fila(pnlGrupo, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 230);
        cmbGrupo.Items.AddRange(new object[]
        {
            new UiKit.Item<FiltroLote>(T("EnvioLote_Morosos", "Clientes con deuda pendiente"), FiltroLote.Morosos),
            new UiKit.Item<FiltroLote>(T("EnvioLote_Bonos", "Bonos por caducar o agotados"), FiltroLote.Bonos),
            new UiKit.Item<FiltroLote>(T("EnvioLote_Actividad", "Alumnos de una actividad"), FiltroLote.Actividad),
            new UiKit.Item<FiltroLote>(T("EnvioLote_Activos", "Todos los clientes activos"), FiltroLote.Activos),
            new UiKit.Item<FiltroLote>(T("EnvioLote_Manual", "Una lista de clientes"), FiltroLote.Manual),
        });
        lblMinimo = UiKit.Fila(pnlGrupo, new Label { Text = T("EnvioLote_DeudaMinima", "Deuda mínima") });
        // The minimum of 0.01 means the debt threshold can never be zero. Incoming criteria are
        // clamped to this range further down, because setting a NumericUpDown Value outside
        // Minimum and Maximum throws.
        numMinimo = UiKit.Fila(pnlGrupo, new NumericUpDown { DecimalPlaces = 2, Minimum = 0.01m, Maximum = 1_000_000m, Value = 0.01m, Increment = 10 }, 90);
        chkVencidas = UiKit.Fila(pnlGrupo, new CheckBox { Text = T("EnvioLote_SoloVencidas", "Solo facturas vencidas"), AutoSize = true, Checked = true });
        chkPorCaducar = UiKit.Fila(pnlGrupo, new CheckBox { Text = T("EnvioLote_PorCaducar", "Por caducar"), AutoSize = true, Checked = true });
        chkAgotados = UiKit.Fila(pnlGrupo, new CheckBox { Text = T("EnvioLote_Agotados", "Agotados"), AutoSize = true, Checked = true });
        lblReferencia = UiKit.Fila(pnlGrupo, new Label { Text = T("EnvioLote_AFecha", "A fecha") });
        dtpReferencia = UiKit.Fila(pnlGrupo, new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today }, 110);
        lblActividad = UiKit.Fila(pnlGrupo, new Label { Text = T("EnvioLote_LaActividad", "Actividad") });
        cmbActividad = UiKit.Fila(pnlGrupo, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 220);
        btnAnadirCliente = UiKit.Fila(pnlGrupo, new Button { Text = T("EnvioLote_AnadirCliente", "Añadir cliente…") });
        btnVaciarLista = UiKit.Fila(pnlGrupo, new Button { Text = T("EnvioLote_VaciarLista", "Vaciar lista") });
        lblLista = UiKit.Fila(pnlGrupo, new Label { ForeColor = Color.DimGray });
        chkBajas = UiKit.Fila(pnlGrupo, new CheckBox { Text = T("EnvioLote_IncluirBajas", "Incluir clientes de baja"), AutoSize = true });
        btnAnadirCliente.Click += (s, e) => AnadirCliente();
        // The hand-made list is the whole recipient set of the Manual group, so emptying it must
        // also drop the preview.
        btnVaciarLista.Click += (s, e) => { _lista.Clear(); MostrarLista(); Invalidar(); };

        // ------------------------------------------------------------ canal y plantilla
        var pnlCanal = UiKit.PanelFiltros();
        UiKit.Fila(pnlCanal, new Label { Text = T("EnvioLote_Canal", "Por") });
        rbSms = UiKit.Fila(pnlCanal, new RadioButton { Text = "SMS", AutoSize = true, Checked = true });
        rbEmail = UiKit.Fila(pnlCanal, new RadioButton { Text = "Email", AutoSize = true });
        UiKit.Fila(pnlCanal, new Label { Text = T("EnvioLote_Plantilla", "Mensaje") });
        cmbPlantilla = UiKit.Fila(pnlCanal, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 200);
        cmbPlantilla.Items.AddRange(new object[]
        {
            new UiKit.Item<PlantillaMensaje>(T("EnvioLote_PlRecordatorio", "Recordatorio de deuda"), PlantillaMensaje.RecordatorioDeuda),
            new UiKit.Item<PlantillaMensaje>(T("EnvioLote_PlBonos", "Aviso de bono"), PlantillaMensaje.BonoPorCaducar),
            new UiKit.Item<PlantillaMensaje>(T("EnvioLote_PlBienvenida", "Bienvenida"), PlantillaMensaje.Bienvenida),
            new UiKit.Item<PlantillaMensaje>(T("EnvioLote_PlLibre", "Mensaje libre"), PlantillaMensaje.Libre),
        });
        chkComercial = UiKit.Fila(pnlCanal, new CheckBox { Text = T("EnvioLote_Comercial", "Comunicación comercial (solo a quien la acepta)"), AutoSize = true });
        chkGsm7 = UiKit.Fila(pnlCanal, new CheckBox { Text = T("EnvioLote_Gsm7", "Adaptar a GSM-7 (SMS más baratos)"), AutoSize = true, Checked = true });
        UiKit.Fila(pnlCanal, new Label { Text = T("EnvioLote_Ritmo", "Envíos por segundo") });
        numRitmo = UiKit.Fila(pnlCanal, new NumericUpDown
        {
            DecimalPlaces = 1, Increment = 0.5m,
            Minimum = (decimal)EnvioLoteService.RitmoMinimo, Maximum = (decimal)EnvioLoteService.RitmoMaximo,
        }, 70);
        // The saved rate is assigned only after Minimum and Maximum are set from the service's
        // limits.
        numRitmo.Value = (decimal)_svc.RitmoConfigurado();

        // ------------------------------------------------------------ editor del mensaje
        var editor = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        pnlAsunto = new Panel { Dock = DockStyle.Top, Height = 30 };
        UiKit.Etiqueta(pnlAsunto, T("EnvioLote_Asunto", "Asunto"), 0, 2);
        txtAsunto = UiKit.Poner(pnlAsunto, new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right }, 60, 2, 300);
        // Keeps the subject box filling the rest of the panel to the right of its label, never
        // narrower than 100 px. For example, a panel 500 px wide gives a box 438 px wide.
        pnlAsunto.Resize += (s, e) => txtAsunto.Width = Math.Max(100, pnlAsunto.ClientSize.Width - 62);
        txtTexto = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
        var pnlPie = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
        cmbMarcador = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        cmbMarcador.Items.Add(T("EnvioLote_InsertarMarcador", "Insertar marcador…"));
        // Each entry shows the marker together with its description, but carries only the marker.
        // That marker is what InsertarMarcador writes into the text.
        foreach (var (marcador, texto) in EnvioLoteService.Marcadores)
            cmbMarcador.Items.Add(new UiKit.Item<string>(marcador + "  " + texto, marcador));
        cmbMarcador.SelectedIndex = 0;
        cmbMarcador.SelectedIndexChanged += (s, e) => InsertarMarcador();
        lblContador = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(10, 6, 3, 3) };
        pnlPie.Controls.Add(cmbMarcador);
        pnlPie.Controls.Add(lblContador);
        // Docking runs from the last control added, so pnlAsunto takes the top and pnlPie the
        // bottom before txtTexto fills whatever space is left.
        editor.Controls.Add(txtTexto);
        editor.Controls.Add(pnlPie);
        editor.Controls.Add(pnlAsunto);
        // _campoMarcador follows whichever of the two fields was entered last, starting with the
        // body. MostrarCanal moves it back to the body when SMS has no subject.
        _campoMarcador = txtTexto;
        txtAsunto.Enter += (s, e) => _campoMarcador = txtAsunto;
        txtTexto.Enter += (s, e) => _campoMarcador = txtTexto;

        // ------------------------------------------------------------ destinatarios
        dg = UiKit.Rejilla(true);
        dg.Columns.AddRange(
            UiKit.Col(nameof(ElementoLote.Cliente), T("EnvioLote_ColCliente", "Cliente"), 160),
            UiKit.Col(nameof(ElementoLote.Destino), T("EnvioLote_ColDestino", "Destino"), 140),
            UiKit.Col(nameof(ElementoLote.EstadoMostrar), T("EnvioLote_ColEstado", "Estado"), 90),
            UiKit.Col(nameof(ElementoLote.Motivo), T("EnvioLote_ColMotivo", "Motivo"), 220, rellenar: true),
            UiKit.Col(nameof(ElementoLote.Segmentos), "SMS", 45, derecha: true),
            UiKit.Col(nameof(ElementoLote.Referencia), T("EnvioLote_ColReferencia", "Referencia"), 90));
        dg.Columns[nameof(ElementoLote.Motivo)].MinimumWidth = 160;
        dg.CellFormatting += (s, e) =>
        {
            // Row index −1 is the header. Each data row is coloured by the state of its bound
            // ElementoLote, so redrawing the grid is enough to show changes made during the send.
            if (e.RowIndex >= 0 && dg.Rows[e.RowIndex].DataBoundItem is ElementoLote el)
                e.CellStyle.ForeColor = el.Estado switch
                {
                    EstadoElementoLote.Omitido => Color.Gray,
                    EstadoElementoLote.Error => Color.Firebrick,
                    EstadoElementoLote.Enviado => Color.SeaGreen,
                    EstadoElementoLote.Simulado => Color.DarkOrange,
                    _ => SystemColors.WindowText
                };
        };
        dg.SelectionChanged += (s, e) => MostrarMensaje();
        txtMensaje = new TextBox
        {
            Dock = DockStyle.Bottom, Height = 120, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window
        };
        var lblMensaje = new Label
        {
            Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(2, 4, 0, 0),
            Text = T("EnvioLote_MensajeDe", "Mensaje del destinatario seleccionado:")
        };
        var pnlDestinatarios = new Panel { Dock = DockStyle.Fill };
        // Same reverse docking order: txtMensaje sits at the very bottom, its caption above it,
        // and the grid fills the rest.
        pnlDestinatarios.Controls.Add(dg);
        pnlDestinatarios.Controls.Add(lblMensaje);
        pnlDestinatarios.Controls.Add(txtMensaje);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
        split.Panel1.Controls.Add(editor);
        split.Panel2.Controls.Add(pnlDestinatarios);
        // The splitter is placed on Load, when the real width is known: two fifths of the width,
        // but at least 200. At 1100 px that is 440. If the value is refused with
        // InvalidOperationException, the default position stays.
        Load += (s, e) => { try { split.SplitterDistance = Math.Max(200, split.Width * 2 / 5); } catch (InvalidOperationException) { } };

        // ------------------------------------------------------------ pie
        lblResumen = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 96, Padding = new Padding(8, 4, 8, 0) };
        barraProgreso = new ProgressBar { Dock = DockStyle.Bottom, Height = 16, Visible = false };

        // Docking runs from the last control added: the bar on top, then the group and the
        // channel rows; the progress bar at the very bottom with the summary over it.
        Controls.Add(split);
        Controls.Add(lblResumen);
        Controls.Add(barraProgreso);
        Controls.Add(pnlCanal);
        Controls.Add(pnlGrupo);
        Controls.Add(barra);

        // ------------------------------------------------------------ valores de partida
        CargarActividades(criterios?.ActividadId);
        if (criterios != null)
        {
            // The amount is clamped into the box's range. For example, an ImporteMinimo of 0
            // becomes 0.01 instead of throwing.
            numMinimo.Value = Math.Min(numMinimo.Maximum, Math.Max(numMinimo.Minimum, criterios.ImporteMinimo));
            chkVencidas.Checked = criterios.SoloVencidas;
            chkPorCaducar.Checked = criterios.BonosPorCaducar;
            chkAgotados.Checked = criterios.BonosAgotados;
            chkBajas.Checked = criterios.IncluirBajas;
            if (criterios.Referencia.HasValue) dtpReferencia.Value = criterios.Referencia.Value.Date;
            // Distinct keeps the list free of repeats, the same rule AnadirCliente follows for
            // clients added one by one.
            if (criterios.ClienteIds != null) _lista.AddRange(criterios.ClienteIds.Distinct());
        }
        // These selections happen before the change handlers below are attached, so they fire none
        // of them. CargarPlantilla then loads the text for this template and the default SMS
        // channel.
        Seleccionar(cmbGrupo, criterios?.Filtro ?? FiltroLote.Morosos);
        Seleccionar(cmbPlantilla, plantilla);
        MostrarLista();
        CargarPlantilla();

        // ------------------------------------------------------------ eventos
        cmbGrupo.SelectedIndexChanged += (s, e) => { MostrarGrupo(); SugerirPlantilla(); Invalidar(); };
        cmbPlantilla.SelectedIndexChanged += (s, e) => { CambiarPlantilla(); Invalidar(); };
        // The two radio buttons share a container, so switching in either direction changes
        // rbSms.Checked, and this one handler covers both ways. A text the user has edited
        // survives the switch; an untouched one is replaced by the other channel's version.
        rbSms.CheckedChanged += (s, e) => { MostrarCanal(); CargarPlantilla(soloSiSinTocar: true); Invalidar(); };
        numMinimo.ValueChanged += (s, e) => Invalidar();
        dtpReferencia.ValueChanged += (s, e) => Invalidar();
        cmbActividad.SelectedIndexChanged += (s, e) => Invalidar();
        // Only chkGsm7 changes the count, but all the checkboxes share one handler. Contar is
        // cheap, and any of them can change who receives what.
        foreach (var c in new[] { chkVencidas, chkPorCaducar, chkAgotados, chkBajas, chkComercial, chkGsm7 })
            c.CheckedChanged += (s, e) => { Contar(); Invalidar(); };
        txtAsunto.TextChanged += (s, e) => Invalidar();
        txtTexto.TextChanged += (s, e) => { Contar(); Invalidar(); };
        FormClosing += AlCerrar;
        // The preview runs only after the window is visible, so the wait cursor and the
        // "Calculando…" text can be seen.
        Shown += async (s, e) => { if (_previaAlAbrir) await CalcularVistaPrevia(); };

        MostrarGrupo();
        MostrarCanal();
        // The final Invalidar writes the "press preview" prompt and sets the first state of the
        // buttons.
        _cargando = false;
        Invalidar();
    }

    // ================================================================ lectura de la pantalla

    private CanalLote Canal => rbSms.Checked ? CanalLote.Sms : CanalLote.Email;

    /// <summary>
    /// With nothing selected, the group falls back to Morosos and the template to Libre.
    /// </summary>
    private FiltroLote Grupo => (cmbGrupo.SelectedItem as UiKit.Item<FiltroLote>)?.Valor ?? FiltroLote.Morosos;

    private PlantillaMensaje TipoPlantilla => (cmbPlantilla.SelectedItem as UiKit.Item<PlantillaMensaje>)?.Valor ?? PlantillaMensaje.Libre;

    /// <summary>
    /// Called on the UI thread, and its result is handed to the worker, because the controls must
    /// not be read from another thread.
    /// </summary>
    private CriteriosLote Criterios() => new()
    {
        Filtro = Grupo,
        Referencia = dtpReferencia.Value.Date,
        ImporteMinimo = numMinimo.Value,
        SoloVencidas = chkVencidas.Checked,
        BonosPorCaducar = chkPorCaducar.Checked,
        BonosAgotados = chkAgotados.Checked,
        ActividadId = (cmbActividad.SelectedItem as UiKit.Item<int>)?.Valor,
        IncluirBajas = chkBajas.Checked,
        // La lista solo acota en su grupo: en los demás, null es «sin acotar».
        ClienteIds = Grupo == FiltroLote.Manual ? _lista.ToList() : null,
    };

    /// <summary>
    /// The subject is kept only for email, and the GSM-7 adaptation only for SMS. The text goes
    /// through the same ContadorSms.Normalizar that SinTocar and Contar use.
    /// </summary>
    private PlantillaLote Plantilla() => new()
    {
        Tipo = TipoPlantilla,
        Asunto = Canal == CanalLote.Email ? txtAsunto.Text.Trim() : null,
        Texto = ContadorSms.Normalizar(txtTexto.Text),
        Comercial = chkComercial.Checked,
        AdaptarGsm7 = Canal == CanalLote.Sms && chkGsm7.Checked,
    };

    /// <summary>
    /// Selects the first item whose value is equal to the one given. If none matches, the current
    /// choice stays, and the first item is taken only when nothing was selected. For example, an
    /// activity id missing from the list leaves the first activity selected.
    /// </summary>
    private static void Seleccionar<TValor>(ComboBox cmb, TValor valor)
    {
        for (int i = 0; i < cmb.Items.Count; i++)
            if (cmb.Items[i] is UiKit.Item<TValor> it && EqualityComparer<TValor>.Default.Equals(it.Valor, valor))
            {
                cmb.SelectedIndex = i;
                return;
            }
        if (cmb.Items.Count > 0 && cmb.SelectedIndex < 0) cmb.SelectedIndex = 0;
    }

    // ================================================================ grupo

    private void CargarActividades(int? seleccionar)
    {
        // If the activities cannot be read, the error is logged and the box stays empty.
        // ActividadId is then null in Criterios.
        try
        {
            foreach (var a in ActividadesRepository.GetAll(true).OrderBy(a => a.Nombre, StringComparer.CurrentCultureIgnoreCase))
                cmbActividad.Items.Add(new UiKit.Item<int>(a.Nombre ?? ("#" + a.Id), a.Id));
        }
        catch (Exception ex) { Logger.Escribir("Envío en lote: actividades: " + ex.Message); }
        if (seleccionar.HasValue) Seleccionar(cmbActividad, seleccionar.Value);
        else if (cmbActividad.Items.Count > 0) cmbActividad.SelectedIndex = 0;
    }

    /// <summary>Enseña solo los filtros del grupo elegido.</summary>
    private void MostrarGrupo()
    {
        var g = Grupo;
        // This sets visibility only: values in hidden controls are kept and still read by
        // Criterios.
        lblMinimo.Visible = numMinimo.Visible = chkVencidas.Visible = g == FiltroLote.Morosos;
        chkPorCaducar.Visible = chkAgotados.Visible = g == FiltroLote.Bonos;
        lblReferencia.Visible = dtpReferencia.Visible = g is FiltroLote.Morosos or FiltroLote.Bonos;
        lblActividad.Visible = cmbActividad.Visible = g == FiltroLote.Actividad;
        btnAnadirCliente.Visible = btnVaciarLista.Visible = lblLista.Visible = g == FiltroLote.Manual;
    }

    private void AnadirCliente()
    {
        var c = BuscadorClientes.Elegir(this, T("EnvioLote_AnadirCliente", "Añadir cliente…"));
        if (c == null) return;
        // Adding a client who is already in the list changes nothing in it, but the label and the
        // preview are still refreshed.
        if (!_lista.Contains(c.Id)) _lista.Add(c.Id);
        MostrarLista();
        Invalidar();
    }

    private void MostrarLista()
        => lblLista.Text = string.Format(T("EnvioLote_EnLaLista", "{0} cliente(s) en la lista"), _lista.Count);

    // ================================================================ canal y plantilla

    private void MostrarCanal()
    {
        bool sms = Canal == CanalLote.Sms;
        pnlAsunto.Visible = !sms;
        chkGsm7.Visible = sms;
        // SMS has no subject, so the marker target moves back to the body and the hidden box
        // receives nothing.
        if (sms && _campoMarcador == txtAsunto) _campoMarcador = txtTexto;
        Contar();
    }

    /// <summary>Si el asunto y el texto son aún los de la plantilla predefinida puesta.</summary>
    private bool SinTocar()
        => _cargada == null
           || (ContadorSms.Normalizar(txtTexto.Text) == ContadorSms.Normalizar(_cargada.Texto)
               && (Canal != CanalLote.Email || txtAsunto.Text == (_cargada.Asunto ?? "")));

    /// <summary>Pone el texto de partida de la plantilla y canal elegidos.</summary>
    private void CargarPlantilla(bool soloSiSinTocar = false)
    {
        // With soloSiSinTocar, text the user has edited is kept. Otherwise it is overwritten with
        // the predefined text.
        if (soloSiSinTocar && !SinTocar()) return;
        var p = EnvioLoteService.PlantillaPredefinida(TipoPlantilla, Canal);
        txtAsunto.Text = p.Asunto ?? "";
        // A multiline TextBox breaks lines only on CRLF, so the template's bare line feeds are
        // widened to CRLF.
        txtTexto.Text = (p.Texto ?? "").Replace("\n", "\r\n");
        chkComercial.Checked = p.Comercial;
        // _cargada remembers the text that was loaded, so SinTocar can later tell whether the user
        // has edited it.
        _cargada = p;
        Contar();
    }

    /// <summary>Al elegir otra plantilla, su texto sustituye al escrito (preguntando si se había cambiado).</summary>
    private void CambiarPlantilla()
    {
        // During construction the chosen template is loaded directly by the constructor, so no
        // question is asked.
        if (_cargando) return;
        // The question is asked only when the text differs from the loaded template. If the user
        // says no, the text is kept but the newly selected type stays.
        if (!SinTocar() && !UiKit.Confirmar(this, T("EnvioLote_SustituirTexto", "¿Sustituir el texto escrito por el de la plantilla elegida?")))
        {
            // The chosen type still counts (it decides the exclusions), only the text is kept.
            _cargada = null;
            return;
        }
        CargarPlantilla();
    }

    /// <summary>Con el texto sin tocar, el grupo sugiere su plantilla (deuda → recordatorio, bonos → aviso de bono).</summary>
    private void SugerirPlantilla()
    {
        // Only an untouched text lets the group change the template. For example, switching to
        // Bonos selects BonoPorCaducar. Switching to Actividad while RecordatorioDeuda is selected
        // gives Libre.
        if (!SinTocar()) return;
        var sugerida = Grupo switch
        {
            FiltroLote.Morosos => PlantillaMensaje.RecordatorioDeuda,
            FiltroLote.Bonos => PlantillaMensaje.BonoPorCaducar,
            _ => TipoPlantilla is PlantillaMensaje.RecordatorioDeuda or PlantillaMensaje.BonoPorCaducar ? PlantillaMensaje.Libre : TipoPlantilla,
        };
        // SinTocar was already true here, so the CambiarPlantilla fired by this selection loads
        // the new text without asking.
        if (sugerida != TipoPlantilla) Seleccionar(cmbPlantilla, sugerida);
    }

    private void InsertarMarcador()
    {
        if (cmbMarcador.SelectedItem is not UiKit.Item<string> it) return;
        // With SMS the subject is hidden, so the marker always goes into the body.
        var campo = Canal == CanalLote.Email ? _campoMarcador : txtTexto;
        // SelectedText replaces the current selection, or inserts at the caret when nothing is
        // selected.
        campo.SelectedText = it.Valor;
        // Going back to the prompt fires this handler again, but the prompt is a plain string, so
        // the type check at the top returns straight away.
        cmbMarcador.SelectedIndex = 0;
        campo.Focus();
    }

    /// <summary>Caracteres y SMS del texto tal como está escrito (los marcadores cambian su longitud por cliente).</summary>
    private void Contar()
    {
        if (Canal != CanalLote.Sms) { lblContador.Text = ""; return; }
        // The count follows the same steps the send uses: normalise, trim and, if ticked, adapt to
        // GSM-7. The markers are left unreplaced, so each client's real length can differ.
        string texto = ContadorSms.Normalizar(txtTexto.Text).Trim();
        if (chkGsm7.Checked) texto = ContadorSms.AdaptarAGsm7(texto);
        var r = ContadorSms.Contar(texto);
        lblContador.Text = string.Format(T("EnvioLote_Contador", "{0} caracteres · {1} SMS ({2}) sin sustituir los marcadores"),
            r.Caracteres, r.Segmentos, r.Codificacion == CodificacionSms.Gsm7 ? "GSM-7" : "Unicode");
    }

    // ================================================================ vista previa

    /// <summary>Algo ha cambiado: la vista previa ya no vale y hay que repetirla antes de enviar.</summary>
    private void Invalidar()
    {
        // During construction nothing is valid yet. During a send the grid must keep showing the
        // lote being sent.
        if (_cargando || _enviando) return;
        _vista = null;
        _lote = null;
        dg.DataSource = null;
        txtMensaje.Text = "";
        lblResumen.ForeColor = Color.DimGray;
        lblResumen.Text = T("EnvioLote_PulseVista", "Pulse «Vista previa» para ver quién recibirá el mensaje y quién queda fuera, y por qué.");
        ActualizarBotones();
    }

    private async Task CalcularVistaPrevia()
    {
        // The guard stops a second preview, or a preview during a send, including calls from
        // Enviar and from Shown.
        if (_enviando || _calculando) return;
        _calculando = true;
        ActualizarBotones();
        UseWaitCursor = true;
        try
        {
            // The criteria, template and channel are read here on the UI thread; the worker only
            // receives these copies.
            var criterios = Criterios();
            var plantilla = Plantilla();
            var canal = Canal;
            lblResumen.ForeColor = Color.DimGray;
            lblResumen.Text = T("EnvioLote_Calculando", "Calculando la vista previa…");
            // The client and invoice queries and the balance request run off the UI thread.
            var (vista, saldo, errorSaldo) = await Task.Run(async () =>
            {
                var candidatos = _svc.Candidatos(criterios);
                var v = _svc.VistaPrevia(candidatos, canal, plantilla, criterios.IncluirBajas);
                (SaldoSms? s, string? e) = canal == CanalLote.Sms && v.Validos.Count > 0
                    ? await _svc.ConsultarSaldoAsync().ConfigureAwait(false)
                    : (null, null);
                return (v, s, e);
            });
            // The window may have been closed while the worker ran. In that case nothing is
            // written to its controls.
            if (IsDisposed) return;
            _vista = vista;
            // The grid shows the lote, not the raw preview, so excluded clients appear as Omitido
            // rows with their reason.
            _lote = EnvioLoteService.CrearLote(vista);
            dg.Columns[nameof(ElementoLote.Segmentos)].Visible = canal == CanalLote.Sms;
            // The grid gets a separate list copy of the lote's items, which is what it is bound
            // to.
            dg.DataSource = _lote.Elementos.ToList();
            // The configuration warning turns the summary red, and Enviar also refuses to send
            // while that warning exists.
            lblResumen.ForeColor = vista.AvisoConfiguracion != null ? Color.Firebrick : SystemColors.ControlText;
            lblResumen.Text = EnvioLoteService.Resumen(vista, saldo, errorSaldo);
            MostrarMensaje();
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // After a failure no preview stays, so Enviar cannot send from an earlier result.
            _vista = null;
            _lote = null;
            lblResumen.Text = "";
            UiKit.Error(this, ex);
        }
        finally
        {
            // The flag is cleared even if the window is gone, so a late call is not blocked for
            // ever.
            _calculando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                ActualizarBotones();
            }
        }
    }

    /// <summary>El mensaje (asunto y texto ya personalizados) de la fila elegida.</summary>
    private void MostrarMensaje()
    {
        // With no current row, or a row that is not an ElementoLote, the message box is emptied.
        if (dg.CurrentRow?.DataBoundItem is not ElementoLote el) { txtMensaje.Text = ""; return; }
        // Excluded rows show why they were left out. The others show the subject, a blank line and
        // the text, with line feeds widened to CRLF for the TextBox.
        txtMensaje.Text = el.Estado == EstadoElementoLote.Omitido
            ? T("EnvioLote_NoSeEnvia", "No se le envía: ") + el.Motivo
            : ((string.IsNullOrEmpty(el.Asunto) ? "" : el.Asunto + "\n\n") + el.Texto).Replace("\n", "\r\n");
    }

    // ================================================================ envío

    private async Task Enviar(bool reintentar)
    {
        if (_enviando || _calculando) return;
        // The permission is checked again at send time, not only through the button state.
        if (!PermisosUi.Exigir(this, Permiso)) return;
        // A first send with no preview computes one and carries on to the confirmation. If the
        // preview fails, it stops.
        if (!reintentar && _lote == null)
        {
            await CalcularVistaPrevia();
            if (_lote == null) return;
        }
        // Retrying needs an existing lote; a retry never builds one.
        if (_lote == null || _vista == null) return;
        if (_vista.AvisoConfiguracion != null)
        {
            Avisos.Aviso(this, _vista.AvisoConfiguracion);
            return;
        }
        // Pending items are always counted; failed ones only when retrying. For example, with 0
        // pending and 3 failed, a retry confirms 3, while a plain send reports that nothing is
        // left to send.
        int cuantos = _lote.Pendientes + (reintentar ? _lote.Fallidos : 0);
        if (cuantos == 0)
        {
            Avisos.Info(this, T("EnvioLote_NadieQueEnviar", "No queda ningún mensaje por enviar."));
            return;
        }
        double ritmo = (double)numRitmo.Value;
        string canal = EnvioLoteService.TextoCanal(_lote.Canal);
        string pregunta = string.Format(T("EnvioLote_Confirmar", "¿Enviar {0} mensaje(s) por {1}, a {2} por segundo?"),
            cuantos, canal, ritmo.ToString("0.#"));
        // The segment total covers the whole preview, so it is quoted only for a first send and
        // not for a retry of some items.
        if (_lote.Canal == CanalLote.Sms && !reintentar)
            pregunta += "\n" + string.Format(T("EnvioLote_ConfirmarSms", "Se gastarán unos {0} SMS."), _vista.TotalSegmentos);
        if (_vista.Simulado)
            pregunta += "\n" + T("EnvioLote_ConfirmarSimulado", "El proveedor es simulado: no se entregará nada.");
        if (!UiKit.Confirmar(this, pregunta)) return;

        // The chosen rate becomes the default for the next batch.
        if (Math.Abs(ritmo - _svc.RitmoConfigurado()) > 0.001)
        {
            // If the rate cannot be saved, this is only logged, and the send still runs at the
            // chosen rate.
            try { EnvioLoteService.GuardarRitmo(ritmo); }
            catch (Exception ex) { Logger.Escribir("Envío en lote: no se pudo guardar el ritmo: " + ex.Message); }
        }

        // The lote is captured into a local, so the worker keeps the same object whatever happens
        // to _lote later.
        var lote = _lote;
        _cts = new CancellationTokenSource();
        _enviando = true;
        Bloquear(true);
        barraProgreso.Value = 0;
        barraProgreso.Visible = true;
        lblResumen.ForeColor = SystemColors.ControlText;
        try
        {
            // Progress<T> is created on the UI thread, so its callback runs there and may touch
            // controls.
            var progreso = new Progress<ProgresoLote>(p =>
            {
                if (IsDisposed) return;
                // Maximum is at least 1, and Value is clamped to it, because ProgressBar throws
                // when Value falls outside its range.
                barraProgreso.Maximum = Math.Max(1, p.Total);
                barraProgreso.Value = Math.Min(p.Hechos, barraProgreso.Maximum);
                lblResumen.Text = string.Format(T("EnvioLote_Progreso", "Enviando… {0} de {1}"), p.Hechos, p.Total)
                                  + (p.Ultimo != null ? "  ·  " + p.Ultimo.Cliente + ": " + p.Ultimo.EstadoMostrar : "");
                // The item states change inside the bound objects, so a redraw is enough to
                // recolour the rows.
                dg.Invalidate();
            });
            var token = _cts.Token;
            // The email sender is synchronous, so the whole run goes to a worker thread.
            var resumen = await Task.Run(() => _svc.EnviarAsync(lote, progreso, token, reintentar, ritmo));
            if (IsDisposed) return;
            lblResumen.Text = resumen.Texto();
            lblResumen.ForeColor = resumen.Fallidos > 0 || resumen.DetenidoPorFallos ? Color.Firebrick : SystemColors.ControlText;
            // A cancelled send is shown as a warning notice too. Only a clean run gets the success
            // notice.
            if (resumen.Fallidos > 0 || resumen.DetenidoPorFallos || resumen.Cancelado)
                Avisos.Aviso(this, resumen.Texto());
            else
                Avisos.Exito(this, resumen.Texto());
        }
        catch (Exception ex)
        {
            if (!IsDisposed) UiKit.Error(this, ex);
        }
        finally
        {
            // This cleanup runs whatever the outcome: the source is disposed and cleared, so the
            // next send creates a fresh one.
            _enviando = false;
            _cts.Dispose();
            _cts = null;
            if (!IsDisposed)
            {
                barraProgreso.Visible = false;
                // Unlocking also refreshes the buttons, which enables the retry button if the lote
                // now has failures.
                Bloquear(false);
                dg.Invalidate();
                MostrarMensaje();
            }
        }
    }

    /// <summary>Durante el envío no se toca nada de lo que decide el lote.</summary>
    private void Bloquear(bool enviando)
    {
        UseWaitCursor = enviando;
        // These are all the controls that decide the lote or its text. They stay disabled until
        // the send ends.
        foreach (var c in new Control[] { cmbGrupo, cmbActividad, numMinimo, chkVencidas, chkPorCaducar, chkAgotados, dtpReferencia,
                     chkBajas, btnAnadirCliente, btnVaciarLista, rbSms, rbEmail, cmbPlantilla, chkComercial, chkGsm7, numRitmo,
                     txtAsunto, txtTexto, cmbMarcador })
            c.Enabled = !enviando;
        ActualizarBotones();
    }

    private void ActualizarBotones()
    {
        bool libre = !_enviando && !_calculando;
        btnVista.Enabled = libre;
        btnEnviar.Enabled = libre && _puedeEnviar;
        btnCancelar.Enabled = _enviando;
        // A retry makes sense only with failed items in the current lote.
        btnReintentar.Enabled = libre && _puedeEnviar && _lote != null && _lote.Fallidos > 0;
        // A report can be written from any current lote, even before a send: it then covers the
        // previewed states.
        btnInforme.Enabled = libre && _lote != null;
    }

    private void AlCerrar(object? sender, FormClosingEventArgs e)
    {
        // With no send running, the window closes without asking.
        if (!_enviando) return;
        if (!UiKit.Confirmar(this, T("EnvioLote_CerrarEnviando", "Hay un envío en curso. ¿Detenerlo y cerrar? Lo que ya ha salido queda registrado.")))
        {
            e.Cancel = true;
            return;
        }
        // Closing goes ahead after the cancel. The running Enviar then finds the window disposed
        // and skips its UI updates.
        _cts?.Cancel();
    }

    // ================================================================ informe

    private void Informe()
    {
        if (_lote == null) return;
        try
        {
            // The report is built from the lote's current states. The centre data goes through
            // null-conditional access, so a missing configuration passes null.
            var ruta = ImpresionInformes.GenerarInforme(EnvioLoteService.InformeResultado(_lote), ConfigManager.Cargar()?.datosCentro);
            ImpresionFacturas.Abrir(ruta);
            Avisos.ExitoArchivo(this, T("EnvioLote_InformeHecho", "Informe del envío generado."), ruta);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}
