/*
 * Opens the source Access database read-only through the Jet OLE DB provider. It tries each
 * candidate password until a connection opens, then reads the table and column catalogue once.
 * Candidate passwords come from VB6 source files found beside the database or one folder up,
 * parsed for passwordBD constants. Each read returns every row as a case-insensitive name-to-value
 * dictionary, with database nulls turned into null. When a query fails, the error names the
 * missing table or columns by comparing the bracketed names in the SQL with the catalogue. The
 * instance owns its single open connection until Dispose. Outside Windows there is no Jet provider:
 * the file is read through mdbtools (LectorMdb), which opens it whatever its password.
 */
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Text.RegularExpressions;

namespace Zalvolin.Migrador;

/// <summary>
/// Acceso de solo lectura a la BD Access de origen.
/// Las contraseñas de la BD vienen de los fuentes VB6 o las da el usuario.
/// </summary>
public sealed class FuenteAccess : IDisposable
{
    private readonly OleDbConnection? _conn;
    private readonly LectorMdb? _mdb;
    public string Ruta { get; }

    /// <summary>Columnas y tablas existentes en la BD de origen (cada versión del VB6 trae las suyas).</summary>
    public EsquemaVb6 Esquema { get; }

    private FuenteAccess(string ruta, OleDbConnection conn)
    {
        Ruta = ruta;
        _conn = conn;
        // The schema is read right after the connection opens, so table and column checks later
        // use this snapshot instead of querying the catalogue again.
        Esquema = LeerEsquema(conn);
    }

    private FuenteAccess(string ruta, LectorMdb mdb)
    {
        Ruta = ruta;
        _mdb = mdb;
        Esquema = mdb.Esquema;
    }

    public static FuenteAccess Abrir(string ruta, IEnumerable<string> contrasenas)
    {
        if (!File.Exists(ruta))
            throw new FileNotFoundException("No existe la base de datos de origen.", ruta);
        // Jet/OleDb solo existe en Windows; en otro sistema se lee con mdbtools.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            try { return new FuenteAccess(ruta, LectorMdb.Abrir(ruta)); }
            catch (DataException e) { throw new InvalidOperationException("No se pudo abrir la base de datos de origen: " + e.Message, e); }
        }

        // Null entries are dropped and the empty string is appended, so at least one attempt is
        // always made. Distinct keeps the first occurrence, so an empty string the caller supplied
        // keeps its place in the order.
        var candidatas = (contrasenas ?? Enumerable.Empty<string>())
            .Where(p => p != null).Append("").Distinct().ToList();

