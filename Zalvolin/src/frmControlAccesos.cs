/*
 * Runs a front-desk access screen: the constructor builds the whole layout and wires every event,
 * and the rest of the class reacts to reads, selections and service notifications. A typed
 * identifier, a double-clicked member or an action button goes to the service's ValidarYRegistrar
 * or Forzar. Mostrar paints that result, then loads the large photo and refreshes that member's
 * card in the background. The full member list is loaded once off the UI thread into _fichas and
 * filtered in memory into both the grid and the card view, while _refrescandoLista keeps rebinding
 * from firing selection handlers. The static Cambiado event refreshes today's accesses and
 * presence, and the version counters discard background results that are no longer current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin
{
    /// Puesto de control de accesos: se identifica por código de barras, NIF, nº de socio
    /// o nombre, valida el acceso y registra la presencia. Debajo, lista o fichas de los socios
    /// y, abajo del todo, los accesos de hoy y quién sigue dentro.
    public class frmControlAccesos : FormBase
    {
        /// <summary>
        /// One service instance serves validation, registration, the day's lists, member cards and
        /// the photo repository for the whole life of the form.
        /// </summary>
        private readonly AccesosService _svc = new AccesosService();

        private readonly TextBox txtId;
        private readonly Panel pnlResultado, pnlTextos;
        private readonly PictureBox picFoto;
        private readonly Label lblNombre, lblMensaje, lblEstado, lblAvisos;
        private readonly Button btnEntradaSel, btnSalidaSel, btnForzar, btnFicha;
        /// <summary>
        /// Last validation result shown; Forzar works only from it, and MostrarSocio sets it to
        /// null so that merely browsing a member can never be forced.
        /// </summary>
        private ResultadoAcceso _ultimo;
        /// <summary>
        /// Client id that the entry, exit and card buttons act on; only MostrarBotonesCliente
        /// assigns it.
        /// </summary>
        private int? _clienteMostrado;
        /// <summary>
        /// Incremented on every photo request so that a slower earlier load finishing later is
        /// thrown away instead of replacing the current photo.
        /// </summary>
        private int _versionFoto;

        private readonly TextBox txtBuscar;
        private readonly CheckBox chkBajas, chkDentro;
        private readonly RadioButton rbLista, rbFichas;
        private readonly DataGridView dgSocios;
        private readonly VistaFichasSocios vistaFichas;
        private readonly Label lblSocios;
        /// <summary>
        /// Debounce for the search box: every keystroke restarts it, so the filter runs once, 180
        /// ms after the user stops typing.
        /// </summary>
        private readonly System.Windows.Forms.Timer _temporizadorBusqueda = new System.Windows.Forms.Timer { Interval = 180 };
        /// <summary>
        /// Whole member list held in memory; CargarSocios replaces it, ActualizarFicha patches
        /// single entries and ActualizarPresencia updates presence in place.
        /// </summary>
        private List<FichaSocio> _fichas = new List<FichaSocio>();
        /// <summary>
        /// Incremented per CargarSocios call; a load that finishes after a newer one has started is
        /// discarded.
        /// </summary>
        private int _versionCarga;
        /// <summary>
        /// True while the views are rebound or switched, so their selection events do not overwrite
        /// the result panel with whatever row rebinding lands on.
        /// </summary>
        private bool _refrescandoLista;

        private readonly DataGridView dgHoy, dgPresentes;
        private readonly Label lblHoy, lblPresentes;

        /// <summary>
        /// Localized text by key, with the Spanish text as the fallback.
        /// </summary>
        private static string T(string clave, string texto) => IdiomaManager.GetTexto(clave, texto);

        public frmControlAccesos()
        {
            Text = T("Accesos_Titulo", "Control de accesos");
            ClientSize = new Size(1180, 780);

            // ---- Barra de herramientas ----
            var barra = UiKit.BarraHerramientas();
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.ClockRotateLeft, T("Accesos_Historico", "Histórico"), (s, e) => FormBase.AbrirVentana<frmHistorialAccesos>(), 105);
            // Reloads the member list and today's grids, the same as F5.
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.ArrowsRotate, T("Accesos_Actualizar", "Actualizar"), (s, e) => { CargarSocios(); Refrescar(); }, 110);
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Sliders, T("Accesos_Opciones", "Opciones"), (s, e) => Opciones(), 100);
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Xmark, T("Texto_Cerrar", "Cerrar"), (s, e) => Close(), 85);

            // ---- Cabecera con el identificador ----
            var panel = UiKit.PanelFiltros();
            UiKit.Fila(panel, new Label { Text = T("Accesos_Identificador", "Código, NIF, nº de socio o nombre") });
            // Identifier box with a font 1.8 times the form's, for reading at a distance.
            txtId = UiKit.Fila(panel, new TextBox { Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.8f) }, 360);
            var btnEntrada = UiKit.Fila(panel, new Button { Text = T("Accesos_Entrada", "Entrada") }, 90);
            var btnSalida = UiKit.Fila(panel, new Button { Text = T("Accesos_Salida", "Salida") }, 90);
            var btnIntro = UiKit.Fila(panel, new Button { Text = T("Accesos_RegistrarIntro", "Registrar (Intro)") }, 130);
            btnEntrada.Click += (s, e) => Registrar("entrada");
            btnSalida.Click += (s, e) => Registrar("salida");
            btnIntro.Click += (s, e) => Registrar(null);
            // Enter in the identifier box registers with no type chosen here; SuppressKeyPress
            // stops the key from also reaching the text box as a keystroke.
            txtId.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                Registrar(null);
            };

            // ---- Resultado de la última lectura ----
            pnlResultado = new Panel { Dock = DockStyle.Top, BackColor = Color.WhiteSmoke, Padding = new Padding(12) };

            // Una columna a la izquierda con la foto, normalmente más alta que el resto
            picFoto = new PictureBox
            {
                Dock = DockStyle.Left,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Y el resto, apilado a la derecha de la foto
            pnlTextos = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 0, 0) };
            // Name stays on a single line (AjustarTextos gives it one line height) and is cut with
            // an ellipsis; UseMnemonic false makes an '&' in a name show literally.
            lblNombre = new Label { Dock = DockStyle.Top, AutoEllipsis = true, Font = new Font(Font.FontFamily, Font.SizeInPoints * 2.4f, FontStyle.Bold), UseMnemonic = false };
            lblMensaje = new Label { Dock = DockStyle.Top, Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.5f), UseMnemonic = false };
            lblEstado = new Label { Dock = DockStyle.Top, Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.3f, FontStyle.Bold), UseMnemonic = false };
            lblAvisos = new Label { Dock = DockStyle.Top, Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.1f, FontStyle.Italic), UseMnemonic = false };
            var acciones = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 6, 0, 0) };
            // These buttons act on _clienteMostrado, not on the identifier box, so they work after
            // browsing as well as after a read.
            btnEntradaSel = Boton(acciones, T("Accesos_RegistrarEntrada", "Registrar entrada"), (s, e) => RegistrarMostrado("entrada"));
            btnSalidaSel = Boton(acciones, T("Accesos_RegistrarSalida", "Registrar salida"), (s, e) => RegistrarMostrado("salida"));
            btnForzar = Boton(acciones, T("Accesos_Forzar", "Forzar acceso…"), (s, e) => Forzar());
            Boton(acciones, T("Apertura_Boton", "Abrir puerta…"), (s, e) => AperturaManualUi.Abrir(this));
            btnFicha = Boton(acciones, T("Accesos_AbrirFicha", "Abrir ficha"), (s, e) => AbrirFichaMostrada());
            // Top-docked controls stack from the last one in the collection, so the order on
            // screen is name, message, status, notices and then the button row.
            pnlTextos.Controls.AddRange(new Control[] { acciones, lblAvisos, lblEstado, lblMensaje, lblNombre });
            pnlTextos.Resize += (s, e) => AjustarTextos();
            // The fill panel is added before the photo so the photo, docking first, takes the left
            // column and the texts get the rest.
            pnlResultado.Controls.Add(pnlTextos);
            pnlResultado.Controls.Add(picFoto);

            // ---- Buscador y vista de los socios ----
            var filtros = UiKit.PanelFiltros();
            UiKit.Fila(filtros, new Label { Text = T("Accesos_BuscarAlumno", "Buscar alumno") });
            txtBuscar = UiKit.Fila(filtros, new TextBox { PlaceholderText = T("Accesos_BuscarAyuda", "Nombre, apellidos, DNI o código") }, 260);
            chkBajas = UiKit.Fila(filtros, new CheckBox { Text = T("Accesos_IncluirBajas", "Incluir bajas"), AutoSize = true }, 0);
            chkDentro = UiKit.Fila(filtros, new CheckBox { Text = T("Accesos_SoloDentro", "Solo los que están dentro"), AutoSize = true }, 0);
            UiKit.Fila(filtros, new Label { Text = T("Accesos_Vista", "Vista:") });
            var vista = UiKit.Fila(filtros, new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = Padding.Empty }, 0);
            rbLista = new RadioButton { Text = T("Accesos_VistaLista", "Lista"), Appearance = Appearance.Button, AutoSize = true, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty };
            rbFichas = new RadioButton { Text = T("Accesos_VistaFichas", "Fichas"), Appearance = Appearance.Button, AutoSize = true, TextAlign = ContentAlignment.MiddleCenter, Margin = Padding.Empty };
            vista.Controls.Add(rbLista);
            vista.Controls.Add(rbFichas);
            // Each change restarts the debounce timer instead of filtering at once.
            txtBuscar.TextChanged += (s, e) => { _temporizadorBusqueda.Stop(); _temporizadorBusqueda.Start(); };
            txtBuscar.KeyDown += BuscarKeyDown;
            // Stopping inside Tick makes the timer fire only once per pause in typing.
            _temporizadorBusqueda.Tick += (s, e) => { _temporizadorBusqueda.Stop(); AplicarFiltro(); };
            // Checkbox changes filter immediately, without the debounce.
            chkBajas.CheckedChanged += (s, e) => AplicarFiltro();
            chkDentro.CheckedChanged += (s, e) => AplicarFiltro();

            dgSocios = UiKit.Rejilla();
            dgSocios.Columns.Add(UiKit.Col("Codigo", T("Accesos_ColCodigo", "Código"), 70));
            dgSocios.Columns.Add(UiKit.Col("NombreListado", T("Accesos_ColSocio", "Socio"), 200, rellenar: true));
            dgSocios.Columns.Add(UiKit.Col("Nif", T("Accesos_ColNif", "DNI/NIF"), 90));
            dgSocios.Columns.Add(UiKit.Col("EstadoTexto", T("Accesos_ColEstado", "Estado"), 150));
            dgSocios.Columns.Add(UiKit.Col("BonoTexto", T("Accesos_ColBono", "Bono"), 140));
            dgSocios.Columns.Add(UiKit.Col("PresenciaTexto", T("Accesos_ColPresencia", "Presencia"), 75));
            dgSocios.Columns.Add(UiKit.Col("UltimaEntradaTexto", T("Accesos_ColUltimaEntrada", "Última entrada"), 110));
            // The short columns size to their displayed cells; the others keep their set widths.
            foreach (var c in new[] { "Codigo", "Nif", "PresenciaTexto", "UltimaEntradaTexto" })
                dgSocios.Columns[c].AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
            dgSocios.CellFormatting += SociosCellFormatting;
            dgSocios.SelectionChanged += (s, e) =>
            {
                // Only the visible view drives the result panel, and never while the list is being
                // rebound.
                if (dgSocios.Visible && !_refrescandoLista) MostrarSocio(dgSocios.CurrentRow?.DataBoundItem as FichaSocio);
            };
            dgSocios.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                // Double-click registers with no type, exactly like Enter in the identifier box.
                if (dgSocios.Rows[e.RowIndex].DataBoundItem is FichaSocio f) RegistrarCliente(f.Id, null);
            };
            dgSocios.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter || !(dgSocios.CurrentRow?.DataBoundItem is FichaSocio f)) return;
                e.SuppressKeyPress = true;
                RegistrarCliente(f.Id, null);
            };
            UiKit.SeleccionarConBotonDerecho(dgSocios);
            // The menu reads the selected member's id when it is used, not when it is built.
            dgSocios.ContextMenuStrip = new MenuClientes(this, () => (dgSocios.CurrentRow?.DataBoundItem as FichaSocio)?.Id).Crear();

            // The card view reads photos through the same repository the large photo uses.
            vistaFichas = new VistaFichasSocios { Dock = DockStyle.Fill, LeerFoto = _svc.Repositorio.Foto };
            vistaFichas.SeleccionCambiada += (s, e) => { if (vistaFichas.Visible && !_refrescandoLista) MostrarSocio(vistaFichas.Seleccionado); };
            vistaFichas.FichaActivada += f => RegistrarCliente(f.Id, null);
            vistaFichas.ContextMenuStrip = new MenuClientes(this, () => vistaFichas.Seleccionado?.Id).Crear();

            lblSocios = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6, 3, 0, 3), ForeColor = Color.DimGray };
            // Cards are the default; any error reading the configuration, or a null config, leaves
            // that default.
            var vistaFichasDefecto = true;
            try { vistaFichasDefecto = ConfigManager.Cargar().config?.acceso_vista_fichas ?? true; } catch { }
            rbFichas.Checked = vistaFichasDefecto;
            rbLista.Checked = !vistaFichasDefecto;
            // Both views always exist; only one is visible, and the selection handlers check
            // Visible.
            dgSocios.Visible = !vistaFichasDefecto;
            vistaFichas.Visible = vistaFichasDefecto;
            // Toggling fires CheckedChanged on both radio buttons, so only the one becoming
            // checked reacts and the view switches once.
            rbLista.CheckedChanged += (s, e) => { if (rbLista.Checked) CambiarVista(false); };
            rbFichas.CheckedChanged += (s, e) => { if (rbFichas.Checked) CambiarVista(true); };

            // Both fill views go in first so the filter panel and the counter, added last, dock to
            // the edges before them.
            var panelSocios = new Panel { Dock = DockStyle.Fill };
            panelSocios.Controls.Add(vistaFichas);
            panelSocios.Controls.Add(dgSocios);
            panelSocios.Controls.Add(lblSocios);
            panelSocios.Controls.Add(filtros);

            // ---- Abajo, los accesos de hoy y quien sigue dentro ----
            dgHoy = UiKit.Rejilla();
            dgPresentes = UiKit.Rejilla();
            dgHoy.Columns.Add(UiKit.Col("Hora", T("Accesos_ColHora", "Hora"), 70));
            dgHoy.Columns.Add(UiKit.Col("Cliente", T("Accesos_ColCliente", "Cliente"), 170, rellenar: true));
            dgHoy.Columns.Add(UiKit.Col("TipoMostrar", T("Accesos_ColTipo", "Tipo"), 75));
            dgHoy.Columns.Add(UiKit.Col("Tarjeta", T("Accesos_ColTarjeta", "Tarjeta"), 90));
            dgHoy.Columns.Add(UiKit.Col("Detalle", T("Accesos_ColDetalle", "Detalle"), 220, rellenar: true));
            // Colors each of today's access rows by what ucAsistenciasCliente.ColorDe returns for
            // that access.
            dgHoy.RowPrePaint += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                if (dgHoy.Rows[e.RowIndex].DataBoundItem is RegistroAcceso a)
                    dgHoy.Rows[e.RowIndex].DefaultCellStyle.ForeColor = ucAsistenciasCliente.ColorDe(a);
            };
            dgPresentes.Columns.Add(UiKit.Col("Hora", T("Accesos_ColDesde", "Desde"), 70));
            dgPresentes.Columns.Add(UiKit.Col("Cliente", T("Accesos_ColCliente", "Cliente"), 170, rellenar: true));
            dgPresentes.Columns.Add(UiKit.Col("Actividad", T("Accesos_ColActividad", "Actividad"), 110));
            // Time and type columns of today's grid, and the since column of the present grid,
            // size to all their cells.
            foreach (var c in new[] { dgHoy.Columns[0], dgHoy.Columns[2], dgPresentes.Columns[0] })
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;

            // Shared setup for both grids; each iteration gets its own grid variable, so every
            // menu and double-click handler refers to its own grid.
            foreach (var grid in new[] { dgHoy, dgPresentes })
            {
                UiKit.SeleccionarConBotonDerecho(grid);
                grid.ContextMenuStrip = new MenuClientes(this, () => (grid.CurrentRow?.DataBoundItem as RegistroAcceso)?.ClienteId).Crear();
                grid.CellDoubleClick += (s, e) =>
                {
                    if (e.RowIndex < 0) return;
                    // Accesses without a client id cannot be located among the members and are
                    // ignored.
                    if (grid.Rows[e.RowIndex].DataBoundItem is RegistroAcceso a && a.ClienteId.HasValue)
                        MostrarCliente(a.ClienteId.Value);
                };
            }

            lblHoy = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 4, 0, 4), Font = new Font(Font, FontStyle.Bold) };
            lblPresentes = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 4, 0, 4), Font = new Font(Font, FontStyle.Bold) };
            var apuntes = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            apuntes.Panel1.Controls.Add(dgHoy);
            apuntes.Panel1.Controls.Add(lblHoy);
            apuntes.Panel2.Controls.Add(dgPresentes);
            apuntes.Panel2.Controls.Add(lblPresentes);

            var division = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            division.Panel1.Controls.Add(panelSocios);
            division.Panel2.Controls.Add(apuntes);

            // Later-added controls dock first: the toolbar goes on top, then the identifier
            // header, then the result panel, and the split area fills what is left.
            Controls.Add(division);
            Controls.Add(pnlResultado);
            Controls.Add(panel);
            Controls.Add(barra);

            // Starts in the empty, waiting state.
            Mostrar(null);
            // Splitters are placed on Load, when real sizes exist; with a 1180-pixel-wide split
            // area the members side gets 1180 × 0.62 = 731 pixels, and never less than 200.
            Load += (s, e) =>
            {
                AjustarResultado();
                division.SplitterDistance = Math.Max(200, (int)(division.Width * 0.62));
                apuntes.SplitterDistance = Math.Max(80, apuntes.Height / 2);
            };
            // The result panel is resized whenever the font changes.
            FontChanged += (s, e) => AjustarResultado();
            // A static event would keep a reference to this form, so the handler is removed again
            // on FormClosed.
            AccesosService.Cambiado += AlCambiar;
            FormClosed += (s, e) =>
            {
                AccesosService.Cambiado -= AlCambiar;
                _temporizadorBusqueda.Dispose();
                // Disposes the last large photo along with the form.
                SoltarFoto();
            };
            Shown += (s, e) => txtId.Focus();
            // KeyPreview lets F5, F3 and Ctrl+F reach the form whichever control has focus.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F5) { CargarSocios(); Refrescar(); e.Handled = true; }
                else if (e.KeyCode == Keys.F3 || (e.Control && e.KeyCode == Keys.F)) { txtBuscar.Focus(); txtBuscar.SelectAll(); e.Handled = true; }
            };

            // The day's grids load synchronously; the member list loads asynchronously afterwards.
            Refrescar();
            CargarSocios();
        }

        /// <summary>
        /// Adds a white button of at least 120 pixels wide to the action row, with an 8-pixel gap
        /// after it, and returns it so its visibility can be switched later.
        /// </summary>
        private static Button Boton(FlowLayoutPanel panel, string texto, EventHandler click)
        {
            var b = new Button
            {
                Text = texto,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                MinimumSize = new Size(120, 0),
                BackColor = Color.White,
                ForeColor = Color.Black,
                Margin = new Padding(0, 0, 8, 0),
                Padding = new Padding(6, 2, 6, 2),
                UseVisualStyleBackColor = false
            };
            b.Click += click;
            panel.Controls.Add(b);
            return b;
        }

        // El panel del resultado crece con la letra, como el resto de la interfaz
        private void AjustarResultado()
        {
            // Panel height follows the font with a floor of 230: Font.Height 15 gives 195, so 230
            // is used; 20 gives 260.
            var lado = Math.Max(230, Font.Height * 13);            // la foto, algo más estrecha que alta
            pnlResultado.Height = lado;
            // Photo width is 80% of the inner height; for 260 with 12-pixel padding on each side,
            // (260 − 24) × 0.8 = 188.
            picFoto.Width = (int)((lado - pnlResultado.Padding.Vertical) * 0.8);
            AjustarTextos();
        }

        // Cada texto toma la altura que necesita a lo ancho de la columna, en vez de una fila
        // fija: un mensaje de error largo ya no se corta
        private void AjustarTextos()
        {
            // Width available for the texts, kept at 50 or more so measuring never gets a zero or
            // negative width.
            var ancho = Math.Max(50, pnlTextos.ClientSize.Width - pnlTextos.Padding.Horizontal);
            foreach (var l in new[] { lblNombre, lblMensaje, lblEstado, lblAvisos })
            {
                var flags = TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
                // The name and empty labels use one line's height measured on "Ág" for accents and
                // descenders; other texts are measured wrapped at the column width, so a long
                // message gets as many lines as it needs.
                var alto = l == lblNombre || string.IsNullOrEmpty(l.Text)
                    ? TextRenderer.MeasureText("Ág", l.Font).Height
                    : TextRenderer.MeasureText(l.Text, l.Font, new Size(ancho, int.MaxValue), flags).Height;
                // Empty labels other than the name collapse to zero height, so the rows below move
                // up; the name keeps its line so the layout does not jump.
                l.Height = string.IsNullOrEmpty(l.Text) && l != lblNombre ? 0 : alto + 2;
            }
        }

        // ================= Vista de los socios =================

        // La lista entera se carga una vez y se filtra en memoria: sirve a la vez a la vista
        // de lista y a la de fichas, sin tocar la base al teclear
        private async void CargarSocios()
        {
            // Takes a new version number; only the most recent call is allowed to apply its
            // result.
            var version = ++_versionCarga;
            lblSocios.Text = T("Accesos_CargandoSocios", "Cargando socios…");
            List<FichaSocio> datos;
            // The query runs on the thread pool; after the await the code continues on the UI
            // thread.
            try { datos = await Task.Run(() => _svc.Fichas()); }
            catch (Exception ex)
            {
                // A failed load clears the loading text and reports the error, unless the form has
                // already gone.
                if (!IsDisposed) { lblSocios.Text = ""; UiKit.Error(this, ex); }
                return;
            }
            // Drops the result if the form closed or a newer load started meanwhile.
            if (IsDisposed || version != _versionCarga) return;
            _fichas = datos;
            AplicarFiltro();
        }

        private void AplicarFiltro()
        {
            if (IsDisposed) return;
            // The selected id is saved first because replacing the data sources loses the current
            // row.
            var seleccionado = SocioSeleccionado?.Id;
            var filtrados = AccesosService.Filtrar(_fichas, txtBuscar.Text, chkBajas.Checked, chkDentro.Checked);
            // Rebinding both views under the flag stops the result panel from jumping to whatever
            // row ends up current.
            _refrescandoLista = true;
            try
            {
                dgSocios.DataSource = filtrados;
                vistaFichas.Socios = filtrados;
                // Restores the same member by id if it is still among the filtered rows.
                if (seleccionado.HasValue) SeleccionarSocio(seleccionado.Value);
            }
            finally { _refrescandoLista = false; }

            // The counter compares filtered rows with active members, for example "12 de 340
            // socios" while searching.
            var activos = _fichas.Count(f => f.Activo);
            lblSocios.Text = string.Format(T("Accesos_ContadorSocios", "{0} de {1} socios · Doble clic o Intro registra la entrada o la salida"), filtrados.Count, activos);
        }

        // Ficha seleccionada en la vista activa
        private FichaSocio SocioSeleccionado => vistaFichas.Visible
            ? vistaFichas.Seleccionado
            : dgSocios.CurrentRow?.DataBoundItem as FichaSocio;

        /// <summary>
        /// Selects a member in both views: the card view from the full list, and the grid by
        /// finding its row among the bound rows; if the member is filtered out, the grid's current
        /// row stays as it was.
        /// </summary>
        private void SeleccionarSocio(int id)
        {
            vistaFichas.Seleccionado = _fichas.FirstOrDefault(f => f.Id == id);
            var fila = dgSocios.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(r => r.DataBoundItem is FichaSocio f && f.Id == id);
            // The current cell is set on the name column so the grid scrolls to that row.
            if (fila != null && dgSocios.Columns.Count > 0)
                dgSocios.CurrentCell = fila.Cells[dgSocios.Columns["NombreListado"].Index];
        }

        // Lista y fichas son la misma lista mostrada de dos formas; el filtro no cambia, así que
        // conmutar es instantáneo y no requiere recargar nada
        private void CambiarVista(bool fichas)
        {
            // The selected id is kept so the same member stays selected in the newly visible view.
            var seleccionado = SocioSeleccionado?.Id;
            _refrescandoLista = true;
            try
            {
                vistaFichas.Visible = fichas;
                dgSocios.Visible = !fichas;
                if (seleccionado.HasValue) SeleccionarSocio(seleccionado.Value);
            }
            finally { _refrescandoLista = false; }
            // The chosen view is saved as the next default; a failure to save is ignored and the
            // switch still stands.
            try
            {
                var c = ConfigManager.Cargar();
                c.config.acceso_vista_fichas = fichas;
                ConfigManager.Guardar(c);
            }
            catch (Exception) { }
        }

        // Desde el buscador: ↓ al listado, Intro si solo queda uno lo muestra
        private void BuscarKeyDown(object sender, KeyEventArgs e)
        {
            // Focus and selection go to whichever view is visible.
            var listado = vistaFichas.Visible ? (Control)vistaFichas : dgSocios;
            if (e.KeyCode == Keys.Down)
            {
                e.SuppressKeyPress = true;
                listado.Focus();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                // Enter skips the pending debounce and filters right away, so the count checked
                // next matches the text just typed.
                _temporizadorBusqueda.Stop();
                AplicarFiltro();
                var visibles = vistaFichas.Socios;
                // Exactly one match is selected and shown, several move focus to the list, and
                // none leaves focus in the search box.
                if (visibles.Count == 1) { SeleccionarSocio(visibles[0].Id); MostrarSocio(visibles[0]); }
                else if (visibles.Count > 1) listado.Focus();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                // Clearing raises TextChanged, so the debounce then restores the unfiltered list.
                txtBuscar.Clear();
            }
        }

        // Colorea estado y presencia, y el resto de las bajas difuminado
        private void SociosCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Only rows bound to a member are formatted; status and presence are colored for
            // everyone, and other cells are greyed for inactive members.
            if (e.RowIndex < 0 || !(dgSocios.Rows[e.RowIndex].DataBoundItem is FichaSocio s)) return;
            var columna = dgSocios.Columns[e.ColumnIndex].Name;
            if (columna == "EstadoTexto")
                e.CellStyle.ForeColor = VistaFichasSocios.ColorEstado(s.EstadoCuenta);
            else if (columna == "PresenciaTexto")
                e.CellStyle.ForeColor = s.Dentro ? Color.FromArgb(32, 140, 80) : Color.DimGray;
            else if (!s.Activo)
                e.CellStyle.ForeColor = Color.Gray;
        }

        // =================== Accesos de hoy y presentes ===================

        private void AlCambiar()
        {
            // BeginInvoke queues Refrescar on the UI thread whichever thread raised the event;
            // before the handle exists or after disposal the notification is ignored.
            if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Refrescar));
        }

        private void Refrescar()
        {
            try
            {
                // One timestamp is used for both queries and for the presence update, so all three
                // agree.
                var ahora = DateTime.Now;
                var hoy = _svc.DelDia(ahora, 200);
                var presentes = _svc.Presentes(ahora);
                dgHoy.DataSource = hoy;
                dgPresentes.DataSource = presentes;
                lblHoy.Text = string.Format(T("Accesos_DeHoy", "Accesos de hoy ({0})"), hoy.Count);
                lblPresentes.Text = string.Format(T("Accesos_Presentes", "Presentes ahora ({0})"), presentes.Count);
                // Igual que el resto de los cambios de acceso, sin una nueva carga a la base:
                // con "Solo los que están dentro" cambiar la presencia cuenta como un filtro de los suyos
                AccesosService.ActualizarPresencia(_fichas, presentes, hoy, ahora);
                // With "only inside" checked, a change in presence changes which rows qualify and
                // needs a new filter; otherwise a repaint is enough.
                if (chkDentro.Checked) AplicarFiltro(); else { vistaFichas.Refrescar(); dgSocios.Invalidate(); }
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void Registrar(string tipo)
        {
            // Empty input registers nothing and just returns focus to the box.
            var texto = txtId.Text.Trim();
            if (texto.Length == 0) { txtId.Focus(); return; }
            try
            {
                // A null type leaves it undecided here; the origin is always "manual".
                var r = _svc.ValidarYRegistrar(texto, tipo, "manual");
                Mostrar(r);
                // The box is cleared only after success, so a failed read can be corrected and
                // retried.
                txtId.Clear();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            // Focus returns to the box for the next read, after success or failure.
            txtId.Focus();
        }

        // Igual que el puesto de control, pero sobre un cliente ya conocido (de la lista o las fichas)
        private void RegistrarCliente(int clienteId, string tipo)
        {
            // Errors are reported without changing what the result panel shows.
            try { Mostrar(_svc.ValidarYRegistrar(clienteId, tipo, "manual")); }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void RegistrarMostrado(string tipo)
        {
            if (_clienteMostrado.HasValue) RegistrarCliente(_clienteMostrado.Value, tipo);
        }

        private void Forzar()
        {
            // Forcing needs a previous validation that identified a client.
            if (_ultimo == null || !_ultimo.ClienteId.HasValue) return;
            var motivo = UiKit.PedirTexto(this, T("Accesos_ForzarTitulo", "Forzar acceso"),
                string.Format(T("Accesos_ForzarMotivo", "Motivo por el que se deja entrar a {0}:"), _ultimo.Cliente), "");
            // A null answer from the prompt counts as cancel.
            if (motivo == null) return;
            try
            {
                // The previous result is kept because Mostrar replaces _ultimo with the forced
                // result.
                var previo = _ultimo;
                Mostrar(_svc.Forzar(previo.ClienteId.Value, motivo,
                    string.IsNullOrEmpty(previo.Dispositivo) ? "manual" : previo.Dispositivo));
                // The door-opening step receives the denied result, not the forced one.
                AperturaManualUi.AbrirTrasForzar(this, previo);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            txtId.Focus();
        }

        private void AbrirFichaMostrada()
        {
            if (_clienteMostrado.HasValue)
                frmCliente.AbrirFicha(_clienteMostrado.Value, frmCliente.PestanaFicha.General);
        }

        private void Mostrar(ResultadoAcceso r)
        {
            _ultimo = r;
            btnForzar.Visible = false;
            if (r == null) { MostrarVacio(); return; }

            // A repeated read is shown in orange like a forced access and gets no DENEGADO prefix.
            var doble = r.Motivo == MotivoAcceso.LecturaRepetida;
            pnlResultado.BackColor = r.Forzado || doble ? Color.Orange
                : r.Permitido ? Color.MediumSeaGreen : Color.IndianRed;
            lblNombre.Text = r.Cliente ?? T("Accesos_NoIdentificado", "No identificado");
            // Prefix by outcome: an allowed exit gives "SALIDA · " plus the message, a denial
            // "DENEGADO · "; up to five candidate matches follow on a new line as name and number.
            lblMensaje.Text = (r.Permitido
                ? (r.Tipo == "salida"
                    ? T("Accesos_PrefijoSalida", "SALIDA · ")
                    : T("Accesos_PrefijoEntrada", "ENTRADA · "))
                : doble ? "" : T("Accesos_PrefijoDenegado", "DENEGADO · "))
                + r.Mensaje
                + (r.Candidatos.Count > 0
                    ? "\n" + T("Accesos_Coincidencias", "Coincidencias:") + " " + string.Join("; ", r.Candidatos.Take(5).Select(c => $"{c.NombreCompleto} (nº {c.Id})"))
                    : "");
            lblAvisos.Text = string.Join(" ", r.Avisos);
            lblEstado.Text = "";
            // Forcing is offered only when the result says it can be.
            btnForzar.Visible = r.PuedeForzarse;
            MostrarBotonesCliente(r.ClienteId);
            // The photo is requested for any identified client; with no client id the photo is
            // simply cleared.
            CargarFotoGrande(r.ClienteId);
            // La ficha y la presencia pueden haber variado por el resultado de esta validación
            if (r.ClienteId.HasValue) ActualizarFicha(r.ClienteId.Value);
            AjustarTextos();
        }

        // Lectura con la misma presentación que el resultado de una validación pero sin registrar nada
        private void MostrarSocio(FichaSocio s)
        {
            if (s == null) return;
            // Clearing the last result hides forcing and makes PintarEstado use the status color
            // rather than black.
            _ultimo = null;
            btnForzar.Visible = false;
            pnlResultado.BackColor = Color.FromArgb(222, 230, 240);
            lblNombre.Text = s.NombreCompleto;
            lblMensaje.Text = $"{s.PresenciaTexto} · {T("Accesos_UltimaEntrada", "Última entrada")}: {s.UltimaEntradaTexto}";
            PintarEstado(s);
            // Code, ID number and member number are joined with dots, leaving out blank ones.
            lblAvisos.Text = string.Join(" · ", new[] { s.Codigo, s.Nif, "nº " + s.Id }.Where(x => !string.IsNullOrWhiteSpace(x)));
            MostrarBotonesCliente(s.Id);
            // The photo is loaded only for members with TieneFoto; otherwise it is just cleared.
            CargarFotoGrande(s.TieneFoto ? (int?)s.Id : null);
            AjustarTextos();
        }

        // Clic en un acceso del día o en "presentes": se localiza en la lista de socios, se selecciona
        // y se muestra igual que si se acabara de leer. Si es una baja y no se muestran las bajas
        // se activa ese filtro: la alternativa sería una rejilla con ficha pero sin fila marcada
        private void MostrarCliente(int clienteId)
        {
            var fila = _fichas.FirstOrDefault(x => x.Id == clienteId);
            if (fila == null) return;
            // Checking the box raises CheckedChanged, which refilters at once, so the member's row
            // exists before SeleccionarSocio looks for it.
            if (!fila.Activo && !chkBajas.Checked) chkBajas.Checked = true;
            SeleccionarSocio(clienteId);
            MostrarSocio(fila);
        }

        // Estado con el mismo color de la tabla, o en negro tras una validación
        private void PintarEstado(FichaSocio s)
        {
            lblEstado.Text = s.EstadoTexto + " · " + s.BonoTexto;
            // Black after a validation, since the panel background then carries the outcome color.
            lblEstado.ForeColor = _ultimo != null ? Color.Black : VistaFichasSocios.ColorEstado(s.EstadoCuenta);
        }

        private void MostrarVacio()
        {
            pnlResultado.BackColor = Color.WhiteSmoke;
            lblNombre.Text = "";
            lblMensaje.Text = T("Accesos_Esperando", "Esperando identificación…");
            // Both labels are cleared so AjustarTextos collapses them.
            lblAvisos.Text = lblEstado.Text = "";
            MostrarBotonesCliente(null);
            CargarFotoGrande(null);
            AjustarTextos();
        }

        // Acciones que dependen de si hay un cliente identificado. En la misma fila que el resto
        // y mostrados u ocultos sin sacarlos del flujo, así no tapan el texto del resultado
        private void MostrarBotonesCliente(int? clienteId)
        {
            _clienteMostrado = clienteId;
            // Forzar is left out here because its visibility depends on the result, set in
            // Mostrar.
            btnEntradaSel.Visible = btnSalidaSel.Visible = btnFicha.Visible = clienteId.HasValue;
            var panel = btnEntradaSel.Parent;
            var orden = 0;
            // Setting child indexes fixes the order entry, exit, force, card, so the door button
            // always ends up last in the row.
            foreach (var b in new[] { btnEntradaSel, btnSalidaSel, btnForzar, btnFicha })
                panel.Controls.SetChildIndex(b, orden++);
        }

        // Una validación puede renovar el fichaje que se muestra: se refresca su ficha (y con ella
        // la presencia y el estado) en segundo plano, sin recargar toda la lista
        private async void ActualizarFicha(int clienteId)
        {
            FichaSocio ficha;
            // A failed reload keeps the old card without telling the user.
            try { ficha = await System.Threading.Tasks.Task.Run(() => _svc.Ficha(clienteId)); }
            catch (Exception) { return; }
            // A null card or a closed form leaves the list unchanged.
            if (IsDisposed || ficha == null) return;
            var i = _fichas.FindIndex(f => f.Id == clienteId);
            // The card is replaced in place, or appended if the member was not loaded yet.
            if (i >= 0) _fichas[i] = ficha; else _fichas.Add(ficha);
            AplicarFiltro();
            // The status line is repainted only if this member is still the one shown.
            if (_clienteMostrado == clienteId) { PintarEstado(ficha); AjustarTextos(); }
        }

        // La imagen a tamaño grande junto al resultado, para reconocer a quien se identifica.
        // Se lee aparte y en segundo plano para no retrasar la validación en la base de datos
        private async void CargarFotoGrande(int? clienteId)
        {
            // A new version makes any earlier load stale, and the current photo is released at
            // once so the wrong face never stays shown.
            var version = ++_versionFoto;
            SoltarFoto();
            if (!clienteId.HasValue) return;
            System.Drawing.Bitmap bmp;
            // Reading and decoding run on the thread pool; any failure just leaves the photo
            // empty.
            try { bmp = await System.Threading.Tasks.Task.Run(() => FotosSocios.Cargar(_svc.Repositorio.Foto(clienteId.Value))); }
            catch (Exception) { return; }
            // Si ya no es la de este cliente, no se muestra (o se descarta)
            if (IsDisposed || version != _versionFoto) { bmp?.Dispose(); return; }
            picFoto.Image = bmp;
        }

        private void SoltarFoto()
        {
            // The image is detached from the control before being disposed, so the control never
            // paints a disposed bitmap.
            var anterior = picFoto.Image;
            picFoto.Image = null;
            anterior?.Dispose();
        }

        private void Opciones()
        {
            // Requires the basic-options permission; without it nothing opens.
            if (!PermisosUi.Exigir(this, "opciones.basicas")) return;
            using (var frm = new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.ControlAcceso))
            {
                // The member list is reloaded only when the options dialog is accepted.
                if (frm.ShowDialog(this) == DialogResult.OK) CargarSocios();
            }
        }
    }
}
