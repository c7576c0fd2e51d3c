/*
 * Builds read-only reports from the database and turns them into plain value objects that a
 * presenter or CSV export can consume. Each public method in InformesService follows the same
 * order. It resolves the activity name for the filter caption, declares the columns, assembles SQL
 * from the optional filters, and binds only the parameters whose placeholders were appended. It
 * then streams rows through Leer into an Informe whose cells line up by position with Columnas.
 * Informe.Texto is the single point where cells become text, both on screen and in CSV.
 * DatosCarnes and CargarFotos feed member-card printing instead of a tabular report.
 */
using System.Data.SQLite;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>Columna de un informe: título, alineación y peso visual.</summary>
public sealed class InformeColumna
{
    /// <summary>
    /// Column header, also written as the first CSV line by ACsv.
    /// </summary>
    public string Titulo { get; }
    /// <summary>
    /// When true, the presenter aligns the column to the right; the reports set it for amounts and
    /// counts.
    /// </summary>
    public bool Derecha { get; }
    /// <summary>Peso relativo a la hora de repartir el ancho.</summary>
    public float Peso { get; }

    /// <summary>
    /// Only the title is required; by default the column is left-aligned with weight 1, so a column
    /// with weight 3 gets three times the width of a default one.
    /// </summary>
    public InformeColumna(string titulo, bool derecha = false, float peso = 1f)
    {
        Titulo = titulo; Derecha = derecha; Peso = peso;
    }
}

/// <summary>
/// Un informe ya calculado y listo para presentar y exportar.
/// Es puro valor: no referencia a Windows Forms, a PDF ni a Excel.
/// </summary>
public sealed class Informe
{
    /// <summary>
    /// Fixed Spanish culture, so amounts use a comma for decimals and a dot for thousands, and
    /// dates come out the same on every machine.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Es = new("es-ES");

    /// <summary>Título mostrado en la cabecera y en los nombres de fichero.</summary>
    public string Titulo { get; set; }

    /// <summary>Descripción legible de los filtros aplicados, para que el impreso se explique solo.</summary>
    public string Filtros { get; set; } = "";

    /// <summary>
    /// Column order defines the meaning of every cell: each array in Filas and Totales is read by
    /// position against this list.
    /// </summary>
    public List<InformeColumna> Columnas { get; } = new();
    /// <summary>
    /// Each row is an object array parallel to Columnas; cells may be null, decimal, DateTime, int
    /// or string, and Texto formats them.
    /// </summary>
    public List<object[]> Filas { get; } = new();

    /// <summary>Filas (índice en <see cref="Filas"/>) que el presentador debe resaltar.</summary>
    public HashSet<int> FilasDestacadas { get; } = new();

    /// <summary>Fila de totales al final (celdas paralelas a <see cref="Columnas"/>; null si no procede).</summary>
    public object[]? Totales { get; set; }

    /// <summary>Líneas de resumen que se imprimirán debajo de los totales.</summary>
    public List<string> Notas { get; } = new();

    /// <summary>Marca una fila como destacada y la añade.</summary>
    public void AgregarDestacada(params object[] fila)
    {
        // The index is taken before adding, so it equals the position the row is about to occupy;
        // swapping these two lines would highlight the following row.
        FilasDestacadas.Add(Filas.Count);
        Filas.Add(fila);
    }

    // ------------------------------------------------------------ conversión

    /// <summary>
    /// Convierte una celda a texto mostrable y exportable. En el CSV los importes
    /// van sin puntos de millar, para que no se confundan con decimales.
    /// </summary>
    public static string Texto(object? v, bool csv = false)
    {
        // Empty cells, including dates that failed to parse, print as an empty string.
        if (v is null) return "";
        // With N2, 1234.5 prints as 1.234,50; for CSV "0.00" gives 1234,50, keeping only the comma
        // as the decimal separator.
        if (v is decimal d) return d.ToString(csv ? "0.00" : "N2", Es);
        // A value at exactly midnight is treated as a plain date and shows only day/month/year;
        // any other time adds hours and minutes.
        if (v is DateTime fec) return fec.TimeOfDay == TimeSpan.Zero ? fec.ToString("dd/MM/yyyy", Es) : fec.ToString("dd/MM/yyyy HH:mm", Es);
        // Integers go through the Spanish culture but without the N format, so counts never get
        // thousands separators.
        if (v is int i) return i.ToString(Es);
        // Any other type falls back to its culture-aware conversion; strings pass through
        // unchanged.
        return Convert.ToString(v, Es) ?? "";
    }

