/*
 * Names the receipt-printer command languages the app supports and maps stored or typed keys onto
 * them. For each language it also supplies the display name and the default line ending; any key
 * it does not recognise falls back to full ESC/POS. Sugerir guesses a language from the installed
 * printer's name by testing model patterns in a fixed order. It returns null when it cannot tell,
 * so the settings form keeps what it had.
 */
namespace Zalvolin.Services;

/// <summary>
/// Los lenguajes de impresora de ticket que la app sabe hablar, y cuál parecen pedir los modelos conocidos.
///
/// Son perfiles y no garantías: cada impresora concreta admite solo un subconjunto de cada familia; que un perfil se ajuste al
/// modelo real se comprueba imprimiendo un ticket de prueba.
/// <list type="bullet">
///   <item><see cref="EscPos"/> — ESC/POS completo: Epson y compatibles.</item>
///   <item><see cref="EscPosBasico"/> — ESC/POS en lo más simple: impresoras genéricas.</item>
///   <item><see cref="Cpcl"/> — Zebra CPCL.</item>
/// </list>
/// </summary>
public static class PerfilesImpresora
{
    /// <summary>ESC/POS completo, el estilo Epson y el de las compatibles.</summary>
    public const string EscPos = "escpos";

    /// <summary>
    /// ESC/POS en lo más simple, para impresoras genéricas.
    /// </summary>
    public const string EscPosBasico = "escpos_basico";

    /// <summary>CPCL, el de las Zebra.</summary>
    public const string Cpcl = "cpcl";

    /// <summary>Fin de línea con <c>LF</c>.</summary>
    public const string FinLf = "LF";

    /// <summary>Fin de línea con <c>CR+LF</c>.</summary>
    public const string FinCrLf = "CRLF";

    /// <summary>Los perfiles conocidos, en el orden del desplegable.</summary>
    public static IReadOnlyList<string> Todos { get; } = [EscPos, EscPosBasico, Cpcl];

    /// <summary>Normaliza la clave con la que se guarda el perfil (en ajustes, que el usuario manda), o el ESC/POS por defecto.</summary>
    public static string De(string? clave)
        => Todos.FirstOrDefault(p => string.Equals(p, clave?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? EscPos;

    /// <summary>El nombre como figura en el desplegable de ajustes y en los avisos de la ventana.</summary>
    public static string Nombre(string? perfil) => De(perfil) switch
    {
        EscPosBasico => "ESC/POS básico",
        Cpcl => "Zebra CPCL",
        _ => "ESC/POS completo (Epson y compatibles)",
    };

    /// <summary>
    /// El fin de línea que trae por defecto cada perfil: <c>LF</c> para ESC/POS completo y <c>CR+LF</c> para los demás. Lo
    /// que se guarda en ajustes manda sobre esto.
    /// </summary>
    public static string FinLineaPorDefecto(string? perfil) => De(perfil) == EscPos ? FinLf : FinCrLf;

    /// <summary>
    /// La familia más probable de una impresora a partir del nombre con el que aparece instalada: <c>null</c> si no hay
    /// pista. Es una sugerencia que el formulario de ajustes lleva ya marcada.
    /// <para>
    /// Las RJ y las ZQ/QLn/iMZ de móvil → <see cref="Cpcl"/>; las ZD/GK/GX/ZT/ZM de sobremesa → ninguna: sin sugerencia se
    /// deja lo guardado, y si no había nada, el defecto.
    /// </para>
    /// </summary>
    public static string? Sugerir(string? nombreImpresora)
    {
        if (string.IsNullOrWhiteSpace(nombreImpresora)) return null;
        // Upper-casing the name lets every pattern below be written in capitals.
        var nombre = nombreImpresora.ToUpperInvariant();

        // The first test that matches decides. The hyphen is optional, so «RJ-3150» and «RJ3150»
        // both match.
        if (Contiene(nombre, @"RJ-?[234]\d{3}")) return Cpcl;       // RJ2030, RJ3150…
        if (Contiene(nombre, "ZQ\\d", "QLN", "IMZ", "CPCL")) return Cpcl; // ZQ520/620, QLN220, IMZ320
        // Desktop models are tested before the generic «ZEBRA» check, so «Zebra ZD420» gives no
        // suggestion instead of CPCL. That «ZEBRA» check is a plain Contains, without the
        // word-start rule the patterns follow.
        if (Contiene(nombre, @"ZD\d", @"GK\d", @"GX\d", @"ZT\d", @"ZM\d", @"\d{3}SL")) return null;
        // Zebra sin modelo reconocido: CPCL.
        if (nombre.Contains("ZEBRA")) return Cpcl;
        // Epson: ESC/POS; «TM-» solo cuenta al principio de una palabra, no dentro de «ATM-…».
        if (Contiene(nombre, "EPSON", "TM-[TMP]")) return EscPos;
        return null;
    }

    // Cada marca cuenta solo al principio del nombre o detrás de un carácter que no sea letra ni cifra.
    private static bool Contiene(string nombre, params string[] marcas)
        => marcas.Any(m => System.Text.RegularExpressions.Regex.IsMatch(nombre, "(^|[^A-Z0-9])" + m));
}
