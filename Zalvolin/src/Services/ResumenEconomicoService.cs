/*
 * Builds the figures for the annual economic summary from the SQLite tables Facturas, Gastos,
 * Pagos and Cuotas and the view v_facturas_estado, converting stored cents to euros through
 * Sql.DeCent. Every year filter compares the first four characters of a text date with the year,
 * and months come from characters six and seven. SeriesMensuales feeds Indicadores, and both
 * breakdowns are ranked by Repartir. Prevision collects database rows and hands them to
 * CalcularPrevision, which does no I/O, and can add a projection from TendenciaLineal over
 * CobrosMensualesAnteriores. Calcular returns monthly or quarterly VAT rows followed by a TOTAL
 * row.
 */
using System.Globalization;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Agregados para el panel «Resumen económico»: series mensuales del ejercicio, reparto de
/// ingresos y gastos por naturaleza y prevision de cobro para los proximos meses.
/// </summary>
/// <remarks>
/// Base tributaria:
/// · Ingresos legales: facturas <c>emitida</c> por fecha de expedicion, en BASE imponible
///   (lo rectificativo con importes negativos resta).
/// · Gastos: por fecha del gasto, en BASE.
/// · Prevision: cuotas por su periodo y facturas pendientes por su vencimiento.
/// </remarks>
public static class ResumenEconomicoService
{
    /// <summary>
    /// These labels serve both as dictionary keys in RepartoIngresos and as the text of each
    /// PartidaReparto, so renaming one changes what is shown.
    /// </summary>
    public const string ConceptoCuotas    = "Cuotas y matrículas";
    public const string ConceptoProductos = "Productos y caja";
    public const string ConceptoBonos     = "Bonos";
    public const string ConceptoOtros     = "Otros";
    public const string SinCategoria      = "Sin categoría";

    /// <summary>Siempre los doce meses del ejercicio, en euros.</summary>
    public static List<PuntoMensual> SeriesMensuales(int anio)
    {
        // The list is filled before querying, so the index mes - 1 is always valid and a month
        // with no rows stays at zero.
        var series = Enumerable.Range(1, 12).Select(m => new PuntoMensual { Mes = m }).ToList();
        using var conn = Db.Abrir();
        // The month is read from characters six and seven of the date text, so "2025-03-14" gives
        // 3; SumaPorMes drops results outside 1 to 12.
        foreach (var (mes, importe) in SumaPorMes(conn, "SELECT CAST(substr(fecha_expedicion,6,2) AS INTEGER) AS m, SUM(base_imponible_cent) AS c FROM Facturas WHERE estado='emitida' AND substr(fecha_expedicion,1,4)=@a GROUP BY m", anio))
            series[mes - 1].Ingresos = importe;
        foreach (var (mes, importe) in SumaPorMes(conn, "SELECT CAST(substr(fecha,6,2) AS INTEGER) AS m, SUM(base_cent) AS c FROM Gastos WHERE substr(fecha,1,4)=@a GROUP BY m", anio))
            series[mes - 1].Gastos = importe;
        // Running total in month order: monthly profits of 100, -40 and 30 give cumulative values
        // of 100, 60 and 90.
        decimal acumulado = 0;
        foreach (var p in series)
        {
            acumulado += p.Beneficio;
            p.BeneficioAcumulado = acumulado;
        }
        return series;
    }

