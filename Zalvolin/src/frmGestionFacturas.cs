/*
 * Lists invoices and keeps the grid, filters and status-bar totals in step with the repository.
 * ConstruirUI builds the toolbar, filter row, grid and context menu, and then the constructor runs
 * Cargar. Every filter change and every action that can alter invoices calls Cargar again. Cargar
 * rebuilds the filter from the controls, replaces _facturas, rebinds the grid and recomputes the
 * totals. Actions on the selected rows go through the MenuFacturas object, which reads the grid
 * selection each time an action runs and calls Cargar afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;
using static Zalvolin.Views.UiKit;

namespace Zalvolin
{
    public class frmGestionFacturas : FormBase
    {
        private readonly FacturacionService _svc = ServiciosApp.Facturacion;
        /// <summary>
        /// Holds the result of the last Cargar and is replaced whole on each reload; the batch
        /// email and the status-bar totals both work on this list, not on the selected rows.
        /// </summary>
        private List<Factura> _facturas = new();
        /// <summary>
        /// Assigned in ConfigurarMenuContextual during ConstruirUI; the toolbar lambdas only use it
        /// when clicked, which is after construction has finished.
        /// </summary>
        private MenuFacturas _acciones = null!;

        private readonly Item<EstadoCobro?> _pendientesDeCobro =
            new(Infrastructure.IdiomaManager.GetTexto("Facturas_PendientesCobro", "Pendientes de cobro"), null);

        public frmGestionFacturas()
        {
            // The order matters: Cargar reads the filter controls and the grid, so they must exist
            // first.
            ConstruirUI();
            Cargar();
        }

        private Panel barra = null!;
        private FlowLayoutPanel filtros = null!;
        private TextBox txtBuscar = null!;
        private ComboBox cmbEstado = null!;
        private ComboBox cmbCobro = null!;
        private ComboBox cmbSerie = null!;
        private CheckBox chkFechas = null!;
        private DateTimePicker dtpDesde = null!, dtpHasta = null!;
        private DataGridView dg = null!;
        private StatusStrip estado = null!;
        private ToolStripStatusLabel lblEstado = null!;

        private void ConstruirUI()
        {
            Text = Infrastructure.IdiomaManager.GetTexto("Texto_Facturas", "Facturas"); ClientSize = new System.Drawing.Size(1100, 640);
            barra = BarraHerramientas();
            PermisosUi.Aplicar(BotonBarra(barra, FontAwesome.Sharp.IconChar.Plus, "Nueva", (s, e) => Abrir(null), 95), "facturas.emitir");
            // Opens the editor on a new draft from the service with series "FS", not on the blank
            // form that Nueva opens.
            PermisosUi.Aplicar(BotonBarra(barra, FontAwesome.Sharp.IconChar.Receipt, "Simplificada", (s, e) => Abrir(_svc.NuevoBorrador(serie: "FS")), 125), "facturas.emitir");
            BotonBarra(barra, FontAwesome.Sharp.IconChar.PenToSquare, "Abrir", (s, e) => _acciones.Abrir(), 90);
            PermisosUi.Aplicar(BotonBarra(barra, FontAwesome.Sharp.IconChar.IdCard, Infrastructure.IdiomaManager.GetTexto("Facturas_FichaCliente", "Ficha cliente"), (s, e) => _acciones.AbrirFichaCliente(), 130), "clientes.ver");
            BotonBarra(barra, FontAwesome.Sharp.IconChar.CalendarCheck, "Cuotas", (s, e) => AbrirCuotas(), 100);
            PermisosUi.Aplicar(BotonBarra(barra, FontAwesome.Sharp.IconChar.CashRegister, "Cobrar sel.", (s, e) => _acciones.Cobrar(), 115), "facturas.cobrar");
            // The dialog is modal and disposed on close, then the list reloads so it shows
            // whatever the dialog changed.
            PermisosUi.Aplicar(BotonBarra(barra, FontAwesome.Sharp.IconChar.BuildingColumns, "Remesas", (s, e) => { using (var f = new frmRemesas()) { f.ShowDialog(this); } Cargar(); }, 105), "remesas.sepa");
            BotonBarra(barra, FontAwesome.Sharp.IconChar.FilePdf, "PDF", (s, e) => _acciones.VerPdf(), 80);
            BotonBarra(barra, FontAwesome.Sharp.IconChar.Print, "Imprimir", (s, e) => _acciones.Imprimir(), 100);
            BotonBarra(barra, FontAwesome.Sharp.IconChar.Receipt, Infrastructure.IdiomaManager.GetTexto("Facturas_Ticket", "Ticket"), (s, e) => _acciones.ImprimirTicket(), 90);
            BotonBarra(barra, FontAwesome.Sharp.IconChar.Envelope, "Email lote", (s, e) => EnviarLote(), 115);
            PermisosUi.Aplicar(BotonBarra(barra, FontAwesome.Sharp.IconChar.ShieldHalved, Infrastructure.IdiomaManager.GetTexto("Facturas_Verifactu", "VERI*FACTU"), (s, e) => VerifactuUi.AbrirAcceso(this), 125), "opciones.avanzadas");
            BotonBarra(barra, FontAwesome.Sharp.IconChar.Xmark, "Cerrar", (s, e) => Close(), 90);

            filtros = PanelFiltros(DockStyle.Top);
            Fila(filtros, new Label { Text = "Buscar" });
            txtBuscar = Fila(filtros, new TextBox(), 180);
            // Typing alone never reloads; only Enter or the Filtrar button applies the search
            // text.
            txtBuscar.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Cargar(); };

            Fila(filtros, new Label { Text = "Documento" });
            cmbEstado = Fila(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 100);
            cmbEstado.Items.Add(new Item<EstadoFactura?>("(todos)", null));
            foreach (EstadoFactura e in Codigo.Todos<EstadoFactura>()) cmbEstado.Items.Add(new Item<EstadoFactura?>(e.ToString(), e));

            Fila(filtros, new Label { Text = "Cobro" });
            cmbCobro = Fila(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 110);
            cmbCobro.Items.Add(new Item<EstadoCobro?>("(todos)", null));
            cmbCobro.Items.Add(_pendientesDeCobro);
            foreach (EstadoCobro e in new[] { EstadoCobro.Pendiente, EstadoCobro.Parcial, EstadoCobro.Vencida, EstadoCobro.Cobrada })
                cmbCobro.Items.Add(new Item<EstadoCobro?>(Texto(e), e));

            Fila(filtros, new Label { Text = "Serie" });
            cmbSerie = Fila(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 70);
            cmbSerie.Items.Add("(todas)");
            // The series list is read once, when the form is built, so a series added later
            // appears only in a new instance of the form.
            foreach (var s in _svc.Repositorio.ObtenerSeries(false)) cmbSerie.Items.Add(s.Codigo);

            chkFechas = Fila(filtros, new CheckBox { Text = "Fechas", AutoSize = true, Checked = true });
            // The range starts on 1 January of the current year; dtpHasta keeps its default value,
            // today.
            dtpDesde = Fila(filtros, new DateTimePicker { Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Today.Year, 1, 1) }, 100);
            dtpHasta = Fila(filtros, new DateTimePicker { Format = DateTimePickerFormat.Short }, 100);
            Fila(filtros, new Button { Text = "Filtrar" }, 80).Click += (s, e) => Cargar();
            // The defaults are set before the change handlers below are attached, so these
            // assignments do not set off a Cargar each; the constructor then loads once.
            cmbEstado.SelectedIndex = cmbSerie.SelectedIndex = 0;
            cmbCobro.SelectedItem = _pendientesDeCobro;   // por defecto: el trabajo pendiente de cobrar
            chkFechas.Checked = false;                    // y sin filtro de fechas, que son las del ejercicio actual
            foreach (var c in new[] { cmbEstado, cmbCobro, cmbSerie })
                c.SelectedIndexChanged += (s, e) => Cargar();
            chkFechas.CheckedChanged += (s, e) => Cargar();

            dg = Rejilla();
            dg.MultiSelect = true;
            // The first argument of each column must match the names checked in CellFormatting and
            // the keys of ClavesOrden, or the translation and custom sorting stop applying.
            dg.Columns.Add(Col("NumeroMostrar", "Nº factura", 130));
            dg.Columns.Add(Col("FechaMostrar", "Fecha", 85, "d"));
            dg.Columns.Add(Col("ClienteNombre", "Cliente", 220, rellenar: true));
            dg.Columns.Add(Col("ClienteNif", "NIF", 90));
            dg.Columns.Add(Col("BaseImponible", "Base", 85, "N2", derecha: true));
            dg.Columns.Add(Col("Total", "Total", 90, "C2", derecha: true));
            dg.Columns.Add(Col("Pendiente", "Pendiente", 90, "C2", derecha: true));
            dg.Columns.Add(Col("EstadoCobro", "Estado", 95));
            dg.Columns.Add(Col("FormaPago", "Forma pago", 120));
            // A negative RowIndex is the header row, so double-clicking a header does not open
            // anything.
            dg.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) _acciones.Abrir(); };
            // El color de la fila sigue al estado de cobro.
            dg.RowPrePaint += (s, e) =>
            {
                // Rows without a bound Factura keep their default colour.
                if (e.RowIndex >= 0 && dg.Rows[e.RowIndex].DataBoundItem is Factura f)
                    dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = ColorDe(f.EstadoCobro);
            };
            // Los enumerados se traducen en la propia celda, para que el filtro y la
            // ordenación sigan viendo el valor original y no la etiqueta.
            dg.CellFormatting += (s, e) =>
            {
                // The label replaces only the displayed text, and FormattingApplied stops the grid
                // from formatting it again.
                if (dg.Columns[e.ColumnIndex].Name == "EstadoCobro" && e.Value is EstadoCobro c)
                { e.Value = Texto(c); e.FormattingApplied = true; }
                if (dg.Columns[e.ColumnIndex].Name == "FormaPago" && e.Value is FormaPago f)
                { e.Value = Texto(f); e.FormattingApplied = true; }
            };
            ConfigurarMenuContextual();

            estado = new StatusStrip();
            lblEstado = new ToolStripStatusLabel();
            estado.Items.Add(lblEstado);
            Controls.Add(dg);
            Controls.Add(estado);
            Controls.Add(filtros);
            Controls.Add(barra);
        }

        /// <summary>
        /// Muestra sólo las facturas en borrador, las que faltan por emitir.
        /// </summary>
        public void MostrarBorradores()
        {
            chkFechas.Checked = false;                    // un borrador no tiene fecha fijada
            // Each assignment here fires its SelectedIndexChanged or CheckedChanged handler, so
            // the grid may reload more than once before the explicit Cargar below. That final call
            // ensures a reload even when no control changed.
            cmbEstado.SelectedItem = cmbEstado.Items.OfType<Item<EstadoFactura?>>().First(i => i.Valor == EstadoFactura.Borrador);
            cmbCobro.SelectedIndex = cmbSerie.SelectedIndex = 0;
            Cargar();
        }

        private void Cargar()
        {
            // If the search or the binding throws, the error is shown and _facturas, the grid and
            // the totals keep their previous contents.
            try
            {
                // Index 0 of cmbSerie is "(todas)", so it becomes a null SerieCodigo and no series
                // filter is applied.
                var filtro = new FiltroFacturas
                {
                    Texto = txtBuscar.Text,
                    Estado = (cmbEstado.SelectedItem as Item<EstadoFactura?>)?.Valor,
                    EstadoCobro = (cmbCobro.SelectedItem as Item<EstadoCobro?>)?.Valor,
                    // El selector "Pendientes de cobro" es un filtro propio: no es un
                    // estado de cobro concreto, sino los tres que siguen abiertos.
                    SoloPendientesDeCobro = cmbCobro.SelectedItem == _pendientesDeCobro,
                    // Con la bandera apagada el rango deja de aplicarse, así se ven las
                    // facturas de otros ejercicios y las que están sin fecha aún.
                    Desde = chkFechas.Checked ? dtpDesde.Value.Date : (DateTime?)null,
                    Hasta = chkFechas.Checked ? dtpHasta.Value.Date : (DateTime?)null,
                    SerieCodigo = cmbSerie.SelectedIndex > 0 ? cmbSerie.SelectedItem!.ToString() : null
                };
                _facturas = _svc.Repositorio.Buscar(filtro);
                // ClavesOrden sorts Nº factura by a tuple. Drafts get a leading 1, so they come
                // after every numbered invoice and are ordered by Id. Numbered invoices sort by
                // series, then Ejercicio, then number as an integer, so number 9 comes before
                // number 10. Estado and Forma pago sort by their translated labels.
                RejillaOrdenable.Asignar(dg, _facturas, ClavesOrden);

                // Only emitted invoices count toward the sums, although the count includes every
                // loaded row. Example: a draft of 100, plus emitted invoices of 200 and 50 with 50
                // still pending, give "3 factura(s) · Emitidas: 250,00 · Pendiente de cobro:
                // 50,00".
                var emitidas = _facturas.Where(f => f.Estado == EstadoFactura.Emitida).ToList();
                lblEstado.Text = $"{_facturas.Count} factura(s) · Emitidas: {emitidas.Sum(f => f.Total):C2} · Pendiente de cobro: {emitidas.Sum(f => f.Pendiente):C2}";
            }
            catch (Exception ex) { Error(this, ex); }
        }

        /// <summary>
        /// Las acciones del menú operan sobre las facturas de las filas seleccionadas,
        /// en el orden de la rejilla.
        /// </summary>
        private void ConfigurarMenuContextual()
        {
            // The lambda is evaluated each time an action runs, so it always reflects the current
            // selection. Rows are ordered by their index to follow the on-screen order rather than
            // the order in which they were clicked, and unbound rows are dropped. Cargar is passed
            // in so the menu can refresh the list after acting.
            _acciones = new MenuFacturas(this, () => dg.SelectedRows.Cast<DataGridViewRow>()
                .OrderBy(r => r.Index)
                .Select(r => r.DataBoundItem as Factura)
                .Where(f => f != null)
                .ToList(), Cargar);
            // A right click selects the row under the pointer, so the menu acts on the row that
            // was clicked.
            SeleccionarConBotonDerecho(dg);
            dg.ContextMenuStrip = _acciones.Crear();
        }

        /// <summary>Sin argumento abre una nueva; con uno, ese documento para editar.</summary>
        private void Abrir(Factura? f)
        {
            var frm = f == null ? new frmEditarFactura() : new frmEditarFactura(f);
            // Both a save and the closing of the form reload the list, so saving and then closing
            // reloads it twice.
            frm.FacturaGuardada += (s, e) => Cargar();
            frm.FormClosed += (s, e) => Cargar();
            Mostrar(frm);
        }

        private void AbrirCuotas()
        {
            // The modal dialog blocks until it is closed and the using block disposes it; the
            // reload then runs every time, even if nothing was generated.
            using (var f = new frmGenerarCuotas())
            {
                f.ShowDialog(this);
            }
            Cargar();
        }


        /// <summary>
        /// Sends the whole filtered list currently loaded, not just the selected rows.
        /// </summary>
        private void EnviarLote() => EnvioFacturasUi.EnviarLote(this, _facturas);

        // ---------- Claves de orden, una por columna con datos complejos ----------
        public static readonly IReadOnlyDictionary<string, Func<Factura, object?>> ClavesOrden =
            new Dictionary<string, Func<Factura, object?>>
            {
                // NumeroMostrar mezcla borradores (sin nº de serie) y facturas.
                ["NumeroMostrar"] = f => f.Numero == null
                    ? (1, "", 0, f.Id)
                    : (0, f.SerieCodigo ?? "", f.Ejercicio ?? 0, f.Numero.Value),
                ["EstadoCobro"] = f => Texto(f.EstadoCobro),
                ["FormaPago"] = f => Texto(f.FormaPago)
            };
    }
}
