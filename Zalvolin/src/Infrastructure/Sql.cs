/*
 * Small helpers shared by every repository: building commands, running a statement or a scalar
 * query with (name, value) parameters, reading typed columns from a reader, and turning values into
 * what the database stores. Amounts are stored as whole cents, dates as "yyyy-MM-dd" text and
 * date-times as "yyyy-MM-dd HH:mm:ss" text, so stored values sort correctly as plain text.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace Zalvolin.Infrastructure
{
    /// <summary>
    /// Acceso a datos de bajo nivel: comandos, parámetros y lectura de columnas.
    /// Se usa como <c>Sql.X</c> o con <c>using static</c>.
    /// </summary>
    public static class Sql
    {
        private const string FormatoFecha = "yyyy-MM-dd";
        private const string FormatoFechaHora = "yyyy-MM-dd HH:mm:ss";

        /// <summary>Formatos de texto que se aceptan al leer una fecha o fecha-hora guardada.</summary>
        private static readonly string[] FormatosLectura =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss.FFFFFFF",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ssK",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
        };

        /// <summary>
        /// Parámetros de una sentencia, pares (nombre, valor); un valor null se guarda como NULL.
        /// Se pasan como <c>("@a", 1), ("@b", x)</c>, como un arreglo de pares ya hecho, o uno solo
        /// como <c>new("@a", 1)</c> (para eso el constructor de un par: con un arreglo
        /// <c>params</c> ese <c>new</c> apuntaría al arreglo y no compilaría).
        /// </summary>
        public sealed class Parametros : List<(string, object)>
        {
            public Parametros() { }

            public Parametros(string nombre, object valor) => Add((nombre, valor));

            public static implicit operator Parametros((string, object)[] pares)
            {
                var p = new Parametros();
                if (pares != null) p.AddRange(pares);
                return p;
            }
        }

        // ------------------------------------------------------------------ comandos

        /// <summary>Comando sobre la conexión (y la transacción, si se da).</summary>
        public static SQLiteCommand Cmd(SQLiteConnection cn, string sql, SQLiteTransaction tx = null)
        {
            var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            if (tx != null) cmd.Transaction = tx;
            return cmd;
        }

        /// <summary>Ejecuta una sentencia con sus parámetros; devuelve las filas afectadas.</summary>
        public static int Ejecutar(SQLiteConnection cn, SQLiteTransaction tx, string sql, params Parametros parametros)
        {
            using var cmd = Preparar(cn, tx, sql, parametros);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Primera columna de la primera fila: null si no hay filas y DBNull si el valor es NULL.
        /// </summary>
        public static object Escalar(SQLiteConnection cn, SQLiteTransaction tx, string sql, params Parametros parametros)
        {
            using var cmd = Preparar(cn, tx, sql, parametros);
            return cmd.ExecuteScalar();
        }

        private static SQLiteCommand Preparar(SQLiteConnection cn, SQLiteTransaction tx, string sql, Parametros parametros)
        {
            var cmd = Cmd(cn, sql, tx);
            if (parametros != null)
                foreach (var (nombre, valor) in parametros)
                    cmd.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
            return cmd;
        }

        // ------------------------------------------------------------------ lectura

        private static object Valor(IDataRecord r, string columna)
        {
            var v = r[columna];
            return v is DBNull ? null : v;
        }

        /// <summary>Texto de la columna; null si es NULL.</summary>
        public static string Str(IDataRecord r, string columna)
            => Valor(r, columna) is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

        /// <summary>Entero de la columna; 0 si es NULL.</summary>
        public static int Int(IDataRecord r, string columna) => IntN(r, columna) ?? 0;

        /// <summary>Entero de la columna; null si es NULL.</summary>
        public static int? IntN(IDataRecord r, string columna)
            => Valor(r, columna) is { } v ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : null;

        /// <summary>Decimal de la columna (porcentajes, tipos de IVA…); 0 si es NULL.</summary>
        public static decimal Dec(IDataRecord r, string columna)
            => Valor(r, columna) is { } v ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0m;

        /// <summary>Importe en euros de una columna guardada en céntimos; 0 si es NULL.</summary>
        public static decimal DeCent(IDataRecord r, string columna)
            => Valor(r, columna) is { } v ? Zalvolin.Domain.Dinero.DeCentimos(Convert.ToInt64(v, CultureInfo.InvariantCulture)) : 0m;

        /// <summary>
        /// Fecha (o fecha-hora) de la columna. Un NULL da <see cref="DateTime.MinValue"/>; un texto
        /// que no es fecha lanza <see cref="FormatException"/>.
        /// </summary>
        public static DateTime Fecha(IDataRecord r, string columna) => FechaN(r, columna) ?? DateTime.MinValue;

        /// <summary>Fecha (o fecha-hora) de la columna; null si es NULL o está vacía.</summary>
        public static DateTime? FechaN(IDataRecord r, string columna)
        {
            switch (Valor(r, columna))
            {
                case null: return null;
                case DateTime d: return d;
                case string s:
                    if (string.IsNullOrWhiteSpace(s)) return null;
                    s = s.Trim();
                    return DateTime.TryParseExact(s, FormatosLectura, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
                        ? f
                        : DateTime.Parse(s, CultureInfo.InvariantCulture);
                case var otro: return Convert.ToDateTime(otro, CultureInfo.InvariantCulture);
            }
        }

        // ------------------------------------------------------------------ escritura

        /// <summary>Céntimos de un importe en euros, redondeado al céntimo.</summary>
        public static long Cent(decimal euros) => Zalvolin.Domain.Dinero.ACentimos(euros);

        /// <summary>Fecha como se guarda ("yyyy-MM-dd"), o DBNull si no hay.</summary>
        public static object Fecha(DateTime? fecha)
            => fecha.HasValue ? fecha.Value.ToString(FormatoFecha, CultureInfo.InvariantCulture) : DBNull.Value;

        /// <summary>Fecha-hora como se guarda ("yyyy-MM-dd HH:mm:ss").</summary>
        public static string FechaHora(DateTime fechaHora) => fechaHora.ToString(FormatoFechaHora, CultureInfo.InvariantCulture);

        /// <summary>El valor, o DBNull si es null (para parámetros opcionales).</summary>
        public static object Nulo(object valor) => valor ?? DBNull.Value;
    }
}