    /// <summary>
    /// Reparto de los ingresos del ejercicio, en BASE, por concepto. Las líneas de factura se
    /// agrupan por su <c>tipo</c> (cuota y matrícula van juntas; producto y bono, aparte) y
    /// el resto —otros tipos de línea y la diferencia con la base de las facturas— queda en «Otros».
    /// </summary>
    public static List<PartidaReparto> RepartoIngresos(int anio)
    {
        // All four keys are seeded so that += never misses a key and «Otros» exists for the
        // balancing adjustment below.
        var importes = new Dictionary<string, decimal>
        {
            [ConceptoCuotas] = 0m, [ConceptoProductos] = 0m, [ConceptoBonos] = 0m, [ConceptoOtros] = 0m,
        };
        decimal totalFacturado;
        using (var conn = Db.Abrir())
        {
            // Sums the line bases of issued invoices in the year, one row per line type; COALESCE
            // turns an empty sum into zero.
            using var cmd = Sql.Cmd(conn,
                @"SELECT fl.tipo AS tipo, COALESCE(SUM(fl.base_cent),0) AS c
                                                 FROM Factura_Lineas fl JOIN Facturas f ON f.id = fl.factura_id
                                                 WHERE f.estado='emitida' AND substr(f.fecha_expedicion,1,4)=@a GROUP BY fl.tipo");
            cmd.Parameters.AddWithValue("@a", anio.ToString());
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    // Any type outside these four values falls into «Otros».
                    string concepto = Sql.Str(r, "tipo") switch
                    {
                        "cuota" or "matricula" => ConceptoCuotas,
                        "producto" => ConceptoProductos,
                        "bono" => ConceptoBonos,
                        _ => ConceptoOtros,
                    };
                    // The sum uses += because cuota and matricula map to the same concept.
                    importes[concepto] += Sql.DeCent(r, "c");
                }

            // Runs on the same connection after the first reader has been disposed, and gives the
            // same base total that SeriesMensuales adds up as income.
            using var cmdFac = Sql.Cmd(conn, "SELECT COALESCE(SUM(base_imponible_cent),0) AS c FROM Facturas WHERE estado='emitida' AND substr(fecha_expedicion,1,4)=@a");
            cmdFac.Parameters.AddWithValue("@a", anio.ToString());
            totalFacturado = Dinero.DeCentimos(Convert.ToInt64(cmdFac.ExecuteScalar()));
        }

        // La diferencia entre la base de las facturas y la suma de sus líneas va a «Otros» para que
        // el totalizador de categorias cuadre con el total de ingresos.
        importes[ConceptoOtros] += totalFacturado - importes.Values.Sum();
        return Repartir(importes);
    }

