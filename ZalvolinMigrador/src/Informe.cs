/*
 * Collects the results of one migration run: counters, warnings, per-year totals, incidents and
 * uncollected amounts. Callers fill it during the import through Sumar, Aviso and the public
 * lists, then ToString renders the plain-text report. Yearly totals appear only when billing was
 * imported. Otherwise the report says what was left out and lists pending amounts to register by
 * hand. Amounts are formatted with the es-ES culture, so one thousand and a half prints as
 * 1.000,50.
 */
using System.Globalization;
using System.Text;

namespace Zalvolin.Migrador;

public sealed class Informe
{
    public string Origen { get; set; } = "";
    public string Destino { get; set; } = "";
    public int VersionEsquemaVb6 { get; set; }
    public string? RutaDatosCentro { get; set; }
    /// <summary>
    /// Adds n to the named counter, starting a new key at zero. For example, Sumar("Clientes")
    /// twice and then Sumar("Clientes", 3) leaves 5.
    /// </summary>
    public void Sumar(string clave, int n = 1) => Contadores[clave] = (Contadores.TryGetValue(clave, out var c) ? c : 0) + n;
    public void Aviso(string texto)
    {
        // Keeps at most 500 real warnings plus one marker line. Later calls are dropped silently,
        // so Avisos never holds more than 501 entries.
        if (Avisos.Count < 500) Avisos.Add(texto);
        else if (Avisos.Count == 500) Avisos.Add("… (más avisos omitidos)");
    }

    /// <summary>
    /// Sorted, so the REGISTROS section lists the counters in key order.
    /// </summary>
    public SortedDictionary<string, int> Contadores { get; } = new();
    public List<string> Avisos { get; } = new();
    public List<TotalAnio> Totales { get; } = new();

    /// <summary>Qué se ha importado y qué no (selección de ventana/CLI): no es una incidencia, pero sí algo que dice el informe.</summary>
    public BloquesVb6 Bloques { get; set; } = BloquesVb6.Todo;
    /// <summary>
    /// Bloques is a flags value. This is true whenever the Facturacion bit is set, whatever the
    /// other bits are.
    /// </summary>
    public bool FacturacionImportada => Bloques.HasFlag(BloquesVb6.Facturacion);

    /// <summary>Desde cuándo se facturan las matrículas cuya facturación inicial no se importa.</summary>
    public DateTime? FacturarDesde { get; set; }

    /// <summary>Registros excluidos, corregidos o avisados (sección ANÁLISIS PREVIO del informe).</summary>
    public List<Incidencia> Incidencias { get; } = new();

    /// <summary>(código, nombre, líneas, importe) de los clientes con <c>Pendiente_Cobro</c> no trasladado.</summary>
    public List<(int Codigo, string Nombre, int Lineas, decimal Importe)> PendienteNoImportado { get; } = new();

    /// <summary>Nombres de cliente pasados a mayúscula inicial al importar.</summary>
    public int NombresNormalizados { get; set; }

    /// <summary>Totales comparados año por año, en tres vistas (ver <see cref="TotalAnio"/>).</summary>
    public sealed class TotalAnio
    {
        /// <summary>
        /// Cuadra needs Calculado and Esperado both to equal Destino exactly. For example, Origen
        /// 1000.00, Excluido 50.00 and Movido 20.00 give Esperado 970.00, so Destino 970.01 is
        /// reported as a difference.
        /// </summary>
        public int Anio { get; set; }
        /// <summary>Lo que muestra el programa VB6 al importar: float de Access antes de redondear.</summary>
        public decimal VistaAccess { get; set; }
        /// <summary>Suma por línea, documentos no eliminados.</summary>
        public decimal Origen { get; set; }
        /// <summary>Líneas de documentos excluidos que no se importan.</summary>
        public decimal Excluido { get; set; }
        /// <summary>Documentos con la fecha corregida: se cuentan en su año real, no en <see cref="Anio"/>.</summary>
        public decimal Movido { get; set; }
        /// <summary>Total con la misma aritmética con la que el sistema acaba cobrando.</summary>
        public decimal Calculado { get; set; }
        /// <summary>Total sumado de la BD destino (facturas + gastos + cuotas facturadas).</summary>
        public decimal Destino { get; set; }
        /// <summary>Lo que sale de quitar lo excluido a <see cref="Origen"/> y sumar lo movido.</summary>
        public decimal Esperado => Origen - Excluido + Movido;
        /// <summary>Origen, cálculo y destino cuadran al céntimo.</summary>
        public bool Cuadra => Calculado == Destino && Esperado == Destino;
    }

    /// <summary>False si facturación o gastos no cuadran con el origen (no aplica cuando no se importan).</summary>
    public bool TotalesCuadran => !FacturacionImportada || Totales.All(t => t.Cuadra);

