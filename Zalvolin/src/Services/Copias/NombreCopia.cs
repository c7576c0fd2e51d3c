/*
 * Builds backup file names that carry the time and kind of a copy, and reads both back from a
 * name. Nuevo writes the current pattern. Fecha and Tipo parse names with one regular expression
 * that also accepts the auto_ prefix and names with no kind suffix.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalvolin.Services.Copias;

/// <summary>
/// Convenciones de nombre de las copias de seguridad.
///
/// El nombre dice cuándo se hizo la copia y, con el sufijo, de qué tipo es: automática, al cerrar, previa
/// o manual. Las copias con nombres anteriores se reconocen igualmente.
/// </summary>
public static class NombreCopia
{
    /// <summary>Sufijo que lleva en el nombre la copia de cada tipo.</summary>
    public static string Sufijo(TipoCopia tipo) => tipo switch
    {
        TipoCopia.Automatica => "auto",
        TipoCopia.Cierre => "cierre",
        TipoCopia.Previa => "previa",
        _ => "manual",
    };

    /// <summary>
    /// Nombre de una copia nueva: zalvolin_AAAAMMDD_HHMMSS_tipo.extensión, como la nube
    /// (zalvolin_20250217_103000_auto.cgnube). El tipo va en el nombre para que la escuela sepa de un
    /// vistazo de qué es cada copia sin tener que abrirla.
    /// </summary>
    public static string Nuevo(DateTime fecha, TipoCopia tipo, string extension = ".zip") =>
        $"zalvolin_{fecha.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}_{Sufijo(tipo)}{extension}";

    /// <summary>Fecha y hora que marca el nombre de una copia (nueva o del nombre antiguo), o null si no es de copia.</summary>
    public static DateTime? Fecha(string nombre)
    {
        // Only the file part is matched, so full paths work; a null name becomes empty and gives
        // null.
        var m = Patron.Match(Path.GetFileName(nombre ?? ""));
        if (!m.Success) return null;
        // The two digit groups are joined into fourteen digits and parsed exactly, so an
        // impossible value such as month 13 gives null.
        return DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value, "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha : null;
    }

    /// <summary>Tipo de copia según su nombre: antigua (.db), automática, al cerrar, previa o manual.</summary>
    public static TipoCopia Tipo(string nombre)
    {
        var archivo = Path.GetFileName(nombre ?? "");
        // Any .db file counts as Antigua before the pattern is tried.
        if (archivo.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) return TipoCopia.Antigua;
        var m = Patron.Match(archivo);
        // A name that does not match, has no suffix or has an unknown suffix counts as Manual. So
        // zalvolin_AAAAMMDD_HHMMSS.zip, and an auto_-prefixed name with no suffix, both come out
        // Manual.
        return (m.Success ? m.Groups[3].Value : "") switch
        {
            "auto" => TipoCopia.Automatica,
            "cierre" => TipoCopia.Cierre,
            "previa" => TipoCopia.Previa,
            _ => TipoCopia.Manual,
        };
    }

    /// <summary>Tipos de copia a los que se aplica la retención.</summary>
    public static bool EntraEnRetencion(TipoCopia tipo) => tipo == TipoCopia.Manual || tipo == TipoCopia.Cierre;

    /// <summary>
    /// The suffix must be lowercase letters, and a dot must follow the date or suffix, after which
    /// any extension is accepted.
    /// </summary>
    private static readonly Regex Patron = new(@"^(?:auto_)?zalvolin_(\d{8})_(\d{6})(?:_([a-z]+))?\.",
        RegexOptions.CultureInvariant);
}