    /// <summary>Reparto de los gastos del ejercicio, en BASE, por categoría.</summary>
    public static List<PartidaReparto> RepartoGastos(int anio)
    {
        // Unlike income, no keys are seeded; the categories come straight from the data.
        var importes = new Dictionary<string, decimal>();
        using (var conn = Db.Abrir())
        {
            // TRIM and NULLIF send NULL, empty and whitespace-only categories to @sin, and
            // grouping on the trimmed value merges "Luz" with " Luz ". Case differences still stay
            // separate.
            using var cmd = Sql.Cmd(conn, @"SELECT COALESCE(NULLIF(TRIM(categoria),''), @sin) AS cat, SUM(base_cent) AS c
                                             FROM Gastos WHERE substr(fecha,1,4)=@a GROUP BY cat");
            cmd.Parameters.AddWithValue("@a", anio.ToString());
            cmd.Parameters.AddWithValue("@sin", SinCategoria);
            using var r = cmd.ExecuteReader();
            while (r.Read()) importes[Sql.Str(r, "cat")] = Sql.DeCent(r, "c");
        }
        return Repartir(importes);
    }

    /// <summary>Tarjetas del encabezado: comparacion con el mismo ejercicio del anio anterior.</summary>
    public static IndicadoresAnio Indicadores(int anio)
    {
        // Each call opens its own connection. The year totals are the sums of the twelve months,
        // so any row whose month text falls outside 1 to 12 is left out here too.
        var series = SeriesMensuales(anio);
        var anterior = SeriesMensuales(anio - 1);
        var ind = new IndicadoresAnio
        {
            Anio = anio,
            Ingresos = series.Sum(p => p.Ingresos), Gastos = series.Sum(p => p.Gastos),
            IngresosAnterior = anterior.Sum(p => p.Ingresos), GastosAnterior = anterior.Sum(p => p.Gastos),
        };
        // «Pendiente de cobro» abarca todos los periodos; aparte se da lo pendiente de las
        // facturas expedidas en el ejercicio.
        using (var conn = Db.Abrir())
        using (var cmd = Sql.Cmd(conn, @"SELECT COALESCE(SUM(pendiente_cent),0) AS t,
                                                        COALESCE(SUM(CASE WHEN substr(fecha_expedicion,1,4)=@a THEN pendiente_cent ELSE 0 END),0) AS a
                                                 FROM v_facturas_estado WHERE estado='emitida'"))
        {
            cmd.Parameters.AddWithValue("@a", anio.ToString());
            using var r = cmd.ExecuteReader();
            // An aggregate with no GROUP BY always returns one row, so the result of Read is not
            // checked.
            r.Read();
            // The clamp applies to the summed balance, not to each invoice, so negative balances
            // still offset positive ones before the floor at zero.
            ind.PendienteCobro = Math.Max(0m, Sql.DeCent(r, "t"));
            ind.PendienteCobroAnio = Math.Max(0m, Sql.DeCent(r, "a"));
        }
        return ind;
    }

    /// <summary>Importe agrupado por mes del ejercicio: (mes, euros).</summary>
    private static List<(int Mes, decimal Importe)> SumaPorMes(System.Data.SQLite.SQLiteConnection conn, string sql, int anio)
    {
        // Rows whose month is outside 1 to 12, for example from a malformed date text, are skipped
        // instead of breaking the series indexing.
        var filas = new List<(int Mes, decimal Importe)>();
        using var cmd = Sql.Cmd(conn, sql);
        cmd.Parameters.AddWithValue("@a", anio.ToString());
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            int mes = Sql.Int(r, "m");
            if (mes is >= 1 and <= 12) filas.Add((mes, Sql.DeCent(r, "c")));
        }
        return filas;
    }

    /// <summary>Convierte concepto/importe en partidas con su porcentaje sobre el total, ordenadas de mayor a menor.</summary>
    private static List<PartidaReparto> Repartir(Dictionary<string, decimal> importes)
    {
        // The total includes negative entries. Entries of 300 and 100 give 75 % and 25 %, and when
        // the total is zero or less every percentage is 0. Zero entries are dropped only after the
        // total is taken, and ties are ordered by name, case-insensitive.
        decimal total = importes.Values.Sum();
        return importes.Where(kv => kv.Value != 0)
            .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(kv => new PartidaReparto
            {
                Concepto = kv.Key,
                Importe = kv.Value,
                Porcentaje = total > 0 ? kv.Value / total * 100m : 0m,
            })
            .ToList();
    }

    /// <summary>Horizontes de previsión disponibles, en meses.</summary>
    public static readonly int[] HorizontesPrevision = { 3, 6, 12 };

    // ================================================================ Prevision

    /// <summary>Ingresos, gastos y resultado de un mes del ejercicio.</summary>
    public sealed class PuntoMensual
    {
        public int Mes { get; set; }
        public decimal Ingresos { get; set; }
        public decimal Gastos { get; set; }
        /// <summary>Ingresos − gastos del mes.</summary>
        public decimal Beneficio { get => Ingresos - Gastos; }
        /// <summary>Evolucion acumulada del resultado del anio, del enero al mes.</summary>
        public decimal BeneficioAcumulado { get; set; }
    }

    /// <summary>
    /// One line of a breakdown. Porcentaje is on a 0 to 100 scale, computed by Repartir.
    /// </summary>
    public sealed class PartidaReparto
    {
        public string Concepto { get; set; }
        public decimal Importe { get; set; }
        public decimal Porcentaje { get; set; }
    }

    public sealed class IndicadoresAnio
    {
        public int Anio { get; set; }
        public decimal Ingresos { get; set; }
        public decimal Gastos { get; set; }
        public decimal Beneficio { get => Ingresos - Gastos; }
        /// <summary>Rentabilidad del ejercicio, sobre los ingresos.</summary>
        public decimal MargenPct { get => Ingresos > 0 ? Beneficio / Ingresos * 100m : 0m; }
        public decimal IngresosAnterior { get; set; }
        public decimal GastosAnterior { get; set; }
        public decimal BeneficioAnterior { get => IngresosAnterior - GastosAnterior; }
        /// <summary>Lo facturado y todavía sin cobrar, todos los periodos.</summary>
        public decimal PendienteCobro { get; set; }
        /// <summary>Lo facturado en el ejercicio y todavía sin cobrar.</summary>
        public decimal PendienteCobroAnio { get; set; }
        /// <summary>
        /// Variacion divides by the absolute previous value, so the sign follows the direction of
        /// change. A profit going from -200 to 100 gives (100 + 200) / 200 * 100 = 150. The result
        /// is null when the previous value is zero.
        /// </summary>
        public decimal? VariacionIngresosPct { get => Variacion(Ingresos, IngresosAnterior); }
        public decimal? VariacionGastosPct { get => Variacion(Gastos, GastosAnterior); }
        public decimal? VariacionBeneficioPct { get => Variacion(Beneficio, BeneficioAnterior); }
        public static decimal? Variacion(decimal actual, decimal anterior)
            => anterior == 0 ? null : (actual - anterior) / Math.Abs(anterior) * 100m;
    }

    /// <summary>
    /// One month of the forecast. CalcularPrevision fills the three sources and the rest is
    /// derived.
    /// </summary>
    public sealed class MesPrevision
    {
        public DateTime Mes { get; set; }                 // primer día del mes
        public decimal CuotasPrevistas { get; set; }      // por cuotas (no facturadas) que vencen en ese mes
        public decimal CuotasSinFacturar { get; set; }    // cuotas devengadas sin factura (fuera de la previsión por cuotas)
        public decimal FacturasPendientes { get; set; }   // facturas emitidas aún sin cobrar (saldo pendiente)
        /// <summary>Lo ya facturado y todavía sin cobrar que el mes recoge (retrasos incluidos).</summary>
        public decimal PendienteCobro { get => CuotasSinFacturar + FacturasPendientes; }
        /// <summary>
        /// Adds the not-yet-generated fees to what is already owed, so overdue amounts gathered
        /// into the first month raise its total.
        /// </summary>
        public decimal Total { get => CuotasPrevistas + PendienteCobro; }
        /// <summary>Previsión por tendencia lineal sobre los cobros ya efectivos; <c>null</c> cuando no hay historial suficiente.</summary>
        public decimal? Tendencia { get; set; }
        /// <summary>
        /// Formats the month in Spanish and capitalises it, so "marzo 2026" becomes "Marzo 2026".
        /// </summary>
        public string Texto { get => CultureInfo.GetCultureInfo("es-ES").TextInfo.ToTitleCase(Mes.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("es-ES"))); }
    }

    /// <summary>Importe positivo en una fecha concreta (cuota o factura pendiente de la prevision).</summary>
    public readonly record struct ImporteFechado(DateTime Fecha, decimal Importe);

    /// <summary>
    /// Calculo puro de la prevision (sin SQLite), para poder probarlo y reutilizarlo. El mes
    /// actual incluye cuotas anteriores sin facturar y facturas con vencimiento ya pasado.
    /// </summary>
    public static List<MesPrevision> CalcularPrevision(DateTime referencia, int meses,
        IEnumerable<CuotasRepository.MatriculaParaCuotas> matriculas,
        ICollection<(int MatriculaId, DateTime Periodo)> cuotasExistentes,
        IEnumerable<ImporteFechado> cuotasSinFacturar,
        IEnumerable<ImporteFechado> facturasPendientes)
    {
        // The horizon is limited to 1 to 60 months, which bounds the list built below.
        if (meses is < 1 or > 60) throw new ArgumentOutOfRangeException(nameof(meses));
        // A reference in month M with meses = 3 covers M, M+1 and M+2, and fin is the last day of
        // M+2.
        DateTime inicio = new(referencia.Year, referencia.Month, 1);
        DateTime fin = inicio.AddMonths(meses).AddDays(-1);
        // Months before inicio clamp to index 0, which is how overdue fees and invoices land in
        // the current month. Later months give indices of meses or more, which the loops below
        // check.
        int Indice(DateTime f) => Math.Max(0, (f.Year - inicio.Year) * 12 + f.Month - inicio.Month);
        // Exactly meses rows exist even when a month has no amounts.
        var por = Enumerable.Range(0, meses).Select(i => new MesPrevision { Mes = inicio.AddMonths(i) }).ToList();

        foreach (var mat in matriculas ?? Enumerable.Empty<CuotasRepository.MatriculaParaCuotas>())
            foreach (var c in FacturacionService.CalcularPeriodos(mat, fin))
            {
                // Generated periods are compared by date only, matching the Date values that
                // Prevision stores in cuotasExistentes.
                if (c.PeriodoDesde < inicio) continue; // historial ya cerrado
                // Cuotas ya generadas: no se vuelven a prever.
                if (cuotasExistentes?.Contains((mat.Id, c.PeriodoDesde.Date)) == true) continue;
                // Uses the same TotalCuota calculation as pending fees, so both sources are valued
                // alike.
                por[Indice(c.PeriodoDesde)].CuotasPrevistas += CalculadoraFactura.TotalCuota(c);
            }

        foreach (var c in cuotasSinFacturar ?? Enumerable.Empty<ImporteFechado>())
        {
            // Amounts dated beyond the horizon get an index of meses or more and are ignored.
            int i = Indice(c.Fecha);
            // Por cuotas: cuotas devengadas aún sin factura, reconocidas de forma visible.
            if (i < meses) por[i].CuotasSinFacturar += c.Importe;
        }
        foreach (var f in facturasPendientes ?? Enumerable.Empty<ImporteFechado>())
        {
            // Pendiente de cobro: lo ya facturado al cerrar hoy y todavia sin cobrar.
            int i = Indice(f.Fecha);
            // Los retrasos cuentan en el mes actual.
            if (i < meses) por[i].FacturasPendientes += f.Importe;
        }
        return por;
    }

    /// <summary>
    /// Cobros ya efectivos de los últimos meses, de más antiguo a más reciente, sin incluir el
    /// mes en curso. Siempre devuelve <paramref name="meses"/> posiciones, con cero en los
    /// meses sin movimiento.
    /// </summary>
    public static List<decimal> CobrosMensualesAnteriores(DateTime referencia, int meses = 12)
    {
        // The window is the meses whole months just before the current month; with 12, it is the
        // previous twelve months.
        DateTime hasta = new(referencia.Year, referencia.Month, 1); // sin incluir el mes en curso
        DateTime desde = hasta.AddMonths(-meses);
        var por = new decimal[meses];
        using (var conn = Db.Abrir())
        using (var cmd = Sql.Cmd(conn, @"SELECT substr(fecha,1,7) AS m, SUM(CASE tipo WHEN 'cobro' THEN importe_cent ELSE -importe_cent END) AS c
                                             FROM Pagos WHERE fecha >= @d AND fecha < @h GROUP BY m"))
        {
            cmd.Parameters.AddWithValue("@d", Sql.Fecha(desde));
            cmd.Parameters.AddWithValue("@h", Sql.Fecha(hasta));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (DateTime.TryParseExact(Sql.Str(r, "m") + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out DateTime mes))
                {
                    // Position 0 is the oldest month, matching the order that TendenciaLineal
                    // expects.
                    int posicion = (mes.Year - desde.Year) * 12 + mes.Month - desde.Month;
                    if (posicion >= 0 && posicion < meses) por[posicion] = Sql.DeCent(r, "c");
                }
        }
        return por.ToList();
    }

    /// <summary>
    /// Prevision desde los datos reales de la base. Las tres fuentes son independientes y no se
    /// solapan:
    ///  1) cuotas aún no generadas de las matrículas activas que vencen en el rango → cuotas previstas;
    ///  2) cuotas generadas en estado pendiente → se imputan al mes de su periodo;
    ///  3) facturas emitidas con saldo pendiente → se imputan al mes de su vencimiento
    ///     (lo vencido, al mes actual).
    /// Se devuelven siempre <paramref name="meses"/> filas consecutivas, aunque un mes no tenga
    /// importes, para mantener la serie del gráfico alineada.
    /// </summary>
    public static List<MesPrevision> Prevision(int meses, DateTime? referencia = null, bool conTendencia = false)
    {
        // The time is dropped so that comparisons with period dates work by day.
        DateTime hoy = (referencia ?? DateTime.Today).Date;
        var cuotasExistentes = new HashSet<(int MatriculaId, DateTime Periodo)>();
        var cuotasSinFacturar = new List<ImporteFechado>();
        var facturasPendientes = new List<ImporteFechado>();
        using (var conn = Db.Abrir())
        {
            // Every fee in every state is read: all of them mark periods as already generated, but
            // only pending ones are valued below.
            using (var cmd = Sql.Cmd(conn, "SELECT matricula_id, periodo_desde, precio_cent, descuento_pct, tipo_iva, estado FROM Cuotas"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    DateTime? periodo;
                    // A row whose date does not parse is skipped entirely, so it is neither marked
                    // as existing nor valued.
                    try { periodo = Sql.FechaN(r, "periodo_desde")?.Date; }
                    catch (FormatException) { continue; } // registro irregular: no se valora
                    if (periodo is not DateTime p)
                        continue;
                    cuotasExistentes.Add((Sql.Int(r, "matricula_id"), p));
                    if (Sql.Str(r, "estado") != "pendiente") continue; // sólo las pendientes cuentan como sin facturar
                    // A temporary Cuota is built so that pending fees use the same total rule as
                    // forecast ones.
                    var cuota = new Cuota { Precio = Sql.DeCent(r, "precio_cent"), DescuentoPct = Sql.Dec(r, "descuento_pct"), TipoIva = Sql.Dec(r, "tipo_iva") };
                    cuotasSinFacturar.Add(new ImporteFechado(p, CalculadoraFactura.TotalCuota(cuota)));
                }

            // The due date falls back to the issue date. Only non-zero balances are read, and
            // negative ones are included.
            using (var cmd = Sql.Cmd(conn, @"SELECT COALESCE(fecha_vencimiento, fecha_expedicion) AS f, pendiente_cent
                                                 FROM v_facturas_estado WHERE estado = 'emitida' AND pendiente_cent <> 0"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    DateTime? vencimiento;
                    try { vencimiento = Sql.FechaN(r, "f"); }
                    catch (FormatException) { vencimiento = null; }
                    // An unparseable date becomes today, which puts the balance in the current
                    // month.
                    facturasPendientes.Add(new ImporteFechado(vencimiento ?? hoy, Sql.DeCent(r, "pendiente_cent")));
                }
        }
        // Active enrolments are fetched after the connection above has been closed.
        var previstas = new CuotasRepository().MatriculasActivas();
        var lista = CalcularPrevision(hoy, meses, previstas, cuotasExistentes, cuotasSinFacturar, facturasPendientes);

        // Tendencia lineal sobre los cobros efectivos de los últimos doce meses.
        if (conTendencia)
        {
            // The history is always twelve months, whatever the horizon, and the projection starts
            // at the month after the last month of history.
            var tendencia = TendenciaLineal(CobrosMensualesAnteriores(hoy, 12), meses);
            if (tendencia != null)
                for (int i = 0; i < meses; i++) lista[i].Tendencia = tendencia[i];
        }
        return lista;
    }

    /// <summary>
    /// Estimación lineal simple de los <paramref name="meses"/> meses posteriores a un histórico
    /// mensual (el más reciente al final). <c>null</c> cuando hay menos de tres meses con
    /// movimiento —regresar con dos puntos proyecta la casualidad, no una tendencia— o el
    /// horizonte no es útil.
    /// </summary>
    public static decimal[] TendenciaLineal(IList<decimal> historico, int meses)
    {
        // At least three non-zero months are required, but zero months still take part in the fit
        // as points.
        if (historico == null || historico.Count(v => v != 0m) < 3 || meses < 1) return null;
        int n = historico.Count;
        // The x values are 0 to n-1, so their mean is (n-1)/2; slope and origin are ordinary least
        // squares.
        double mediaX = (n - 1) / 2d;
        double mediaY = historico.Average(v => (double)v);
        double numerador = 0, denominador = 0;
        for (int i = 0; i < n; i++)
        {
            numerador += (i - mediaX) * ((double)historico[i] - mediaY);
            denominador += (i - mediaX) * (i - mediaX);
        }
        double pendiente = denominador == 0 ? 0 : numerador / denominador;
        double origen = mediaY - pendiente * mediaX;
        // For history 100, 200, 300 the mean x is 1, the mean y is 200, the slope is 100 and the
        // origin is 100, so the next month is 400. Negative projections are floored at zero.
        return Enumerable.Range(n, meses)
            .Select(x => CalculadoraFactura.Redondear((decimal)Math.Max(0, origen + pendiente * x)))
            .ToArray();
    }

    /// <summary>
    /// Previsión mensual automática: suma del total de todas las cuotas activas.
    /// Cada cuota se pondera por su frecuencia, de modo que el importe mensual recurrente
    /// refleja lo que esperas de media mes a mes.
    /// </summary>
    public static decimal PrevisionMensual()
    {
        // Each enrolment adds its full fee total divided by Frecuencia: a total of 90 with
        // Frecuencia 3 adds 30.
        decimal suma = 0m;
        foreach (var m in new CuotasRepository().MatriculasActivas())
            suma += CalculadoraFactura.TotalCuota(new Cuota { Precio = m.Precio, DescuentoPct = m.DescuentoPct, TipoIva = m.TipoIva })
                    / m.Frecuencia;
        return CalculadoraFactura.Redondear(suma);
    }

    /// <summary>
    /// One row of the VAT summary per month or quarter, or the final TOTAL row.
    /// </summary>
    public sealed class ResumenAnio
    {
        public string Periodo { get; set; }             // "2026-03" o "2026-T1"
        // Facturación (emitida)
        public decimal Facturado { get; set; }
        public decimal BaseImponible { get; set; }
        public decimal IvaRepercutido { get; set; }
        // Cobros en caja
        public decimal Cobrado { get; set; }
        // Gastos
        public decimal Gastos { get; set; }
        public decimal IvaSoportado { get; set; }
        // Derivados
        public decimal Resultado => BaseImponible - (Gastos - IvaSoportado);
        /// <summary>
        /// With 210 charged and 42 paid, 168 is owed; a negative value means more VAT was paid than
        /// charged.
        /// </summary>
        public decimal IvaAIngresar => IvaRepercutido - IvaSoportado;
    }

    public static List<ResumenAnio> Calcular(int anio, bool trimestral)
    {
        // Keyed by period text; both "yyyy-MM" and "year-Tn" sort in chronological order.
        var filas = new SortedDictionary<string, ResumenAnio>();
        string a = anio.ToString();
        // The quarter is (month - 1) / 3 + 1, so month 05 gives 4 / 3 + 1 = 2, that is T2. The
        // monthly key is the first seven characters.
        string Key(string fecha) => trimestral ? $"{anio}-T{(int.Parse(fecha.Substring(5, 2)) - 1) / 3 + 1}" : fecha.Substring(0, 7);
        // Creates a row the first time a period appears, so periods with no activity at all
        // produce no row.
        ResumenAnio F(string p) { if (!filas.TryGetValue(p, out var f)) filas[p] = f = new ResumenAnio { Periodo = p }; return f; }

        using var conn = Db.Abrir();
        // All three queries share the open connection and the year parameter.
        void Run(string sql, Action<System.Data.SQLite.SQLiteDataReader> fila)
        {
            using var cmd = Sql.Cmd(conn, sql);
            cmd.Parameters.AddWithValue("@a", a);
            using var r = cmd.ExecuteReader();
            while (r.Read()) fila(r);
        }
        // Only issued invoices count, dated by issue date.
        Run("SELECT fecha_expedicion AS f, total_cent, base_imponible_cent, cuota_iva_cent FROM Facturas WHERE estado='emitida' AND substr(fecha_expedicion,1,4)=@a", r => {
            var x = F(Key(Sql.Str(r, "f"))); x.Facturado += Sql.DeCent(r, "total_cent"); x.BaseImponible += Sql.DeCent(r, "base_imponible_cent"); x.IvaRepercutido += Sql.DeCent(r, "cuota_iva_cent"); });
        // Payments are signed as in CobrosMensualesAnteriores, so refunds reduce Cobrado.
        Run("SELECT fecha AS f, CASE tipo WHEN 'cobro' THEN importe_cent ELSE -importe_cent END AS c FROM Pagos WHERE substr(fecha,1,4)=@a", r => F(Key(Sql.Str(r, "f"))).Cobrado += Sql.DeCent(r, "c"));
        // Expenses add their VAT-inclusive total and their VAT share, which Resultado and
        // IvaAIngresar rely on.
        Run("SELECT fecha AS f, total_cent, cuota_iva_cent FROM Gastos WHERE substr(fecha,1,4)=@a", r => { var x = F(Key(Sql.Str(r, "f"))); x.Gastos += Sql.DeCent(r, "total_cent"); x.IvaSoportado += Sql.DeCent(r, "cuota_iva_cent"); });

        // TOTAL is appended after the sorted periods, so it is always the last row.
        var lista = filas.Values.ToList();
        // Total del año
        lista.Add(new ResumenAnio { Periodo = "TOTAL", Facturado = lista.Sum(x => x.Facturado), BaseImponible = lista.Sum(x => x.BaseImponible),
            IvaRepercutido = lista.Sum(x => x.IvaRepercutido), Cobrado = lista.Sum(x => x.Cobrado), Gastos = lista.Sum(x => x.Gastos), IvaSoportado = lista.Sum(x => x.IvaSoportado) });
        return lista;
    }
}