    /// <summary>CSV con separador ";" y valores escapados para Excel/LibreOffice.</summary>
    public string ACsv()
    {
        // Only the header, data rows and the totals row are exported; Filtros, Notas and the
        // highlight marks stay out of the CSV.
        System.Text.StringBuilder csv = new();
        // Headers are escaped the same way as cells, so a title containing ";" would be quoted
        // too.
        csv.AppendLine(string.Join(";", Columnas.Select(c => Escapar(c.Titulo))));
        foreach (object[] f in Filas)
            csv.AppendLine(string.Join(";", f.Select(v => Escapar(Texto(v, csv: true)))));
        // Reports with no totals row, such as Clientes and Matriculas, end right after the last
        // data row.
        if (Totales is not null)
            csv.AppendLine(string.Join(";", Totales.Select(v => Escapar(Texto(v, csv: true)))));
        return csv.ToString();
    }

    /// <summary>Guarda el CSV (UTF-8 con BOM).</summary>
    public void GuardarCsv(string ruta) => File.WriteAllText(ruta, ACsv(), new System.Text.UTF8Encoding(true));

    /// <summary>
    /// Called on already formatted text, so the formula guard also applies to numbers and dates as
    /// rendered by Texto.
    /// </summary>
    private static string Escapar(string s)
    {
        // Valor que empieza por = + @ se interpretaría como fórmula al abrirse en
        // Excel/LibreOffice (inyección de fórmulas a través de nombres, teléfonos...).
        if (s.Length > 0 && "=+@".IndexOf(s[0]) >= 0) s = "'" + s;
        // Fields containing the separator, a quote or a line break are wrapped in quotes with
        // inner quotes doubled: a"b;c becomes "a""b;c". Any other field is written as is.
        return s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}

/// <summary>Datos de un cliente para el carné de socio/abonado.</summary>
public sealed class DatoCarne
{
    /// <summary>
    /// Internal client key, used by CargarFotos to fetch the photo.
    /// </summary>
    public int ClienteId { get; set; }
    /// <summary>
    /// Formatted as "surnames, name" by the service's Nombre helper.
    /// </summary>
    public string Nombre { get; set; }
    /// <summary>Número de socio. Si no existe, el ID interno.</summary>
    public string Codigo { get; set; }
    /// <summary>Actividades con matrícula activa, separadas por comas.</summary>
    public string Actividades { get; set; }
    /// <summary>
    /// Null when the client has no registration date or the stored value could not be read as a
    /// date.
    /// </summary>
    public DateTime? FechaAlta { get; set; }
    /// <summary>Foto del cliente. Se rellena bajo demanda.</summary>
    public byte[]? Foto { get; set; }
}

/// <summary>Qué incluir en los carnés, más allá del QR obligatorio.</summary>
public sealed class OpcionesCarne
{
    /// <summary>Además del QR: código de barras.</summary>
    public bool CodigoBarras { get; set; }
    /// <summary>Foto del cliente.</summary>
    public bool Foto { get; set; }
    /// <summary>Código QR del número de socio. Por defecto sí.</summary>
    public bool Qr { get; set; } = true;
}

/// <summary>
/// Construye los informes de ZalvoLin. Solo consulta; no modifica nada.
/// </summary>
public static class InformesService
{
    // -------------------------------------------------------------- helpers

    private static string Nombre(string apellidos, string nombre)
        => (apellidos + ", " + nombre).Trim(' ', ',');

    /// <summary>Fecha ISO para pasarla como parámetro SQL.</summary>
    private static string? F(DateTime? f) => f?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Fecha de una columna. Nunca revienta: una fila con un valor que no
    /// sea fecha cae a null y el informe sale igual.
    /// </summary>
    private static DateTime? Fecha(SQLiteDataReader r, string col)
    {
        // Only a format error is absorbed; any other exception from the reader still propagates to
        // the caller.
        try { return Sql.FechaN(r, col); }
        catch (FormatException) { return null; }
    }

