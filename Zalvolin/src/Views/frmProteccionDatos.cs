/*
 * Gives staff one window for data-protection work in three tabs: rights requests with their legal
 * deadlines, a consent report, and the record of processing activities. When
 * RgpdService.Contratado is false, only a presentation panel and the toolbar are built, and none
 * of the tabs exist. Otherwise the constructor builds each tab and loads the requests at once. The
 * consent report loads only when its tab is first opened or an export needs it. The activities tab
 * edits an in-memory list, _actividades, that stays index-aligned with the checked list box; it
 * reaches the service only through the save, reset and print buttons.
 */
using Zalvolin.Services;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using System.Globalization;

namespace Zalvolin.Views
{
    /// <summary>
    /// El flujo RGPD de dentro del programa: el registro de las solicitudes de derechos
    /// (arts. 15–22, plazo de un mes con prorroga), el informe de consentimientos y el registro
    /// de actividades de tratamiento (art. 30). El resumen de plazos sale en rojo cuando hay
    /// alguna solicitud vencida y en naranja cuando alguna vence pronto.
    /// </summary>
    public class frmProteccionDatos : FormBase
    {
        /// <summary>
        /// Assigned only when the window is built in full; the presentation-only path never sets
        /// it.
        /// </summary>
        readonly TabControl tabs;
        DataGridView dgSolicitudes, dgInforme;
        CheckBox chkSoloPendientes, chkInformeActivos, chkInformePendientes;
        Label lblSolicitudes, lblInforme;
        /// <summary>
        /// Last consent report loaded; null means it has not been loaded yet, and the lazy tab
        /// load, the options reload and both exports check for that.
        /// </summary>
        Informe? _informe;

        /// <summary>
        /// Looks up the translated text for a key and falls back to the given Spanish default.
        /// </summary>
        static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        readonly RgpdService _svc = new RgpdService();
        /// <summary>
        /// Working copy of the processing activities being edited. Position i here matches item i
        /// in lstActividades, and ItemCheck, MostrarActividad and GuardarCampo all rely on that.
        /// </summary>
        readonly List<ActividadTratamiento> _actividades = new();
        /// <summary>
        /// Text box for each field name in CamposActividad, filled while the tab is built and used
        /// to show an activity's values.
        /// </summary>
        readonly Dictionary<string, TextBox> _camposActividad = new();
        CheckedListBox lstActividades = null!;
        TextBox txtNombreActividad = null!;
        /// <summary>
        /// True while MostrarActividad fills the text boxes, so the TextChanged handlers do not
        /// write those values back through GuardarCampo.
        /// </summary>
        bool _cargandoActividad;
        /// <summary>
        /// Index of the activity shown in the editor, or -1 when none is shown; while it is -1,
        /// GuardarCampo ignores edits.
        /// </summary>
        int _actividadActual = -1;

        /// <summary>
        /// One row per editable text field: the property name used by reflection, the translation
        /// key and default for its label, and the visible line count that sets the box height.
        /// </summary>
        static readonly (string Campo, string TituloClave, string TituloDefecto, int Lineas)[] CamposActividad =
        {
            (nameof(ActividadTratamiento.Finalidad),      "Rgpd_RatFinalidad",     "Finalidad",                    3),
            (nameof(ActividadTratamiento.BaseJuridica),   "Rgpd_RatBase",          "Base jurídica",                2),
            (nameof(ActividadTratamiento.Interesados),    "Rgpd_RatInteresados",   "Interesados",                  2),
            (nameof(ActividadTratamiento.CategoriasDatos),"Rgpd_RatCategorias",    "Categorías de datos",          3),
            (nameof(ActividadTratamiento.Destinatarios),  "Rgpd_RatDestinatarios", "Destinatarios",                2),
            (nameof(ActividadTratamiento.Transferencias), "Rgpd_RatTransferencias","Transferencias internacionales",2),
            (nameof(ActividadTratamiento.Plazo),          "Rgpd_RatPlazo",         "Plazo de supresión",           2),
            (nameof(ActividadTratamiento.Medidas),        "Rgpd_RatMedidas",       "Medidas de seguridad",         3),
        };

