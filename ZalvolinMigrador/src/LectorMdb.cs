/*
 * Reads the source Access database where the Jet OLE DB provider does not exist (Mono outside
 * Windows), through Debian's mdbtools. mdb-schema gives the tables, their columns and types once;
 * mdb-export gives each table's rows as CSV, loaded on first use into a DataTable with the types
 * OleDb would return (Long → int, Integer → short, Currency → decimal, Double → double, DateTime,
 * Boolean, OLE → byte[], text). Leer answers the SELECTs the migrator generates (SELECT * FROM [T],
 * EsquemaVb6.Select and ConsultaTotalesPorAnio) by evaluating them over those rows: a column list
 * with aliases and literal defaults, arithmetic, Year() and SUM(), a WHERE comparison, GROUP BY and
 * ORDER BY. Anything else, and any column or table the file lacks, is a DataException, which
 * FuenteAccess reports like a provider error. mdbtools opens the file whatever its password.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalvolin.Migrador;

/// <summary>Lectura de la BD Access de origen con mdbtools (paquete mdbtools de Debian).</summary>
internal sealed class LectorMdb
{
    private const string FormatoFecha = "%Y-%m-%d %H:%M:%S";
    private readonly string _ruta;
    /// <summary>Columnas de cada tabla en su orden, con el tipo que da mdb-schema («Long Integer», «Text»…).</summary>
    private readonly Dictionary<string, List<(string Nombre, string Tipo)>> _columnas;
    private readonly Dictionary<string, DataTable> _tablas = new(StringComparer.OrdinalIgnoreCase);

    public EsquemaVb6 Esquema { get; }

    private LectorMdb(string ruta, Dictionary<string, List<(string Nombre, string Tipo)>> columnas)
    {
        _ruta = ruta;
        _columnas = columnas;
        Esquema = new EsquemaVb6(columnas.ToDictionary(t => t.Key, t => t.Value.Select(c => c.Nombre)));
    }

    public static LectorMdb Abrir(string ruta)
    {
        // El DDL de mdb-schema (backend access) trae «CREATE TABLE [T]» y una línea «[col]  Tipo (n),» por columna.
        var columnas = new Dictionary<string, List<(string Nombre, string Tipo)>>(StringComparer.OrdinalIgnoreCase);
        List<(string, string)>? actual = null;
        foreach (var linea in Ejecutar("mdb-schema", "--no-indexes", "--no-relations", "--no-default-values", "--no-not-null", ruta, "access").Split('\n'))
        {
            var t = Regex.Match(linea, @"^CREATE TABLE \[(.+)\]\s*$");
            if (t.Success) { columnas[t.Groups[1].Value] = actual = new List<(string, string)>(); continue; }
            var c = Regex.Match(linea, @"^\s+\[(.+)\]\s+([^(,]+?)\s*(\(.*\))?\s*,?\s*$");
            if (c.Success && actual != null) actual.Add((c.Groups[1].Value, c.Groups[2].Value));
            else if (linea.StartsWith(");")) actual = null;
        }
        return new LectorMdb(ruta, columnas);
    }

    /// <summary>Filas de la consulta, como las daría el lector de OleDb.</summary>
    public List<Dictionary<string, object?>> Leer(string sql)
    {
        return new Consulta(sql, this).Ejecutar();
    }

    private DataTable Tabla(string nombre)
    {
        if (_tablas.TryGetValue(nombre, out var dt)) return dt;
        if (!_columnas.TryGetValue(nombre, out var columnas)) throw new DataException("No existe la tabla " + nombre + ".");
        dt = new DataTable(nombre);
        foreach (var (col, tipo) in columnas) dt.Columns.Add(col, Tipo(tipo));
        // Sin cabecera: las columnas salen en el orden de mdb-schema. Fechas con formato fijo y binarios en hexadecimal.
        foreach (var campos in Csv(Ejecutar("mdb-export", "-H", "-D", FormatoFecha, "-T", FormatoFecha, "-b", "hex", _ruta, nombre)))
        {
            if (campos.Count != dt.Columns.Count)
                throw new DataException($"mdb-export devolvió {campos.Count} campos en vez de {dt.Columns.Count} en la tabla {nombre}.");
            dt.Rows.Add(campos.Select((v, i) => v == null ? DBNull.Value : Valor(v, dt.Columns[i].DataType)).ToArray());
        }
        return _tablas[nombre] = dt;
    }

    private static Type Tipo(string tipo) => tipo switch
    {
        "Boolean" => typeof(bool),
        "Byte" => typeof(byte),
        "Integer" => typeof(short),
        "Long Integer" => typeof(int),
        "Currency" or "Numeric" => typeof(decimal),
        "Single" => typeof(float),
        "Double" => typeof(double),
        "DateTime" => typeof(DateTime),
        "OLE" or "Binary" => typeof(byte[]),
        _ => typeof(string),
    };

    private static object Valor(string v, Type tipo)
    {
        var inv = CultureInfo.InvariantCulture;
        if (tipo == typeof(string)) return v;
        if (tipo == typeof(bool)) return v == "1" || v.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        if (tipo == typeof(DateTime)) return DateTime.ParseExact(v, "yyyy-MM-dd HH:mm:ss", inv);
        if (tipo == typeof(byte[]))
            return Enumerable.Range(0, v.Length / 2).Select(i => Convert.ToByte(v.Substring(i * 2, 2), 16)).ToArray();
        return Convert.ChangeType(v, tipo, inv);
    }

    /// <summary>Registros del CSV de mdb-export: campos entre comillas con las comillas dobladas; un campo vacío sin comillas es NULL.</summary>
    private static List<List<string?>> Csv(string texto)
    {
        var filas = new List<List<string?>>();
        var fila = new List<string?>();
        var campo = new StringBuilder();
        bool entreComillas = false, citado = false;
        for (int i = 0; i < texto.Length; i++)
        {
            char ch = texto[i];
            if (entreComillas)
            {
                if (ch != '"') campo.Append(ch);
                else if (i + 1 < texto.Length && texto[i + 1] == '"') { campo.Append('"'); i++; }
                else entreComillas = false;
            }
            else if (ch == '"') entreComillas = citado = true;
            else if (ch == ',' || ch == '\n')
            {
                fila.Add(citado || campo.Length > 0 ? campo.ToString() : null);
                campo.Clear(); citado = false;
                if (ch == '\n') { filas.Add(fila); fila = new List<string?>(); }
            }
            else if (ch != '\r') campo.Append(ch);
        }
        if (fila.Count > 0 || campo.Length > 0 || citado) { fila.Add(citado || campo.Length > 0 ? campo.ToString() : null); filas.Add(fila); }
        return filas;
    }

    private static string Ejecutar(string programa, params string[] args)
    {
        // Mono parte los argumentos como la shell dentro de comillas dobles: solo se escapan \ y ".
        var psi = new ProcessStartInfo(programa, string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, CreateNoWindow = true,
        };
        Process p;
        try { p = Process.Start(psi)!; }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new InvalidOperationException($"No se encuentra {programa}: para leer la BD Access fuera de Windows instale mdbtools (apt-get install mdbtools).", e);
        }
        using (p)
        {
            var error = p.StandardError.ReadToEndAsync();
            var salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new DataException($"{programa} terminó con el código {p.ExitCode}: {error.Result.Trim()}");
            return salida;
        }
    }

    /// <summary>
    /// Una SELECT del dialecto Access reducida a lo que genera el migrador, evaluada sobre la
    /// tabla cargada. Cada expresión se compila a una función de (fila, filas del grupo).
    /// </summary>
    private sealed class Consulta
    {
        private readonly string _sql;
        private readonly LectorMdb _lector;
        /// <summary>Piezas del texto: nombres entre corchetes, números, palabras, operadores de dos caracteres y signos sueltos.</summary>
        private readonly List<string> _t;
        private int _i;
        private DataTable _tabla = null!;
        /// <summary>La lista lleva SUM: sin GROUP BY, todas las filas forman un solo grupo.</summary>
        private bool _agrega;

        public Consulta(string sql, LectorMdb lector)
        {
            _sql = sql;
            _lector = lector;
            _t = Regex.Matches(sql, @"\[[^\]]*\]|\d+(?:\.\d+)?|\w+|<>|<=|>=|\S").Cast<Match>().Select(m => m.Value).ToList();
        }

        private string? Ver => _i < _t.Count ? _t[_i] : null;
        private bool Es(string s) => string.Equals(Ver, s, StringComparison.OrdinalIgnoreCase);
        private bool Toma(string s) { if (!Es(s)) return false; _i++; return true; }
        private void Exige(string s) { if (!Toma(s)) throw NoAdmitida(); }
        private DataException NoAdmitida() => new("Consulta no admitida por el lector de mdbtools (cerca de «" + (Ver ?? "fin") + "»): " + _sql);

        public List<Dictionary<string, object?>> Ejecutar()
        {
            Exige("SELECT");
            // La lista se lee antes que FROM pero se compila después, cuando ya se conocen las columnas.
            int inicioLista = _i, prof = 0;
            while (Ver != null && !(prof == 0 && Es("FROM"))) { if (Ver == "(") prof++; if (Ver == ")") prof--; _i++; }
            Exige("FROM");
            var nombre = Ver is { } n && n.StartsWith("[") ? n.Trim('[', ']') : throw NoAdmitida();
            _i++;
            _tabla = _lector.Tabla(nombre);
            Func<DataRow, IReadOnlyList<DataRow>, object?>? donde = null;
            var grupo = new List<Func<DataRow, IReadOnlyList<DataRow>, object?>>();
            var orden = new List<(Func<DataRow, IReadOnlyList<DataRow>, object?> Clave, bool Desc)>();
            if (Toma("WHERE")) donde = Expresion();
            if (Toma("GROUP")) { Exige("BY"); do grupo.Add(Expresion()); while (Toma(",")); }
            if (Toma("ORDER"))
            {
                Exige("BY");
                do { var e = Expresion(); var desc = Toma("DESC"); if (!desc) Toma("ASC"); orden.Add((e, desc)); } while (Toma(","));
            }
            if (Ver != null) throw NoAdmitida();
            int fin = _i;

            _i = inicioLista;
            var lista = new List<(string Nombre, Func<DataRow, IReadOnlyList<DataRow>, object?> Valor)>();
            if (Toma("*"))
                foreach (DataColumn dc in _tabla.Columns) { var col = dc; lista.Add((col.ColumnName, (f, _) => Nulo(f[col]))); }
            else
                do
                {
                    var desde = _i;
                    var e = Expresion();
                    // Sin alias, una columna sola se llama como en la tabla y cualquier otra expresión ExprNNNN.
                    string nom;
                    if (Toma("AS")) { nom = (Ver ?? throw NoAdmitida()).Trim('[', ']'); _i++; }
                    else nom = _i == desde + 1 && _t[desde].StartsWith("[") ? ColumnaDe(_t[desde]).ColumnName : "Expr" + (1000 + lista.Count);
                    lista.Add((nom, e));
                } while (Toma(","));
            if (!Es("FROM")) throw NoAdmitida();
            _i = fin;

            // Sin GROUP BY cada fila es su propio grupo, salvo que haya SUM: entonces todas forman uno.
            var filas = _tabla.Rows.Cast<DataRow>().Where(f => donde == null || donde(f, new[] { f }) is true).ToList();
            List<List<DataRow>> grupos = grupo.Count > 0
                ? filas.GroupBy(f => string.Join("\u0001", grupo.Select(g => g(f, new[] { f }) is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture) : "\u0000")))
                       .Select(g => g.ToList()).ToList()
                : _agrega ? new List<List<DataRow>> { filas } : filas.Select(f => new List<DataRow> { f }).ToList();
            IEnumerable<List<DataRow>> ordenados = grupos;
            foreach (var (clave, desc) in orden)
                ordenados = ordenados is IOrderedEnumerable<List<DataRow>> ya
                    ? (desc ? ya.ThenByDescending(g => Evaluar(clave, g), Comparador) : ya.ThenBy(g => Evaluar(clave, g), Comparador))
                    : (desc ? ordenados.OrderByDescending(g => Evaluar(clave, g), Comparador) : ordenados.OrderBy(g => Evaluar(clave, g), Comparador));
            return ordenados.Select(g =>
            {
                var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var (nom, valor) in lista) fila[nom] = Evaluar(valor, g);
                return fila;
            }).ToList();
        }

        private static object? Evaluar(Func<DataRow, IReadOnlyList<DataRow>, object?> e, List<DataRow> g) => e(g.Count > 0 ? g[0] : null!, g);

        private static readonly Comparer<object?> Comparador = Comparer<object?>.Create(Comparar);

        private static int Comparar(object? a, object? b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;   // NULL va primero, como en Access
            if (Numero(a) is { } x && Numero(b) is { } y) return x.CompareTo(y);
            if (a is string s && b is string t) return string.Compare(s, t, StringComparison.OrdinalIgnoreCase);
            return Comparer<object>.Default.Compare(a, b);
        }

        private static decimal? Numero(object v) => v switch
        {
            bool b => b ? -1m : 0m,   // True vale -1 en Access
            byte or short or int or long or float or double or decimal => Convert.ToDecimal(v, CultureInfo.InvariantCulture),
            _ => null
        };

        private static object? Nulo(object v) => v is DBNull ? null : v;

        private DataColumn ColumnaDe(string token)
        {
            var nombre = token.Trim('[', ']');
            return _tabla.Columns[nombre] ?? throw new DataException("No existe la columna " + nombre + " de " + _tabla.TableName + ".");
        }

        // expresión := suma [(= | <> | < | > | <= | >=) suma]
        private Func<DataRow, IReadOnlyList<DataRow>, object?> Expresion()
        {
            var a = Suma();
            if (Ver is "=" or "<>" or "<" or ">" or "<=" or ">=")
            {
                var op = _t[_i++];
                var b = Suma();
                return (f, g) =>
                {
                    var (x, y) = (a(f, g), b(f, g));
                    if (x == null || y == null) return null;
                    var c = Comparar(x, y);
                    return op switch { "=" => c == 0, "<>" => c != 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 };
                };
            }
            return a;
        }

        private Func<DataRow, IReadOnlyList<DataRow>, object?> Suma()
        {
            var a = Producto();
            while (Ver is "+" or "-")
            {
                var (op, izq, der) = (_t[_i++], a, Producto());
                a = Aritmetica(izq, der, (x, y) => op == "+" ? x + y : x - y);
            }
            return a;
        }

        private Func<DataRow, IReadOnlyList<DataRow>, object?> Producto()
        {
            var a = Factor();
            while (Ver is "*" or "/")
            {
                var (op, izq, der) = (_t[_i++], a, Factor());
                a = Aritmetica(izq, der, (x, y) => op == "*" ? x * y : x / y);
            }
            return a;
        }

        private static Func<DataRow, IReadOnlyList<DataRow>, object?> Aritmetica(Func<DataRow, IReadOnlyList<DataRow>, object?> a,
            Func<DataRow, IReadOnlyList<DataRow>, object?> b, Func<decimal, decimal, decimal> op)
            => (f, g) => a(f, g) is { } x && b(f, g) is { } y
                ? op(Numero(x) ?? throw new DataException("No es un número: " + x), Numero(y) ?? throw new DataException("No es un número: " + y))
                : null;   // NULL en una operación da NULL

        // factor := -factor | número | True | False | Null | [columna] | Year(e) | SUM(e) | (e)
        private Func<DataRow, IReadOnlyList<DataRow>, object?> Factor()
        {
            var tok = Ver ?? throw NoAdmitida();
            _i++;
            if (tok == "-") { var e = Factor(); return Aritmetica((_, _) => 0m, e, (x, y) => x - y); }
            if (tok == "(") { var e = Expresion(); Exige(")"); return e; }
            if (char.IsDigit(tok[0])) { var n = decimal.Parse(tok, CultureInfo.InvariantCulture); return (_, _) => n; }
            if (tok.StartsWith("[")) { var col = ColumnaDe(tok); return (f, _) => Nulo(f[col]); }
            switch (tok.ToUpperInvariant())
            {
                case "TRUE": return (_, _) => true;
                case "FALSE": return (_, _) => false;
                case "NULL": return (_, _) => null;
                case "YEAR":
                {
                    Exige("("); var e = Expresion(); Exige(")");
                    return (f, g) => e(f, g) is DateTime d ? d.Year : null;
                }
                case "SUM":
                {
                    Exige("("); var e = Expresion(); Exige(")");
                    _agrega = true;
                    // SUM ignora los NULL; sin ningún valor da NULL.
                    return (_, g) =>
                    {
                        var valores = g.Select(f => e(f, new[] { f })).Where(v => v != null).Select(v => Numero(v!) ?? throw new DataException("No es un número: " + v)).ToList();
                        return valores.Count > 0 ? valores.Sum() : null;
                    };
                }
            }
            _i--;
            throw NoAdmitida();
        }
    }
}
