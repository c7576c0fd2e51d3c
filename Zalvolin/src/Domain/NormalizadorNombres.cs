/*
 * Recases names, course titles and addresses that arrive entirely in upper or entirely in lower
 * case, and returns mixed-case text as it came. Normalizar picks the particle set, and for course
 * titles only the acronym set. It splits the text on spaces and tabs and passes each word to
 * Palabra. Palabra applies the mode's exceptions before falling back to Capitalizar.
 * NecesitaNormalizar runs the same transformation and only compares the result with the input.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalvolin.Domain
{
    /// <summary>
    /// Pone los nombres propios en capitalización estándar: los que llegan todo en
    /// mayúsculas o todo en minúsculas salen con mayúscula inicial, sin que el
    /// usuario tenga que escribir una sola mayúscula.
    ///
    /// Resuelve tres casos distintos:
    /// - En modo **persona** (nombres, apellidos, nombres de cliente/representante/
    ///   contacto) cada palabra con mayúscula inicial, y los enlaces del apellido
    ///   compuesto —"LA", "DEL", "DE", "Y"— en minúscula, que es lo que se lee
    ///   bien en cualquier documento.
    /// - En modo **actividad** (grupos y cursos) las siglas ("TRX", "GAP") y los
    ///   numerales romanos ("II") no se tocan: "Trx Intensivo Nivel B2" no es
    ///   capitalización, es destruir el dato.
    /// - En modo **dirección** las palabras con cifras se dejan como están.
    ///
    /// Trabaja solo sobre cadenas: sin WinForms.
    /// </summary>
    public static class NormalizadorNombres
    {
        /// <summary>
        /// Mayúsculas y minúsculas con las reglas del español.
        /// </summary>
        private static readonly CultureInfo Es = new CultureInfo("es-ES");

        /// <summary>
        /// Las partículas que se escriben en minúscula dentro de un apellido
        /// compuesto cuando no van en primera posición.
        /// </summary>
        public static readonly IReadOnlyCollection<string> ParticulasPersona =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "de", "del", "la", "las", "los", "y", "e", "i", "da", "das",
                "do", "dos", "van", "von", "der", "di", "du",
            };

        /// <summary>
        /// Además de las de persona, los artículos y las preposiciones que un nombre
        /// de curso usa pero un apellido no: "B2 PARA VIAJAR".
        /// </summary>
        public static readonly IReadOnlyCollection<string> ParticulasActividad =
            new HashSet<string>(ParticulasPersona, StringComparer.Ordinal)
            {
                "el", "a", "al", "en", "con", "para", "por", "sin", "o", "u",
            };

        /// <summary>
        /// Además de las de persona, las preposiciones de una dirección: "a", "al",
        /// "en", "con" y "por".
        /// </summary>
        public static readonly IReadOnlyCollection<string> ParticulasDireccion =
            new HashSet<string>(ParticulasPersona, StringComparer.Ordinal)
            {
                "a", "al", "en", "con", "por",
            };

        /// <summary>
        /// Siglas que se quedan en mayúsculas aunque aparezcan en minúscula. Quien
        /// llama puede pasar otras en su lugar.
        /// </summary>
        public static readonly IReadOnlyList<string> SiglasPorDefecto = new[]
        {
            "TRX", "HIIT", "GAP", "ESO", "EBAU", "EVAU", "PAU", "FP", "BJJ",
            "MMA", "TDAH", "DELE", "PET", "FCE", "CAE", "KET", "TOEFL",
            "IELTS", "BAC", "STEM", "TIC", "DJ", "VIP",
        };

        /// <summary>
        /// Un numeral romano suelto: "II Intensivo Invierno", "Nivel B2 II".
        /// </summary>
        private static readonly Regex Romano =
            new Regex("^(I|II|III|IV|V|VI|VII|VIII|IX|X|XI|XII)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Un numeral romano de dos o más letras —"III", "IX", "XIII"— que en una
        /// dirección se deja en mayúsculas.
        /// </summary>
        private static readonly Regex RomanoLargo =
            new Regex("^(?=[MDCLXVI]{2})M{0,3}(CM|CD|D?C{0,3})(XC|XL|L?X{0,3})(IX|IV|V?I{0,3})[.,;:]?$",
                RegexOptions.CultureInvariant);

        /// <summary>
        /// ¿Pide la corrección, o ya está como tiene que estar?
        /// </summary>
        public static bool NecesitaNormalizar(string? texto,
            TipoTextoNombre tipo = TipoTextoNombre.Persona, IEnumerable<string>? siglas = null)
        {
            // True for "juan", which becomes "Juan", and also for "JUAN  PÉREZ", because the
            // repeated space is removed. False for mixed text such as "McCartney", which comes
            // back unchanged.
            return !string.IsNullOrWhiteSpace(texto)
                && Normalizar(texto, tipo, siglas) != texto;
        }

        /// <summary>
        /// Null, empty or blank input is returned as it came.
        /// </summary>
        public static string? Normalizar(string? texto,
            TipoTextoNombre tipo = TipoTextoNombre.Persona, IEnumerable<string>? siglas = null)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return texto;
            }

            // Sin letras «de verdad» no hay nada que capitalizar: los importes —"34,91"—
            // y las cuentas —"ES12 3456…"— tienen que salir como entraron, puntos y
            // comas incluidos.
            List<char> letras = texto.Where(c => char.IsLetter(c) && char.ToUpper(c, Es) != char.ToLower(c, Es)).ToList();
            // Only letters with distinct upper and lower forms are counted, so digits, punctuation
            // and signs such as º do not affect the test: "2º B" is judged by the B alone.
            if (letras.Count == 0
                || (!letras.All(char.IsUpper) && !letras.All(char.IsLower)))
            {
                // Solo se corrige lo que está todo en mayúsculas o todo en minúsculas.
                // Si ya trae mezcla estaba revisado y se respeta: "McCartney" no se toca.
                return texto;
            }

            // Persona and Direccion have their own particle sets; any other mode, Actividad
            // included, uses the course-title set.
            IReadOnlyCollection<string> particulas = tipo == TipoTextoNombre.Persona
                ? ParticulasPersona
                : tipo == TipoTextoNombre.Direccion
                    ? ParticulasDireccion
                    : ParticulasActividad;
            // Acronyms apply only in Actividad. A caller's list replaces the defaults rather than
            // extending them. Each entry is trimmed and uppercased with Spanish rules, so entries
            // given in lowercase or with padding still match.
            HashSet<string> mayusculas = tipo == TipoTextoNombre.Actividad
                ? new HashSet<string>((siglas ?? SiglasPorDefecto).Select(s => s.Trim().ToUpper(Es)).Where(s => s.Length > 0), StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);

            // Runs of spaces or tabs, and leading or trailing blanks, disappear, and words are
            // rejoined with single spaces, so the output can differ from the input in spacing
            // alone.
            string[] palabras = texto.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder salida = new StringBuilder();
            for (int i = 0; i < palabras.Length; i++)
            {
                if (i > 0)
                {
                    salida.Append(' ');
                }

                // Palabra needs the position and count: the first word never becomes a lowercase
                // particle, and in Actividad a Roman numeral is kept only as the last word.
                salida.Append(Palabra(palabras[i], i, palabras.Length, tipo, particulas, mayusculas));
            }

            return salida.ToString();
        }

        private static string Palabra(string original, int indice, int total,
            TipoTextoNombre tipo, IReadOnlyCollection<string> particulas, HashSet<string> siglas)
        {
            string mayus = original.ToUpper(Es);
            string minus = original.ToLower(Es);

            if (tipo == TipoTextoNombre.Actividad)
            {
                // Keeps only letters and digits, so "TRX," or "(GAP)" still match their acronyms.
                string soloLetras = new string(mayus.Where(char.IsLetterOrDigit).ToArray());
                if (siglas.Contains(mayus) || (soloLetras.Length > 0 && siglas.Contains(soloLetras)))
                {
                    return mayus;
                }

                // Un romano suelto al final —"II", "IV"— es un número de nivel o de
                // edición, no una palabra: "Trx B2 II" lo deja en mayúsculas.
                if (indice > 0 && indice == total - 1 && Romano.IsMatch(mayus))
                {
                    return mayus;
                }

                // Una palabra solo de letras y sin ninguna vocal (ni "y") —"TRX",
                // "BJJ"— no se puede leer, así que se trata como sigla.
                List<char> letras = minus.Where(char.IsLetter).ToList();
                // Requiring the letter count to equal soloLetras.Length excludes words with
                // digits, and y counts as a vowel, so "gym" is capitalised as a word. Example:
                // "trx b2 ii" gives "TRX B2 II".
                if (letras.Count >= 2 && letras.Count == soloLetras.Length
                    && !letras.Any(c => Vocales.IndexOf(c) >= 0 || c == 'y'))
                {
                    return mayus;
                }
            }

            if (tipo == TipoTextoNombre.Direccion)
            {
                // Con un número dentro es un piso, un portal o un código postal:
                // "2º" o "B2" no se capitalizan.
                if (original.Any(char.IsDigit))
                {
                    // The word is returned exactly as typed, with no case change, so in "calle
                    // mayor 2ºb" the last word stays "2ºb".
                    return original;
                }
            }

            // Particles are matched on the lowercase word with its punctuation still attached, and
            // never in first position: "DE LA CRUZ" becomes "De la Cruz".
            if (indice > 0 && particulas.Contains(minus))
            {
                return minus;
            }

            // Un numeral romano en una dirección se deja en mayúsculas: "20 IX".
            if (tipo == TipoTextoNombre.Direccion && RomanoLargo.IsMatch(mayus))
            {
                return mayus;
            }

            // Everything else is lowercased, then uppercased at each start of a word.
            return Capitalizar(minus);
        }

        /// <summary>
        /// Mayúscula tras cualquier separador no-letra salvo el punto volado
        /// (espacio, apóstrofe, guion, barra: "O BRIEN", "D'ANGELO", "MARÍA-JOSÉ",
        /// "INA/MARI"). Los acentos se conservan.
        /// </summary>
        private static string Capitalizar(string minus)
        {
            // A letter is uppercased when it comes first or follows anything that is neither a
            // letter nor a digit, except the middle dot. So "o'brien" gives "O'Brien", "col·legi"
            // gives "Col·legi", and "3er" stays lowercase after the digit.
            char[] letras = minus.ToCharArray();
            for (int i = 0; i < letras.Length; i++)
            {
                if (char.IsLetter(letras[i]))
                {
                    char anterior = i == 0 ? ' ' : letras[i - 1];
                    if (!char.IsLetterOrDigit(anterior) && anterior != '·')
                    {
                        letras[i] = char.ToUpper(letras[i], Es);
                    }
                }
            }

            return new string(letras);
        }

        /// <summary>
        /// Used only by the vowelless-acronym test, which compares lowercase letters, so only
        /// lowercase forms are listed.
        /// </summary>
        private const string Vocales = "aeiouáéíóúàèìòùäëïöüâêîôû";
    }
}