        Exception? ultimoError = null;
        // Set when any failure message mentions a password, in English or Spanish. It decides
        // which of the two final exceptions is thrown.
        bool contraseniaIncorrecta = false;
        foreach (var pass in candidatas)
        {
            var csb = new OleDbConnectionStringBuilder
            {
                Provider = "Microsoft.Jet.OLEDB.4.0",
                DataSource = ruta,
                ["Mode"] = "Read",
                ["Jet OLEDB:Database Password"] = pass
            };
            var conn = new OleDbConnection(csb.ConnectionString);
            try
            {
                // On success the connection passes to the new instance, which disposes it. Only
                // the failed connections are disposed inside the loop.
                conn.Open();
                return new FuenteAccess(ruta, conn);
            }
            catch (OleDbException e)
            {
                ultimoError = e;
                if (e.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                    || e.Message.IndexOf("contraseña", StringComparison.OrdinalIgnoreCase) >= 0)
                    contraseniaIncorrecta = true;
                conn.Dispose();
            }
        }
        if (contraseniaIncorrecta)
        {
            // For example, two distinct non-empty passwords give three candidates and report 2
            // tried.
            var probadas = candidatas.Count - 1;   // el "" siempre va en la lista: no cuenta
            throw new InvalidOperationException(probadas == 0
                ? "La base de datos de origen tiene contraseña: escriba la contraseña de la BD antigua o lea las de los fuentes del VB6."
                : $"La contraseña no es correcta: se han probado {probadas} contraseña(s) y ninguna abre la base de datos de origen.",
                ultimoError);
        }
        // Reached only when no failure message mentioned a password. The last provider error is
        // kept as the inner exception.
        throw new InvalidOperationException("No se pudo abrir la base de datos de origen: " + ultimoError?.Message, ultimoError);
    }

    /// <summary>Contraseñas de la BD que cada versión del VB6 de Zalvolin lleva en el código.</summary>
    public static IEnumerable<string> ContrasenasDeFuenteVb6(string ruta)
    {
        // Encoding.GetEncoding(1252) throws on .NET unless a code-pages encoding provider has been
        // registered.
        var texto = File.ReadAllText(ruta, System.Text.Encoding.GetEncoding(1252));
        // Matches, per line and case-insensitively, an optional Public or Private, then Const, a
        // name starting with passwordBD, and a quoted literal whose contents are captured. Each
        // match yields one candidate, duplicates included.
        foreach (Match m in Regex.Matches(texto, "(?im)^\\s*(?:Public|Private)?\\s*Const\\s+passwordBD\\w*\\s*=\\s*\"([^\"]*)\""))
            yield return m.Groups[1].Value;
    }

    /// <summary>
    /// Contraseñas que puedan abrir la BD de origen, leídas de cada fuente VB6 indicado.
    /// Si un fuente falta o no se puede leer, se ignora: las contraseñas son solo intentos más,
    /// no el funcionamiento.
    /// </summary>
    public static List<string> ContrasenasDeFuentesVb6(IEnumerable<string> rutas) =>
        (rutas ?? Enumerable.Empty<string>())
            .Where(File.Exists)
            .SelectMany(r =>
            {
                // ToList runs the lazy iterator inside the try. Read errors are raised only during
                // enumeration, so they are caught here and that file contributes nothing.
                try { return ContrasenasDeFuenteVb6(r).ToList(); }
                catch (IOException) { return new List<string>(); }
                catch (UnauthorizedAccessException) { return new List<string>(); }
            })
            .Distinct()
            .ToList();

    /// <summary>
    /// Rutas posibles de los módulos .bas/.frm de los proyectos VB6 de Zalvolin, para extraer las
    /// contraseñas de la BD con ContrasenasDeFuentesVb6. Comprueba el directorio de la BD de origen
    /// y su directorio padre, directamente y en las carpetas modulos y forms.
    /// </summary>
    public static IEnumerable<string> RutasFuentesVb6Cercanas(string? rutaMdb)
    {
        string? dir;
        // An empty, blank or malformed path leaves dir null, so the method yields nothing instead
        // of throwing.
        try { dir = string.IsNullOrWhiteSpace(rutaMdb) ? null : Path.GetDirectoryName(Path.GetFullPath(rutaMdb)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { dir = null; }
        // Covers two levels, the database folder and then its parent, and stops early at a root.
        // For example, C:\a\b\x.mdb yields four paths under C:\a\b and then four under C:\a.
        for (var nivel = 0; dir != null && nivel < 2; nivel++, dir = Path.GetDirectoryName(dir))
        {
            yield return Path.Combine(dir, "Modulo.bas");
            yield return Path.Combine(dir, "frmImport.frm");
            yield return Path.Combine(dir, "modulos", "Modulo.bas");
            yield return Path.Combine(dir, "forms", "frmImport.frm");
        }
    }

    private static EsquemaVb6 LeerEsquema(OleDbConnection conn)
    {
        var esquema = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
        // The "TABLE" type restriction keeps user tables only, so views and system tables never
        // appear in the schema.
        foreach (DataRow t in conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object?[] { null, null, null, "TABLE" })!.Rows)
            esquema[(string)t["TABLE_NAME"]] = new List<string>();
        // Columns are kept only for tables registered above, so columns of views and system tables
        // are dropped.
        foreach (DataRow c in conn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object?[] { null, null, null, null })!.Rows)
            if (esquema.TryGetValue((string)c["TABLE_NAME"], out var cols))
                ((List<string>)cols).Add((string)c["COLUMN_NAME"]);
        return new EsquemaVb6(esquema);
    }

    public bool ExisteTabla(string tabla) => Esquema.Tiene(tabla);

    public List<Dictionary<string, object?>> Leer(string sql)
    {
        var filas = new List<Dictionary<string, object?>>();
        try
        {
            if (_mdb != null) return _mdb.Leer(sql);
            using var cmd = new OleDbCommand(sql, _conn);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Case-insensitive keys let callers read a column whatever its capitalisation in
                // the source. A repeated column name in a result overwrites the earlier value.
                var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < r.FieldCount; i++)
                    fila[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                filas.Add(fila);
            }
        }
        catch (Exception e) when (e is OleDbException or DataException)
        {
            // Consulted only after a provider error. If it finds no missing names, the message
            // shows the SQL instead.
            var faltan = string.Join(", ", ColumnasInexistentes(sql).ToList());
            throw new InvalidOperationException(
                "Error al leer la base de datos de origen (" + e.Message + ")" +
                (faltan.Length > 0 ? ". No existe: " + faltan + "." : ". Consulta: " + sql), e);
        }
        return filas;
    }

    /// <summary>Tabla[columna] que la consulta Access necesita y la BD de origen no trae.</summary>
    private IEnumerable<string> ColumnasInexistentes(string sql)
    {
        // Only the first bracketed FROM table is checked. A missing table is reported on its own,
        // because its columns can't be checked.
        var m = Regex.Match(sql, @"(?i)\bFROM\s+\[([^\]]+)\]");
        string? tabla = m.Success ? m.Groups[1].Value : null;
        if (tabla != null && !Esquema.Tiene(tabla))
        {
            yield return "la tabla " + tabla;
            yield break;
        }
        // AS aliases and the table name itself are not source columns, so they are skipped. For
        // example, SELECT [Importe] AS [Total] FROM [Facturas] checks only Importe. Without a
        // bracketed FROM table, nothing is reported.
        var @alias = Regex.Matches(sql, @"(?i)\bAS\s+\[([^\]]+)\]").Cast<Match>().Select(x => x.Groups[1].Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in Regex.Matches(sql, @"\[([^\]]+)\]").Cast<Match>().Select(x => x.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase))
            if (tabla != null && !string.Equals(c, tabla, StringComparison.OrdinalIgnoreCase)
                && !@alias.Contains(c) && !Esquema.Tiene(tabla, c))
                yield return "la columna " + c + " de " + tabla;
    }

    /// <summary>
    /// A table absent from the schema reads as an empty list instead of failing the query.
    /// </summary>
    public List<Dictionary<string, object?>> LeerTabla(string tabla)
        => ExisteTabla(tabla) ? Leer($"SELECT * FROM [{tabla}]") : new List<Dictionary<string, object?>>();

    public void Dispose() => _conn?.Dispose();
}
