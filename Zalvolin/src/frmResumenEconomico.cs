/*
 * Builds a window that shows one year's economic figures across four tabs (charts with key-figure
 * cards, a period summary grid, a collections forecast and the year's expenses) and fills them
 * from ResumenEconomicoService and GastosService. The constructor only creates and wires the
 * controls, and its last step runs the first load. Cargar reloads everything for the year in
 * numAnio, and CargarPrevision reloads only the forecast tab. Expense edits made from this window
 * reload the whole form only when the expense dialog reports a change.
 */
using Zalvolin.Controls;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;
using FontAwesome.Sharp;
using static Zalvolin.Infrastructure.IdiomaManager;

namespace Zalvolin;

/// <summary>
/// Ingresos, gastos y resultado por año, con IVA repercutido y soportado y la previsión de meses
/// futuros con la matrícula del día. Y los gastos del año (alta, edición, eliminación).
/// </summary>
public class frmResumenEconomico : FormBase
{
    private readonly NumericUpDown numAnio;
    private readonly CheckBox chkTrimestral, chkComparar;
    private readonly TarjetaKpi kpiIngresos, kpiGastos, kpiBeneficio, kpiMargen, kpiPendiente;
    private readonly GraficoMensual graficoMensual;
    private readonly GraficoReparto repartoIngresos, repartoGastos;
    private readonly DataGridView dgResumen, dgGastos;
    private readonly Label lblPrevision, lblPrevisionTotal;
    private readonly ComboBox cmbHorizonte;
    private readonly CheckBox chkTendencia;
    private readonly GraficoPrevision graficoPrevision;
    private readonly DataGridView dgPrevision;
    /// <summary>
    /// Looks up a translatable text by key and falls back to the given default, which is why only
    /// some captions go through it while others are plain literals.
    /// </summary>
    static string T(string clave, string defecto) => GetTexto(clave, defecto);
    