        public frmProteccionDatos()
        {
            Text = T("Rgpd_VentanaTitulo", "Protección de datos (RGPD)"); ClientSize = new(1000, 620);

            var toolbar = UiKit.BarraHerramientas();
            UiKit.BotonBarra(toolbar, FontAwesome.Sharp.IconChar.FilePen,
                T("Rgpd_Plantillas", "Textos y responsable…"), (_, _) => AbrirOpciones(), 170);
            UiKit.BotonBarra(toolbar, FontAwesome.Sharp.IconChar.Xmark, T("Cerrar", "Cerrar"),
                (_, _) => Close(), 90);

            // Without the contracted module, only the presentation panel and the toolbar are
            // added, and the constructor returns before any tab or grid is created.
            if (!RgpdService.Contratado)
            {
                Controls.Add(KitRgpdUi.Presentacion(this));
                Controls.Add(toolbar);
                return;
            }

            tabs = new TabControl { Dock = DockStyle.Fill };

            var tabSol = new TabPage(T("Rgpd_TabSolicitudes", "Solicitudes de derechos")) { Padding = new(6) };
            var tabInf = new TabPage(T("Rgpd_TabInforme", "Informe de consentimientos")) { Padding = new(6) };
            var tabRat = new TabPage(T("Rgpd_TabRegistro", "Registro de actividades (art. 30)")) { Padding = new(6) };

            // The tabs are added before they are built, and all three are built before the
            // requests are loaded at the end of the constructor.
            tabs.TabPages.AddRange(new[] { tabSol, tabInf, tabRat });
            ConstruirSolicitudes(tabSol);
            ConstruirInforme(tabInf);
            ConstruirRegistro(tabRat);
            // El informe se carga la primera vez que se abre su pestaña.
            tabs.SelectedIndexChanged += (_, _) => { if (tabs.SelectedTab == tabInf && _informe == null) CargarInforme(); };

            // The filling tab control is added before the bottom notice and the top toolbar, so
            // the docked bars claim their edges first and the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(KitRgpdUi.EtiquetaAviso(DockStyle.Bottom));
            Controls.Add(toolbar);
            CargarSolicitudes();
        }

        // ------------------------------------------------------------------
        // Solicitudes de derechos
        // ------------------------------------------------------------------

        void AbrirOpciones()
        {
            // Opening the options requires the rgpd.gestionar permission; without it the method
            // returns before showing the dialog.
            if (!PermisosUi.Exigir(this, "rgpd.gestionar")) return;
            using (var frm = new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.ProteccionDatos))
                frm.ShowDialog(this);
            // Reloads the report only if it was already loaded; an unloaded report is loaded later
            // with the new settings anyway.
            if (_informe != null) CargarInforme(); // el responsable o el plazo han podido cambiar
        }

