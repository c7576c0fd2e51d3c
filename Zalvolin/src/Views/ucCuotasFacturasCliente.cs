/*
 * Shows one customer's periodic fees in the upper grid and their invoices in the lower grid, with
 * a debt summary bar, and runs the billing actions from the toolbar and the two context menus.
 * Cargar must first receive a saved customer id. Until then every action returns without doing
 * anything. Each action that changes data ends in Refrescar, which reloads both grids and raises
 * Cambiado. Invoice operations such as opening, issuing and collecting go through MenuFacturas
 * instances: one is bound to the rows selected in the invoice grid, the other to the invoice of
 * the current fee. The date picker sets the cut-off date that fee generation and draft billing
 * use. The combined actions first preview, then ask for confirmation, then invoice, issue and open
 * collection.
 */
using System.Data;
using System.Drawing;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using FontAwesome.Sharp;

namespace Zalvolin.Views;

/// <summary>
/// Pestaña «Cuotas y facturas» de la ficha de cliente.
/// <para>
/// Arriba las cuotas del cliente con su estado y la factura en la que están;
/// abajo sus facturas con lo pendiente de cobro. Desde la barra se generan y
/// facturan las cuotas, se cobran por adelantado y se emiten y cobran las
/// facturas del cliente.
/// </para>
/// </summary>
public class ucCuotasFacturasCliente : UserControl
{
    /// <summary>
    /// The invoicing service comes from ServiciosApp rather than being created here. This control
    /// uses it for invoice searches, loading single invoices and creating new drafts.
    /// </summary>
    private readonly FacturacionService _svc = ServiciosApp.Facturacion;
    /// <summary>
    /// Handles everything fee-specific: generating fees, billing them, previews, advance billing,
    /// the debt summary and cancelling fees.
    /// </summary>
    private readonly CuotasAutomaticasService _auto = new();
    private readonly CuotasRepository _cuotas = new();

    /// <summary>
    /// Null means there is no saved customer. Cargar turns any non-positive id into null, and every
    /// action checks for null before doing anything.
    /// </summary>
    private int? _clienteId;

    private readonly Panel barra;
    private readonly Panel opciones;
    private readonly DateTimePicker dtpHasta;
    private readonly DataGridView dgCuotas;
    private readonly DataGridView dgFacturas;
    private readonly Label lblCuotas;
    private readonly Label lblFacturas;
    private readonly Label lblDeuda;
    private readonly Label lblAviso;
    /// <summary>
    /// Actions bound to the rows selected in the invoice grid. Abrir factura, Emitir borradores and
    /// Cobrar all run through it.
    /// </summary>
    private readonly MenuFacturas _acciones;

    /// <summary>Se ha modificado algo (para que la pestaña recargue otras vistas).</summary>
    public event EventHandler Cambiado;