    public frmResumenEconomico()
    {
        Text = "Ingresos, gastos e IVA";
        ClientSize = new Size(1100, 680);

        var bar = UiKit.BarraHerramientas();
        UiKit.BotonBarra(bar, IconChar.Sync, "Actualizar", (_, _) => Cargar(), 110);
        UiKit.BotonBarra(bar, IconChar.Xmark, "Cerrar", (_, _) => Close(), 90);

        // Value is set in the initializer before ValueChanged is attached, so building the control
        // does not start a load; the one initial load happens at the end of the constructor.
        numAnio = new NumericUpDown { Minimum = 2000, Maximum = 2100, Value = DateTime.Today.Year, Location = new Point(230, 14), Width = 70 };
        chkTrimestral = new CheckBox { Text = "Por trimestre", ForeColor = Color.White, AutoSize = true, Location = new Point(315, 16) };
        chkComparar = new CheckBox { Text = "Comparar con el año anterior", ForeColor = Color.White, AutoSize = true, Checked = true, Location = new Point(430, 16) };
        // Changing the year or the quarterly view reloads every tab, because both feed the service
        // queries in Cargar.
        numAnio.ValueChanged += (_, _) => Cargar();
        chkTrimestral.CheckedChanged += (_, _) => Cargar();
        // Only flips the chart's comparison flag, with no service calls, since CargarGraficas
        // always hands the chart both years' series; graficoMensual is read when the event fires,
        // after the constructor has assigned it.
        chkComparar.CheckedChanged += (_, _) => graficoMensual.Comparar = chkComparar.Checked;
        bar.Controls.Add(numAnio); bar.Controls.Add(chkTrimestral); bar.Controls.Add(chkComparar);

        var tabs = new TabControl { Dock = DockStyle.Fill };

        // Pestaña Gráficas: visión del año de un vistazo.
        var tabGraficas = new TabPage("Gráficas");
        // Five 20% columns, one per key-figure card.
        var kpis = new TableLayoutPanel { Dock = DockStyle.Top, Height = 74, ColumnCount = 5, RowCount = 1,
            Padding = new Padding(2, 4, 2, 2) };
        for (int i = 0; i < 5; i++) kpis.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        kpis.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Each call adds a new card to the next free cell of kpis, so the call order on the next
        // line sets the cards' left-to-right order.
        TarjetaKpi KpiEn()
        {
            var k = new TarjetaKpi { Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 0) };
            kpis.Controls.Add(k); return k;
        }
        kpiIngresos = KpiEn(); kpiGastos = KpiEn(); kpiBeneficio = KpiEn(); kpiMargen = KpiEn(); kpiPendiente = KpiEn();
        graficoMensual = new GraficoMensual { Dock = DockStyle.Fill, Margin = new Padding(3) };
        repartoIngresos = new GraficoReparto { Dock = DockStyle.Fill, Margin = new Padding(3) };
        repartoGastos = new GraficoReparto { Dock = DockStyle.Fill, Margin = new Padding(3) };
        // The monthly chart takes the left 63% column across both rows, and the two distribution
        // charts stack in the right column.
        var graficasBody = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
            Padding = new Padding(2) };
        graficasBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63));
        graficasBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37));
        graficasBody.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        graficasBody.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        graficasBody.Controls.Add(graficoMensual, 0, 0);
        graficasBody.SetRowSpan(graficoMensual, 2);
        graficasBody.Controls.Add(repartoIngresos, 1, 0);
        graficasBody.Controls.Add(repartoGastos, 1, 1);
        // The Fill body is added before the Top-docked card row so docking places the cards first
        // and the body takes the remaining space; the same order is kept for every tab and for the
        // form itself.
        tabGraficas.Controls.Add(graficasBody);
        tabGraficas.Controls.Add(kpis);

        var tabResumen = new TabPage("Resumen");
        dgResumen = UiKit.Rejilla();
        // Columns bind by property name via nameof, so renaming a ResumenAnio property breaks the
        // build instead of silently emptying a column.
        dgResumen.Columns.Add(UiKit.Col(nameof(ResumenEconomicoService.ResumenAnio.Periodo), "Periodo", 90));
        foreach (var (prop, nombre) in new[] {
            (nameof(ResumenEconomicoService.ResumenAnio.Facturado), "Facturado"),
            (nameof(ResumenEconomicoService.ResumenAnio.BaseImponible), "Base imponible"),
            (nameof(ResumenEconomicoService.ResumenAnio.IvaRepercutido), "IVA repercutido"),
            (nameof(ResumenEconomicoService.ResumenAnio.Cobrado), "Cobrado"),
            (nameof(ResumenEconomicoService.ResumenAnio.Gastos), "Gastos"),
            (nameof(ResumenEconomicoService.ResumenAnio.IvaSoportado), "IVA soportado"),
            (nameof(ResumenEconomicoService.ResumenAnio.IvaAIngresar), "IVA a ingresar"),
            (nameof(ResumenEconomicoService.ResumenAnio.Resultado), "Resultado (sin IVA)")
        })
            dgResumen.Columns.Add(UiKit.Col(prop, nombre, 110, "N2", true));
        // Shows the monthly quota forecast text that Cargar writes.
        lblPrevision = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(6, 6, 0, 0) };
        tabResumen.Controls.Add(dgResumen);
        tabResumen.Controls.Add(lblPrevision);

        var tabGastos = new TabPage("Gastos");
        var barraG = new Panel { Dock = DockStyle.Top, Height = 34 };
        var btnNuevoG = UiKit.Poner(barraG, new Button { Text = T("Gastos_Nuevo", "Nuevo gasto") }, 6, 4, 110);
        var btnEditarG = UiKit.Poner(barraG, new Button { Text = T("Texto_Editar", "Editar") }, 122, 4, 80);
        var btnBorrarG = UiKit.Poner(barraG, new Button { Text = T("Texto_Eliminar", "Eliminar") }, 208, 4, 80);
        var btnGastos = UiKit.Poner(barraG, new Button { Text = T("Gastos_AbrirLista", "Abrir la lista de gastos…") }, 300, 4, 190);
        // The frmGastos helpers return true only when something changed, and only then is the form
        // reloaded.
        btnNuevoG.Click += (_, _) => { if (frmGastos.Nuevo(this)) Cargar(); };
        // The as cast gives null when there is no current row or the bound item is not a Gasto.
        btnEditarG.Click += (_, _) => { if (frmGastos.Editar(this, dgGastos.CurrentRow?.DataBoundItem as Gasto)) Cargar(); };
        btnBorrarG.Click += (_, _) => { if (frmGastos.Eliminar(this, dgGastos.CurrentRow?.DataBoundItem as Gasto)) Cargar(); };
        // Opens the full expense list without reloading here afterwards, so changes made there
        // appear after Actualizar or another reload.
        btnGastos.Click += (_, _) => AbrirVentana<frmGastos>(null);
        dgGastos = UiKit.Rejilla();
        // RowIndex is -1 for a header double-click, which is excluded so only data rows open the
        // editor.
        dgGastos.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && frmGastos.Editar(this, dgGastos.CurrentRow?.DataBoundItem as Gasto)) Cargar(); };
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.Fecha), "Fecha", 90, "d"));
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.Proveedor), "Proveedor", 160));
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.ProveedorNif), "NIF", 90));
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.NumeroFactura), "Nº factura", 100));
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.Concepto), "Concepto", 200, rellenar: true));
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.Categoria), "Categoría", 100));
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.Base), "Base", 80, "N2", true));
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.TipoIva), "IVA %", 55, "0.##", true));
        dgGastos.Columns.Add(UiKit.Col(nameof(Gasto.Total), "Total", 85, "N2", true));
        dgGastos.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(Gasto.Pagado), HeaderText = T("Gastos_ColPagado", "Pagado"), Width = 60 });
        tabGastos.Controls.Add(dgGastos);
        tabGastos.Controls.Add(barraG);

        var tabPrevision = new TabPage(T("Prevision_Titulo", "Previsión"));
        var barraP = new Panel { Dock = DockStyle.Top, Height = 34 };
        UiKit.Etiqueta(barraP, T("Prevision_Horizonte", "Próximos"), 8, 6);
        cmbHorizonte = UiKit.Poner(barraP,
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 75, 6, 90);
        foreach (var m in ResumenEconomicoService.HorizontesPrevision)
            cmbHorizonte.Items.Add(new UiKit.Item<int>($"{m} {T("Prevision_Meses", "meses")}", m));
        // Picks the second horizon, so HorizontesPrevision must have at least two entries;
        // SelectedIndexChanged is attached after this, so no forecast load runs yet.
        cmbHorizonte.SelectedIndex = 1;
        chkTendencia = UiKit.Poner(barraP,
            new CheckBox { Text = T("Prevision_Tendencia", "Tendencia histórica de cobros"), AutoSize = true }, 185, 8, 220);
        lblPrevisionTotal = UiKit.Etiqueta(barraP, "", 420, 6);
        // Horizon and trend changes recalculate only the forecast, not the year data.
        cmbHorizonte.SelectedIndexChanged += (_, _) => CargarPrevision();
        chkTendencia.CheckedChanged += (_, _) => CargarPrevision();
        graficoPrevision = new GraficoPrevision { Dock = DockStyle.Fill, Margin = new Padding(3) };
        dgPrevision = UiKit.Rejilla();
        dgPrevision.Columns.Add(UiKit.Col(nameof(ResumenEconomicoService.MesPrevision.Texto), "Mes", 130));
        dgPrevision.Columns.Add(UiKit.Col(nameof(ResumenEconomicoService.MesPrevision.CuotasPrevistas),
            "Cuotas previstas", 120, "N2", true));
        dgPrevision.Columns.Add(UiKit.Col(nameof(ResumenEconomicoService.MesPrevision.CuotasSinFacturar),
            "Cuotas sin facturar", 125, "N2", true));
        dgPrevision.Columns.Add(UiKit.Col(nameof(ResumenEconomicoService.MesPrevision.FacturasPendientes),
            "Facturas pendientes", 125, "N2", true));
        dgPrevision.Columns.Add(UiKit.Col(nameof(ResumenEconomicoService.MesPrevision.Total),
            "Total previsto", 120, "N2", true));
        dgPrevision.Columns.Add(UiKit.Col(nameof(ResumenEconomicoService.MesPrevision.Tendencia),
            "Tendencia de cobros", 130, "N2", true));
        // Forecast chart on top with 62% of the height, grid below with 38%.
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
            Padding = new Padding(2) };
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        body.Controls.Add(graficoPrevision, 0, 0);
        body.Controls.Add(dgPrevision, 0, 1);
        tabPrevision.Controls.Add(body);
        tabPrevision.Controls.Add(barraP);

        // Tab order differs from creation order, putting Previsión before Gastos.
        tabs.TabPages.AddRange(new[] { tabGraficas, tabResumen, tabPrevision, tabGastos });
        Controls.Add(tabs);
        Controls.Add(bar);
        // Runs last because Cargar touches every grid, label and chart created above.
        Cargar();
    }

    private void Cargar()
    {
        // Any failure is shown through UiKit.Error and skips the remaining steps, so later grids
        // and charts keep their previous data.
        try
        {
            var anio = (int)numAnio.Value;
            // The quarterly flag makes the service return rows per quarter instead of per month.
            dgResumen.DataSource = ResumenEconomicoService.Calcular(anio, chkTrimestral.Checked);
            // PrevisionMensual takes no year, so this label does not change with numAnio.
            lblPrevision.Text = $"Previsión mensual de cuotas (matrículas activas, con IVA): " +
                                $"{ResumenEconomicoService.PrevisionMensual():C2}";
            dgGastos.DataSource = GastosService.Listar(anio);
            CargarGraficas(anio);
            // CargarPrevision has its own try, so its errors are reported on their own and never
            // abort Cargar.
            CargarPrevision();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void CargarPrevision()
    {
        try
        {
            // Falls back to 6 months when nothing is selected or the item is not an Item<int>.
            var horizonte = (cmbHorizonte.SelectedItem as UiKit.Item<int>)?.Valor ?? 6;
            var previsiones = ResumenEconomicoService.Prevision(horizonte, null, chkTendencia.Checked);
            graficoPrevision.Establecer(previsiones);
            dgPrevision.DataSource = previsiones;
            // Set after binding so it applies to the generated rows; the trend column appears only
            // while the box is checked.
            dgPrevision.Columns[nameof(ResumenEconomicoService.MesPrevision.Tendencia)].Visible = chkTendencia.Checked;
            // All three totals sum the same list; for example, two months with Total 100 and 150
            // show 250, and amounts already overdue are counted in the first month, as the text
            // says.
            lblPrevisionTotal.Text = $"Total en {horizonte} meses: " +
                                     $"{FormatoEuro.Euros(previsiones.Sum(m => m.Total))}  ·  " +
                                     $"cuotas previstas {FormatoEuro.Euros(previsiones.Sum(m => m.CuotasPrevistas))}  ·  " +
                                     $"pendiente de cobro {FormatoEuro.Euros(previsiones.Sum(m => m.PendienteCobro))} " +
                                     "(lo atrasado cuenta en el primer mes)";
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>Puebla las tarjetas de cifras clave y las gráficas del año con su comparativa.</summary>
    private void CargarGraficas(int anio)
    {
        // anterior is the previous year, used both for the variation labels and for the comparison
        // series.
        var ind = ResumenEconomicoService.Indicadores(anio);
        var anterior = anio - 1;

        // subirEsBueno decides how the variation is coloured: true here because more income is
        // good, and false for expenses so a rise is marked as unfavourable.
        kpiIngresos.Establecer($"Ingresos {anio} (sin IVA)", FormatoEuro.Euros(ind.Ingresos),
            TarjetaKpi.TextoVariacion(ind.VariacionIngresosPct, anterior), PaletaGraficas.Ingresos,
            colorVariacion: TarjetaKpi.ColorVariacion(ind.VariacionIngresosPct, subirEsBueno: true));
        kpiGastos.Establecer($"Gastos {anio} (sin IVA)", FormatoEuro.Euros(ind.Gastos),
            TarjetaKpi.TextoVariacion(ind.VariacionGastosPct, anterior), PaletaGraficas.Gastos,
            colorVariacion: TarjetaKpi.ColorVariacion(ind.VariacionGastosPct, subirEsBueno: false));
        // A negative profit switches the card to the negative colour; null keeps the card's
        // default.
        kpiBeneficio.Establecer($"Beneficio {anio}", FormatoEuro.Euros(ind.Beneficio),
            TarjetaKpi.TextoVariacion(ind.VariacionBeneficioPct, anterior), PaletaGraficas.Beneficio,
            color: ind.Beneficio < 0 ? PaletaGraficas.Negativo : null,
            colorVariacion: TarjetaKpi.ColorVariacion(ind.VariacionBeneficioPct, subirEsBueno: true));
        // With zero income the margin has no meaning, so a dash is shown instead; for example,
        // Ingresos 0 shows "–" with the default colour even if Beneficio is negative.
        kpiMargen.Establecer("Margen de beneficio",
            ind.Ingresos > 0 ? FormatoEuro.Porcentaje(ind.MargenPct) : "–", "Beneficio / ingresos",
            PaletaGraficas.Acumulado,
            color: ind.Ingresos > 0 && ind.Beneficio < 0 ? PaletaGraficas.Negativo : null);
        // The main figure is all pending collections, and the subtitle gives the part from this
        // year's invoices; the card is highlighted only when something is pending.
        kpiPendiente.Establecer("Pendiente de cobro", FormatoEuro.Euros(ind.PendienteCobro),
            $"De facturas de {anio}: {FormatoEuro.Euros(ind.PendienteCobroAnio)}",
            PaletaGraficas.TextoSuave, color: ind.PendienteCobro > 0 ? PaletaGraficas.Gastos : null);

        // Both years' series are loaded on every reload so the comparison checkbox can switch
        // views without querying again.
        graficoMensual.Establecer(anio, ResumenEconomicoService.SeriesMensuales(anio),
            ResumenEconomicoService.SeriesMensuales(anterior));
        // Reapplied after Establecer so the checkbox state holds after each reload.
        graficoMensual.Comparar = chkComparar.Checked;
        // The last text argument is what the chart shows when the year has no data.
        repartoIngresos.Establecer("Ingresos por concepto (sin IVA)",
            ResumenEconomicoService.RepartoIngresos(anio), "No hay ingresos en este año");
        repartoGastos.Establecer("Gastos por categoría (sin IVA)",
            ResumenEconomicoService.RepartoGastos(anio), "No hay gastos en este año", PaletaGraficas.Gastos);
    }
}
