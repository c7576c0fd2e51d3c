/*
 * Shows one client's history as a single grid of events and opens the source of the selected one.
 * Cargar sets the client and either shows the "save first" label or the content panel. CargarLista
 * asks the history service for the events in the checked categories and the date range, binds them
 * to the grid and writes the count and money totals into the summary bar. Every filter checkbox
 * and date picker calls CargarLista on change, and the _cargando flag suppresses those calls while
 * several controls are changed together. Abrir routes the selected event by its reference kind to
 * an invoice editor, a message detail, a temporary document file or the IrA event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Zalvolin.Services;
using FontAwesome.Sharp;

namespace Zalvolin.Views
{
    /// <summary>
    /// Historial cronológico de un cliente: todo lo que le ha pasado en una sola lista
    /// (matrículas, facturas, cobros, bonos, comunicaciones, accesos, citas...).
    /// Filtrable por tipo y por fechas; doble clic para abrir el origen de cada apunte.
    /// </summary>
    public class ucHistorialCliente : UserControl
    {
        /// <summary>
        /// Every visible text goes through this helper as a key plus a Spanish default text.
        /// </summary>
        private static string T(string clave, string defecto) => Zalvolin.Infrastructure.IdiomaManager.GetTexto(clave, defecto);

        private readonly HistorialClienteService _svc = new HistorialClienteService();
        /// <summary>
        /// Null while no saved client is loaded; CargarLista does nothing in that state.
        /// </summary>
        private int? _clienteId;
        /// <summary>
        /// While true, CargarLista returns at once, so batch changes to filters or dates trigger
        /// only the single reload run after the batch.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// The font the styles were last computed for, so AplicarEstilos rebuilds them only when
        /// Font has changed.
        /// </summary>
        private System.Drawing.Font _fuenteEstilos;
        /// <summary>
        /// One bitmap per category, built once in the constructor, shared by the filter checkboxes
        /// and the grid's icon column, and disposed with the control.
        /// </summary>
        private readonly Dictionary<CategoriaHistorial, Bitmap> _iconos = new Dictionary<CategoriaHistorial, Bitmap>();
        /// <summary>
        /// Filled for every enum value, so the lookups of Facturas and Cobros in CargarLista always
        /// find a checkbox.
        /// </summary>
        private readonly Dictionary<CategoriaHistorial, CheckBox> _filtros = new Dictionary<CategoriaHistorial, CheckBox>();

        private readonly Panel pnlContenido;
        private readonly Label lblSinGuardar;
        private readonly Label lblResumen;
        private readonly DateTimePicker dtpDesde, dtpHasta;
        private readonly DataGridView dg;

        /// <summary>Petición para navegar a la secuencia de un evento ("Ir a …").</summary>
        public event Action<EventoHistorial> IrA;

        /// <summary>Color asociado a cada categoría del historial.</summary>
        public static Color ColorDe(CategoriaHistorial c)
        {
            // Categories not listed fall to the dark grey default, and IconoDe falls back the same
            // way, so a new enum value still gets an icon and a colour.
            switch (c)
            {
                case CategoriaHistorial.Matriculas: return Color.FromArgb(0, 120, 212);
                case CategoriaHistorial.Facturas: return Color.FromArgb(110, 80, 170);
                case CategoriaHistorial.Cobros: return Color.FromArgb(46, 139, 87);
                case CategoriaHistorial.Bonos: return Color.FromArgb(205, 120, 0);
                case CategoriaHistorial.Citas: return Color.FromArgb(0, 140, 150);
                case CategoriaHistorial.Accesos: return Color.FromArgb(100, 110, 120);
                case CategoriaHistorial.Comunicaciones: return Color.FromArgb(200, 70, 110);
                default: return Color.FromArgb(60, 60, 60);
            }
        }

        /// <summary>Icono asociado a cada categoría del historial.</summary>
        public static IconChar IconoDe(CategoriaHistorial c)
        {
            switch (c)
            {
                case CategoriaHistorial.Matriculas: return IconChar.ClipboardList;
                case CategoriaHistorial.Facturas: return IconChar.FileInvoice;
                case CategoriaHistorial.Cobros: return IconChar.MoneyBillWave;
                case CategoriaHistorial.Bonos: return IconChar.Ticket;
                case CategoriaHistorial.Citas: return IconChar.CalendarCheck;
                case CategoriaHistorial.Accesos: return IconChar.DoorOpen;
                case CategoriaHistorial.Comunicaciones: return IconChar.Envelope;
                default: return IconChar.IdCard;
            }
        }

        /// <summary>
        /// Builds the whole layout in code; no data loads until Cargar is called with a saved
        /// client.
        /// </summary>
        public ucHistorialCliente()
        {
            Dock = DockStyle.Fill;
            lblSinGuardar = new Label
            {
                Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                ForeColor = System.Drawing.Color.DimGray, Visible = false,
                Text = T("Historial_GuardeCliente", "Guarde el cliente para ver su historial.")
            };

            // Barra de fechas y atajo "Todo el historial".
            FlowLayoutPanel fFechas = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                Padding = new Padding(6, 6, 6, 0)
            };
            fFechas.Controls.Add(new Label { AutoSize = true, Text = T("Historial_Desde", "Desde"), Margin = new Padding(0, 6, 4, 0) });
            // The start date begins checked at one year ago and the end date unchecked, so the
            // first load covers the last year up to now.
            dtpDesde = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 120,
                Value = System.DateTime.Today.AddYears(-1), Checked = true };
            fFechas.Controls.Add(dtpDesde);
            fFechas.Controls.Add(new Label { AutoSize = true, Text = T("Historial_Hasta", "hasta"), Margin = new Padding(10, 6, 4, 0) });
            dtpHasta = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 120,
                Value = System.DateTime.Today, Checked = false };
            fFechas.Controls.Add(dtpHasta);

            LinkLabel lnkTodo = new LinkLabel { AutoSize = true, Text = T("Historial_TodoElHistorial", "Todo el historial"), Margin = new Padding(12, 6, 0, 0) };
            lnkTodo.LinkClicked += (s, e) =>
            {
                // Unchecks both pickers under _cargando so any reload their changes trigger is
                // skipped, then reloads once with no date limits.
                _cargando = true; dtpDesde.Checked = false; dtpHasta.Checked = false; _cargando = false;
                CargarLista();
            };
            fFechas.Controls.Add(lnkTodo);
            fFechas.Controls.Add(new Label
            {
                AutoSize = true, Text = T("Historial_AyudaFechas", "(sin marcar = sin límite)"), ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(10, 6, 0, 0)
            });
            dtpDesde.ValueChanged += (s, e) => CargarLista();
            dtpHasta.ValueChanged += (s, e) => CargarLista();

            // Filtros por tipo de evento, cada uno con su icono.
            FlowLayoutPanel fFiltros = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                Padding = new Padding(6, 2, 6, 4)
            };
            fFiltros.Controls.Add(new Label { AutoSize = true, Text = T("Historial_Mostrar", "Mostrar:"), Margin = new Padding(0, 5, 6, 0) });
            foreach (CategoriaHistorial c in System.Enum.GetValues(typeof(CategoriaHistorial)))
            {
                // Each icon is a 16-pixel glyph drawn in the category colour, the same pair used
                // for the grid's type column.
                _iconos[c] = IconoDe(c).ToBitmap(IconFont.Auto, 16, ColorDe(c));
                var chk = new CheckBox
                {
                    AutoSize = true, Checked = true, Text = HistorialClienteService.Texto(c),
                    Image = _iconos[c], ImageAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    TextImageRelation = TextImageRelation.ImageBeforeText, Margin = new Padding(0, 2, 10, 0)
                };
                // Each checkbox starts checked, and toggling it reloads the list at once unless a
                // batch is in progress.
                chk.CheckedChanged += (s, e) => CargarLista();
                _filtros[c] = chk;
                fFiltros.Controls.Add(chk);
            }
            LinkLabel lnkTodos = new LinkLabel { AutoSize = true, Text = T("Historial_Todos", "Todos"), Margin = new Padding(6, 5, 0, 0) };
            lnkTodos.LinkClicked += (s, e) => MarcarTodos(true);
            LinkLabel lnkNinguno = new LinkLabel { AutoSize = true, Text = T("Historial_Ninguno", "Ninguno"), Margin = new Padding(6, 5, 0, 0) };
            lnkNinguno.LinkClicked += (s, e) => MarcarTodos(false);
            fFiltros.Controls.Add(lnkTodos);
            fFiltros.Controls.Add(lnkNinguno);

            // Rejilla.
            dg = UiKit.Rejilla(soloLectura: true);
            dg.RowTemplate.Height = 24;   // se ajusta en AplicarEstilos al subir el tamaño de fuente
            // The icon column has no bound property; its image is supplied in CellFormatting.
            // NullValue is null so an empty cell shows nothing instead of the grid's default
            // missing-image picture.
            dg.Columns.Add(new DataGridViewImageColumn { Name = "Icono", HeaderText = "", Width = 30, ImageLayout = DataGridViewImageCellLayout.Normal, DefaultCellStyle = { NullValue = null } });
            dg.Columns.Add(UiKit.Col("FechaMostrar", T("Historial_ColFecha", "Fecha"), 115));
            dg.Columns.Add(UiKit.Col("TipoMostrar", T("Historial_ColTipo", "Tipo"), 130));
            dg.Columns.Add(UiKit.Col("Titulo", T("Historial_ColDescripcion", "Descripción"), 270));
            dg.Columns.Add(UiKit.Col("Detalle", T("Historial_ColDetalle", "Detalle"), 200, rellenar: true));
            dg.Columns.Add(UiKit.Col("Importe", T("Historial_ColImporte", "Importe"), 95, "N2", derecha: true));
            dg.CellFormatting += (s, e) =>
            {
                // Skips header rows (index -1) and rows not bound to an EventoHistorial.
                if (e.RowIndex < 0 || !(dg.Rows[e.RowIndex].DataBoundItem is EventoHistorial ev)) return;
                if (dg.Columns[e.ColumnIndex].Name == "Icono") { e.Value = _iconos[ev.Categoria]; e.FormattingApplied = true; }
                if (dg.Columns[e.ColumnIndex].Name == "TipoMostrar") e.CellStyle.ForeColor = ColorDe(ev.Categoria);
                // A negative amount, for example -25.00, is drawn in crimson.
                if (dg.Columns[e.ColumnIndex].Name == "Importe" && ev.Importe < 0) e.CellStyle.ForeColor = System.Drawing.Color.Crimson;
                // Annulled invoices and denied accesses turn every cell of the row crimson; denied
                // accesses are recognised only by the title starting with that exact text,
                // compared ordinally.
                if (ev.Tipo == TipoEventoHistorial.FacturaAnulada ||
                    (ev.Tipo == TipoEventoHistorial.Acceso && ev.Titulo.StartsWith("Acceso denegado", StringComparison.Ordinal))) e.CellStyle.ForeColor = System.Drawing.Color.Crimson;
            };
            // Ignores double-clicks on the header row.
            dg.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Abrir(); };
            // Marks Enter as handled so the grid does not move to the next row before the entry is
            // opened.
            dg.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Abrir(); } };

            lblResumen = new Label
            {
                Dock = DockStyle.Bottom, Height = 28, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0), BackColor = System.Drawing.SystemColors.ControlLight
            };

            // Docked controls are laid out from the last added to the first, so the date bar takes
            // the top, the filters go below it, the summary takes the bottom and the grid, added
            // first, fills what remains.
            pnlContenido = new Panel { Dock = DockStyle.Fill };
            pnlContenido.Controls.Add(dg);
            pnlContenido.Controls.Add(lblResumen);
            pnlContenido.Controls.Add(fFiltros);
            pnlContenido.Controls.Add(fFechas);
            Controls.Add(pnlContenido);
            // Both panels fill the control; Cargar keeps exactly one of them visible.
            Controls.Add(lblSinGuardar);
            Disposed += (s, e) => { foreach (var b in _iconos.Values) b.Dispose(); };
        }

        /// <summary>
        /// Sets all checkboxes under _cargando so one reload runs instead of one per checkbox.
        /// </summary>
        private void MarcarTodos(bool marcar)
        {
            _cargando = true;
            foreach (var chk in _filtros.Values) chk.Checked = marcar;
            _cargando = false;
            CargarLista();
        }

        /// <summary>
        /// A null, zero or negative id counts as an unsaved client: the message is shown and
        /// nothing loads.
        /// </summary>
        public void Cargar(int? clienteId)
        {
            _clienteId = clienteId > 0 ? clienteId : null;
            bool noGuardado = !_clienteId.HasValue;
            lblSinGuardar.Visible = noGuardado;
            pnlContenido.Visible = !noGuardado;
            if (noGuardado) return;
            AplicarEstilos();
            CargarLista();
        }

        /// <summary>Resumen en negrita y altura de filas de la rejilla según el tamaño de fuente.</summary>
        private void AplicarEstilos()
        {
            // On the first call _fuenteEstilos is null, so the styles are always applied once.
            if (Equals(Font, _fuenteEstilos)) return;
            _fuenteEstilos = Font;
            lblResumen.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
            // Keeps at least 28 pixels; a bold font 22 pixels high gives 32.
            lblResumen.Height = System.Math.Max(28, lblResumen.Font.Height + 10);
            // A font 15 pixels high keeps the 24-pixel minimum, while one 20 pixels high gives
            // rows of 28.
            dg.RowTemplate.Height = System.Math.Max(24, Font.Height + 8);
        }

        private void CargarLista()
        {
            if (_cargando || !_clienteId.HasValue) return;
            try
            {
                var cats = _filtros.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToList();
                // With no category checked the service is not called and the grid is emptied.
                var lista = cats.Count == 0
                    ? new System.Collections.Generic.List<EventoHistorial>()
                    : _svc.Obtener(_clienteId.Value,
                        dtpDesde.Checked ? dtpDesde.Value.Date : (System.DateTime?)null,
                        dtpHasta.Checked ? dtpHasta.Value.Date : (System.DateTime?)null,
                        cats);
                dg.DataSource = lista;

                // Only issued and rectifying invoices count toward the invoiced total; annulled
                // ones are left out, and a missing amount counts as zero.
                decimal facturado = lista.Where(e => e.Tipo == TipoEventoHistorial.FacturaEmitida || e.Tipo == TipoEventoHistorial.FacturaRectificativa)
                    .Sum(e => e.Importe ?? 0m);
                // Every event in the Cobros category counts toward the collected total, with a
                // missing amount as zero.
                decimal cobrado = lista.Where(e => e.Categoria == CategoriaHistorial.Cobros).Sum(e => e.Importe ?? 0m);
                string mon = "€";
                // A total appears only while its category is checked, for example "12 apunte(s) ·
                // Facturado: … · Cobrado: …".
                lblResumen.Text = $"{lista.Count} apunte(s)"
                    + (_filtros[CategoriaHistorial.Facturas].Checked ? " · Facturado: " + OpcionesService.Formatear(facturado, mon) : "")
                    + (_filtros[CategoriaHistorial.Cobros].Checked ? " · Cobrado: " + OpcionesService.Formatear(cobrado, mon) : "")
                    + "   (doble clic para abrir)";
            }
            catch (System.Exception ex) { UiKit.Error(this, ex); }
        }

        private void Abrir()
        {
            // Works on the current row, so a double-click and Enter open the same entry.
            var ev = dg.CurrentRow?.DataBoundItem as EventoHistorial;
            // Events with no reference id cannot be opened and are ignored.
            if (ev == null || !ev.ReferenciaId.HasValue) return;
            try
            {
                switch (ev.Referencia)
                {
                    case ReferenciaHistorial.Factura:
                        var fEdit = new frmEditarFactura(ev.ReferenciaId.Value);
                        // Reloads after the invoice is saved, so amounts and statuses in the list
                        // stay current.
                        fEdit.FacturaGuardada += (s, ev2) => CargarLista();
                        FormBase.Mostrar(fEdit);
                        break;
                    case ReferenciaHistorial.Comunicacion:
                        var c = new ComunicacionesService().Obtener(ev.ReferenciaId.Value);
                        // A message that is no longer found shows nothing.
                        if (c != null) ucComunicacionCliente.MostrarDetalle(FindForm(), c);
                        break;
                    case ReferenciaHistorial.Documento:
                        AbrirDocumento(ev.ReferenciaId.Value);
                        break;
                    default:
                        IrA?.Invoke(ev);   // el ventana contenedor selecciona la pestaña del origen
                        break;
                }
            }
            catch (System.Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>
        /// Opens a document attachment by writing its bytes to a temporary file and handing that
        /// file to the shell.
        /// </summary>
        private void AbrirDocumento(int id)
        {
            var doc = _svc.ArchivoDocumento(id);
            // A note without an attached file only gets an information message.
            if (doc == null) { Avisos.Info(this, T("Historial_SinArchivo", "Esta nota no tiene ningún archivo adjunto.")); return; }
            string nombre = doc.Value.Nombre;
            // Replaces each character not allowed in file names with an underscore.
            foreach (char ch in System.IO.Path.GetInvalidFileNameChars()) nombre = nombre.Replace(ch, '_');
            string carpeta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Zalvolin_documentos");
            // Does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(carpeta);
            // The id prefix keeps documents with the same name apart; opening the same document
            // again overwrites its earlier copy.
            string ruta = System.IO.Path.Combine(carpeta, id + "_" + nombre);
            System.IO.File.WriteAllBytes(ruta, doc.Value.Bytes);
            // UseShellExecute must be true for the file to open in the application associated with
            // its extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true })?.Dispose();
        }
    }
}