    /// <summary>Ejecuta una consulta y entrega cada fila como <see cref="SQLiteDataReader"/>.</summary>
    private static void Leer(string sql, Action<SQLiteCommand>? parametros, Action<SQLiteDataReader> fila)
    {
        // Each call opens and disposes its own connection, so several reports can run
        // independently without sharing state.
        using var db = Db.Abrir();
        using SQLiteCommand cmd = Sql.Cmd(db, sql);
        // The lambda adds only the parameters whose placeholders were appended to the SQL; a null
        // action means the query has none.
        parametros?.Invoke(cmd);
        using SQLiteDataReader r = cmd.ExecuteReader();
        while (r.Read()) fila(r);
    }

    /// <summary>
    /// Used only for the filter caption. An id that does not exist yields null, so the caption
    /// omits the activity while the SQL still filters by that id.
    /// </summary>
    private static string? NombreActividad(int? actividadId)
    {
        if (actividadId is null) return null;
        using var db = Db.Abrir();
        // The "as string" cast turns a missing row or a non-text value into null instead of
        // throwing.
        return Sql.Escalar(db, null, "SELECT nombre FROM Actividades WHERE id=@i", ("@i", actividadId.Value)) as string;
    }

    // ------------------------------------------------------------ informes

    /// <summary>Listado de clientes con su estado y sus fechas de alta/baja.</summary>
    public static Informe Clientes(FiltroClientes filtro, int? actividadId = null, bool incluirMatriculasBaja = false)
    {
        // Columns, SQL and row cells must stay in the same order: seven columns here and seven
        // cells per row.
        Informe inf = new() { Titulo = "Listado de clientes" };
        string? act = NombreActividad(actividadId);
        inf.Filtros = (filtro switch
        {
            FiltroClientes.DeBaja => "Clientes de baja",
            FiltroClientes.Activos => "Clientes activos",
            _ => "Todos los clientes"
        });
        if (act is not null) inf.Filtros += " · Actividad: " + act;

        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Código", false, 0.8f), new InformeColumna("Cliente", false, 3f),
            new InformeColumna("NIF", false, 1.1f), new InformeColumna("Teléfono", false, 1.1f),
            new InformeColumna("Email", false, 2.2f), new InformeColumna("Alta", false, 1f), new InformeColumna("Baja", false, 1f)
        });

        // "WHERE 1=1" lets every optional filter below be appended uniformly, each starting with
        // AND.
        string sql = "SELECT c.codigo, c.apellidos, c.nombre, c.nif, c.telefono1, c.email, c.fecha_alta, c.fecha_baja FROM Clientes c WHERE 1=1";
        // Any value other than Activos or DeBaja adds no state condition and lists every client.
        if (filtro == FiltroClientes.Activos) sql += " AND c.activo = 1";
        else if (filtro == FiltroClientes.DeBaja) sql += " AND c.activo = 0";
        // Filtering by activity keeps clients who have at least one enrolment in it. Unless
        // incluirMatriculasBaja is set, only enrolments in the 'activa' state count.
        if (actividadId is not null)
            sql += " AND EXISTS (SELECT 1 FROM Matriculas m WHERE m.cliente_id = c.id AND m.actividad_id = @a" +
                   (incluirMatriculasBaja ? "" : " AND m.estado = 'activa'") + ")";
        // NOCASE makes upper- and lower-case surnames sort together.
        sql += " ORDER BY c.apellidos COLLATE NOCASE, c.nombre COLLATE NOCASE";

