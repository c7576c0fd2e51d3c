/*
 * Builds the reports form: a toolbar, a filter panel whose controls are shown or hidden per report
 * type, a read-only grid and a summary label. Choosing a report type calls AjustarFiltros and then
 * LimpiarResultado. Pressing Generar runs Consultar, which maps the visible filters to one service
 * call, and then Pintar, which renders the returned Informe. The result is kept in _informe and
 * the type it belongs to in _tipoMostrado. PDF and CSV export go through AsegurarInforme, which
 * regenerates when nothing matches the current type. For cards and labels, Consultar also fills
 * _carnes, and PDF export reads that list by grid row index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin;

/// <summary>
/// Informes y listados. El usuario elige el informe y los filtros; la tabla muestra la consulta
/// y el resumen indica cuántos registros hay y los totales. Desde aquí se imprime en A4 (o se
/// guarda en PDF) lo que se está viendo, y cualquier listado se puede exportar a CSV para
/// abrirlo en Excel.
/// </summary>
public class frmInformes : FormBase
{
    /// <summary>
    /// Report types in combo order. Everything from ResumenIva onward counts as a fiscal or
    /// administrative listing, because AjustarFiltros compares the numeric enum value with
    /// ResumenIva. A new non-fiscal type must go before ResumenIva, or it will get the year, period
    /// and series filters.
    /// </summary>
    private enum Tipo
    {
        Clientes,
        Matriculas,
        Cuotas,
        Morosos,
        Asistencias,
        Carnes,
        Etiquetas,
        // Grupo fiscal/administrativo: informes que alimenta el motor de facturación
        ResumenIva,
        LibroExpedidas,
        LibroGastos,
        Modelo347,
        CobrosFormaPago,
        AntiguedadDeuda,
        IngresosActividad,
        AltasBajas,
    }

    private readonly ComboBox cmbTipo;
    private readonly ComboBox cmbActividad;
    private readonly ComboBox cmbEstado;
    private readonly ComboBox cmbCliente;
    private readonly ComboBox cmbCodigo;
    private readonly ComboBox cmbPeriodo;
    private readonly ComboBox cmbSerie;
    private readonly NumericUpDown numAnio;
    private readonly DateTimePicker dtpDesde;
    private readonly DateTimePicker dtpHasta;
    private readonly CheckBox chkVencidas;
    private readonly CheckBox chkDenegados;
    private readonly CheckBox chkSoloSeleccion;
    private readonly CheckBox chkFoto;
    private readonly Label lblActividad;
    private readonly Label lblEstado;
    private readonly Label lblDesde;
    private readonly Label lblHasta;
    private readonly Label lblCliente;
    private readonly Label lblCodigo;
    private readonly Label lblResumen;
    private readonly Label lblAnio;
    private readonly Label lblPeriodo;
    private readonly Label lblSerie;
    private readonly DataGridView dg;
    private readonly FontAwesome.Sharp.IconButton btnEnvioLote;

    /// <summary>
    /// Last generated report; null until Generar succeeds, and reset to null whenever the report
    /// type changes.
    /// </summary>
    private Informe? _informe;
    /// <summary>
    /// Type that _informe was generated for; exports compare it with the current selection to
    /// detect a stale result.
    /// </summary>
    private Tipo _tipoMostrado;

    /// <summary>Traducción de un texto del informe generado.</summary>
    private static string T(string clave, string defecto) => Infrastructure.IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Holds the tooltip on lblResumen that lists the report notes; it is disposed in OnFormClosed.
    /// </summary>
    private readonly ToolTip _ayuda = new ToolTip();

    public frmInformes()
    {
        Text = T("Informes_Titulo", "Informes y listados");
        ClientSize = new Size(1000, 620);

        var bar = UiKit.BarraHerramientas();
        // The trailing number on each toolbar button is passed to BotonBarra along with the icon,
        // caption and handler.
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Rotate, T("Informes_Generar", "Generar"), (_, _) => Generar(), 105);
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.FilePdf, "PDF", (_, _) => ExportarPdf(), 85);
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.FileCsv, "CSV", (_, _) => ExportarCsv(), 85);
        // Envío masivo (recordatorios) a quienes deben lo que se acaba de consultar. Solo visible
        // en los dos informes que definen un colectivo de deudores.
        btnEnvioLote = UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.CommentSms, T("Informes_EnviarRecordatorio", "Enviar recordatorio"), (_, _) => AbrirEnvioLote(), 160);
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Xmark, T("Cerrar", "Cerrar"), (_, _) => Close(), 90);

        var filtros = new Panel { Dock = DockStyle.Top, Height = 78 };
        UiKit.Etiqueta(filtros, T("Informes_Informe", "Informe"), 10, 10);
        cmbTipo = UiKit.Poner(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 70, 10, 220);
        // Only users with the "informes.fiscales" permission see the IVA summary, both invoice
        // books and Modelo 347; the remaining fiscal-group reports are always listed.
        foreach (var (t, nombre) in new[]
        {
            (Tipo.Clientes, "Clientes"), (Tipo.Matriculas, "Matrículas"), (Tipo.Cuotas, "Estado de las cuotas"),
            (Tipo.Morosos, "Morosos (pendiente por cliente)"), (Tipo.Asistencias, "Asistencias"),
            (Tipo.Carnes, "Carnés (A4)"), (Tipo.Etiquetas, "Etiquetas con código (A4)"),
            (Tipo.ResumenIva, T("Informes_ResumenIva", "IVA: resumen trimestral o anual (303/390)")),
            (Tipo.LibroExpedidas, T("Informes_LibroExpedidas", "Libro de facturas expedidas")),
            (Tipo.LibroGastos, T("Informes_LibroGastos", "Libro de gastos (facturas recibidas)")),
            (Tipo.Modelo347, T("Informes_Modelo347", "Modelo 347 (operaciones con terceros)")),
            (Tipo.CobrosFormaPago, T("Informes_CobrosFormaPago", "Cobros por forma de pago")),
            (Tipo.AntiguedadDeuda, T("Informes_AntiguedadDeuda", "Antigüedad de la deuda por cliente")),
            (Tipo.IngresosActividad, T("Informes_IngresosActividad", "Ingresos por actividad")),
            (Tipo.AltasBajas, T("Informes_AltasBajas", "Altas y bajas de socios")),
        }.Where(x => PermisosService.Puede("informes.fiscales")
                     || x.Item1 is not (Tipo.ResumenIva or Tipo.LibroExpedidas or Tipo.LibroGastos or Tipo.Modelo347)))
            cmbTipo.Items.Add(new UiKit.Item<Tipo>(nombre, t));
        // The dropdown is wider than the combo itself, so long report names show in full.
        cmbTipo.DropDownWidth = 300;
        lblAnio = UiKit.Etiqueta(filtros, T("Informes_Anio", "Año"), 305, 10);
        numAnio = UiKit.Poner(filtros, new NumericUpDown { Minimum = 2000, Maximum = 2100 }, 340, 10, 65);
        lblPeriodo = UiKit.Etiqueta(filtros, T("Informes_Periodo", "Periodo"), 420, 10);
        cmbPeriodo = UiKit.Poner(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 470, 10, 130);
        cmbPeriodo.Items.Add(new UiKit.Item<int?>(T("Informes_AnioCompleto", "Año completo"), null));
        for (var i = 1; i <= 4; i++) cmbPeriodo.Items.Add(new UiKit.Item<int?>($"{i}T ({T("Informes_Trimestre", "trimestre")} {i})", i));
        // Year and period default to the quarter before today.
        var trim = PeriodoFiscal.TrimestreAnterior(DateTime.Today);
        numAnio.Value = trim.Anio;
        // Index 0 is "Año completo" and index i is quarter i, so a null quarter selects the full
        // year and quarter 2 selects index 2.
        cmbPeriodo.SelectedIndex = trim.Trimestre ?? 0;
        lblSerie = UiKit.Etiqueta(filtros, T("Informes_Serie", "Serie"), 615, 10);
        cmbSerie = UiKit.Poner(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 655, 10, 180);

        // Activity shares its position with the year filter and state with the period and series
        // filters. AjustarFiltros never shows both sets at once: activity is hidden for listings,
        // and year only appears for listings.
        lblActividad = UiKit.Etiqueta(filtros, "Actividad", 305, 10);
        cmbActividad = UiKit.Poner(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 365, 10, 200);
        lblEstado = UiKit.Etiqueta(filtros, "Estado", 580, 10);
        cmbEstado = UiKit.Poner(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 625, 10, 140);
        lblDesde = UiKit.Etiqueta(filtros, "Desde", 10, 44);
        dtpDesde = UiKit.Poner(filtros, new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true }, 70, 44, 110);
        lblHasta = UiKit.Etiqueta(filtros, "Hasta", 195, 44);
        dtpHasta = UiKit.Poner(filtros, new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true }, 240, 44, 110);
        lblCliente = UiKit.Etiqueta(filtros, "Cliente", 365, 44);
        cmbCliente = UiKit.Poner(filtros, new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems,
        }, 415, 44, 200);
        // These three checkboxes overlap the client combo and each other; each one is shown only
        // for its own report type (Morosos, Asistencias, or cards and labels).
        chkVencidas = UiKit.Poner(filtros, new CheckBox { Text = "Solo facturas vencidas", AutoSize = true, Checked = true }, 365, 46, 160);
        chkDenegados = UiKit.Poner(filtros, new CheckBox { Text = "Incluir accesos denegados", AutoSize = true }, 630, 46, 170);
        chkSoloSeleccion = UiKit.Poner(filtros, new CheckBox { Text = "Imprimir solo las filas seleccionadas", AutoSize = true }, 630, 46, 250);
        lblCodigo = UiKit.Etiqueta(filtros, T("Informes_Codigo", "Código"), 10, 44);
        cmbCodigo = UiKit.Poner(filtros, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 70, 44, 130);
        // The index order here is what ExportarPdf turns into QR and barcode flags, so reordering
        // these entries changes the printed codes.
        cmbCodigo.Items.AddRange(["QR", "Código de barras", "QR y código de barras"]);
        cmbCodigo.SelectedIndex = 0;
        chkFoto = UiKit.Poner(filtros, new CheckBox { Text = T("Informes_ConFoto", "Con foto"), AutoSize = true }, 215, 46, 100);

        dg = UiKit.Rejilla(soloLectura: true);
        // Multiple selection lets "print only selected rows" pick any set of rows.
        dg.MultiSelect = true;            // sirve para imprimir solo una parte de la lista
        dg.AllowUserToResizeRows = false;
        lblResumen = new Label { Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(8, 6, 0, 0), AutoEllipsis = true };

        // el orden de acoplamiento importa: Fill se queda con lo que sobra, así que se apilan
        // botonera → filtros → resumen en la parte de abajo, y por último la lista llena el resto
        Controls.Add(dg);
        Controls.Add(lblResumen);
        Controls.Add(filtros);
        Controls.Add(bar);

        // The combos are filled before the handler is attached, and the handler is attached before
        // the first selection. Setting SelectedIndex to 0 therefore fires AjustarFiltros and
        // LimpiarResultado for the initial report.
        CargarCombos();
        cmbTipo.SelectedIndexChanged += (_, _) => { AjustarFiltros(); LimpiarResultado(); };
        cmbTipo.SelectedIndex = 0;
    }

    /// <summary>Libera el componente <c>ToolTip</c> propio.</summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The ToolTip is created by this form rather than added to Controls, so it is released
        // here.
        _ayuda.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Falls back to Clientes when no item is selected.
    /// </summary>
    private Tipo TipoActual => (cmbTipo.SelectedItem as UiKit.Item<Tipo>)?.Valor ?? Tipo.Clientes;

    /// <summary>
    /// Fills the activity, client and series combos from the repositories and sets the default date
    /// range. A load error is reported, and the remaining defaults are still applied.
    /// </summary>
    private void CargarCombos()
    {
        // The "(todas)" entry is added before the try, so index 0 exists even if the activity
        // query fails.
        cmbActividad.Items.Add(new UiKit.Item<int?>("(todas)", null));
        try
        {
            foreach (var a in ActividadesRepository.GetAll(false).OrderBy(a => a.Nombre))
                cmbActividad.Items.Add(new UiKit.Item<int?>(a.Nombre, a.Id));

            cmbCliente.Items.Add(new UiKit.Item<int?>("(todos)", null));
            foreach (var c in ClienteRepository.GetAll().OrderBy(c => c.Apellidos).ThenBy(c => c.Nombre))
                cmbCliente.Items.Add(new UiKit.Item<int?>($"{c.Apellidos}, {c.Nombre}".Trim(' ', ','), c.Id));

            cmbSerie.Items.Add(new UiKit.Item<int?>(T("Informes_TodasSeries", "(todas)"), null));
            foreach (var serie in new SeriesRepository().ObtenerTodas())
                cmbSerie.Items.Add(new UiKit.Item<int?>(serie.ToString(), serie.Id));
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        cmbActividad.SelectedIndex = 0;
        if (cmbCliente.Items.Count == 0) cmbCliente.Items.Add(new UiKit.Item<int?>("(todos)", null));
        cmbCliente.SelectedIndex = 0;
        // If loading stopped before the series step, the combo is still empty; adding "(todas)"
        // keeps index 0 valid.
        if (cmbSerie.Items.Count == 0) cmbSerie.Items.Add(new UiKit.Item<int?>(T("Informes_TodasSeries", "(todas)"), null));
        cmbSerie.SelectedIndex = 0;

        // Default range runs from the first day of the current month to today.
        dtpDesde.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        dtpHasta.Value = DateTime.Today;
    }

    /// <summary>Muestra solo los filtros que aplican al informe; las listas de deudores usan
    /// «A fecha» en lugar de «Hasta», y el envío masivo solo lo admiten esas dos listas.</summary>
    private void AjustarFiltros()
    {
        // Derives visibility from the selected type. "deudores" marks the two debtor lists,
        // "conFecha" marks the types that use the Hasta picker, and "listado" marks the fiscal
        // group.
        var t = TipoActual;
        var deudores = t is Tipo.Morosos or Tipo.AntiguedadDeuda;
        var conFecha = t is Tipo.Cuotas or Tipo.Asistencias or Tipo.Morosos or Tipo.AntiguedadDeuda;
        var seleccionCarnes = t is Tipo.Carnes or Tipo.Etiquetas;
        var listado = (int)t >= (int)Tipo.ResumenIva;
        var conActividad = t != Tipo.Morosos && !listado;
        lblActividad.Visible = cmbActividad.Visible = conActividad;
        // El año vale para todos los listados salvo la antigüedad de la deuda.
        var conAnio = listado && t != Tipo.AntiguedadDeuda;
        lblAnio.Visible = numAnio.Visible = conAnio;
        // Modelo 347 keeps the year but hides the quarter, since Consultar passes it only the
        // year.
        lblPeriodo.Visible = cmbPeriodo.Visible = conAnio && t != Tipo.Modelo347;   // el 347 es anual
        // Series is not offered for the expenses book or for member joins and leaves; Consultar
        // does not pass a series for either.
        lblSerie.Visible = cmbSerie.Visible = listado && t != Tipo.LibroGastos && t != Tipo.AltasBajas;
        // The order of each state list matters, because Consultar reads cmbEstado by index, not by
        // text.
        var estados = new List<string>();
        switch (t)
        {
            case Tipo.Clientes: estados.AddRange(["Activos", "De baja", "Todos"]); break;
            case Tipo.Matriculas: estados.AddRange(["Activas", "De baja", "Todas"]); break;
            case Tipo.Cuotas: estados.AddRange(["Todas", "Pendiente de facturar", "Facturada", "Anulada"]); break;
            case Tipo.Carnes or Tipo.Etiquetas: estados.AddRange(["Clientes activos", "Todos los clientes"]); break;
        }
        // Types with no states hide the combo; its index becomes -1, which Consultar clamps to 0.
        lblEstado.Visible = cmbEstado.Visible = estados.Count > 0;
        cmbEstado.Items.Clear();
        foreach (var e in estados) cmbEstado.Items.Add(e);
        if (estados.Count > 0) cmbEstado.SelectedIndex = 0;

        lblDesde.Visible = dtpDesde.Visible = t is Tipo.Cuotas or Tipo.Asistencias;
        lblHasta.Visible = dtpHasta.Visible = conFecha;
        lblHasta.Text = deudores ? "A fecha" : "Hasta";
        // Only Cuotas can leave a date unset; unchecked pickers are passed as null, meaning no
        // limit on that side.
        dtpDesde.ShowCheckBox = t == Tipo.Cuotas;
        dtpHasta.ShowCheckBox = t == Tipo.Cuotas;
        // Cuotas starts with both pickers unchecked, so it covers all dates until the user picks
        // one.
        if (t == Tipo.Cuotas) { dtpDesde.Checked = false; dtpHasta.Checked = false; }   // todas las fechas

        lblCliente.Visible = cmbCliente.Visible = t == Tipo.Asistencias || seleccionCarnes;
        lblCodigo.Visible = cmbCodigo.Visible = seleccionCarnes;
        chkFoto.Visible = t == Tipo.Carnes;
        chkDenegados.Visible = t == Tipo.Asistencias;
        chkVencidas.Visible = t == Tipo.Morosos;
        chkSoloSeleccion.Visible = seleccionCarnes;
        // The reminder button only makes sense for the two reports that produce a list of debtors.
        btnEnvioLote.Visible = deudores;
    }

    /// <summary>Botón «Enviar recordatorio»: abre el envío masivo del recordatorio de deuda a los
    /// morosos a la fecha elegida, solo con facturas vencidas si así lo pide el informe.</summary>
    private void AbrirEnvioLote()
    {
        // Stops silently when LicenciaUi.Exigir returns false for the "marketing" module.
        if (!LicenciaUi.Exigir(this, "marketing")) return;
        FormBase.Mostrar(new frmEnvioLote(new CriteriosLote
        {
            Filtro = FiltroLote.Morosos,
            Referencia = dtpHasta.Value.Date,
            SoloVencidas = TipoActual == Tipo.AntiguedadDeuda || chkVencidas.Checked,
        }, PlantillaMensaje.RecordatorioDeuda));
    }

    /// <summary>
    /// Drops the previous result, so a report is never shown, printed or exported under a different
    /// type's filters.
    /// </summary>
    private void LimpiarResultado()
    {
        _informe = null;
        dg.Columns.Clear();
        dg.Rows.Clear();
        lblResumen.Text = "Elija los filtros y pulse «Generar».";
    }

    private int? ActividadElegida => (cmbActividad.SelectedItem as UiKit.Item<int?>)?.Valor;
    private int? SerieElegida => (cmbSerie.SelectedItem as UiKit.Item<int?>)?.Valor;

    /// <summary>Año y periodo elegidos en el filtro de listados fiscales (sin periodo, año completo).</summary>
    private PeriodoFiscal PeriodoElegido
    {
        get
        {
            var trim = (cmbPeriodo.SelectedItem as UiKit.Item<int?>)?.Valor;
            // Example: year 2024 with item "2T" gives PeriodoFiscal.Trimestral(2024, 2); with "Año
            // completo" it gives PeriodoFiscal.Anual(2024).
            return trim is null ? PeriodoFiscal.Anual((int)numAnio.Value) : PeriodoFiscal.Trimestral((int)numAnio.Value, trim.Value);
        }
    }

    /// <summary>
    /// Translates the visible filters into one service call and returns the resulting Informe; it
    /// throws ReglaNegocioException when the attendance date range is inverted. For cards and
    /// labels it also replaces _carnes.
    /// </summary>
    private Informe Consultar()
    {
        var t = TipoActual;
        // Clamps -1 to 0, so a hidden or empty state combo acts as its first option.
        var estado = Math.Max(0, cmbEstado.SelectedIndex);
        switch (t)
        {
            case Tipo.Clientes:
                var fc = (FiltroClientes)estado;
                // The third argument is true for every choice except Activos.
                return InformesService.Clientes(fc, ActividadElegida, fc != FiltroClientes.Activos);
            case Tipo.Matriculas:
                // Example: index 1 ("De baja") passes "baja"; index 2 ("Todas") passes null.
                return InformesService.Matriculas(ActividadElegida, estado switch { 0 => "activa", 1 => "baja", _ => null });
            case Tipo.Cuotas:
                string? estadoCuota = estado switch { 0 => null, 1 => "pendiente", 2 => "facturada", _ => "anulada" };
                return InformesService.Cuotas(estadoCuota,
                    dtpDesde.Checked ?  dtpDesde.Value.Date : null,
                    dtpHasta.Checked ?  dtpHasta.Value.Date : null, ActividadElegida);
            case Tipo.Morosos:
                return InformesService.Morosos(chkVencidas.Checked, dtpHasta.Value.Date, 0.01m);
            case Tipo.Asistencias:
                // Only attendance checks the range; Cuotas passes its optional dates unchecked.
                if (dtpDesde.Value.Date > dtpHasta.Value.Date)
                    throw new ReglaNegocioException("La fecha «Desde» es posterior a «Hasta».");
                return InformesService.Asistencias(dtpDesde.Value.Date, dtpHasta.Value.Date,
                    (cmbCliente.SelectedItem as UiKit.Item<int?>)?.Valor, ActividadElegida, chkDenegados.Checked);

            // ---- grupo fiscal/administrativo (motor de facturación) ----
            case Tipo.ResumenIva:
                return InformesFiscalesService.ResumenIva(PeriodoElegido, SerieElegida);
            case Tipo.LibroExpedidas:
                return InformesFiscalesService.LibroFacturasExpedidas(PeriodoElegido, SerieElegida);
            case Tipo.LibroGastos:
                return InformesFiscalesService.LibroGastos(PeriodoElegido);
            case Tipo.Modelo347:
                // Modelo 347 takes only the year, not PeriodoElegido.
                return InformesFiscalesService.Modelo347((int)numAnio.Value, SerieElegida);
            case Tipo.CobrosFormaPago:
                return InformesFiscalesService.CobrosPorFormaPago(PeriodoElegido, SerieElegida);
            case Tipo.AntiguedadDeuda:
                return InformesFiscalesService.AntiguedadDeuda(dtpHasta.Value.Date, SerieElegida);
            case Tipo.IngresosActividad:
                return InformesFiscalesService.IngresosPorActividad(PeriodoElegido, SerieElegida);
            case Tipo.AltasBajas:
                return InformesFiscalesService.AltasYBajas(PeriodoElegido);

            default:
                // Carnés y etiquetas comparten la consulta de clientes.
                var clienteUnico = (cmbCliente.SelectedItem as UiKit.Item<int?>)?.Valor;
                // Picking a single client overrides the state filter: soloActivos is true only
                // with "Clientes activos" and no client chosen.
                _carnes = InformesService.DatosCarnes(
                    ActividadElegida, soloActivos: estado == 0 && clienteUnico is null,
                    clienteIds: clienteUnico is null ? null : [clienteUnico.Value]);
                var c = new Informe { Titulo = t == Tipo.Carnes ? "Carnés" : "Etiquetas", Filtros = $"{_carnes.Count} cliente(s)" };
                c.Columnas.AddRange([new("Código"), new("Cliente", peso: 3), new("Actividades", peso: 2), new("Alta")]);
                // Rows are added in _carnes order, so grid row i is card i; ExportarPdf depends on
                // that when printing only selected rows.
                foreach (var carne in _carnes) c.Filas.Add([carne.Codigo, carne.Nombre, carne.Actividades, carne.FechaAlta]);
                return c;
        }
    }

    /// <summary>
    /// Card data behind the last cards or labels query, read by ExportarPdf to build the printed
    /// pages.
    /// </summary>
    private List<DatoCarne> _carnes = [];

    /// <summary>
    /// Runs the query behind a wait cursor. On failure the error is shown and _informe and
    /// _tipoMostrado keep their previous values.
    /// </summary>
    private void Generar()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            _informe = Consultar();
            _tipoMostrado = TipoActual;
            Pintar(_informe);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Rebuilds the grid from scratch for each report, so columns never carry over between types.
    /// </summary>
    private void Pintar(Informe inf)
    {
        dg.SuspendLayout();
        dg.Columns.Clear();
        dg.Rows.Clear();
        foreach (var col in inf.Columnas)
        {
            var c = new DataGridViewTextBoxColumn
            {
                HeaderText = col.Titulo,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = col.Peso * 100f,
                MinimumWidth = 50,
            };
            if (col.Derecha)
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            dg.Columns.Add(c);
        }
        for (var i = 0; i < inf.Filas.Count; i++)
        {
            // Rows.Add returns the new row index; because rows are added in order, it matches i,
            // which is what FilasDestacadas refers to.
            var fila = dg.Rows.Add(inf.Filas[i].Select(v => (object?)Informe.Texto(v, csv: false)).ToArray());
            if (inf.FilasDestacadas.Contains(i))
            {
                dg.Rows[fila].DefaultCellStyle.Font = new Font(dg.Font, FontStyle.Bold);
                dg.Rows[fila].DefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
            }
        }
        // The totals row is appended after all data rows, in bold with a slightly darker grey than
        // highlighted rows.
        if (inf.Totales is not null)
        {
            var fila = dg.Rows.Add(inf.Totales.Select(v => (object?)Informe.Texto(v, csv: false)).ToArray());
            dg.Rows[fila].DefaultCellStyle.Font = new Font(dg.Font, FontStyle.Bold);
            dg.Rows[fila].DefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
        }
        // Starts with no selection, so "print only selected rows" needs an explicit choice by the
        // user.
        dg.ClearSelection();
        dg.ResumeLayout();

        // The summary shows only the data row count, so the totals row is not counted.
        lblResumen.Text = $"{inf.Filas.Count} fila(s). {inf.Filtros}"
                          + (inf.Notas.Count > 0 ? "  ·  Notas: " + string.Join(" ", inf.Notas) : "");
        // Los mensajes aclaratorios del informe se completan con la lista entera en el aviso
        // emergente: una frase continua dentro de la etiqueta se puede truncar
        // y sus líneas sueltas se confunden con una columna más.
        _ayuda.SetToolTip(lblResumen, inf.Notas.Count > 0
            ? string.Join(Environment.NewLine, inf.Notas.Select(n => "• " + n)) : null);
    }

    /// <summary>
    /// Returns true when there is a report to export for the current type, generating it first if
    /// needed. It only compares types, so filters changed without pressing Generar export the data
    /// already shown.
    /// </summary>
    private bool AsegurarInforme()
    {
        if (_informe is null || _tipoMostrado != TipoActual) Generar();
        if (_informe is null) return false;
        // An empty cards or labels result is refused before asking for a file, since there is
        // nothing to print.
        if (_informe.Filas.Count == 0 && _tipoMostrado is Tipo.Carnes or Tipo.Etiquetas)
        {
            MessageBox.Show(this, "No hay clientes que cumplan los filtros.", "Informes");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Asks where to save, starting in the reports PDF folder with a default name built from the
    /// report title; returns null if the user cancels.
    /// </summary>
    private string? PedirRuta(string nombre, string filtro, string ext)
    {
        // The folder is created first so the dialog can open in it.
        Directory.CreateDirectory(ImpresionInformes.CarpetaPdf);
        using var dlg = new SaveFileDialog
        {
            Filter = filtro,
            DefaultExt = ext,
            AddExtension = true,
            InitialDirectory = ImpresionInformes.CarpetaPdf,
            FileName = Path.GetFileName(ImpresionInformes.RutaPorDefecto(nombre, "." + ext)),
        };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    private void ExportarPdf()
    {
        if (!AsegurarInforme()) return;
        try
        {
            // Centre data may be null if the configuration does not load; it is passed on as is.
            var datos = Infrastructure.ConfigManager.Cargar()?.datosCentro;
            var ruta = PedirRuta(_informe!.Titulo, "PDF (*.pdf)|*.pdf", "pdf");
            if (ruta is null) return;
            Cursor = Cursors.WaitCursor;
            if (_tipoMostrado is Tipo.Carnes or Tipo.Etiquetas)
            {
                var carnes = _carnes;
                if (chkSoloSeleccion.Checked)
                {
                    // Maps selected rows back to card positions; indices past the end of _carnes
                    // are dropped.
                    var elegidas = dg.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index)
                        .Where(i => i < _carnes.Count).ToHashSet();
                    if (elegidas.Count == 0) { MessageBox.Show(this, "Seleccione al menos una fila.", "Informes"); return; }
                    // Keeps the selected cards in their original list order.
                    carnes = _carnes.Where((_, i) => elegidas.Contains(i)).ToList();
                }
                var opciones = new OpcionesCarne
                {
                    Qr = cmbCodigo.SelectedIndex != 1,
                    CodigoBarras = cmbCodigo.SelectedIndex >= 1,
                    Foto = _tipoMostrado == Tipo.Carnes && chkFoto.Checked,
                };
                if (_tipoMostrado == Tipo.Carnes)
                {
                    // Photos are loaded only when a photo card is requested.
                    if (opciones.Foto) InformesService.CargarFotos(carnes);
                    ImpresionInformes.GenerarCarnes(carnes, datos, ruta, opciones);
                }
                else
                    ImpresionInformes.GenerarEtiquetas(carnes, ruta, opciones);
            }
            else
                ImpresionInformes.GenerarInforme(_informe!, datos, ruta);

            // abre el documento generado
            ImpresionFacturas.Abrir(ruta);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        finally { Cursor = Cursors.Default; }
    }

    private void ExportarCsv()
    {
        if (!AsegurarInforme()) return;
        try
        {
            var ruta = PedirRuta(_informe!.Titulo, "CSV para Excel (*.csv)|*.csv", "csv");
            if (ruta is null) return;
            // Writes the report held in _informe, which for cards and labels is the grid list, not
            // the printed layout.
            _informe.GuardarCsv(ruta);
            Avisos.ExitoArchivo(this, "Archivo guardado:\n" + ruta, ruta);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}
