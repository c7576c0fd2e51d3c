/*
 * Holds the data types around a Moodle sync. ParametrosMoodle flattens nested call arguments into
 * the bracketed key/value pairs the REST API takes, keeping them in insertion order. The plan
 * types collect operations, per-member problems and notices before anything runs, and the result
 * type counts outcomes afterwards. ReglasSincronizacionMoodle takes a snapshot of the effective
 * options, with their defaults, that the plan follows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Moodle
{
    /// <summary>
    /// Los parámetros de una llamada a Moodle, aplanados en el formato que pide su API REST:
    /// <c>users[0][username]=...</c>, <c>users[0][idnumber]=...</c>.
    /// </summary>
    public sealed class ParametrosMoodle : System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>>
    {
        /// <summary>
        /// Returns the same instance so calls can chain; a null value adds nothing, so optional
        /// parameters can be passed without a check.
        /// </summary>
        public ParametrosMoodle Agregar(string nombre, object valor)
        {
            if (string.IsNullOrEmpty(nombre)) throw new ArgumentException("Falta el nombre del parámetro.", nameof(nombre));
            Aplanar(nombre, valor);
            return this;
        }

        /// <summary>
        /// Counts flattened pairs, not Agregar calls: one list of two records with two fields each
        /// gives 4.
        /// </summary>
        public int Count => _pares.Count;

        public string this[string clave]
        {
            // A linear search that returns the value of the first pair with exactly that key, or
            // null when there is none.
            get { foreach (var p in _pares) if (p.Key == clave) return p.Value; return null; }
        }

        private void Aplanar(string clave, object valor)
        {
            // The order of the cases matters: string must come before the enumerable case because
            // a string is a sequence of chars, and DateTime before IFormattable because DateTime
            // is formattable.
            switch (valor)
            {
                case null:
                    return;
                case string s:
                    _pares.Add(new(clave, s));
                    break;
                case bool b:
                    // Booleans are sent as 1 and 0.
                    _pares.Add(new(clave, b ? "1" : "0"));
                    break;
                case System.DateTime:
                    throw new System.ArgumentException("Moodle recibe las fechas como marca de tiempo Unix (segundos): conviértala antes.", nameof(valor));
                case System.IFormattable n:
                    // Numbers use invariant culture, so 2.5 is sent with a dot on any machine.
                    _pares.Add(new(clave, n.ToString(null, CultureInfo.InvariantCulture)));
                    break;
                case IDictionary<string, object> objetos:
                    // Keys nest in brackets: Agregar("users", a list holding one dictionary with
                    // username) gives users[0][username].
                    foreach (var p in objetos) Aplanar(clave + "[" + p.Key + "]", p.Value);
                    break;
                case IDictionary<string, string> textos:
                    foreach (var p in textos) Aplanar(clave + "[" + p.Key + "]", p.Value);
                    break;
                case System.Collections.IEnumerable lista:
                    int i = 0;
                    // Each element gets its zero-based position; a null element uses up an index
                    // but adds no pair, so indexes can have gaps.
                    foreach (object v in lista) Aplanar(clave + "[" + i++.ToString(CultureInfo.InvariantCulture) + "]", v);
                    break;
                default:
                    // Anything else is converted with Convert.ToString in invariant culture.
                    _pares.Add(new(clave, Convert.ToString(valor, CultureInfo.InvariantCulture)));
                    break;
            }
        }

        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, string>> GetEnumerator() => _pares.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Pairs are kept in the order they were added, which is the order enumeration returns.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> _pares = new();
    }

    /// <summary>Una cosa que la sincronización va a hacer.</summary>
    public sealed class OperacionMoodle
    {
        public AccionMoodle Accion { get; set; }
        public int ClienteId { get; set; }
        public string Cliente { get; set; }
        public string Usuario { get; set; }
        public int? MoodleUsuarioId { get; set; }
        public int? CursoId { get; set; }
        public string Curso { get; set; }
        public bool Suspendida { get; set; }
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public string Motivo { get; set; }

        /// <summary>El código de la acción (<see cref="SincronizacionMoodle.Codigo"/>).</summary>
        public string CodigoAccion => SincronizacionMoodle.Codigo(Accion);

        /// <summary>
        /// The text depends on the action and on whether the enrolment is suspended, and
        /// SincronizacionMoodle works it out on every read.
        /// </summary>
        public string Descripcion => SincronizacionMoodle.Texto(Accion, Suspendida);
    }

    /// <summary>Un socio al que no se puede atender y por qué.</summary>
    public sealed class ProblemaMoodle
    {
        public int ClienteId { get; set; }
        public string Cliente { get; set; }
        public string Motivo { get; set; }
    }

    /// <summary>El plan de la sincronización con el aula virtual, antes de ejecutarlo.</summary>
    public sealed class PlanSincronizacionMoodle
    {
        public List<OperacionMoodle> Operaciones { get; } = new();
        public List<ProblemaMoodle> Problemas { get; } = new();
        public List<string> Avisos { get; } = new();
        /// <summary>
        /// Only operations count: a plan with problems or notices but no operations is still empty.
        /// </summary>
        public bool Vacio => Operaciones.Count == 0;

        public int Cuantas(AccionMoodle a) => Operaciones.Count(o => o.Accion == a);
    }

    /// <summary>Cómo ha ido ejecutar un plan.</summary>
    public sealed class ResultadoSincronizacionMoodle
    {
        public int Correctas { get; set; }
        public int Errores { get; set; }
        public int Omitidas { get; set; }
        public List<string> MensajesError { get; } = new();
        /// <summary>
        /// Only successful operations count as changes; errors and skipped ones don't.
        /// </summary>
        public bool HuboCambios => Correctas > 0;
    }

    /// <summary>Los ajustes que mandan en el plan, ya leídos de <see cref="OpcionesMoodle"/>.</summary>
    public sealed class ReglasSincronizacionMoodle
    {
        /// <summary>
        /// These defaults match the MoodleService fallbacks for rules built without De.
        /// </summary>
        public string Formato { get; set; } = MoodleService.FormatoEmail;
        public string AlDarDeBaja { get; set; } = MoodleService.BajaSuspender;
        public bool SuspenderConDeuda { get; set; }
        public int RolId { get; set; } = MoodleService.RolEstudiante;

        /// <summary>Los alumnos activos que caben en el aula virtual con la licencia actual (100 de serie, o lo ampliado).</summary>
        public int? LimiteAlumnos { get; set; }

        /// <summary>
        /// Null options are allowed: each value takes its fallback, and the limit is read from the
        /// current licence, or the test override, at the moment De is called.
        /// </summary>
        public static ReglasSincronizacionMoodle De(OpcionesMoodle o) => new()
        {
            Formato = MoodleService.Formato(o),
            AlDarDeBaja = MoodleService.AccionBaja(o),
            SuspenderConDeuda = o?.suspender_con_deuda ?? false,
            RolId = MoodleService.Rol(o),
            LimiteAlumnos = MoodleService.LimiteAlumnos,
        };
    }
}