    /// <summary>
    /// Traduce un literal usado en mensajes por <see cref="IdiomaManager"/>,
    /// con el literal como texto por defecto.
    /// </summary>
    private static string T(string clave, string defecto) =>
        IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Builds the whole layout in code. The order of the Controls.Add calls at the end decides how
    /// the docked parts stack.
    /// </summary>
    public ucCuotasFacturasCliente()
    {
        Dock = DockStyle.Fill;

        barra = UiKit.BarraHerramientas();
        UiKit.BotonBarra(barra, IconChar.CalendarPlus, "Generar cuotas", (_, _) => GenerarCuotas(), 135);
        var btnFacturarPend = UiKit.BotonBarra(barra, IconChar.FileInvoice,
            "Facturar pend.", (_, _) => FacturarPendientes(), 130);
        var btnFacturarCobrar = UiKit.BotonBarra(barra, IconChar.FileInvoiceDollar,
            T("Cuotas_FacturarCobrar", "Facturar y cobrar"), (_, _) => FacturarYCobrar(), 150);
        var btnAdelantado = UiKit.BotonBarra(barra, IconChar.CalendarCheck,
            T("Cuotas_PorAdelantado", "Por adelantado…"), (_, _) => CobrarPorAdelantado(), 140);
        // «Facturar y cobrar» y «Por adelantado» crean la factura y la cobran:
        // hacen falta los dos permisos.
        if (PermisosUi.Aplicar(btnFacturarCobrar, "facturas.emitir"))
            PermisosUi.Aplicar(btnFacturarCobrar, "facturas.cobrar");
        // The second permission is only checked when Aplicar returned true for the first, so these
        // buttons need both permissions, as the comment above says.
        if (PermisosUi.Aplicar(btnAdelantado, "facturas.emitir"))
            PermisosUi.Aplicar(btnAdelantado, "facturas.cobrar");
        var btnNuevaFactura = UiKit.BotonBarra(barra, IconChar.FileCirclePlus,
            T("Cuotas_NuevaFactura", "Nueva factura"), (_, _) => NuevaFactura(), 130);
        UiKit.BotonBarra(barra, IconChar.FolderOpen, "Abrir factura", (_, _) => AbrirFactura(), 120);
        // Issuing and collecting each need a single permission. Generar cuotas, Facturar pend.,
        // Nueva factura, Abrir factura and Anular cuota are not gated in this control.
        PermisosUi.Aplicar(UiKit.BotonBarra(barra, IconChar.CircleCheck,
            "Emitir borradores", (_, _) => EmitirBorradores(), 150), "facturas.emitir");
        PermisosUi.Aplicar(UiKit.BotonBarra(barra, IconChar.CashRegister,
            "Cobrar", (_, _) => Cobrar(), 95), "facturas.cobrar");
        UiKit.BotonBarra(barra, IconChar.Ban, "Anular cuota", (_, _) => AnularCuota(), 120);

        // AutoPopDelay is in milliseconds, so these long tooltips stay visible for ten seconds
        // instead of the default time.
        var ayuda = new ToolTip { AutoPopDelay = 10000 };
        ayuda.SetToolTip(btnFacturarPend, T(
            "Cuotas_FacturarPendTip",
            "Pasa las cuotas sin facturar al borrador de factura del cliente para revisarlo; después, Emitir borradores y Cobrar. Si el cliente paga ahora, use «Facturar y cobrar»."));
        ayuda.SetToolTip(btnFacturarCobrar, T(
            "Cuotas_FacturarCobrarTip",
            "Factura las cuotas sin facturar seleccionadas (Ctrl o Mayús para varias) en una factura, la emite y abre el cobro."));
        ayuda.SetToolTip(btnAdelantado, T(
            "Cuotas_PorAdelantadoTip",
            "Cobra por adelantado las próximas cuotas de una matrícula (p. ej. el trimestre o el curso) en una sola factura."));
        ayuda.SetToolTip(btnNuevaFactura, T(
            "Cuotas_NuevaFacturaTip",
            "Factura suelta para este cliente (p. ej. gastos de matrícula o un producto): se abre en borrador con el cliente puesto para añadir las líneas, guardarla y emitirla."));

        opciones = new Panel { Dock = DockStyle.Top, Height = 34 };
        UiKit.Etiqueta(opciones, "Cuotas y facturación hasta el", 8, 6);
        var hoy = DateTime.Today;
        dtpHasta = UiKit.Poner(opciones, new DateTimePicker { Format = DateTimePickerFormat.Short }, 190, 6, 105);
        // Mismo límite que la generación automática: con la antelación
        // configurada, abrir el cliente deja la cuota del mes próximo lista
        // para facturar. El usuario puede cambiarlo.
        dtpHasta.Value = CuotasAutomaticasService.FechaLimite(
            hoy, OpcionesCuotasAuto.Desde(ConfigManager.Cargar()).DiasAntelacion);
        // Placed to the right of the date picker. Cargar uses it for the notice shown while the
        // customer has not been saved yet.
        lblAviso = new Label { AutoSize = true, ForeColor = Color.Firebrick, Location = new Point(310, 9) };
        opciones.Controls.Add(lblAviso);

        lblDeuda = new Label
        {
            Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0), Font = new Font(Font, FontStyle.Bold),
            BackColor = SystemColors.ControlLight
        };

