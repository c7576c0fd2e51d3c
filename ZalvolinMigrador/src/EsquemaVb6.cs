/*
 * Describes which tables and columns a source database has, with names compared without regard to
 * case, and derives everything else from that catalogue: the schema version, whether the file is
 * usable, and the SELECT texts that read it. ProblemaGestion is meant to run first. The Select
 * methods and the yearly totals query assume the core tables it checks for are present. Each Campo
 * list gives a wanted column with its alternatives and its default. Select and Sustituciones walk
 * the same lists in the same order, so the report matches the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalvolin.Migrador;

/// <summary>
/// Lo que el .mdb de origen tiene y no tiene: tablas y columnas del modelo VB6
/// presentes en el archivo. La versión del esquema y los SELECT se deducen de
/// ellas, así el migrador se adapta a la base que le llegue.
/// </summary>
public sealed class EsquemaVb6
{
    /// <summary>
    /// Maps each table name to its set of columns. Both levels ignore case, so "socios" and
    /// "SOCIOS" are the same table and "ID" matches "id".
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _tablas;

    public EsquemaVb6(IDictionary<string, IEnumerable<string>> tablas)
    {
        // A later table name that differs only in case overwrites the earlier entry. A null column
        // list becomes an empty set, so that table still counts as present for Tiene(tabla).
        _tablas = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var par in tablas)
            _tablas[par.Key] = new HashSet<string>(par.Value ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    public IEnumerable<string> Tablas => _tablas.Keys.OrderBy(t => t, StringComparer.OrdinalIgnoreCase);

    public bool Tiene(string tabla) => _tablas.ContainsKey(tabla);

    public bool Tiene(string tabla, string columna)
        => _tablas.TryGetValue(tabla, out var cols) && cols.Contains(columna);

    /// <summary>
    /// Tabla de facturas del modelo VB6: FACTURAS_LINEAS si existe, si no FACTURAS,
    /// y <c>null</c> si no hay ninguna de las dos.
    /// </summary>
    public string? TablaFacturas => Tiene("FACTURAS_LINEAS") ? "FACTURAS_LINEAS"
                                  : Tiene("FACTURAS")        ? "FACTURAS"
                                  : null;

    /// <summary>
    /// Versión del esquema del origen, deducida de las tablas y columnas presentes:
    ///   13 de partida.
    ///   14 = tabla CONFIG_IO.
    ///   15 = tabla PRODUCTOS, o columna <c>tax</c> en la tabla de facturas.
    ///   16 = columna <c>fecha_cobro</c> en la tabla de facturas.
    ///   18 = <c>enviado</c> en MARKETING o <c>eliminada</c> en FACTURAS_LINEAS.
    ///   19 = <c>moodle_id</c> en ACTIVIDADES.
    /// </summary>
    public int Version
    {
        get
        {
            // Each check overwrites the previous value, and the checks run in ascending order, so
            // the highest marker found wins. Example: CONFIG_IO and fecha_cobro without PRODUCTOS
            // gives 14, then 16. The tax check uses Math.Max, so it can raise the value to 15 but
            // never lower it.
            var version = 13;
            if (Tiene("CONFIG_IO")) version = 14;
            if (Tiene("PRODUCTOS")) version = 15;
            if (TablaFacturas is { } f && Tiene(f, "tax")) version = Math.Max(version, 15);
            if (TablaFacturas is { } f2 && Tiene(f2, "fecha_cobro")) version = 16;
            if (Tiene("MARKETING", "enviado") || Tiene("FACTURAS_LINEAS", "eliminada")) version = 18;
            if (Tiene("ACTIVIDADES", "moodle_id")) version = 19;
            return version;
        }
    }

    /// <summary>
    /// Motivo por el que este archivo no es utilizable como BD de gestión, o
    /// <c>null</c> si parece una. Se comprueba <b>antes</b> de leer ningún dato.
    /// El motivo ya es el texto que se muestra al usuario.
    /// </summary>
    public string? ProblemaGestion()
    {
        // Checks run from the broadest to the narrowest and stop at the first failure, so the user
        // sees a single message.
        if (_tablas.Count == 0)
            return "El archivo no tiene ninguna tabla: no es la base de datos de " +
                   "gestión de Zalvolin; elija db.mdb.";

        // Without SOCIOS, the message tries to classify the file: a table name that contains any
        // of the PistasCorreo words, once upper-cased, marks the file as the mail database.
        if (!Tiene("SOCIOS"))
        {
            // La mínima pista de qué archivo hay aquí: si son tablas de correo se
            // dice, y si no, al menos cuáles hay.
            bool correo = _tablas.Keys.Any(t => PistasCorreo.Any(
                p => t.ToUpperInvariant().Contains(p)));
            // Lists at most the first 12 table names in alphabetical order and appends an ellipsis
            // when there are more. For example, 15 tables show 12 names followed by "…".
            var encontradas = string.Join(", ", Tablas.Take(12)) + (_tablas.Count > 12 ? "…" : "");
            return correo
                ? $"Este archivo no es la base de datos de gestión de Zalvolin " +
                  $"(parece la de correo); elija db.mdb. Tablas encontradas: " +
                  $"{encontradas}."
                : $"Este archivo no es la base de datos de gestión de Zalvolin: " +
                  $"no tiene la tabla SOCIOS; elija db.mdb. Tablas encontradas: " +
                  $"{encontradas}.";
        }

        // These core tables are required, but an invoice table is not: a source with no invoice
        // table passes as long as these tables and columns exist.
        foreach (var (tabla, columnas) in Imprescindibles)
        {
            if (!Tiene(tabla)) return
                $"La base de datos no tiene la tabla {tabla}: no parece una BD " +
                $"de gestión de Zalvolin completa.";
            foreach (var c in columnas)
                if (!Tiene(tabla, c)) return
                    $"Falta la columna {c} en la tabla {tabla} de la base de datos de origen.";
        }
        // Invoice columns are checked only when some invoice table exists. The date may be either
        // fecha_factura or fecha.
        if (TablaFacturas is { } facturas)
        {
            foreach (var c in new[] { "id", "idsocio", "precio" })
                if (!Tiene(facturas, c)) return
                    $"Falta la columna {c} en la tabla {facturas} de la base de datos de origen.";
            if (ColumnaFechaFactura is null) return
                $"Falta la columna de fecha (fecha_factura o fecha) en la tabla " +
                $"{facturas} de la base de datos de origen.";
        }
        return null;
    }

    /// <summary>
    /// Una columna del modelo VB6 y de dónde puede venir si el origen la tiene con
    /// otro nombre o no la tiene. <c>PorDefecto</c> es una expresión SQL ya lista.
    /// </summary>
    public sealed record Campo(string Nombre, string? PorDefecto = null,
                               params string[] Alternativas);

    /// <summary>
    /// Matched as substrings of the upper-cased table name, so a table called "MAILS_ENVIADOS"
    /// matches "MAIL".
    /// </summary>
    private static readonly string[] PistasCorreo = { "CORREO", "MAIL", "MENSAJE", "ENVIO",
                                                      "SMTP", "BANDEJA", "ADJUNTO", "DESTINATARIO" };

    private static readonly (string Tabla, string[] Columnas)[] Imprescindibles =
    {
        ("SOCIOS",      new[] { "id" }),
        ("ACTIVIDADES", new[] { "id" }),
        ("MATRICULAS",  new[] { "id", "idsocio", "idactividad" }),
    };

    // ── Los SELECT que lee el migrador, generados: expresión = el campo si la
    //    tabla lo tiene (con el nombre que tenga), si no su alternativa, y si no el
    //    defecto. Así un origen que le falta una columna da el valor por defecto en
    //    vez de reventar, y el informe dice qué se había asumido.

    public static readonly Campo[] CamposFacturas =
    {
        new("id"), new("idsocio", "0"), new("idmatricula", "0"), new("idbono", "0"),
        // BD más vieja solo tiene 'fecha': fecha_factura es su fecha de emisión.
        new("fecha_factura", null, "fecha"),
        // fecha_conceptual: en una BD sin la columna se queda en la de emisión.
        new("fecha_conceptual", null, "fecha_factura", "fecha"),
        new("fecha_cobro"), new("fecha_vencimiento"),
        new("concepto"), new("cantidad", "1"), new("precio", "0"), new("dto", "0"),
        new("tax", "0"), new("pagado", "False"), new("eliminada", "False"),
    };

    public static readonly Campo[] CamposActividades =
    {
        new("id"), new("nombre"), new("precio", "0"), new("tax", "0"),
        new("moodle_id"), new("moodle_shortname"), new("moodle_categoryid"), new("moodle_summary"),
        new("fecha_alta"), new("fecha_desde"), new("fecha_hasta"), new("fecha_baja", null, "fechabaja"),
        new("reservable", "False"), new("reservas_por_hora"),
    };

    public static readonly Campo[] CamposMatriculas =
    {
        new("id"), new("idsocio"), new("idactividad"), new("dto"), new("iddto"),
        new("fechaalta"), new("fechahasta"), new("fechabaja"), new("frecuencia", "1"),
    };

    /// <summary>
    /// SELECT de la tabla con exactamente estos campos, en este orden y con los
    /// nombres del modelo VB6; ordenado por <paramref name="ordenarPor"/> si la
    /// tabla tiene esa columna.
    /// </summary>
    public string Select(string tabla, IEnumerable<Campo> campos, string? ordenarPor = null)
    {
        // Each field resolves to the first name the table has, trying its own name before its
        // alternatives. With none, it falls back to the default expression. With no default, the
        // field is left out of the SELECT entirely, so whoever reads the rows must cope with
        // absent keys. Example: fecha_baja on a table that has only fechabaja gives "[fechabaja]
        // AS [fecha_baja]".
        var lista = new List<string>();
        foreach (var c in campos)
        {
            string? fuente = Enumerable.Concat(new[] { c.Nombre }, c.Alternativas ?? Array.Empty<string>())
                .FirstOrDefault(n => Tiene(tabla, n));
            if (fuente is not null)
                lista.Add(string.Equals(fuente, c.Nombre, StringComparison.OrdinalIgnoreCase)
                    ? $"[{fuente}]" : $"[{fuente}] AS [{c.Nombre}]");
            else if (c.PorDefecto is not null)
                lista.Add($"{c.PorDefecto} AS [{c.Nombre}]");
        }
        // Reached only when no field matched and none had a default, since an empty column list
        // would not be a valid SELECT.
        if (lista.Count == 0)
            throw new InvalidOperationException(
                $"La tabla {tabla} no tiene ninguna de las columnas esperadas.");

        // If the table lacks the sort column, the ORDER BY is dropped without warning and the rows
        // come back unordered.
        string orden = ordenarPor is not null && Tiene(tabla, ordenarPor)
            ? $" ORDER BY [{ordenarPor}]" : "";
        return $"SELECT {string.Join(", ", lista)} FROM [{tabla}]{orden}";
    }

    /// <summary>
    /// Lo que se ha tenido que asumir del esquema del origen al generar los SELECT,
    /// en la misma forma de informe.
    /// </summary>
    public List<string> Sustituciones(string tabla, IEnumerable<Campo> campos)
    {
        // Mirrors the resolution in Select. A field found under its own name is not reported. One
        // found under an alternative is reported as "name ← source", and one with only a default
        // as "name = default". One with neither is skipped, just as Select omits it.
        var hechas = new List<string>();
        foreach (var c in campos)
        {
            if (Tiene(tabla, c.Nombre)) continue;
            var fuente = c.Alternativas?.FirstOrDefault(n => Tiene(tabla, n));
            if (fuente is not null) hechas.Add($"{c.Nombre} ← {fuente}");
            else if (c.PorDefecto is not null) hechas.Add($"{c.Nombre} = {c.PorDefecto}");
        }
        return hechas;
    }

    /// <summary>
    /// fecha_factura takes precedence over fecha. The result is null when there is no invoice table
    /// or neither column exists, which ProblemaGestion reports as an error.
    /// </summary>
    public string? ColumnaFechaFactura => TablaFacturas is { } t
        ? (Tiene(t, "fecha_factura") ? "fecha_factura" : Tiene(t, "fecha") ? "fecha" : null)
        : null;

    /// <summary>SELECT de la tabla de facturas con los campos del modelo VB6, por id.</summary>
    public string SelectFacturas() => Select(TablaFacturas!, CamposFacturas, "id");

    /// <summary>SELECT de ACTIVIDADES con los campos del modelo VB6, por id.</summary>
    public string SelectActividades() => Select("ACTIVIDADES", CamposActividades, "id");

    /// <summary>SELECT de MATRICULAS con los campos del modelo VB6, por id.</summary>
    public string SelectMatriculas() => Select("MATRICULAS", CamposMatriculas, "id");

    /// <summary>
    /// Totales de facturación por año del origen, con importe = cantidad × precio
    /// con dto × (1+iva); las columnas que falten no entran en la fórmula y las
    /// borradas solo se filtran si la columna existe.
    /// </summary>
    public string? ConsultaTotalesPorAnio()
    {
        // Returns null instead of a query when the invoice table, its date column or precio is
        // missing, so callers must treat the totals check as unavailable.
        var t = TablaFacturas;
        var fecha = ColumnaFechaFactura;
        if (t is null || fecha is null || !Tiene(t, "precio")) return null;

        // Worked example with every column present: importe is
        // [cantidad]*([precio]-([precio]*[dto]/100))*(1+[tax]/100). For cantidad 2, precio 50, dto
        // 10 and tax 21, that is 2*45*1.21 = 108.9.
        string cantidad = Tiene(t, "cantidad") ? "[cantidad]" : "1";
        string dto = Tiene(t, "dto") ? "([precio]-([precio]*[dto]/100))" : "[precio]";
        string importe = cantidad + "*" + dto
            + (Tiene(t, "tax") ? "*(1+[tax]/100)" : "");
        // Year() and the bare False literal follow the Access SQL dialect read through OleDb.
        string borradas = Tiene(t, "eliminada") ? " WHERE [eliminada] = False" : "";
        return $"SELECT Year([{fecha}]) AS anio, SUM({importe}) AS total FROM [{t}]"
             + $"{borradas} GROUP BY Year([{fecha}])";
    }

    /// <summary>
    /// El origen guarda en MATRICULAS el id del descuento (iddto) en lugar del %
    /// (dto).
    /// </summary>
    public bool DescuentoPorIndice => Tiene("MATRICULAS", "iddto") && !Tiene("MATRICULAS", "dto");

    /// <summary>
    /// Equivalencia id → % del descuento (0,5,10,15,21,50,100 por defecto).
    /// La tabla que se pase manda sobre la de defecto, y desconocido es 0%.
    /// </summary>
    public static decimal DescuentoDeIndice(int iddto,
        System.Collections.Generic.IReadOnlyDictionary<int, decimal>? tablaDescuentos,
        out bool conocido)
    {
        // A null or empty table passed in counts as absent, and the built-in defaults apply. A
        // non-empty table replaces the defaults entirely rather than merging with them.
        var tabla = tablaDescuentos is { Count: > 0 } ? tablaDescuentos : DescuentosV13;
        // Example with the defaults: iddto 3 gives 10 with conocido true, and iddto 9 gives 0 with
        // conocido false. A supplied percentage of 120 is clamped to 100.
        conocido = tabla.TryGetValue(iddto, out var porcentaje);
        return conocido ? Math.Clamp(porcentaje, 0m, 100m) : 0m;
    }

    /// <summary>
    /// Keys start at 1, so an iddto of 0 is unknown and yields 0%.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, decimal> DescuentosV13 =
        new Dictionary<int, decimal>
        {
            [1] = 0m, [2] = 5m, [3] = 10m, [4] = 15m, [5] = 21m, [6] = 50m, [7] = 100m,
        };
}
