/*
 * Validates, creates and updates invoice numbering series, and rejects any change that would make
 * a series produce invoice numbers that clash with another series. A format is checked by
 * splitting it into tokens with Ficha: placeholders between braces, stray braces and literal runs.
 * Each token must pass the placeholder rules or the Literal pattern. Crear and Actualizar both run
 * ValidarFormato first, then ComprobarColisiones, and only then write through SeriesRepository.
 * ComprobarColisiones compares generated sample numbers against the other series and asks the
 * repository whether the next number to be issued is already used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services
{
    /// <summary>
    /// Mantenimiento de las series de facturación (formato de numeración, activación…).
    /// </summary>
    public class SeriesService
    {
        private readonly SeriesRepository _repo;

        // Formato por defecto para series nuevas: código + ejercicio + número a 5 cifras (FA2026-00001).
        public const string FormatoPorDefecto = "{serie}{ejercicio}-{numero:00000}";
        // longitud máxima admitida para el número completo
        private const int LongitudMaximaNumero = 40;

        // El formato son marcadores con el nombre de la variable entre llaves —{serie}, {ejercicio} y
        // {numero} (admite relleno: {numero:000000})— y el resto es texto literal (prefijos,
        // sufijos, separadores: FA2026-00012, TCK/0012/A…).
        private static readonly Regex Ficha = new Regex(@"\{([^{}]*)\}|[{}]|[^{}]+", RegexOptions.Compiled);
        /// <summary>
        /// Every literal run between placeholders must contain only these characters, so a format
        /// such as "FA#{numero}" fails on the "FA#" token.
        /// </summary>
        private static readonly Regex Literal = new Regex(@"^[A-Za-z0-9/_\-. ]+$", RegexOptions.Compiled);
        /// <summary>
        /// Accepts "numero" on its own or followed by a colon and one or more zeros; "numero:" or
        /// "numero:5" fall through to the unknown-marker error.
        /// </summary>
        private static readonly Regex NumeroConRelleno = new Regex(@"^numero(:0+)?$", RegexOptions.Compiled);

        public SeriesService() : this(new SeriesRepository()) { }
        public SeriesService(SeriesRepository repo) => _repo = repo;

        public List<Serie> Listar() => _repo.ObtenerTodas();

        /// <summary>Cómo quedaría el número con ese formato (vista previa en el diálogo).</summary>
        public static string Previsualizar(string codigo, string formato, int ejercicio, int numero)
            => new Serie { Codigo = codigo, Formato = formato }.FormatearNumero(ejercicio, numero);

        /// <summary>Comprueba que el formato tiene sentido; devuelve el motivo o <c>null</c> si es válido.</summary>
        public static string ValidarFormato(string formato)
        {
            // Null, empty or blank formats stop here, before tokenising.
            if (string.IsNullOrWhiteSpace(formato)) return "El formato no puede estar vacío.";
            int marcadoresNumero = 0, marcadoresEjercicio = 0;
            // The default format splits into the tokens "{serie}", "{ejercicio}", "-" and
            // "{numero:00000}"; each token is either accepted or ends validation with the first
            // error found.
            foreach (Match t in Ficha.Matches(formato))
            {
                var valor = t.Value;
                // Length > 2 leaves "{}" out of the placeholder branch, so it reaches the brace
                // check below as misplaced braces.
                if (valor.StartsWith("{", StringComparison.Ordinal) && valor.EndsWith("}", StringComparison.Ordinal) && valor.Length > 2)
                {
                    var contenido = valor.Substring(1, valor.Length - 2);
                    if (contenido == "serie") continue;
                    if (contenido == "ejercicio") { marcadoresEjercicio++; continue; }
                    if (NumeroConRelleno.IsMatch(contenido)) { marcadoresNumero++; continue; }
                    return $"Marcador desconocido {valor}. Use {{serie}}, {{ejercicio}} y {{numero}} (o {{numero:00000}}).";
                }
                // An unbalanced brace, as in "FA{numero", reaches here as a single "{" token
                // because the placeholder alternative needs a closing brace.
                if (valor == "{" || valor == "}" || valor.Contains("{") || valor.Contains("}"))
                    return "Llaves mal colocadas en el formato.";
                if (!Literal.IsMatch(valor))
                    return "El formato solo admite letras, cifras y los signos - / _ . y espacio.";
            }
            // Zero or two number placeholders are both rejected, so every generated number carries
            // exactly one counter.
            if (marcadoresNumero != 1)
                return "El formato debe contener exactamente un {numero} (o {numero:00000}).";
            // Repeating {ejercicio} is allowed; only its absence is rejected.
            if (marcadoresEjercicio < 1)
                return "El formato debe contener {ejercicio}: el contador se reinicia cada año y la numeración se repetiría.";
            // Worst case: a six-character code (the longest ValidarCodigo allows) and a
            // seven-digit counter, formatted through the same Serie.FormatearNumero used for real
            // invoices.
            if (Previsualizar("XXXXXX", formato, 2026, 9999999).Length > LongitudMaximaNumero)
                return $"El número resultante sería demasiado largo (máximo {LongitudMaximaNumero} caracteres).";
            return null;
        }

        /// <summary>Códigos de las series base, que vienen siempre.</summary>
        public static readonly string[] CodigosBase = { "FA", "FS", "R" };
        /// <summary>Tipos que el usuario puede escoger a la hora de crear una serie nueva.</summary>
        public static readonly string[] TiposCreables = { "ordinaria", "simplificada", "rectificativa" };

        /// <summary>
        /// Applied after trimming and upper-casing, so " fa1 " is accepted and becomes "FA1".
        /// </summary>
        private static readonly Regex CodigoValido = new Regex(@"^[A-Z0-9]{1,6}$", RegexOptions.Compiled);

        /// <summary>Señala por qué el código no vale; <c>null</c> si es correcto.</summary>
        public static string ValidarCodigo(string codigo)
            => !string.IsNullOrWhiteSpace(codigo) && CodigoValido.IsMatch(codigo.Trim().ToUpperInvariant())
                ? null
                : "El código debe tener de 1 a 6 letras o cifras.";

        /// <summary>Crea una serie nueva. Lanza <see cref="ReglaNegocioException"/> si algo no cuadra.</summary>
        public Serie Crear(string codigo, string descripcion, string tipo, string formato)
        {
            var motivo = ValidarCodigo(codigo);
            if (motivo != null) throw new ReglaNegocioException(motivo);
            // The code is stored in normalised form, so later comparisons see only upper-case
            // codes.
            codigo = codigo.Trim().ToUpperInvariant();

            if (!TiposCreables.Contains(tipo))
                throw new ReglaNegocioException("El tipo de serie no es válido (ordinaria, simplificada o rectificativa).");

            // Unlike Actualizar, a blank format here falls back to the default instead of being
            // rejected.
            if (string.IsNullOrWhiteSpace(formato)) formato = FormatoPorDefecto;
            formato = formato.Trim();
            if ((motivo = ValidarFormato(formato)) != null) throw new ReglaNegocioException(motivo);

            // The same list is used for the duplicate-code check and for the collision check.
            var existentes = _repo.ObtenerTodas();
            if (existentes.Any(s => string.Equals(s.Codigo, codigo, StringComparison.OrdinalIgnoreCase)))
                throw new ReglaNegocioException($"Ya existe una serie con el código {codigo}.");

            var nueva = new Serie { Codigo = codigo, Descripcion = LimpiarDescripcion(descripcion), Tipo = tipo, Formato = formato, Activa = true };
            // Throws before anything is written, so a clashing series is never inserted.
            ComprobarColisiones(nueva, existentes);

            // A new series has Id 0 until this point, which is what lets ComprobarColisiones treat
            // it as new.
            nueva.Id = _repo.Insertar(nueva);
            return nueva;
        }

        /// <summary>
        /// Modifica descripción, formato y activación. Desactivar la serie activa de un tipo nunca debe
        /// dejar ese tipo sin ninguna activa.
        /// </summary>
        public Serie Actualizar(int id, string descripcion, string formato, bool activa)
        {
            var todas = _repo.ObtenerTodas();
            // Loading every series at once also supplies the data for the last-active check and
            // the collision check below.
            var original = todas.FirstOrDefault(x => x.Id == id) ?? throw new ReglaNegocioException("La serie no existe.");
            if (original.Tipo == "historico")
                throw new ReglaNegocioException($"La serie {original.Codigo} es el histórico importado del VB6 y no se puede modificar.");

            // A null format becomes "" and ValidarFormato then rejects it; there is no default on
            // update.
            formato = (formato ?? "").Trim();
            var motivo = ValidarFormato(formato);
            if (motivo != null) throw new ReglaNegocioException(motivo);

            // Las series base (FA, FS y R) no se pueden desactivar.
            if (!activa && CodigosBase.Contains(original.Codigo))
                throw new ReglaNegocioException($"La serie {original.Codigo} es una serie base de la aplicación y no se puede desactivar.");

            // Blocks only the deactivation of a series that is currently active and is the last
            // active one of its type; saving an already inactive series as inactive passes.
            if (!activa && original.Activa && !todas.Any(x => x.Id != original.Id && x.Activa && x.Tipo == original.Tipo))
                throw new ReglaNegocioException($"Debe quedar al menos una serie {original.Tipo} activa.");

            var cambiada = new Serie { Id = original.Id, Codigo = original.Codigo, Tipo = original.Tipo, Descripcion = LimpiarDescripcion(descripcion), Formato = formato, Activa = activa };
            // The collision check runs only when the format text really changes (ordinal
            // comparison), so editing the description or the active flag never triggers it.
            if (!string.Equals(formato, original.Formato, StringComparison.Ordinal))
                ComprobarColisiones(cambiada, todas);

            _repo.Actualizar(cambiada);
            return cambiada;
        }

        /// <summary>
        /// Aviso si la serie puede chocar con otra: dos series que generan los mismos
        /// números harían imposible facturar (la segunda siempre choca con el UNIQUE del número completo).
        /// Se compara sobre varios números de muestra; si coinciden en alguno, chocan.
        /// </summary>
        private void ComprobarColisiones(Serie nueva, List<Serie> existentes)
        {
            // The series is excluded from the comparison with itself, which matters when an
            // existing series is being updated.
            foreach (var otra in existentes.Where(o => o.Id != nueva.Id))
            {
                // For example, two series both using "{ejercicio}-{numero:00000}" both give
                // "2026-00001" for sample 1 and are rejected; including {serie} makes them differ
                // through their codes.
                foreach (var muestra in new[] { 1, 99, 12345 })
                {
                    if (nueva.FormatearNumero(2026, muestra) == otra.FormatearNumero(2026, muestra))
                        throw new ReglaNegocioException(
                            $"Con ese formato la serie {nueva.Codigo} generaría los mismos números que la serie {otra.Codigo}. " +
                            "Incluya {serie} o un prefijo distinto.");
                }
            }

            // el siguiente número que tocaría facturar con esta serie debe estar libre; así una serie
            // renumerada no se queda bloqueada en silencio
            var anio = DateTime.Today.Year;
            // An existing series continues from its last number this year plus one; a new series
            // starts at 1.
            var siguiente = nueva.Id > 0 ? _repo.UltimoNumero(nueva.Id, anio) + 1 : 1;
            var completo = nueva.FormatearNumero(anio, siguiente);
            if (_repo.ExisteNumeroCompleto(completo))
                throw new ReglaNegocioException($"Con ese formato el próximo número ({completo}) ya existe en otra factura.");
        }

        /// <summary>
        /// Blank descriptions are stored as null rather than as whitespace.
        /// </summary>
        private static string LimpiarDescripcion(string d)
            => string.IsNullOrWhiteSpace(d) ? null : d.Trim();
    }
}