    public override string ToString()
    {
        // N2 under es-ES uses dots for thousands and a comma for decimals. The date on the next
        // line uses the current culture instead.
        var cl = new CultureInfo("es-ES");
        var sb = new StringBuilder();
        sb.AppendLine("INFORME DE MIGRACIÓN ZALVOLIN VB6 → C#");
        sb.AppendLine($"Fecha: {DateTime.Now:g}");
        sb.AppendLine($"Origen:  {Origen} (esquema VB6 v{VersionEsquemaVb6})");
        sb.AppendLine($"Destino: {Destino}");
        sb.AppendLine("Importado: " + (Bloques == BloquesVb6.Todo ? "todo"
            : string.Join(", ", Zalvolin.Migrador.Bloques.Todos.Where(b => Bloques.HasFlag(b)).Select(Zalvolin.Migrador.Bloques.Nombre))));
        var noImportados = Zalvolin.Migrador.Bloques.Todos.Where(b => !Bloques.HasFlag(b)).ToList();
        if (noImportados.Count > 0)
            sb.AppendLine("No importado: " + string.Join(", ", noImportados.Select(Zalvolin.Migrador.Bloques.Nombre)));
        if (NombresNormalizados > 0)
            sb.AppendLine($"Nombres pasados a mayúscula inicial: {NombresNormalizados}");
        sb.AppendLine();
        sb.AppendLine("REGISTROS");
        foreach (var kv in Contadores)
            sb.AppendLine($"  {kv.Key,-48} {kv.Value,8}");
        sb.AppendLine();
        if (FacturacionImportada)
        {
            // The Excluido and Movido columns appear only if some year has a nonzero value. The
            // header and the rows use the same flag, so the columns stay aligned.
            var haySalvedades = Totales.Any(t => t.Excluido != 0 || t.Movido != 0);
            sb.AppendLine("TOTALES POR AÑO (documentos no eliminados; ingresos − gastos)");
            sb.AppendLine("  Año    Vista Access (float)   Calculado origen" + (haySalvedades ? "          Excluido  Movido (fecha corr.)" : "") + "      Destino SQLite   Resultado");
            // Rows are in ascending year. A rounding note is added when the per-line sum differs
            // from the float view. For example, Origen 1000.00 against VistaAccess 999.99 appends
            // 0,01.
            foreach (var t in Totales.OrderBy(t => t.Anio))
                sb.AppendLine($"  {t.Anio}  {t.VistaAccess.ToString("N2", cl),20}  {t.Origen.ToString("N2", cl),17}"
                    + (haySalvedades ? $"  {t.Excluido.ToString("N2", cl),16}  {t.Movido.ToString("N2", cl),20}" : "")
                    + $"  {t.Destino.ToString("N2", cl),17}   {(t.Cuadra ? "OK" : "DIFERENCIA")}"
                    + (t.VistaAccess != t.Origen ? $" (redondeo por línea vs vista: {(t.Origen - t.VistaAccess).ToString("N2", cl)})" : ""));
            sb.AppendLine();
            // TotalesCuadran is also true when Totales is empty, because All returns true on an
            // empty sequence.
            sb.AppendLine(TotalesCuadran
                ? "Resultado: los totales migrados cuadran al céntimo con el cálculo de origen" + (haySalvedades ? " (descontando lo excluido y moviendo lo corregido)." : ".")
                : "Resultado: HAY DIFERENCIAS en los totales; revise los avisos.");
        }
        else
        {
            sb.AppendLine("FACTURACIÓN NO IMPORTADA: no hay totales que cuadrar (ni facturas, ni cobros, ni gastos, ni cuotas facturadas).");
            if (FacturarDesde.HasValue)
                sb.AppendLine($"Las matrículas importadas generarán cuotas a partir del {FacturarDesde.Value:dd/MM/yyyy} (no se generan las atrasadas).");
            if (PendienteNoImportado.Count > 0)
            {
                sb.AppendLine($"Pendiente de cobro en el VB6 que NO se ha trasladado: {PendienteNoImportado.Sum(p => p.Importe).ToString("N2", cl)} € " +
                    $"de {PendienteNoImportado.Count} cliente(s). Si quiere conservarlo, regístrelo a mano:");
                // Largest pending amounts come first, so the clients that matter most are read
                // first.
                foreach (var p in PendienteNoImportado.OrderByDescending(p => p.Importe))
                    sb.AppendLine($"  {p.Codigo,6}  {p.Nombre,-40} {p.Lineas,4} línea(s)  {p.Importe.ToString("N2", cl),12} €");
            }
        }
        // Incidents whose action is Importar count in the grouped summary but are not listed one
        // by one.
        var salvedades = Incidencias.Where(i => i.Accion != AccionIncidencia.Importar).ToList();
        if (Incidencias.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"ANÁLISIS PREVIO: {Incidencias.Count} incidencia(s)");
            // One line per rule and action pair with its count, ordered by rule.
            foreach (var g in Incidencias.GroupBy(i => (i.Regla, i.Accion)).OrderBy(g => g.Key.Regla))
                sb.AppendLine($"  {g.Key.Regla,-28} {g.Key.Accion,-10} {g.Count(),6}");
            if (salvedades.Count > 0)
            {
                sb.AppendLine("  Registros excluidos o corregidos:");
                // Lists at most 1000 records. For example, 1250 print 1000 lines and then "… y 250
                // más.". Corrected records also show what was changed and, when present, the new
                // value.
                foreach (var i in salvedades.Take(1000))
                    sb.AppendLine($"    [{i.Accion}] {i.Ambito} {i.Descripcion}: {i.Detalle}" +
                        (i.Accion == AccionIncidencia.Corregir ? " → " + i.QueCorrige + (string.IsNullOrEmpty(i.ValorCorregido) ? "" : ": " + i.ValorCorregido) : ""));
                if (salvedades.Count > 1000)
                    sb.AppendLine($"    … y {salvedades.Count - 1000} más.");
            }
        }
        if (RutaDatosCentro != null)
            sb.AppendLine($"Datos del centro exportados a: {RutaDatosCentro}");
        sb.AppendLine();
        // The count includes the truncation marker line when the warning cap was reached.
        sb.AppendLine($"AVISOS ({Avisos.Count})");
        foreach (var a in Avisos) sb.AppendLine("  - " + a);
        return sb.ToString();
    }
}