        void ConstruirSolicitudes(TabPage tab)
        {
            var barra = UiKit.PanelFiltros(DockStyle.Top);
            // Each UiKit.Fila call places a control on the filter bar and returns it, so the click
            // handler can be attached in the same statement.
            UiKit.Fila(barra, new Button { Text = T("Rgpd_SolicitudNuevaBoton", "Nueva solicitud…") }).Click += (_, _) => NuevaSolicitud();
            UiKit.Fila(barra, new Button { Text = T("Rgpd_ResponderBoton", "Responder…") }).Click += (_, _) => Responder();
            UiKit.Fila(barra, new Button { Text = T("Rgpd_ProrrogarBoton", "Prorrogar dos meses…") }).Click += (_, _) => Prorrogar();
            UiKit.Fila(barra, new Button { Text = T("Rgpd_FichaBoton", "Ficha del cliente") }).Click += (_, _) => AbrirFicha();
            chkSoloPendientes = UiKit.Fila(barra, new CheckBox { Text = T("Rgpd_SoloPendientes", "Solo pendientes"), AutoSize = true });
            // Changing the filter reloads the grid straight from the service.
            chkSoloPendientes.CheckedChanged += (_, _) => CargarSolicitudes();

            // Each column's data property is the matching FilaSolicitud property name, so the grid
            // binds by name to the row wrappers.
            dgSolicitudes = UiKit.Rejilla(soloLectura: true);
            dgSolicitudes.Columns.Add(UiKit.Col(nameof(FilaSolicitud.Recibida), T("Rgpd_ColRecibida", "Recibida"), 85));
            dgSolicitudes.Columns.Add(UiKit.Col(nameof(FilaSolicitud.Solicitante), T("Rgpd_Solicitante", "Solicitante"), 190));
            dgSolicitudes.Columns.Add(UiKit.Col(nameof(FilaSolicitud.Derecho), T("Rgpd_Derecho", "Derecho"), 170));
            dgSolicitudes.Columns.Add(UiKit.Col(nameof(FilaSolicitud.Limite), T("Rgpd_ColLimite", "Responder antes de"), 110));
            dgSolicitudes.Columns.Add(UiKit.Col(nameof(FilaSolicitud.Estado), T("Rgpd_ColEstado", "Estado"), 170));
            dgSolicitudes.Columns.Add(UiKit.Col(nameof(FilaSolicitud.Respuesta), T("Rgpd_Respuesta", "Respuesta"), 200, null, false, false, true));
            // Colours the whole row from the deadline state computed when the list was loaded:
            // crimson when overdue, orange when due soon, grey when closed. Any other state keeps
            // the default colour.
            dgSolicitudes.CellFormatting += (_, e) =>
            {
                if (e.RowIndex >= 0 && dgSolicitudes.Rows[e.RowIndex].DataBoundItem is FilaSolicitud f)
                {
                    if (f.Plazo == PlazoSolicitud.Vencida) e.CellStyle.ForeColor = Color.Crimson;
                    else if (f.Plazo == PlazoSolicitud.PorVencer) e.CellStyle.ForeColor = Color.DarkOrange;
                    else if (f.Plazo == PlazoSolicitud.Respondida) e.CellStyle.ForeColor = Color.DimGray;
                }
            };
            dgSolicitudes.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Responder(); };