        // Multiple selection lets Facturar y cobrar bill several fees into one invoice.
        dgCuotas = UiKit.Rejilla(soloLectura: true);
        dgCuotas.MultiSelect = true;
        dgCuotas.Columns.Add(UiKit.Col(nameof(CuotasRepository.CuotaConFactura.Concepto), "Cuota", 300, null, false, false, true));
        dgCuotas.Columns.Add(UiKit.Col(nameof(CuotasRepository.CuotaConFactura.PeriodoDesde), "Desde", 85, "d"));
        dgCuotas.Columns.Add(UiKit.Col(nameof(CuotasRepository.CuotaConFactura.PeriodoHasta), "Hasta", 85, "d"));
        dgCuotas.Columns.Add(UiKit.Col(nameof(CuotasRepository.CuotaConFactura.Total), "Total", 85, "C2", true));
        dgCuotas.Columns.Add(UiKit.Col(nameof(CuotasRepository.CuotaConFactura.EstadoMostrar), "Estado", 100));
        dgCuotas.Columns.Add(UiKit.Col(nameof(CuotasRepository.CuotaConFactura.FacturaMostrar), "Factura", 130));
        // RowIndex is -1 for the header row, so a double click on a column header does not try to
        // open an invoice.
        dgCuotas.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AbrirFacturaDeCuota(); };
        dgCuotas.RowPrePaint += (_, e) =>
        {
            // Row colours by state: cancelled fees are gray, invoiced fees are green, and any
            // other fee already linked to an invoice is dim gray. A fee with no invoice is dark
            // blue. For example, a pending fee that FacturarPendientes has put into a draft has a
            // FacturaId and so shows dim gray.
            if (e.RowIndex < 0 || dgCuotas.Rows[e.RowIndex].DataBoundItem is not CuotasRepository.CuotaConFactura c) return;
            dgCuotas.Rows[e.RowIndex].DefaultCellStyle.ForeColor =
                c.Estado == EstadoCuota.Anulada ? Color.Gray
                : c.Estado == EstadoCuota.Facturada ? Color.SeaGreen
                : c.FacturaId is not null ? Color.DimGray
                : Color.DarkBlue;
        };

        dgFacturas = UiKit.Rejilla(soloLectura: true);
        dgFacturas.MultiSelect = true;
        dgFacturas.Columns.Add(UiKit.Col("NumeroMostrar", "Nº factura", 140));
        dgFacturas.Columns.Add(UiKit.Col("FechaMostrar", "Fecha", 85, "d"));
        dgFacturas.Columns.Add(UiKit.Col(nameof(Factura.Total), "Total", 90, "C2", true));
        dgFacturas.Columns.Add(UiKit.Col(nameof(Factura.Pendiente), "Pendiente", 90, "C2", true));
        dgFacturas.Columns.Add(UiKit.Col(nameof(Factura.EstadoCobro), "Estado", 110, null, false, false, true));
        dgFacturas.Columns.Add(UiKit.Col(nameof(Factura.FormaPago), "Forma pago", 110));
        dgFacturas.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AbrirFactura(); };
        dgFacturas.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex >= 0 && dgFacturas.Rows[e.RowIndex].DataBoundItem is Factura f)
                dgFacturas.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiKit.ColorDe(f.EstadoCobro);
        };
        // FormaPago y EstadoCobro se muestran con su texto, no con el valor del enum.
        dgFacturas.CellFormatting += (_, e) =>
        {
            var c = dgFacturas.Columns[e.ColumnIndex].Name;
            // Setting FormattingApplied to true stops the grid from converting the enum value
            // itself, so the text returned by UiKit.Texto is what appears in the cell.
            if (c == nameof(Factura.EstadoCobro) && e.Value is EstadoCobro ec) { e.Value = UiKit.Texto(ec); e.FormattingApplied = true; }
            if (c == nameof(Factura.FormaPago) && e.Value is FormaPago fp) { e.Value = UiKit.Texto(fp); e.FormattingApplied = true; }
        };

        // Menú de la rejilla de facturas (emitir/recalcular/abrir/rectificar);
        // la rejilla de cuotas tiene el suyo propio.
        _acciones = new MenuFacturas(this, () => FacturasSeleccionadas, Refrescar);
        // La selección se impone con el botón derecho: el clic izquierdo
        // movía la celda activa y desmarcaba lo ya marcado.
        UiKit.SeleccionarConBotonDerecho(dgFacturas);
        dgFacturas.ContextMenuStrip = _acciones.Crear(false);
        // Must run after dgCuotas has been created, because it attaches its own menu and the
        // right-click selection to that grid.
        ConfigurarMenuCuotas();

        lblCuotas = Titulo("Cuotas");
        lblFacturas = Titulo("Facturas");
        // Four rows: two fixed 22-pixel title rows, and two grids that share the remaining height
        // half and half.
        var parte = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        parte.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        parte.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        parte.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        parte.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        parte.Controls.Add(lblCuotas, 0, 0);
        parte.Controls.Add(dgCuotas, 0, 1);
        parte.Controls.Add(lblFacturas, 0, 2);
        parte.Controls.Add(dgFacturas, 0, 3);

        // The fill panel is added first and the toolbar last. WinForms therefore docks the toolbar
        // at the very top, the options strip below it, the debt bar at the bottom, and gives the
        // grids whatever space is left.
        Controls.Add(parte);
        Controls.Add(lblDeuda);
        Controls.Add(opciones);
        Controls.Add(barra);
    }

    private static Label Titulo(string texto) => new()
    {
        Text = texto, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft,
        Padding = new Padding(4, 0, 0, 2), Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold)
    };

    /// <summary>
    /// Carga las cuotas y facturas del cliente. Con <c>null</c> desactiva la
    /// pestaña (el cliente todavía no se ha guardado: aún no tiene Id al que
    /// buscar).
    /// </summary>
    public void Cargar(int? clienteId)
    {
        // Null, zero and negative ids all count as no customer. For example, Cargar(0) disables
        // the toolbar and the date picker and clears both grids.
        _clienteId = clienteId is > 0 ? clienteId : null;
        barra.Enabled = _clienteId is not null;
        dtpHasta.Enabled = _clienteId is not null;
        if (_clienteId is null)
        {
            // Clearing the data sources ensures that no previously loaded customer's rows stay
            // visible.
            dgCuotas.DataSource = null;
            dgFacturas.DataSource = null;
            lblAviso.Text = "Guarde el cliente para gestionar sus cuotas y facturas.";
            lblDeuda.Text = "";
            return;
        }
        lblAviso.Text = "";
        try
        {
            // Both lists are read before either grid is rebound, so if either query fails the
            // grids keep their previous contents and only the error is shown.
            var cuotas = _cuotas.DeClienteConFactura(_clienteId.Value);
            var facturas = _svc.Repositorio.Buscar(new FiltroFacturas { ClienteId = _clienteId.Value });
            dgCuotas.DataSource = cuotas;
            dgFacturas.DataSource = facturas;
            // No row starts selected. This matters because Cobrar falls back to all of the
            // customer's invoices when nothing is selected, and Facturar y cobrar works only on
            // marked fees.
            dgCuotas.ClearSelection();
            dgFacturas.ClearSelection();

            var deuda = _auto.DeudaDeCliente(_clienteId.Value);
            // Unbilled means pending with no invoice at all, so pending fees that sit in a draft
            // are not counted. For example, 10 fees, with 3 pending and unassigned and 2 pending
            // in a draft, give "Cuotas (3 sin facturar de 10)".
            lblCuotas.Text = $"Cuotas ({cuotas.Count(c => c.Estado == EstadoCuota.Pendiente && c.FacturaId is null)} sin facturar de {cuotas.Count})";
            lblFacturas.Text = $"Facturas ({facturas.Count})";
            // The overdue amount is only added when it is greater than zero. The bar turns crimson
            // whenever anything is left to collect.
            lblDeuda.Text = $"Deuda: {deuda.PendienteCobro:C2}"
                + (deuda.Vencido > 0 ? $" (vencida {deuda.Vencido:C2})" : "")
                + $"   ·   Cuotas sin emitir: {deuda.CuotasSinEmitir} ({deuda.ImporteCuotasSinEmitir:C2})"
                + $"   ·   Borradores: {deuda.Borradores}";
            lblDeuda.ForeColor = deuda.PendienteCobro > 0 ? Color.Crimson : Color.SeaGreen;
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>
    /// Runs after every change made from this tab. It reloads using the current id, then tells
    /// listeners so that other views can reload too.
    /// </summary>
    private void Refrescar()
    {
        Cargar(_clienteId);
        Cambiado?.Invoke(this, EventArgs.Empty);
    }

    // ---------------------------------------------------------------- selección

    private CuotasRepository.CuotaConFactura? CuotaSeleccionada
        => dgCuotas.CurrentRow?.DataBoundItem as CuotasRepository.CuotaConFactura;

    /// <summary>Todas las cuotas marcadas en la grilla, en orden de fila.</summary>
    private List<CuotasRepository.CuotaConFactura> CuotasSeleccionadas
        => dgCuotas.SelectedRows.Cast<DataGridViewRow>()
            .OrderBy(r => r.Index)
            .Select(r => r.DataBoundItem as CuotasRepository.CuotaConFactura)
            .Where(c => c != null).Cast<CuotasRepository.CuotaConFactura>().ToList();

    /// <summary>
    /// Sorted by row index so the list follows the grid's top-to-bottom order, whatever order the
    /// rows were selected in. Rows whose bound item is not a Factura are dropped.
    /// </summary>
    private List<Factura> FacturasSeleccionadas
        => dgFacturas.SelectedRows.Cast<DataGridViewRow>()
            .OrderBy(r => r.Index)
            .Select(r => r.DataBoundItem as Factura)
            .Where(f => f != null).Cast<Factura>().ToList();

    // ------------------------------------------------------------------ acciones

    private void GenerarCuotas()
    {
        if (_clienteId is null) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Date drops the time of day, so the limit is the chosen day itself. The return value
            // is the number of fees created.
            var generadas = _auto.GenerarCuotas(_clienteId.Value, dtpHasta.Value.Date);
            // Refreshes before the message so the new fees are already visible while the message
            // is open.
            Refrescar();
            if (generadas == 0) Avisos.Info(this, "No había cuotas nuevas que generar.");
            else Avisos.Exito(this, $"Se han generado {generadas} cuota(s).");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        finally { Cursor = Cursors.Default; }
    }

    private void FacturarPendientes()
    {
        if (_clienteId is null) return;
        try
        {
            // This list is only used to detect the empty case and to show a count in the
            // confirmation. The billing itself is done afterwards by FacturarEnBorrador with the
            // same date and customer.
            var cuotas = _cuotas.Pendientes(_clienteId.Value, dtpHasta.Value.Date, false);
            if (cuotas.Count == 0)
            {
                MessageBox.Show(this, "No hay cuotas pendientes de facturar hasta esa fecha.\n"
                    + "Use «Generar cuotas» si faltan periodos.", "Zalvolin");
                return;
            }
            if (!UiKit.Confirmar(this, $"Se pasarán {cuotas.Count} cuota(s) a un borrador de factura. ¿Continuar?")) return;

            Cursor = Cursors.WaitCursor;
            var r = _auto.FacturarEnBorrador(dtpHasta.Value.Date, _clienteId.Value);
            Refrescar();
            // The wording depends on whether a new draft was created or the fees were added to an
            // existing fee draft.
            Avisos.Exito(this, r.BorradoresCreados > 0
                ? $"{r.CuotasEnBorrador} cuota(s) en un borrador nuevo."
                : $"{r.CuotasEnBorrador} cuota(s) añadidas a su borrador de cuotas.");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        finally { Cursor = Cursors.Default; }
    }

    private void NuevaFactura()
    {
        if (_clienteId is null) return;
        try
        {
            // A new draft is created for this customer before the editor opens. The editor
            // receives it already filled with the customer.
            var borrador = _svc.NuevoBorrador(_clienteId.Value, "FA");
            var frm = new frmEditarFactura(borrador);
            // La pestaña se pone al día al guardar y al cerrar el editor.
            frm.FacturaGuardada += (_, _) => { if (!IsDisposed) Refrescar(); };
            // Both handlers check IsDisposed because the editor can still raise events after this
            // tab has been closed.
            frm.FormClosed += (_, _) => { if (!IsDisposed) Refrescar(); };
            FormBase.Mostrar(frm);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>
    /// Opens the invoices selected in the lower grid through the shared action menu.
    /// </summary>
    private void AbrirFactura() => _acciones.Abrir();

    /// <summary>
    /// Doble clic sobre una cuota: abre la factura que la contiene (en borrador
    /// o emitida) en el editor.
    /// </summary>
    private void AbrirFacturaDeCuota()
    {
        var cuota = CuotaSeleccionada;
        // Does nothing unless the current fee has an invoice id. An unbilled fee opens nothing.
        if (cuota is { FacturaId: { } id }) _acciones.AbrirEditor(id);
    }

    /// <summary>
    /// Issues the drafts selected in the lower grid through the shared action menu.
    /// </summary>
    private void EmitirBorradores() => _acciones.Emitir();

    private void Cobrar()
    {
        if (_clienteId is null) return;
        // Las facturas seleccionadas emitidas con importe pendiente; si no hay
        // ninguna, todas las emitidas del cliente con importe pendiente.
        var candidatas = FacturasSeleccionadas
            .Where(f => f.Estado == EstadoFactura.Emitida && f.Pendiente > 0).ToList();
        // Fallback when the selection holds no issued invoice with a balance, for example when
        // only drafts are selected. It takes all of the customer's issued invoices with something
        // pending, oldest first by the displayed date.
        if (candidatas.Count == 0)
        {
            candidatas = _svc.Repositorio.Buscar(new FiltroFacturas
            {
                ClienteId = _clienteId.Value, Estado = EstadoFactura.Emitida
            }).Where(f => f.Pendiente > 0).OrderBy(f => f.FechaMostrar).ToList();
        }
        if (candidatas.Count == 0)
        {
            MessageBox.Show(this, "El cliente no tiene nada pendiente de cobro.", "Zalvolin");
            return;
        }
        _acciones.Cobrar(candidatas);
    }

    /// <summary>
    /// Factura en un paso las cuotas seleccionadas sin facturar, emite la
    /// factura y abre el cobro.
    /// </summary>
    private void FacturarYCobrar()
    {
        if (_clienteId is null) return;
        var seleccionadas = CuotasSeleccionadas;
        // Pending includes fees that are already in a draft. Invoiced and cancelled fees are
        // dropped here and reported in the confirmation text.
        var aFacturar = seleccionadas.Where(c => c.Estado == EstadoCuota.Pendiente).ToList();
        // With nothing selected the message points to advance billing; with only invoiced or
        // cancelled fees selected it says so.
        if (aFacturar.Count == 0)
        {
            MessageBox.Show(this, seleccionadas.Count == 0
                    ? T("Cuotas_SeleccioneSinFacturar", "Seleccione una o varias cuotas sin facturar (Ctrl o Mayús para elegir varias). Para cobrar meses que aún no se han generado, use «Por adelantado».")
                    : T("Cuotas_YaFacturadas", "Las cuotas seleccionadas ya están facturadas o anuladas."),
                "Zalvolin");
            return;
        }

        try
        {
            var hoy = DateTime.Today;
            // The preview runs before anything is asked, so validation errors stop the action
            // before the user sees a confirmation.
            var previsto = _auto.PrevisualizarCobroDeCuotas(aFacturar.Select(c => c.Id), hoy);
            if (!previsto.SePuedeEmitir)
            {
                MessageBox.Show(this, T("Cuotas_NoSePuedeEmitir", "No se puede emitir la factura:") + "\n\n"
                    + string.Join("\n", previsto.Errores), "Zalvolin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!UiKit.Confirmar(this, TextoConfirmacion(previsto, hoy,
                    habiaFacturadas: aFacturar.Count < seleccionadas.Count))) return;

            Cursor = Cursors.WaitCursor;
            var f = _auto.FacturarYEmitirCuotas(aFacturar.Select(c => c.Id), hoy);
            // The cursor is reset before the refresh and the collection dialog so the wait cursor
            // does not stay on while the dialog is open. The finally block resets it again if
            // something fails.
            Cursor = Cursors.Default;
            Refrescar();
            CobrarRecienEmitida(f);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Builds the confirmation from the preview: the count and issue date, up to 12 invoice lines,
    /// the total, then notes about skipped fees and affected drafts. For example, 15 lines show 12
    /// entries followed by "… y 3 más".
    /// </summary>
    private static string TextoConfirmacion(PrevisionCobroCuotas p, DateTime fecha, bool habiaFacturadas)
    {
        var texto = new System.Text.StringBuilder();
        texto.AppendLine(string.Format(
            T("Cuotas_ConfirmarFacturarCobrar", "Se facturarán {0} cuota(s) en una factura, se emitirá con fecha {1:d} y se abrirá el cobro:"),
            p.Cuotas.Count, fecha));
        texto.AppendLine();
        foreach (var l in p.Factura.Lineas.Take(12))
            texto.AppendLine($"   • {l.Concepto}   {l.Total:C2}");
        if (p.Factura.Lineas.Count > 12)
            texto.AppendLine(string.Format(
                T("Cuotas_YMas", "   … y {0} más"), p.Factura.Lineas.Count - 12));
        texto.AppendLine();
        texto.AppendLine(string.Format(T("Cuotas_TotalFactura", "Total: {0:C2}"), p.Total));
        if (habiaFacturadas)
            texto.AppendLine(T("Cuotas_SeIgnoranFacturadas",
                "Las cuotas seleccionadas que ya estaban facturadas o anuladas no se incluyen."));
        // Only present when the preview reuses an existing draft. Its id is shown in the message.
        if (p.BorradorReutilizado is { } id)
            texto.AppendLine(string.Format(
                T("Cuotas_SeEmiteBorrador", "Se emite el borrador {0}, que solo contenía estas cuotas."), id));
        if (p.CuotasSacadasDeBorradores > 0)
            texto.AppendLine(string.Format(T("Cuotas_SalenDeBorrador",
                "{0} cuota(s) salen del borrador en el que estaban; el resto de ese borrador sigue pendiente de emitir."),
                p.CuotasSacadasDeBorradores));
        texto.AppendLine();
        texto.Append(T("Cuotas_ConfirmarEmision",
            "La factura recibirá número y ya no se podrá modificar. ¿Continuar?"));
        return texto.ToString();
    }

    /// <summary>
    /// Abre el cobro de <paramref name="f"/>; si no se cobra, avisa de que la
    /// factura está emitida y pendiente.
    /// </summary>
    private void CobrarRecienEmitida(Factura? f)
    {
        // A null invoice means nothing was issued, so there is nothing to collect and nothing to
        // warn about.
        if (f is null) return;
        // When Cobrar returns true the method ends here. Otherwise the user is told the invoice
        // stays issued with its amount still pending.
        if (_acciones.Cobrar(new[] { f })) return;
        Avisos.Aviso(this, string.Format(T("Cuotas_EmitidaSinCobrar",
            "Factura {0} emitida y pendiente de cobro ({1:C2}). Cóbrela con «Cobrar» cuando el cliente pague."),
            f.NumeroCompleto, f.Pendiente));
    }

    /// <summary>
    /// Cobro por adelantado: factura en una sola factura las próximas cuotas
    /// de una matrícula y abre el cobro.
    /// </summary>
    private void CobrarPorAdelantado()
    {
        if (_clienteId is null) return;
        try
        {
            // Checked before opening the dialog, so the dialog never appears for a customer with
            // no active enrolments.
            var matriculas = _auto.MatriculasActivas(_clienteId.Value);
            if (matriculas.Count == 0)
            {
                MessageBox.Show(this, T("Adelanto_SinMatriculas",
                    "El cliente no tiene matrículas activas."), "Zalvolin");
                return;
            }

            // Preselects the enrolment of the current fee, if there is one. The using statement
            // disposes the dialog when the method ends.
            using var dlg = new frmCobroAdelantado(_auto, _clienteId.Value, CuotaSeleccionada?.MatriculaId);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            Cursor = Cursors.WaitCursor;
            // The enrolment, number of fees and whether to include overdue ones all come from the
            // dialog. The returned invoice then goes to the same collection step as Facturar y
            // cobrar.
            var f = _auto.FacturarPorAdelantado(dlg.MatriculaId, dlg.NumCuotas,
                DateTime.Today, dlg.IncluirAtrasadas, DateTime.Today);
            Cursor = Cursors.Default;
            Refrescar();
            CobrarRecienEmitida(f);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Menú propio de la rejilla de cuotas. Las acciones de factura operan
    /// sobre la factura de la cuota seleccionada; rectificar, anular,
    /// duplicar e igualdad no aparecen aquí.
    /// </summary>
    private void ConfigurarMenuCuotas()
    {
        // A second action set whose selection is the invoice of the current fee, reloaded from the
        // repository each time an action asks for it. If there is no current fee or it has no
        // invoice, the list is empty.
        var accionesCuota = new MenuFacturas(this, () =>
        {
            var cuota = CuotaSeleccionada;
            var factura = cuota?.FacturaId is { } id ? _svc.Repositorio.Obtener(id) : null;
            return factura is not null ? new List<Factura> { factura } : new List<Factura>();
        }, Refrescar);
        var menu = new ContextMenuStrip();
        ToolStripItem abrir = menu.Items.Add(
            IdiomaManager.GetTexto("Menu_AbrirFactura", "Abrir factura"), null,
            (_, _) => AbrirFacturaDeCuota());
        // The bold item marks the same action as a double click on a fee.
        abrir.Font = new Font(abrir.Font, FontStyle.Bold);
        accionesCuota.Agregar(menu, incluirAbrir: false, incluirDuplicar: false, incluirRectificar: false, incluirAnular: false);
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem facturarCobrar = menu.Items.Add(
            T("Menu_FacturarCobrarCuotas", "Facturar y cobrar…"), null, (_, _) => FacturarYCobrar());
        menu.Items.Add(T("Menu_CobrarAdelantado", "Cobrar por adelantado…"), null,
            (_, _) => CobrarPorAdelantado());
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem anular = menu.Items.Add(
            IdiomaManager.GetTexto("Menu_AnularCuota", "Anular cuota…"), null, (_, _) => AnularCuota());
        // Runs each time the menu opens. With no current fee the menu is cancelled. Facturar y
        // cobrar looks at every marked fee, while Abrir and Anular look only at the current one.
        menu.Opening += (_, e) =>
        {
            var cuota = CuotaSeleccionada;
            if (cuota is null) { e.Cancel = true; return; }
            abrir.Enabled = cuota.FacturaId is not null;
            facturarCobrar.Enabled = CuotasSeleccionadas.Any(c => c.Estado == EstadoCuota.Pendiente);
            anular.Enabled = cuota.Estado == EstadoCuota.Pendiente;
        };
        // Right-click selection lets a right click pick the row the menu will act on.
        UiKit.SeleccionarConBotonDerecho(dgCuotas);
        dgCuotas.ContextMenuStrip = menu;
    }

    private void AnularCuota()
    {
        // Works only on the current row, even when several fees are marked.
        if (CuotaSeleccionada is not { } cuota)
        {
            MessageBox.Show(this, "Seleccione una cuota.", "Zalvolin");
            return;
        }
        // Invoiced fees get the message about cancelling or correcting the invoice. Every other
        // non-pending state gets the already-cancelled message.
        if (cuota.Estado != EstadoCuota.Pendiente)
        {
            MessageBox.Show(this, cuota.Estado == EstadoCuota.Facturada
                ? "La cuota ya está en una factura emitida: anule o rectifique la factura."
                : "La cuota ya está anulada.", "Zalvolin");
            return;
        }
        // The extra line naming the draft appears only when the pending fee is already in one.
        var dondeEstaba = cuota.FacturaId is null ? "" : "\nSe quitará de su borrador (" + cuota.FacturaMostrar + ").";
        if (!UiKit.Confirmar(this, $"¿Anular la cuota «{cuota.Concepto}»?{dondeEstaba}\nNo se facturará.")) return;
        try
        {
            // Cancellation is done by the fee service. The refresh then reloads the grids and the
            // debt bar.
            _auto.AnularCuota(cuota.Id);
            Refrescar();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}