        // Adding @a only when actividadId is set matches the condition appended to the SQL above.
        Leer(sql, cmd => { if (actividadId is not null) cmd.Parameters.AddWithValue("@a", actividadId.Value); },
            r => inf.Filas.Add(new object[]
            {
                Sql.Str(r, "codigo"), Nombre(Sql.Str(r, "apellidos"), Sql.Str(r, "nombre")), Sql.Str(r, "nif"),
                Sql.Str(r, "telefono1"), Sql.Str(r, "email"), Fecha(r, "fecha_alta")!, Fecha(r, "fecha_baja")!
            }));
        // Clientes has no totals row, so Totales stays null.
        return inf;
    }

    /// <summary>Listado de matrículas, filtrable por actividad y por estado.</summary>
    public static Informe Matriculas(int? actividadId = null, string? estado = "activa")
    {
        // Nine columns; every row below builds exactly nine cells in the same order.
        Informe inf = new() { Titulo = "Listado de matrículas" };
        string? act = NombreActividad(actividadId);
        // A null estado means no state filter and is shown as "todas"; "baja" gets its own label,
        // and any other value is labelled "activas".
        inf.Filtros = "Estado: " + (estado switch { null => "todas", "baja" => "de baja", _ => "activas" })
                    + (act is not null ? " · Actividad: " + act : "");

        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Cliente", false, 3f), new InformeColumna("Actividad", false, 2.2f),
            new InformeColumna("Desde", false, 1f), new InformeColumna("Hasta", false, 1f),
            new InformeColumna("Frec.", true, 0.6f), new InformeColumna("Precio", true, 1f),
            new InformeColumna("Dto. %", true, 0.7f), new InformeColumna("Total", true, 1f), new InformeColumna("Estado", false, 0.8f)
        });

        // Inner joins: an enrolment whose client or activity row is missing does not appear.
        string sql = @"SELECT c.apellidos, c.nombre, a.nombre AS actividad, m.fecha_desde, m.fecha_hasta, m.frecuencia,
                                  m.precio, m.descuento, m.total, m.estado
                           FROM Matriculas m JOIN Clientes c ON c.id = m.cliente_id JOIN Actividades a ON a.id = m.actividad_id WHERE 1=1";
        if (actividadId is not null) sql += " AND m.actividad_id = @a";
        if (estado is not null) sql += " AND m.estado = @e";
        // Grouped by activity first, then by client within each activity.
        sql += " ORDER BY a.nombre COLLATE NOCASE, c.apellidos COLLATE NOCASE, c.nombre COLLATE NOCASE";

        Leer(sql, cmd =>
        {
            if (actividadId is not null) cmd.Parameters.AddWithValue("@a", actividadId.Value);
            // The state is bound as a parameter, so any text the caller passes is compared
            // literally.
            if (estado is not null) cmd.Parameters.AddWithValue("@e", estado);
        }, r => inf.Filas.Add(new object[]
        {
            Nombre(Sql.Str(r, "apellidos"), Sql.Str(r, "nombre")), Sql.Str(r, "actividad"),
            Fecha(r, "fecha_desde")!, Fecha(r, "fecha_hasta")!, Math.Max(1, Sql.Int(r, "frecuencia")),
            Sql.Dec(r, "precio"), Sql.Dec(r, "descuento"), Sql.Dec(r, "total"), Sql.Str(r, "estado")
        }));
        // Matriculas has no totals row.
        return inf;
    }

    /// <summary>
    /// Estado de las cuotas en un periodo. El importe de cada fila sale de
    /// <see cref="CalculadoraFactura.TotalCuota"/>, la misma cuenta que usa la
    /// cuota suelta y la factura: no se escribe aquí otra multiplicación.
    /// </summary>
    public static Informe Cuotas(string? estado = null, DateTime? desde = null, DateTime? hasta = null, int? actividadId = null)
    {
        // Each row's amount is computed in code rather than in SQL, because the stored cents,
        // discount and VAT rate go through the shared calculator.
        Informe inf = new() { Titulo = "Estado de las cuotas" };
        List<string> filtros = new() { "Estado: " + (estado ?? "todas") };
        // A missing end prints as empty, so a lower bound alone reads "Periodo: <from> – ".
        if (desde is not null || hasta is not null) filtros.Add("Periodo: " + Informe.Texto(desde) + " – " + Informe.Texto(hasta));
        string? act = NombreActividad(actividadId);
        if (act is not null) filtros.Add("Actividad: " + act);
        inf.Filtros = string.Join(" · ", filtros);

        // Eight columns; the totals row at the end also has eight cells, with the sum placed under
        // Importe.
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Cliente", false, 2.6f), new InformeColumna("Actividad", false, 2f),
            new InformeColumna("Desde", false, 1f), new InformeColumna("Hasta", false, 1f),
            new InformeColumna("Importe", true, 1f), new InformeColumna("Cuota", false, 0.9f),
            new InformeColumna("Factura", false, 1.4f), new InformeColumna("Cobro", false, 0.9f)
        });

        // The left joins keep quotas that have no invoice line or no invoice state; their Factura
        // and Cobro cells then come from NULL columns.
        string sql = @"SELECT c.apellidos, c.nombre, a.nombre AS actividad, q.periodo_desde, q.periodo_hasta,
                                  q.precio_cent, q.descuento_pct, q.tipo_iva, q.estado, v.numero_completo, v.estado_cobro
                           FROM Cuotas q
                           JOIN Clientes c ON c.id = q.cliente_id JOIN Actividades a ON a.id = q.actividad_id
                           LEFT JOIN Factura_Lineas l ON l.id = q.factura_linea_id
                           LEFT JOIN v_facturas_estado v ON v.id = l.factura_id
                           WHERE 1=1";
        if (estado is not null) sql += " AND q.estado = @e";
        // Both bounds compare against the period start: a quota belongs to the range when its
        // period begins inside it, whatever its end.
        if (desde is not null) sql += " AND q.periodo_desde >= @d";
        if (hasta is not null) sql += " AND q.periodo_desde <= @h";
        if (actividadId is not null) sql += " AND q.actividad_id = @a";
        sql += " ORDER BY q.periodo_desde, c.apellidos COLLATE NOCASE, c.nombre COLLATE NOCASE";

        // Captured by the row callback and summed as rows are read.
        decimal total = 0;
        Leer(sql, cmd =>
        {
            if (estado is not null) cmd.Parameters.AddWithValue("@e", estado);
            if (desde is not null) cmd.Parameters.AddWithValue("@d", F(desde));
            if (hasta is not null) cmd.Parameters.AddWithValue("@h", F(hasta));
            if (actividadId is not null) cmd.Parameters.AddWithValue("@a", actividadId.Value);
        }, r =>
        {
            // Only price, discount and VAT are filled in; the calculator receives a Cuota with
            // just these three values.
            decimal importe = CalculadoraFactura.TotalCuota(new Cuota
            {
                Precio = Sql.DeCent(r, "precio_cent"), DescuentoPct = Sql.Dec(r, "descuento_pct"), TipoIva = Sql.Dec(r, "tipo_iva")
            });
            string est = Sql.Str(r, "estado");
            // Cancelled quotas are still listed with their amount but are left out of the total;
            // with two quotas of 30 and 20, one of them 'anulada', the total is 30.
            if (est != "anulada") total += importe;     // una cuota anulada no se reclama
            inf.Filas.Add(new object[]
            {
                Nombre(Sql.Str(r, "apellidos"), Sql.Str(r, "nombre")), Sql.Str(r, "actividad"),
                Fecha(r, "periodo_desde")!, Fecha(r, "periodo_hasta")!, importe, est,
                Sql.Str(r, "numero_completo"), Sql.Str(r, "estado_cobro")
            });
        });

        // The label sits in the first column and the total under Importe, the fifth cell; the
        // other cells are null and print empty.
        inf.Totales = new object[] { "TOTAL (sin anuladas)", null!, null!, null!, total, null!, null!, null! };
        return inf;
    }

    /// <summary>
    /// Morosos: pendiente de cobro agrupado por cliente (una fila por cliente,
    /// no por factura).
    /// </summary>
    public static Informe Morosos(bool soloVencidas = true, DateTime? referencia = null, decimal importeMinimo = 0.01m)
    {
        // The reference is truncated to a date, so a time passed by the caller does not move the
        // cut-off.
        DateTime hoy = (referencia ?? DateTime.Today).Date;
        Informe inf = new() { Titulo = "Morosos: pendiente de cobro por cliente" };
        // The caption shows the reference day so a printed list states the date it was valid for.
        inf.Filtros = (soloVencidas ? "Solo facturas vencidas" : "Todo lo pendiente") + " a " + Informe.Texto(hoy);

        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Cliente", false, 3f), new InformeColumna("Teléfono", false, 1.2f),
            new InformeColumna("Email", false, 2.2f), new InformeColumna("Facturas", true, 0.7f),
            new InformeColumna("Más antigua", false, 1f), new InformeColumna("Pendiente", true, 1f)
        });

        // One row per client: COUNT gives the number of pending invoices, MIN the oldest due date
        // (or issue date when there is none), and SUM the debt in cents.
        string sql = @"SELECT c.apellidos, c.nombre, c.telefono1, c.email, COUNT(*) AS n,
                                  MIN(COALESCE(v.fecha_vencimiento, v.fecha_expedicion)) AS mas_antigua, SUM(v.pendiente_cent) AS pendiente
                           FROM v_facturas_estado v JOIN Clientes c ON c.id = v.cliente_id
                           WHERE v.estado = 'emitida' AND v.pendiente_cent > 0" +
                           (soloVencidas ? " AND COALESCE(v.fecha_vencimiento, v.fecha_expedicion) < @ref" : "") + @"
                           GROUP BY c.id
                           HAVING SUM(v.pendiente_cent) >= @min
                           ORDER BY pendiente DESC, c.apellidos COLLATE NOCASE";

        decimal total = 0;
        int facturas = 0;
        Leer(sql, cmd =>
        {
            // @ref is always bound, even when soloVencidas leaves it out of the SQL. An invoice
            // counts as overdue only when its date is strictly before the reference day, so one
            // due today is excluded.
            cmd.Parameters.AddWithValue("@ref", F(hoy));
            // The minimum goes through Dinero.ACentimos so it is compared against the summed
            // pendiente_cent column in HAVING; clients below it are dropped entirely.
            cmd.Parameters.AddWithValue("@min", Dinero.ACentimos(importeMinimo));
        }, r =>
        {
            // The summed cents are converted back to a decimal amount for the row and the total.
            decimal pendiente = Sql.DeCent(r, "pendiente");
            total += pendiente;
            // Accumulates the per-client invoice counts, so the totals row shows all invoices, not
            // the number of clients.
            facturas += Sql.Int(r, "n");
            inf.Filas.Add(new object[]
            {
                Nombre(Sql.Str(r, "apellidos"), Sql.Str(r, "nombre")), Sql.Str(r, "telefono1"), Sql.Str(r, "email"),
                Sql.Int(r, "n"), Fecha(r, "mas_antigua")!, pendiente
            });
        });

        // The client count in the label is the number of rows, which is one per client after GROUP
        // BY.
        inf.Totales = new object[] { $"TOTAL ({inf.Filas.Count} clientes)", null!, null!, facturas, null!, total };
        return inf;
    }

    /// <summary>
    /// Asistencias en un rango. Un acceso puede llevar <c>cliente_id = NULL</c>; por eso
    /// se une con LEFT JOIN y el nombre sale vacío en vez de perder la fila.
    /// </summary>
    public static Informe Asistencias(DateTime desde, DateTime hasta, int? clienteId = null, int? actividadId = null, bool incluirDenegados = false)
    {
        // Five columns; the totals row only counts records and puts no sums in the other cells.
        Informe inf = new() { Titulo = "Asistencias" };
        List<string> filtros = new() { $"Del {Informe.Texto(desde)} al {Informe.Texto(hasta)}" };
        string? act = NombreActividad(actividadId);
        if (act is not null) filtros.Add("Actividad: " + act);
        if (incluirDenegados) filtros.Add("con accesos denegados");
        inf.Filtros = string.Join(" · ", filtros);

        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Fecha y hora", false, 1.3f), new InformeColumna("Cliente", false, 3f),
            new InformeColumna("Actividad", false, 2f), new InformeColumna("Tipo", false, 0.9f),
            new InformeColumna("Concepto", false, 2f)
        });

        // Only the first ten characters of fecha_hora are compared, so both ends cover whole days:
        // an access late on the "hasta" day is included. The text column concepto is preferred,
        // and descripcion is used when it is NULL.
        string sql = @"SELECT x.fecha_hora, c.apellidos, c.nombre, a.nombre AS actividad, x.tipo, COALESCE(x.concepto, x.descripcion) AS concepto
                           FROM Accesos x LEFT JOIN Clientes c ON c.id = x.cliente_id LEFT JOIN Actividades a ON a.id = x.actividad_id
                           WHERE substr(x.fecha_hora,1,10) BETWEEN @d AND @h";
        if (clienteId is not null) sql += " AND x.cliente_id = @c";
        if (actividadId is not null) sql += " AND x.actividad_id = @a";
        // Denied accesses are excluded unless requested; the caption mentions them only when they
        // are included.
        if (!incluirDenegados) sql += " AND x.tipo <> 'denegado'";
        // Ordering by id after the timestamp keeps accesses with the same time in insertion order.
        sql += " ORDER BY x.fecha_hora, x.id";

        Leer(sql, cmd =>
        {
            cmd.Parameters.AddWithValue("@d", F(desde));
            cmd.Parameters.AddWithValue("@h", F(hasta));
            if (clienteId is not null) cmd.Parameters.AddWithValue("@c", clienteId.Value);
            if (actividadId is not null) cmd.Parameters.AddWithValue("@a", actividadId.Value);
        }, r => inf.Filas.Add(new object[]
        {
            Fecha(r, "fecha_hora")!, Nombre(Sql.Str(r, "apellidos"), Sql.Str(r, "nombre")),
            Sql.Str(r, "actividad"), Sql.Str(r, "tipo"), Sql.Str(r, "concepto")
        }));

        // The count covers every listed record, including denied ones when they were requested.
        inf.Totales = new object[] { $"TOTAL ({inf.Filas.Count} registros)", null!, null!, null!, null! };
        return inf;
    }

    /// <summary>
    /// Datos para imprimir carnés. El código es el número de socio o, si no lo tiene,
    /// el Id del cliente.
    /// </summary>
    public static List<DatoCarne> DatosCarnes(int? actividadId = null, bool soloActivos = true, IEnumerable<int>? clienteIds = null)
    {
        // Materialised once because the sequence is both checked for null and enumerated to build
        // the IN list.
        List<int>? ids = clienteIds?.ToList();
        List<DatoCarne> lista = new();
        // The correlated subquery joins the names of all active enrolments into one text per
        // client.
        string sql = @"SELECT c.id, c.codigo, c.apellidos, c.nombre, c.fecha_alta,
                                  (SELECT group_concat(a.nombre, ', ') FROM Matriculas m JOIN Actividades a ON a.id = m.actividad_id
                                   WHERE m.cliente_id = c.id AND m.estado = 'activa') AS actividades
                           FROM Clientes c WHERE 1=1";
        if (soloActivos) sql += " AND c.activo = 1";
        if (actividadId is not null)
            sql += " AND EXISTS (SELECT 1 FROM Matriculas m WHERE m.cliente_id = c.id AND m.actividad_id = @a AND m.estado = 'activa')";
        // Null ids means no restriction. An empty list becomes "IN (NULL)", which matches no row,
        // so an empty selection yields no cards instead of every client. The ids are integers
        // formatted with the invariant culture before being concatenated into the SQL.
        if (ids is not null)
            sql += " AND c.id IN (" + (ids.Count == 0 ? "NULL" : string.Join(",", ids.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)))) + ")";
        sql += " ORDER BY c.apellidos COLLATE NOCASE, c.nombre COLLATE NOCASE";

        Leer(sql, cmd => { if (actividadId is not null) cmd.Parameters.AddWithValue("@a", actividadId.Value); },
            r =>
            {
                // Read first because it is both the key and the fallback code.
                int id = Sql.Int(r, "id");
                // Blank or whitespace-only codes are treated as missing, so the card shows the
                // internal id instead.
                string codigo = (Sql.Str(r, "codigo") ?? "").Trim();
                lista.Add(new DatoCarne
                {
                    ClienteId = id, Nombre = Nombre(Sql.Str(r, "apellidos"), Sql.Str(r, "nombre")),
                    Codigo = codigo.Length == 0 ? id.ToString(System.Globalization.CultureInfo.InvariantCulture) : codigo,
                    Actividades = Sql.Str(r, "actividades"), FechaAlta = Fecha(r, "fecha_alta")
                });
            });
        // Photos are not loaded here; CargarFotos fills them in a separate pass.
        return lista;
    }

    /// <summary>Rellena la foto de cada dato que aún no la tenga.</summary>
    public static void CargarFotos(IEnumerable<DatoCarne> datos)
    {
        // A single repository serves all the items in the loop.
        AccesosRepository repo = new();
        // Items that already have a photo are skipped, so calling this twice does not reload them.
        foreach (DatoCarne d in datos)
            if (d.Foto is null) d.Foto = repo.Foto(d.ClienteId);
    }
}
