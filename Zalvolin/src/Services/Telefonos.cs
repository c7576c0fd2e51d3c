/*
 * Interprets phone numbers typed in free text and reduces them to digits with a leading country
 * prefix. Analizar takes the first number found, strips formatting, decides whether a prefix was
 * typed, adds the default prefix when needed, then applies Spanish rules (9 digits after 34,
 * starting 6–9) or the general 8–15 digit range. Every outcome is a TelefonoAnalizado that carries
 * either a normalised value or a reason for the user. AnalizarTodos runs Analizar once per
 * separated piece, and Legible formats normalised values for display.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvolin.Services;

/// <summary>
/// Un teléfono recogido en un campo de texto libre y, si se ha podido interpretar, ya normalizado.
/// </summary>
public sealed class TelefonoAnalizado
{
    /// <summary>El texto tal como lo escribió el usuario.</summary>
    public string Original { get; set; }
    /// <summary>
    /// Solo cifras, con el prefijo del país delante y sin «+». <c>null</c> si no ha sido
    /// posible interpretarlo sin equivocarse.
    /// </summary>
    public string Normalizado { get; set; }
    /// <summary>Móvil, fijo, internacional o no válido.</summary>
    public TipoTelefono Tipo { get; set; }
    /// <summary>Lo que falta o sobra, para decírselo al usuario cuando no se consigue. <c>null</c> si vale.</summary>
    public string Motivo { get; set; }

    /// <summary>
    /// Valid exactly when a normalised value was produced; Motivo explains the failure otherwise.
    /// </summary>
    public bool Valido => Normalizado != null;

    /// <summary>Con la separación de los españoles, o el texto original si no se pudo interpretar.</summary>
    public string Legible => Normalizado != null ? Telefonos.Legible(Normalizado) : (Original ?? "").Trim();
}

/// <summary>
/// Interpretación de los teléfonos escritos en campos de texto libre: se guardan solo las cifras, con el
/// prefijo del país delante.
/// </summary>
public static class Telefonos
{
    /// <summary>Prefijo de España, sin el «+».</summary>
    public const string Espana = "34";

    // Separadores entre varios teléfonos de un mismo campo: barra, coma, punto y coma, barra vertical
    // o «y», «o», «ó» entre espacios.
    private static readonly Regex Varios = new Regex(
        @"[/,;|]|\s+(?:y|o|ó)\s+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Interpreta el primer teléfono de un campo de texto libre. Sin prefijo se aplica el del país
    /// indicado; un teléfono español debe tener 9 cifras y empezar por 6, 7 (móvil), 8 o 9 (fijo).
    /// </summary>
    /// <remarks>
    /// Si el número va con «+», se quita el «(0)» que a veces se escribe tras el prefijo. Un «00» al
    /// principio cuenta como prefijo internacional.
    /// </remarks>
    public static TelefonoAnalizado Analizar(string telefono, string prefijoPais = Espana)
    {
        // Starts as not valid; only the two success paths set Normalizado and a valid type.
        var analizado = new TelefonoAnalizado { Original = telefono, Tipo = TipoTelefono.NoValido };
        if (string.IsNullOrWhiteSpace(telefono))
        {
            analizado.Motivo = "No hay teléfono.";
            return analizado;
        }

        // "91 234 56 78 / 600 11 22 33" splits at the slash, and the first piece containing a
        // digit, "91 234 56 78", is the one analysed.
        var texto = Varios.Split(telefono).Select(s => s.Trim()).FirstOrDefault(s => s.Any(char.IsDigit)) ?? "";
        var conPrefijo = texto.StartsWith("+", StringComparison.Ordinal);
        // "(0)" is removed only when the number starts with "+"; without "+", that 0 stays among
        // the digits.
        if (conPrefijo) texto = texto.Replace("(0)", "");
        var digitos = new string(texto.Where(c => c >= '0' && c <= '9').ToArray());
        if (digitos.Length == 0)
        {
            analizado.Motivo = $"«{telefono.Trim()}» no es un teléfono.";
            return analizado;
        }
        // "0034600112233" becomes "34600112233" and is then treated as having an explicit prefix.
        if (!conPrefijo && digitos.StartsWith("00", StringComparison.Ordinal))
        {
            digitos = digitos.Substring(2);
            conPrefijo = true;
        }

        // Un teléfono español tiene 9 cifras; 18 cifras que empiezan como dos españoles son dos números
        // pegados y se toma el primero.
        var prefijo = (prefijoPais ?? "").Trim().TrimStart('+');
        // With no typed prefix and a non-Spanish default, up to 9 digits get the default prefix;
        // longer digit runs are assumed to include one already.
        if (!conPrefijo)
        {
            if (prefijo == Espana)
            {
                // "600112233612345678" (18 digits, both halves starting 6–9) keeps only
                // "600112233".
                if (digitos.Length == 18 && EmpiezaEspanol(digitos) && EmpiezaEspanol(digitos.Substring(9)))
                    digitos = digitos.Substring(0, 9);
                // Nine digits get the Spanish prefix: "912345678" becomes "34912345678". An
                // 11-digit value that already starts with 34 passes on unchanged.
                if (digitos.Length == 9) digitos = Espana + digitos;
                else if (digitos.Length != 11 || !digitos.StartsWith(Espana, StringComparison.Ordinal))
                {
                    // The three outcomes: a wrong digit count for a Spanish-looking start; fewer
                    // than 10 digits that cannot be Spanish; or, for 10 or more digits not
                    // starting 6–9, no reason, so the value continues as if it already carried a
                    // foreign prefix.
                    if (EmpiezaEspanol(digitos))
                        analizado.Motivo = $"El teléfono {texto.Trim()} tiene {digitos.Length} cifras y uno español tiene 9. Revise que no falte o sobre ninguna.";
                    else if (digitos.Length < 10)
                        analizado.Motivo = $"El teléfono {texto.Trim()} no es válido: uno español tiene 9 cifras y empieza por 6, 7 (móvil), 8 o 9 (fijo).";
                    else
                        analizado.Motivo = null;
                }
            }
            else if (digitos.Length <= 9) digitos = prefijo + digitos;
        }
        // Any reason set above ends the analysis without a normalised value.
        if (analizado.Motivo != null) return analizado;

        // Con el prefijo español deben seguir 9 cifras que empiecen por 6, 7, 8 o 9.
        if (digitos.StartsWith(Espana, StringComparison.Ordinal) && (prefijo == Espana || conPrefijo))
        {
            // Spanish rules apply only when the default country is Spain or the prefix was typed
            // explicitly.
            var nacional = digitos.Substring(Espana.Length);
            if (nacional.Length != 9)
            {
                analizado.Motivo = $"Un teléfono español (+34) tiene 9 cifras después del prefijo y {texto.Trim()} tiene {nacional.Length}.";
                return analizado;
            }
            if (!EmpiezaEspanol(nacional))
            {
                analizado.Motivo = $"El teléfono {texto.Trim()} no es válido: los españoles empiezan por 6, 7 (móvil), 8 o 9 (fijo).";
                return analizado;
            }
            analizado.Normalizado = digitos;
            // Worked through: "34912345678" has national part "912345678", which starts with 9, so
            // it is a landline; 6 or 7 would make it a mobile.
            analizado.Tipo = nacional[0] == '6' || nacional[0] == '7' ? TipoTelefono.Movil : TipoTelefono.Fijo;
            return analizado;
        }

        // Resto de países: entre 8 y 15 cifras contando el prefijo.
        if (digitos.Length < 8 || digitos.Length > 15)
        {
            analizado.Motivo = $"El teléfono {texto.Trim()} no es válido (con el prefijo del país debe tener entre 8 y 15 cifras).";
            return analizado;
        }
        analizado.Normalizado = digitos;
        analizado.Tipo = TipoTelefono.Internacional;
        return analizado;
    }

    /// <summary>
    /// Todos los teléfonos de un campo de texto libre, cada uno interpretado por separado.
    /// </summary>
    public static TelefonoAnalizado[] AnalizarTodos(string telefonos, string prefijoPais = Espana)
    {
        // Blank input yields an empty array rather than one invalid entry.
        if (string.IsNullOrWhiteSpace(telefonos)) return new TelefonoAnalizado[0];
        // Pieces with no digits, such as text after "o", are dropped instead of being reported as
        // invalid.
        return Varios.Split(telefonos).Where(s => s.Any(char.IsDigit))
                     .Select(s => Analizar(s, prefijoPais)).ToArray();
    }

    /// <summary>
    /// An empty string never counts as a Spanish start.
    /// </summary>
    private static bool EmpiezaEspanol(string cifras) => cifras.Length > 0 && cifras[0] >= '6' && cifras[0] <= '9';

    /// <summary>
    /// Para mostrarlo: los españoles con el prefijo y agrupados; el resto, con el «+» delante y
    /// las cifras seguidas.
    /// </summary>
    public static string Legible(string normalizado)
    {
        if (string.IsNullOrEmpty(normalizado)) return "";
        // "34912345678" is shown as "+34 912 34 56 78"; only 11-digit values starting with 34 are
        // grouped.
        if (normalizado.Length == 11 && normalizado.StartsWith(Espana, StringComparison.Ordinal))
        {
            var s = normalizado.Substring(2);
            return $"+34 {s.Substring(0, 3)} {s.Substring(3, 2)} {s.Substring(5, 2)} {s.Substring(7, 2)}";
        }
        // Any other value is shown as "+" followed by its digits, for example "+442079460000".
        return "+" + normalizado;
    }
}
