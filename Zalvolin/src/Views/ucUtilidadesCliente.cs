/*
 * Shows a side panel of clickable cards that act on the client currently being edited. The
 * constructor builds the groups and cards through Grupo and Nueva, and each card's click runs its
 * action only when a saved client id exists. Cargar sets that id and switches between the "save
 * first" label and the cards. For a saved client it then applies fonts and rewrites the
 * deactivation and data-protection card texts. AjustarTarjetas recomputes card widths and a shared
 * height whenever the panel resizes or any card text or font changes. The actions generate and
 * open PDFs, open dialogs or call services, and report back to the host form through the
 * ClienteCambiado, ClienteDuplicado and ClienteAnonimizado events.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Moodle;
using FontAwesome.Sharp;

namespace Zalvolin.Views;

/// <summary>
/// Utilidades de un cliente, como pantalla: panel a la derecha en la edición del cliente.
/// </summary>
public class ucUtilidadesCliente : UserControl
{
    /// <summary>
    /// Looks up the translated text for a key and falls back to the given default text.
    /// </summary>
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// The menu gets a getter rather than a value, so it always reads the current _clienteId. After
    /// a deactivate or reactivate it refreshes the deactivation card and raises ClienteCambiado, in
    /// that order.
    /// </summary>
    private readonly MenuClientes _menu;
    private readonly UtilidadesClienteService _svc = new();
    private readonly RgpdService _rgpd = new();
    /// <summary>
    /// Null means no saved client. Nueva's click handler and every refresh method return early in
    /// that case, so no action runs against a missing id.
    /// </summary>
    private int? _clienteId;
    /// <summary>
    /// Remembers the font last used to build the card fonts, so AplicarEstilos rebuilds them only
    /// when the control font really changes.
    /// </summary>
    private Font? _fuenteEstilos;

    private readonly Panel pnlContenido;
    private readonly Label lblSinGuardar;
    private readonly FlowLayoutPanel flujo;
    private readonly NumericUpDown nudAnio;

    /// <summary>Tarjetas bajo su propio título, para ajustarles el ancho y la altura a la vista.</summary>
    private readonly List<Label> _titulosGrupo = new();
    /// <summary>
    /// Every card in creation order. AjustarTarjetas resizes them all together, and AplicarEstilos
    /// restyles them.
    /// </summary>
    private readonly List<Tarjeta> _tarjetas = new();
    /// <summary>
    /// One wrapping panel per group. Their maximum width is capped in AjustarTarjetas so the cards
    /// wrap into rows.
    /// </summary>
    private readonly List<FlowLayoutPanel> _grupos = new();

    public ucUtilidadesCliente()
    {
        Dock = DockStyle.Right;
        // The lambda passed as the third argument runs after the menu finishes an action.
        _menu = new MenuClientes(this, () => _clienteId, () => { ActualizarBaja(); ClienteCambiado?.Invoke(); });

        lblSinGuardar = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray, Visible = false, Text = T("Utilidades_GuardeCliente", "Guarde el cliente para usar sus utilidades.") };

        // Año de los certificados: hasta marzo se propone el anterior.
        var pnlAnio = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 8, 12, 4), WrapContents = false };
        pnlAnio.Controls.Add(new Label { AutoSize = true, Text = T("Utilidades_AnioCertificados", "Año de los certificados"), Margin = new Padding(0, 6, 6, 0) });
        // Works out the default year from today's month. A month of 3 or less in year N gives N-1,
        // and month 4 of year N gives N.
        int baseAnio = DateTime.Today.Month <= 3 ? DateTime.Today.Year - 1 : DateTime.Today.Year;
        // Value is set after Minimum and Maximum, because a Value outside the current range makes
        // NumericUpDown throw.
        nudAnio = new NumericUpDown { Minimum = 2000, Maximum = 2100, Value = baseAnio, Width = 70, Margin = new Padding(0, 3, 0, 0) };
        // Changing the year rewrites both certificate titles and re-fits the cards.
        nudAnio.ValueChanged += (_, _) => ActualizarTextosAnio();
        pnlAnio.Controls.Add(nudAnio);

        flujo = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10, 4, 10, 10), BackColor = Color.FromArgb(247, 248, 250) };

        Grupo(T("Utilidades_GrupoDocumentos", "Documentos e impresión"));
        Nueva(IconChar.IdCard, T("Utilidades_Carne", "Imprimir carné"), T("Utilidades_CarneDesc", "Carné con foto, código QR y código de barras para el control de accesos."), () => _menu.ImprimirCarne());
        Nueva(IconChar.FilePdf, T("Utilidades_Ficha", "Ficha en PDF"), T("Utilidades_FichaDesc", "Datos personales, matrículas activas y cuentas del cliente, listos para imprimir o archivar."), FichaPdf);
        // The title is left empty here because ActualizarTextosAnio fills it with the chosen year.
        // The field must be assigned before that method runs.
        _tarjetaPagos = Nueva(IconChar.FileInvoiceDollar, "", T("Utilidades_CertPagosDesc", "Justificante de lo que ha pagado en el año, útil para deducciones o ayudas."), () => Certificado(pagos: true));
        _tarjetaAsistencia = Nueva(IconChar.CalendarCheck, "", T("Utilidades_CertAsistenciaDesc", "Días de asistencia del año según el registro de accesos, mes a mes."), () => Certificado(pagos: false));
        Nueva(IconChar.FileSignature, T("Utilidades_Mandato", "Mandato SEPA para firmar"), T("Utilidades_MandatoDesc", "Orden de domiciliación con la cuenta principal y la referencia que usan las remesas."), MandatoSepa);

        Grupo(T("Utilidades_GrupoDatos", "Datos del cliente"));
        Nueva(IconChar.Clone, T("Utilidades_Duplicar", "Duplicar cliente"), T("Utilidades_DuplicarDesc", "Crea una ficha nueva con su dirección, contacto y forma de pago (para hermanos o familiares)."), Duplicar);
        // ActualizarBaja swaps this card's title, description and icon between deactivate and
        // reactivate.
        _tarjetaBaja = Nueva(IconChar.UserSlash, T("Utilidades_Baja", "Dar de baja"), T("Utilidades_BajaDesc", "Cierra sus matrículas activas con fecha de hoy y anula las cuotas pendientes posteriores."), () => _menu.BajaOReactivar());

        Grupo(T("Utilidades_GrupoRgpd", "Protección de datos"));
        // The empty description is filled by ActualizarRgpd once a client is loaded.
        _tarjetaConsentimientos = Nueva(IconChar.ClipboardCheck, T("Utilidades_Consentimientos", "Consentimientos"), "", Consentimientos);
        Nueva(IconChar.FileSignature, T("Utilidades_FormularioRgpd", "Formulario para firmar"), T("Utilidades_FormularioRgpdDesc", "Información y consentimientos en PDF, ya rellenados con los datos del socio y del centro (Kit RGPD)."), FormularioRgpd);
        Nueva(IconChar.FileExport, T("Utilidades_Exportar", "Exportar sus datos (RGPD)"), T("Utilidades_ExportarDesc", "Todos los datos que guardamos del cliente en JSON y CSV, para atender el derecho de acceso."), Exportar);
        // ActualizarRgpd writes the description, either with the count of pending requests or with
        // the kit explanation.
        _tarjetaSolicitud = Nueva(IconChar.ScaleBalanced, T("Utilidades_SolicitudRgpd", "Solicitud de derechos"), "", SolicitudRgpd);
        _tarjetaAnonimizar = Nueva(IconChar.UserSecret, T("Utilidades_Anonimizar", "Anonimizar cliente"), T("Utilidades_AnonimizarDesc", "Derecho de supresión: borra sus datos personales y conserva las facturas que obliga a guardar la ley (Kit RGPD)."), Anonimizar);

        // Must run after both certificate cards exist, since it dereferences them with the
        // null-forgiving operator.
        ActualizarTextosAnio();
        pnlContenido = new Panel { Dock = DockStyle.Fill };
        // Las tarjetas primero y el año después, para que el año se acople arriba.
        pnlContenido.Controls.Add(flujo);
        pnlContenido.Controls.Add(pnlAnio);
        Controls.Add(pnlContenido);
        // The label and the content panel both fill the control. Cargar keeps exactly one of them
        // visible.
        Controls.Add(lblSinGuardar);

        // Resizing the card list re-fits the cards to the new width.
        flujo.Resize += (_, _) => AjustarTarjetas();
    }

    /// <summary>Título de grupo y el panel donde van sus tarjetas.</summary>
    private void Grupo(string titulo)
    {
        // The title is kept in _titulosGrupo so AplicarEstilos can enlarge its font and
        // AjustarTarjetas can cap its width.
        var lbl = new Label { Text = titulo, AutoSize = true, Margin = new Padding(2, 12, 0, 6) };
        _titulosGrupo.Add(lbl);
        flujo.Controls.Add(lbl);
        // Becomes the target for the cards that follow. Each call to Nueva adds to the panel of
        // the most recent Grupo call.
        _grupoActual = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = Padding.Empty, BackColor = Color.Transparent };
        _grupos.Add(_grupoActual);
        flujo.Controls.Add(_grupoActual);
    }

    /// <summary>
    /// Set by Grupo and used by Nueva. Calling Nueva before any Grupo would dereference null.
    /// </summary>
    private FlowLayoutPanel? _grupoActual;
    private Tarjeta? _tarjetaBaja;
    private Tarjeta? _tarjetaPagos;
    private Tarjeta? _tarjetaAsistencia;
    private Tarjeta? _tarjetaConsentimientos;
    private Tarjeta? _tarjetaSolicitud;
    private Tarjeta? _tarjetaAnonimizar;

    /// <summary>Tarjeta: icono grande, título y una línea explicando qué hace.</summary>
    private sealed class Tarjeta : Panel
    {
        public readonly Label Titulo;
        public readonly Label Descripcion;
        public readonly IconPictureBox Icono;
        public event Action? Pulsada;

        public Tarjeta(IconChar icono, string titulo, string descripcion)
        {
            // Starting size only. Ajustar later replaces the width and height.
            Size = new Size(300, 78);
            BackColor = Color.White;
            // Un poco de hueco entre tarjetas.
            Margin = new Padding(0, 0, 12, 12);
            Cursor = Cursors.Hand;

            // The icon sits at top 14 with height 34, so its bottom is 48. Ajustar uses that
            // figure as the minimum card height.
            Icono = new IconPictureBox { IconChar = icono, IconColor = _kIcono, IconSize = 30, Size = new Size(34, 34), Location = new Point(12, 14), BackColor = Color.Transparent };
            Titulo = new Label { Text = titulo, AutoSize = true, Location = new Point(56, 12), BackColor = Color.Transparent };
            // AutoSize is off so the description keeps a fixed width. Ajustar then gives it the
            // wrapped height for that width.
            Descripcion = new Label { Text = descripcion, AutoSize = false, Location = new Point(56, 34), ForeColor = _kDescripcion, BackColor = Color.Transparent };
            Controls.AddRange(new Control[] { Icono, Titulo, Descripcion });

            // Borde fino. El control no se dibuja solo, hay que pintarlo.
            Paint += (_, e) =>
            {
                // A new pen is created and disposed on each paint. The rectangle is drawn one
                // pixel inside so its right and bottom edges are visible.
                using var pen = new Pen(_kBorde);
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };

            // El clic en el control de fuera no llega a los de dentro: se cuelgan los eventos de todos.
            foreach (var c in new Control[] { this, Icono, Titulo, Descripcion })
            {
                c.Cursor = Cursors.Hand;
                // Every part of the card raises the same Pulsada event, so a click on the icon or
                // a label counts as a click on the card.
                c.Click += (_, _) => Pulsada?.Invoke();
                c.MouseEnter += (_, _) => BackColor = _kHover;
                // Moving the pointer from the card onto a child label raises MouseLeave on the
                // card. The white background is restored only when the pointer has really left the
                // card's bounds, which prevents flicker.
                c.MouseLeave += (_, _) => { if (!ClientRectangle.Contains(PointToClient(Control.MousePosition))) BackColor = Color.White; };
            }
        }

        /// <summary>El ancho lo marca el contenedor; el alto, lo que ocupe el texto.</summary>
        public void Ajustar(int ancho)
        {
            Width = ancho;
            // A maximum width with height 0 lets the auto-sized title wrap onto several lines. The
            // width is never below 80.
            Titulo.MaximumSize = new Size(Math.Max(80, ancho - Titulo.Left - 10), 0);
            // Places the description 3 pixels below the title's wrapped height, so a two-line
            // title pushes it down.
            Descripcion.Top = Titulo.Top + Titulo.PreferredHeight + 3;
            Descripcion.Width = Math.Max(80, ancho - Descripcion.Left - 10);
            // Asks for the preferred size at the fixed width. The returned height is the height of
            // the wrapped text.
            Descripcion.Height = Descripcion.GetPreferredSize(new Size(Descripcion.Width, 0)).Height;
            // The card must cover both the icon and the description. With the icon bottom at 48
            // the card is at least 62 tall, and it grows when the description ends lower.
            Height = Math.Max(Icono.Bottom + 14, Descripcion.Bottom + 12);
        }
    }

    private static readonly Color _kBorde = Color.FromArgb(222, 225, 230);
    private static readonly Color _kIcono = Color.FromArgb(0, 120, 212);
    private static readonly Color _kDescripcion = Color.FromArgb(105, 110, 118);
    private static readonly Color _kHover = Color.FromArgb(235, 243, 252);

    /// <summary>Crea una tarjeta en el grupo actual; solo actúa con cliente guardado y muestra los errores.</summary>
    private Tarjeta Nueva(IconChar icono, string titulo, string descripcion, Action accion)
    {
        var t = new Tarjeta(icono, titulo, descripcion);
        // Clicks are ignored while no client is saved. Any exception from the action, including
        // license or rule failures, is shown in a dialog instead of escaping the click handler.
        t.Pulsada += () => { if (_clienteId == null) return; try { accion(); } catch (Exception ex) { UiKit.Error(FindForm(), ex); } };
        _tarjetas.Add(t);
        // Requires a prior Grupo call.
        _grupoActual!.Controls.Add(t);
        return t;
    }

    private void ActualizarTextosAnio()
    {
        // The year is inserted into the translated pattern, so a value of 2024 gives "Certificado
        // de pagos 2024".
        _tarjetaPagos!.Titulo.Text = string.Format(T("Utilidades_CertPagos", "Certificado de pagos {0}"), nudAnio.Value);
        _tarjetaAsistencia!.Titulo.Text = string.Format(T("Utilidades_CertAsistencia", "Certificado de asistencia {0}"), nudAnio.Value);
        AjustarTarjetas();
    }

    /// <summary>Hay cliente guardado si id &gt; 0; si no, se muestra el aviso de guardar primero.</summary>
    public void Cargar(int? clienteId)
    {
        // A null, zero or negative id becomes null, which is treated as an unsaved client. An id
        // of 15 is kept.
        _clienteId = (clienteId ?? 0) > 0 ? clienteId : null;
        bool guardado = _clienteId != null;
        lblSinGuardar.Visible = !guardado;
        pnlContenido.Visible = guardado;
        // For an unsaved client the fonts and card texts are left as they were, since every action
        // is blocked anyway.
        if (!guardado) return;
        // Los estilos solo se reasignan cuando el Font cambia de verdad.
        AplicarEstilos();
        ActualizarBaja();
        ActualizarRgpd();
    }

    /// <summary>Textos de las tarjetas de protección de datos según el kit y el estado del cliente.</summary>
    private void ActualizarRgpd()
    {
        // Without a client there is no state to read.
        if (_clienteId == null) return;
        // Sin el kit RGPD contratado las tarjetas se quedan, con su explicación.
        if (!RgpdService.Contratado)
        {
            _tarjetaConsentimientos!.Descripcion.Text = T("Utilidades_ConsentimientosKit", "Qué ha autorizado el socio (comerciales, imagen, salud…), con fecha, medio y versión del texto (Kit RGPD).");
            _tarjetaSolicitud!.Descripcion.Text = T("Utilidades_SolicitudKit", "Anote las solicitudes de acceso, supresión… y su plazo de respuesta de un mes (Kit RGPD).");
            AjustarTarjetas(); return;
        }
        try
        {
            // Whether the client is anonymised decides the consent text and, below, the state of
            // the anonymise card.
            bool anonimizado = _rgpd.EstaAnonimizado(_clienteId!.Value);
            _tarjetaConsentimientos!.Descripcion.Text = anonimizado
                ? T("Utilidades_Anonimizado", "Cliente anonimizado: ya no hay datos personales.")
                : _rgpd.Resumen(_clienteId!.Value);

            // Counts only this client's pending requests. Zero shows the default prompt instead of
            // a count.
            int pendientes = _rgpd.Solicitudes(soloPendientes: true, clienteId: _clienteId!.Value).Count;
            _tarjetaSolicitud!.Descripcion.Text = pendientes > 0
                ? string.Format(T("Utilidades_SolicitudPendientes", "{0} solicitud(es) pendiente(s) de este cliente. Pulse para anotar otra."), pendientes)
                : T("Utilidades_SolicitudDesc", "Anote una solicitud de acceso, rectificación, supresión… El plazo de respuesta es de un mes.");

            // Moodle can only be pending once the local anonymisation is done. The title then has
            // three states: finish in Moodle, already anonymised, or anonymise.
            bool pdteMoodle = anonimizado && AnonimizacionMoodle.Pendiente(_clienteId.Value);
            _tarjetaAnonimizar!.Titulo.Text = pdteMoodle ? T("Utilidades_AnonimizarMoodle", "Terminar en Moodle") : anonimizado ? T("Utilidades_YaAnonimizado", "Cliente anonimizado") : T("Utilidades_Anonimizar", "Anonimizar cliente");
            _tarjetaAnonimizar.Descripcion.Text = pdteMoodle
                ? T("Utilidades_AnonimizarMoodleDesc", "Falta suspender y anonimizar su usuario de Moodle. Pulse para reintentarlo.")
                : T("Utilidades_AnonimizarDesc", "Derecho de supresión: borra sus datos personales y conserva las facturas que obliga a guardar la ley (Kit RGPD).");
        }
        // Al cargar no debe fallar: se muestra el motivo y ya.
        catch (Exception ex) { _tarjetaConsentimientos!.Descripcion.Text = ex.Message; }
        // Runs after success or failure, because the texts may have changed length.
        AjustarTarjetas();
    }

    /// <summary>La tarjeta de baja refleja si el cliente está activo o no.</summary>
    private void ActualizarBaja()
    {
        if (_clienteId == null) return;
        // A client that can no longer be found is treated as active, so the card offers
        // deactivation.
        bool activo = ClienteRepository.GetById(_clienteId.Value)?.Activo ?? true;
        _tarjetaBaja!.Titulo.Text = activo ? T("Utilidades_Baja", "Dar de baja") : T("Utilidades_Reactivar", "Reactivar cliente");
        _tarjetaBaja.Descripcion.Text = activo
            ? T("Utilidades_BajaDesc", "Cierra sus matrículas activas con fecha de hoy y anula las cuotas pendientes posteriores.")
            : T("Utilidades_ReactivarDesc", "Vuelve a ponerlo activo. Sus matrículas dadas de baja no se reabren: habrá que matricularlo de nuevo.");
        _tarjetaBaja.Icono.IconChar = activo ? IconChar.UserSlash : IconChar.UserCheck;
        AjustarTarjetas();
    }

    private void AplicarEstilos()
    {
        var f = Font;
        // The first call always applies, since _fuenteEstilos starts as null. Later calls skip
        // when the font is equal.
        if (Equals(f, _fuenteEstilos)) return;
        _fuenteEstilos = f;
        foreach (var g in _titulosGrupo)
            g.Font = new Font(f.FontFamily, f.Size + 2, FontStyle.Bold);
        foreach (var t in _tarjetas)
        {
            t.Titulo.Font = new Font(f.FontFamily, f.Size + 1, FontStyle.Bold);
            // Descriptions use the control's own font object.
            t.Descripcion.Font = f;
        }
        AjustarTarjetas();
    }

    /// <summary>Tarjetas del ancho de la vista, hasta tres por renglón cuando cabe, todas a un mismo alto.</summary>
    private void AjustarTarjetas()
    {
        if (flujo == null || _tarjetas.Count == 0) return;
        // Room for the cards is the client width minus the horizontal padding (20) minus a
        // scrollbar width, which is reserved even when no scrollbar is shown.
        int disponible = flujo.ClientSize.Width - flujo.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
        // Example: 950 pixels available gives 950/300 = 3 columns, and 500 gives 1. The result is
        // kept between 1 and 3.
        int columnas = Math.Max(1, Math.Min(3, disponible / 300));
        // The 12 taken off matches each card's right margin. With 950 available, 950/3 - 12 = 304.
        // With 500 it is 488. Below 260 the cards stay 260 wide.
        int ancho = Math.Max(260, disponible / columnas - 12);
        // Layout is suspended so the many size changes cause a single relayout.
        flujo.SuspendLayout();
        foreach (var t in _tarjetas) t.Ajustar(ancho);
        // Todas a la altura de la más alta, para que los renglones queden rectos.
        int alto = _tarjetas.Max(t => t.Height);
        foreach (var t in _tarjetas) t.Height = alto;
        foreach (var l in _titulosGrupo) l.MaximumSize = new Size(Math.Max(100, disponible), 0);
        // Capping each group's width makes its wrapping panel break cards into rows instead of
        // growing sideways.
        foreach (var g in _grupos) g.MaximumSize = new Size(Math.Max(280, disponible), 0);
        flujo.ResumeLayout();
    }

    /// <summary>
    /// Each access reloads the configuration. It yields null when the configuration or its centre
    /// data is missing.
    /// </summary>
    private DatosCentro? Centro => ConfigManager.Cargar()?.datosCentro;

    private void FichaPdf()
    {
        // Without the "informes" license the action stops before anything is generated.
        if (!LicenciaUi.Exigir(FindForm(), "informes", null)) return;
        // A client deleted in the meantime raises a business-rule error, which Nueva's handler
        // displays.
        var c = ClienteRepository.GetById(_clienteId!.Value) ?? throw new ReglaNegocioException("El cliente ya no existe.");
        string archivo = ImpresionCliente.GenerarFicha(
            c, new MatriculasRepository().GetByCliente(c.Id), ClienteCuentaBancariaRepository.GetByCliente(c.Id), Centro);
        ImpresionFacturas.Abrir(archivo);
        Avisos.ExitoArchivo(this, T("Utilidades_FichaGenerada", "Ficha del cliente generada."), archivo);
    }

    // El año lo escoge el usuario: un certificado puede hacer falta para el año anterior o el que viene.
    private void Certificado(bool pagos)
    {
        if (!LicenciaUi.Exigir(FindForm(), "informes", null)) return;
        // The whole year from the selector picks the certificate period.
        int anio = (int)nudAnio.Value;
        var c = pagos ? _svc.CertificadoPagos(_clienteId!.Value, anio) : _svc.CertificadoAsistencia(_clienteId!.Value, anio);
        // With no rows the user must confirm. The service's text is reused as the question, with
        // its opening phrase rewritten to read as a statement. Declining generates nothing.
        if (c.Filas.Count == 0 && !UiKit.Confirmar(FindForm(), c.Texto.Replace("Que no consta", "No consta") + "\n\n¿Generar el certificado igualmente?")) return;
        string archivo = ImpresionCliente.GenerarCertificado(c, Centro);
        ImpresionFacturas.Abrir(archivo);
        Avisos.ExitoArchivo(this, (pagos ? "Certificado de pagos " : "Certificado de asistencia ") + anio + " generado.", archivo);
    }

    private void MandatoSepa()
    {
        if (!LicenciaUi.Exigir(FindForm(), "domiciliacion", "Domiciliación SEPA")) return;
        // The creditor account comes from the SEPA service and is passed with the centre data to
        // build the mandate.
        var cuenta = new SepaService(null).ObtenerAcreedor();
        var d = _svc.Mandato(_clienteId!.Value, cuenta, Centro);
        string archivo = ImpresionCliente.GenerarMandato(d, Centro);
        ImpresionFacturas.Abrir(archivo);
        Avisos.ExitoArchivo(this, T("Utilidades_MandatoGenerado", "Mandato SEPA generado: imprímalo para que lo firme el titular de la cuenta."), archivo);
    }

    private void Duplicar()
    {
        // Requires the client-edit permission before anything is read.
        if (!PermisosUi.Exigir(this, "clientes.editar")) return;
        var c = ClienteRepository.GetById(_clienteId!.Value) ?? throw new ReglaNegocioException("El cliente ya no existe.");
        if (!UiKit.Confirmar(FindForm(),
                $"¿Crear un cliente nuevo copiando la dirección, el contacto, la forma de pago y las cuentas de {c.Nombre} {c.Apellidos}?\n\n" +
                "No se copian el NIF, la foto, las matrículas ni nada económico. Revise el nombre y el NIF de la ficha nueva.")) return;
        // The service returns the new client's id. ClienteDuplicado passes it to the host, which
        // is expected to open it.
        int nuevoId = _svc.Duplicar(c.Id);
        Avisos.Exito(this, T("Utilidades_Duplicado", "Cliente duplicado: complete el nombre y el NIF de la ficha nueva."));
        ClienteDuplicado?.Invoke(nuevoId);
    }

    private void Exportar()
    {
        if (!PermisosUi.Exigir(this, "clientes.exportar")) return;
        // The dialog is disposed when the method ends. Cancelling it exports nothing.
        using var dlg = new FolderBrowserDialog { Description = T("Utilidades_ExportarCarpeta", "Carpeta donde guardar los datos del cliente"), UseDescriptionForTitle = true };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Returns the path that the success notice then offers to the user.
        string archivo = _svc.Exportar(_clienteId!.Value, dlg.SelectedPath);
        Avisos.ExitoArchivo(this, T("Utilidades_Exportado", "Datos del cliente exportados (JSON y CSV)."), archivo);
    }

    private void Consentimientos()
    {
        if (!KitRgpdUi.Exigir(FindForm())) return;
        // An anonymised client has nothing to consent to, so a notice is shown and the dialog is
        // not opened.
        if (_rgpd.EstaAnonimizado(_clienteId!.Value)) { Avisos.Info(this, T("Utilidades_Anonimizado", "Cliente anonimizado: ya no hay datos personales.")); return; }
        using var frm = new frmConsentimientosCliente(_clienteId!.Value);
        // The card texts refresh each time the dialog reports a change, even before it closes.
        frm.Cambiado += ActualizarRgpd;
        frm.ShowDialog(FindForm());
    }

    private void FormularioRgpd()
    {
        if (!KitRgpdUi.Exigir(FindForm())) return;
        var centro = Centro;
        // The centre is read once and used both to fill the form and to print it.
        string archivo = ImpresionRgpd.GenerarFormulario(_rgpd.Formulario(_clienteId!.Value, centro), centro);
        ImpresionFacturas.Abrir(archivo);
        Avisos.ExitoArchivo(this, T("Rgpd_FormularioGenerado", "Formulario de consentimiento generado: imprímalo para que lo firme y regístrelo después aquí."), archivo);
    }

    private void SolicitudRgpd()
    {
        if (!KitRgpdUi.Exigir(FindForm())) return;
        using var frm = new frmSolicitudDerecho(_clienteId!.Value);
        // Only a confirmed dialog refreshes the cards and the shared request notice.
        if (frm.ShowDialog(FindForm()) != DialogResult.OK) return;
        ActualizarRgpd();
        // Updates the application-wide notice of pending requests.
        AvisoSolicitudesRgpd.Refrescar();
        Avisos.Exito(this, T("Rgpd_SolicitudGuardada", "Solicitud registrada. Responda antes de que venza el plazo."));
    }

    private void Anonimizar()
    {
        if (!KitRgpdUi.Exigir(FindForm())) return;

        // The forecast reports whether the client is already anonymised, any reason that blocks
        // anonymisation, and the confirmation text.
        var prevision = _rgpd.PreverAnonimizacion(_clienteId!.Value);
        // Ya anonimizado aquí pero pendiente en Moodle: solo se termina en Moodle,
        // sin volver a confirmar lo ya hecho.
        if (prevision.YaAnonimizado && AnonimizacionMoodle.Pendiente(_clienteId!.Value))
        {
            // The id is captured so TerminarMoodleAsync can later check whether the panel still
            // shows this client.
            int id = _clienteId!.Value;
            // Started without awaiting. The click returns at once while the Moodle work continues.
            _ = TerminarMoodleAsync(id);
            return;
        }
        // A blocking reason becomes a business-rule error, which is shown to the user without
        // anonymising.
        if (prevision.Impedimento != null) throw new ReglaNegocioException(prevision.Impedimento);

        // The default button is No (Button2), so pressing Enter does not anonymise by accident.
        if (MessageBox.Show(FindForm(), prevision.TextoConfirmacion(OpcionesService.Moneda()),
                T("Utilidades_Anonimizar", "Anonimizar cliente"), MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        var res = _rgpd.Anonimizar(_clienteId!.Value);
        AvisoSolicitudesRgpd.Refrescar();
        // The success notice is owned by the main window when one is set, and by this control
        // otherwise. It mentions the pending deletion requests that are now marked as handled.
        Avisos.Exito(FormBase.VentanaPrincipal ?? this, T("Utilidades_Anonimizado", "Cliente anonimizado: ya no hay datos personales.") +
            (res.SolicitudesAtendidas > 0 ? " " + T("Utilidades_SolicitudesAtendidas", "Sus solicitudes de supresión pendientes quedan atendidas.") : ""));
        // When the local anonymisation leaves Moodle pending, that work is started without
        // waiting.
        if (res.MoodlePendiente)
            // Moodle en segundo plano, sin esperar en la ficha.
            _ = MoodleUi.AnonimizarClienteAsync(FormBase.VentanaPrincipal ?? this, _clienteId!.Value);
        // Raised last, after the notices and the Moodle start, so the host reacts to a finished
        // anonymisation.
        ClienteAnonimizado?.Invoke();
    }

    /// <summary>
    /// Primero aplica el cambio en Moodle y recién tras confirmarse actualiza la ficha.
    /// </summary>
    private async Task TerminarMoodleAsync(int clienteId)
    {
        // The card is refreshed only after the Moodle step completes.
        await MoodleUi.AnonimizarClienteAsync(this, clienteId);
        // Con la ficha cerrada, no se toca.
        if (IsDisposed || _clienteId != clienteId) return;
        ActualizarRgpd();
    }

    /// <summary>Se activa cuando ha cambiado algo del cliente y la lista de atrás debe refrescarse.</summary>
    public event Action? ClienteCambiado;

    /// <summary>Dispara cuando se duplica un cliente: el llamador lo carga en el formulario.</summary>
    public event Action<int>? ClienteDuplicado;

    /// <summary>Dispara cuando el cliente se ha anonimizado.</summary>
    public event Action? ClienteAnonimizado;
}