            lblSolicitudes = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 26,
                ForeColor = Color.DimGray,
                Padding = new Padding(2, 6, 2, 0)
            };

            // The grid fills and is added first, so the bottom label and the top bar keep their
            // docked edges.
            tab.Controls.Add(dgSolicitudes);
            tab.Controls.Add(lblSolicitudes);
            tab.Controls.Add(barra);
        }

        void CargarSolicitudes()
        {
            try
            {
                var hoy = DateTime.Today;
                // The same hoy is used for every row, so all deadlines are judged against one day
                // even if the load crosses midnight.
                var filas = _svc.Solicitudes(chkSoloPendientes.Checked)
                    .Select(s => new FilaSolicitud { S = s, Plazo = RgpdService.Plazo(s, hoy) }).ToList();
                dgSolicitudes.DataSource = filas;

                var avisos = _svc.Avisos();
                // The pending count is asked for separately, without the checkbox filter. The
                // summary therefore shows every pending request even when the grid shows all
                // requests, or only pending ones.
                var pendientes = _svc.Solicitudes(soloPendientes: true).Count;
                lblSolicitudes.Text = string.Format(T("Rgpd_ResumenSolicitudes", "{0} pendiente(s)"), pendientes)
                    + (avisos.Hay ? " · " + avisos.Resumen : "")
                    + " · " + T("Rgpd_PlazoAyuda", "Plazo: un mes desde la recepción, ampliable dos meses más (art. 12.3 RGPD).");
                // The summary turns crimson if any request is overdue. Otherwise it turns orange
                // if any is due soon, and grey if neither.
                lblSolicitudes.ForeColor = avisos.Vencidas.Count > 0 ? Color.Crimson
                    : avisos.PorVencer.Count > 0 ? Color.DarkOrange : Color.DimGray;
                // AvisoSolicitudesRgpd is asked to refresh after every successful reload.
                AvisoSolicitudesRgpd.Refrescar();
            }
            catch (Exception ex)
            {
                // Load errors appear in the summary label instead of a dialog, and the grid keeps
                // whatever it showed before.
                lblSolicitudes.Text = ex.Message;
            }
        }

        SolicitudDerecho? SolicitudSeleccionada()
        {
            // Returns null when no row is current or the row is not a FilaSolicitud.
            return (dgSolicitudes.CurrentRow?.DataBoundItem as FilaSolicitud)?.S;
        }

        void NuevaSolicitud()
        {
            int? clienteId = null;
            // Answering Yes requires picking a client, and cancelling the search aborts the new
            // request. Answering No opens the form with no client id, for a requester outside the
            // client base.
            if (UiKit.Confirmar(this, T("Rgpd_SolicitudDeCliente", "¿La presenta un cliente del centro? (Sí = elegirlo; No = otra persona)")))
            {
                var c = BuscadorClientes.Elegir(this);
                if (c == null) return;
                clienteId = c.Id;
            }

            using var frm = new frmSolicitudDerecho(clienteId);
            // The grid refreshes and the success message appears only when the form returns OK.
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                CargarSolicitudes();
                Avisos.Exito(this, T("Rgpd_SolicitudGuardada", "Solicitud registrada. Responda antes de que venza el plazo."));
            }
        }

        void Responder()
        {
            var s = SolicitudSeleccionada();
            if (s == null) return;
            // Only requests whose Estado is exactly "pendiente" can be answered; double-clicking a
            // row also comes here.
            if (s.Estado != "pendiente")
            {
                Avisos.Info(this, T("Rgpd_YaRespondida", "La solicitud ya está respondida."));
                return;
            }
            using var frm = new frmSolicitudDerecho(s);
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                CargarSolicitudes();
                Avisos.Exito(this, T("Rgpd_RespuestaGuardada", "Respuesta anotada."));
            }
        }

        void Prorrogar()
        {
            var s = SolicitudSeleccionada();
            if (s == null) return;
            try
            {
                // The dialog title is the button text without its trailing ellipsis, for example
                // "Prorrogar dos meses".
                var motivo = UiKit.PedirTexto(this, T("Rgpd_ProrrogarBoton", "Prorrogar dos meses…").TrimEnd('…'),
                    T("Rgpd_ProrrogaMotivo", "Motivo de la prórroga (complejidad o número de solicitudes). Comuníqueselo al interesado:"));
                // A null reason means the dialog was cancelled, so nothing is extended.
                if (motivo == null) return;
                // Errors from the service, such as a request it refuses to extend, are shown by
                // UiKit.Error, and the grid is not reloaded.
                _svc.Prorrogar(s.Id, motivo);
                CargarSolicitudes();
                Avisos.Exito(this, T("Rgpd_Prorrogada", "Plazo ampliado dos meses."));
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        void AbrirFicha()
        {
            var s = SolicitudSeleccionada();
            // Covers both no selection and a request with no client id, and gives the same message
            // for either.
            if (s?.ClienteId == null)
            {
                Avisos.Info(this, T("Rgpd_SinCliente", "La solicitud no es de un cliente del centro."));
                return;
            }
            frmCliente.AbrirFicha(s.ClienteId.Value, frmCliente.PestanaFicha.Utilidades);
        }

        /// <summary>
        /// Row wrapper for the requests grid: holds the request and its deadline state, worked out
        /// once at load time, and shows formatted strings for binding.
        /// </summary>
        sealed class FilaSolicitud
        {
            public SolicitudDerecho S = null!;
            public PlazoSolicitud Plazo;
            public string Recibida => S.FechaSolicitud.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
            public string Solicitante => S.Solicitante;
            public string Derecho => S.TipoMostrar;
            public string Limite => S.FechaLimite.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
            /// <summary>
            /// Adds a visible marker after the display state. For example, an overdue request shows
            /// its state followed by " · VENCIDA", and a request due soon shows " · vence pronto".
            /// </summary>
            public string Estado => S.EstadoMostrar + (Plazo == PlazoSolicitud.Vencida ? " · VENCIDA" : Plazo == PlazoSolicitud.PorVencer ? " · vence pronto" : "");
            /// <summary>
            /// Empty until the request has a response date; after that, the date followed by the
            /// response text.
            /// </summary>
            public string Respuesta => S.FechaRespuesta == null ? "" : S.FechaRespuesta.Value.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) + " · " + S.Respuesta;
        }

        // ------------------------------------------------------------------
        // Informe de consentimientos
        // ------------------------------------------------------------------

        void ConstruirInforme(TabPage tab)
        {
            var barra = UiKit.PanelFiltros(DockStyle.Top);
            chkInformeActivos = UiKit.Fila(barra, new CheckBox { Text = T("Rgpd_SoloActivos", "Solo clientes activos"), AutoSize = true, Checked = true });
            chkInformePendientes = UiKit.Fila(barra, new CheckBox { Text = T("Rgpd_SoloConPendientes", "Solo con consentimientos pendientes"), AutoSize = true });
            // Either filter reloads the report from the service, which also replaces _informe for
            // the exports.
            chkInformeActivos.CheckedChanged += (_, _) => CargarInforme();
            chkInformePendientes.CheckedChanged += (_, _) => CargarInforme();
            UiKit.Fila(barra, new Button { Text = "PDF" }).Click += (_, _) => InformePdf();
            UiKit.Fila(barra, new Button { Text = "CSV" }).Click += (_, _) => InformeCsv();
            UiKit.Fila(barra, new Button { Text = T("Rgpd_FichaBoton", "Ficha del cliente") }).Click += (_, _) => FichaInforme();

            dgInforme = UiKit.Rejilla(soloLectura: true);
            // Columns come from the DataTable that CargarInforme builds, so their names are the
            // report's column titles.
            dgInforme.AutoGenerateColumns = true;
            dgInforme.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) FichaInforme(); };
            // Colours report cells by their text: exactly "Falta" is crimson, text ending in
            // "antigua" is orange, and text starting with "Sí" is green. Other cells keep the
            // default colour.
            dgInforme.CellFormatting += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.Value is string s)
                {
                    if (s == "Falta") e.CellStyle.ForeColor = Color.Crimson;
                    else if (s.EndsWith("antigua", StringComparison.Ordinal)) e.CellStyle.ForeColor = Color.DarkOrange;
                    else if (s.StartsWith("Sí", StringComparison.Ordinal)) e.CellStyle.ForeColor = Color.SeaGreen;
                }
            };

            lblInforme = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 26,
                ForeColor = Color.DimGray,
                Padding = new Padding(2, 6, 2, 0)
            };

            tab.Controls.Add(dgInforme);
            tab.Controls.Add(lblInforme);
            tab.Controls.Add(barra);
        }

        void CargarInforme()
        {
            try
            {
                // Stores the report before building the table, so the PDF and CSV exports use the
                // same data the grid shows.
                _informe = _svc.InformeConsentimientos(chkInformeActivos.Checked, chkInformePendientes.Checked);
                var tabla = new System.Data.DataTable();
                foreach (var c in _informe.Columnas)
                    tabla.Columns.Add(c.Titulo, c.Titulo == "Nº" ? typeof(int) : typeof(string));
                foreach (var f in _informe.Filas)
                    tabla.Rows.Add(f.Select((v, i) => i == 0 ? v : Informe.Texto(v)).ToArray());
                dgInforme.DataSource = tabla;
                foreach (DataGridViewColumn c in dgInforme.Columns)
                {
                    // The Cliente and Pendiente columns share the spare width, the rest size to
                    // their content, and Cliente never shrinks below 160 pixels.
                    c.AutoSizeMode = c.Name == "Cliente" || c.Name == "Pendiente"
                        ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.AllCells;
                    if (c.Name == "Cliente") c.MinimumWidth = 160;
                }
                // Only the first note of the report is shown, or an empty label if it has none.
                lblInforme.Text = _informe.Notas.FirstOrDefault() ?? "";
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        void InformePdf()
        {
            try
            {
                // Loads the report if the tab was never opened, so exporting works straight from
                // the other tabs.
                if (_informe == null) CargarInforme();
                if (_informe == null) return;
                // The report is rendered with the centre data from the loaded configuration, which
                // may be null if the configuration loads nothing.
                var ruta = ImpresionInformes.GenerarInforme(_informe!,
                    ConfigManager.Cargar()?.datosCentro, null, null);
                ImpresionFacturas.Abrir(ruta);
                Avisos.ExitoArchivo(this, T("Rgpd_InformeGenerado", "Informe de consentimientos generado."), ruta);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        void InformeCsv()
        {
            try
            {
                if (_informe == null) CargarInforme();
                if (_informe == null) return;
                using var sfd = new SaveFileDialog
                {
                    Filter = "CSV|*.csv",
                    FileName = "Consentimientos_" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv"
                };
                // Cancelling the save dialog returns without writing anything.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                _informe!.GuardarCsv(sfd.FileName);
                Avisos.ExitoArchivo(this, T("Rgpd_CsvGuardado", "CSV de consentimientos guardado."), sfd.FileName);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        void FichaInforme()
        {
            // Opens the client record only when the current row's Nº cell holds an int; rows
            // without one are ignored.
            if (dgInforme.CurrentRow?.Cells["Nº"].Value is int id)
                frmCliente.AbrirFicha(id, frmCliente.PestanaFicha.Utilidades);
        }

        // ------------------------------------------------------------------
        // Registro de actividades (art. 30)
        // ------------------------------------------------------------------

        void ConstruirRegistro(TabPage tab)
        {
            var barra = UiKit.PanelFiltros(DockStyle.Top);
            UiKit.Fila(barra, new Button { Text = T("Rgpd_RatGuardar", "Guardar cambios") }).Click += (_, _) => GuardarRegistro();
            UiKit.Fila(barra, new Button { Text = T("Rgpd_RatPdf", "Imprimir (PDF)") }).Click += (_, _) => RegistroPdf();
            UiKit.Fila(barra, new Button { Text = T("Rgpd_RatNueva", "Añadir actividad") }).Click += (_, _) => NuevaActividad();
            UiKit.Fila(barra, new Button { Text = T("Rgpd_RatRestablecer", "Volver a la propuesta") }).Click += (_, _) => RestablecerRegistro();
            UiKit.Fila(barra, new Label
            {
                Text = T("Rgpd_RatAyuda", "Propuesta según los datos que usa el programa. Revísela y complétela; las desmarcadas no se imprimen."),
                ForeColor = Color.DimGray
            });

            // CheckOnClick is off, so a single click selects an activity for editing, and ticking
            // the box needs a second click or the space bar.
            lstActividades = new CheckedListBox { Dock = DockStyle.Left, Width = 270, IntegralHeight = false, CheckOnClick = false };
            lstActividades.SelectedIndexChanged += (_, _) => MostrarActividad(lstActividades.SelectedIndex);
            // ItemCheck fires before the box changes, so the new state is read from NewValue; it
            // sets whether that activity is printed.
            lstActividades.ItemCheck += (_, e) =>
            {
                if (e.Index >= 0 && e.Index < _actividades.Count)
                    _actividades[e.Index].Incluir = e.NewValue == CheckState.Checked;
            };

            var caja = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(10, 0, 6, 0) };
            caja.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            caja.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            caja.Controls.Add(new Label { Text = T("Rgpd_RatNombre", "Actividad"), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, 6, 10, 4) });
            txtNombreActividad = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            // Every change to the name is written at once to the current activity and also renames
            // its entry in the list.
            txtNombreActividad.TextChanged += (_, _) => GuardarCampo(nameof(ActividadTratamiento.Nombre), txtNombreActividad.Text);
            caja.Controls.Add(txtNombreActividad);

            foreach (var (campo, tituloClave, tituloDefecto, lineas) in CamposActividad)
            {
                caja.Controls.Add(new Label { Text = T(tituloClave, tituloDefecto), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, 6, 10, 4) });
                var txt = new TextBox
                {
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    Height = 18 * lineas + 8,
                    Margin = new Padding(0, 3, 0, 3)
                };
                var capturado = campo;
                // Each box writes back to the property named by its own row of CamposActividad.
                txt.TextChanged += (_, _) => GuardarCampo(capturado, txt.Text);
                _camposActividad[campo] = txt;
                caja.Controls.Add(txt);
            }

            tab.Controls.Add(caja);
            tab.Controls.Add(new Splitter { Dock = DockStyle.Left, Width = 4 });
            tab.Controls.Add(lstActividades);
            tab.Controls.Add(barra);

            // The registry is loaded as soon as the tab is built, not when the tab is first
            // opened.
            CargarRegistro(_svc.RegistroActividades());
        }

        void CargarRegistro(IEnumerable<ActividadTratamiento> actividades)
        {
            _actividades.Clear();
            // Rebuilds the working list from each activity's Copia(). Saving or resetting then
            // sends the service this list, not the objects it returned.
            _actividades.AddRange(actividades.Select(a => a.Copia()));
            lstActividades.Items.Clear();
            foreach (var a in _actividades)
                lstActividades.Items.Add(a.Nombre ?? "", a.Incluir);
            // Cleared before the new selection, so no edit can land on an index from the previous
            // list. With an empty list it stays -1, and edits are ignored.
            _actividadActual = -1;
            // Selecting the first item raises SelectedIndexChanged, which shows that activity in
            // the editor.
            if (lstActividades.Items.Count > 0) lstActividades.SelectedIndex = 0;
        }

        void MostrarActividad(int i)
        {
            if (i < 0 || i >= _actividades.Count) return;
            _actividadActual = i;
            var a = _actividades[i];
            _cargandoActividad = true;
            try
            {
                txtNombreActividad.Text = a.Nombre ?? "";
                foreach (var (campo, _, _, _) in CamposActividad)
                {
                    // Reads the field by the property name from CamposActividad. A null value or a
                    // non-string value shows as empty.
                    var valor = typeof(ActividadTratamiento).GetProperty(campo)!.GetValue(a) as string ?? "";
                    // Bare line feeds become the platform newline so the multiline box shows the
                    // breaks; GuardarCampo stores the text back exactly as the box holds it.
                    _camposActividad[campo].Text = valor.Replace("\n", Environment.NewLine);
                }
            }
            finally
            {
                // Cleared in finally, so an exception while filling the boxes cannot leave every
                // later edit ignored.
                _cargandoActividad = false;
            }
        }

        void GuardarCampo(string campo, string valor)
        {
            if (_cargandoActividad || _actividadActual < 0 || _actividadActual >= _actividades.Count) return;
            // Sets the same property by reflection. The names come from nameof, so GetProperty
            // finds them.
            typeof(ActividadTratamiento).GetProperty(campo)!.SetValue(_actividades[_actividadActual], valor);
            // Replacing the list item keeps the visible name in step with the text box as the user
            // types.
            if (campo == nameof(ActividadTratamiento.Nombre) && lstActividades.Items.Count > _actividadActual)
                lstActividades.Items[_actividadActual] = valor;
        }

        void NuevaActividad()
        {
            // Adding to both collections together keeps _actividades and lstActividades aligned.
            // The new entry is ticked, so it is included in printing.
            _actividades.Add(new ActividadTratamiento { Nombre = T("Rgpd_RatNuevaNombre", "Nueva actividad de tratamiento") });
            lstActividades.Items.Add(_actividades[^1].Nombre, true);
            // Selecting the new entry shows it in the editor, and selecting its name lets typing
            // replace the default name.
            lstActividades.SelectedIndex = lstActividades.Items.Count - 1;
            txtNombreActividad.Focus();
            txtNombreActividad.SelectAll();
        }

        void GuardarRegistro()
        {
            try
            {
                // Sends the whole working list, including unticked activities, with their Incluir
                // flags.
                _svc.GuardarRegistroActividades(_actividades);
                Avisos.Exito(this, T("Rgpd_RatGuardado", "Registro de actividades guardado."));
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        void RestablecerRegistro()
        {
            if (!UiKit.Confirmar(this, T("Rgpd_RatConfirmarRestablecer", "¿Descartar los cambios del registro y volver a la propuesta automática?"))) return;
            try
            {
                // The service is reset first, and the editor is then reloaded from what the
                // service returns, so unsaved edits are discarded.
                _svc.RestablecerRegistroActividades();
                CargarRegistro(_svc.RegistroActividades());
                Avisos.Info(this, T("Rgpd_RatRestablecido", "El registro vuelve a ser la propuesta automática."));
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        void RegistroPdf()
        {
            try
            {
                var datos = ConfigManager.Cargar()?.datosCentro;
                // Se imprime lo que se ve en pantalla, guardado o no.
                var ruta = ImpresionRgpd.GenerarRegistroActividades(_actividades,
                    _svc.Responsable(datos), datos, null);
                ImpresionFacturas.Abrir(ruta);
                Avisos.ExitoArchivo(this, T("Rgpd_RatGenerado", "Registro de actividades generado (lo que se ve en pantalla, aunque no se haya guardado)."), ruta);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }
    }
}
