/*
 * Counts an SMS the way the gateway bills it and rewrites text so it can stay in the basic GSM‑7
 * alphabet. ContadorSms.Contar normalizes line breaks and looks up every character in the basic
 * and extended tables. A single character outside both tables switches the whole message to UCS‑2.
 * From that encoding it chooses the per-segment limits and fills a RecuentoSms. AdaptarAGsm7 uses
 * the same normalization and tables to swap or strip characters, so text it returns counts as
 * GSM‑7 unless it still holds characters with no equivalent.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Sms;

/// <summary>
/// Recuento de un SMS: cuántos caracteres ocupa, en cuántos segmentos se parte y cuánto sitio queda.
/// </summary>
/// <remarks>
/// <para>La cuenta depende de la codificación. Varias tildes del español no caben en GSM‑7: obligan a pasarse
/// a Unicode (UCS‑2) y el mensaje baja de 160 a 70 caracteres. Un guion largo hace lo mismo. Y cuando el
/// mensaje pasa de 160 caracteres cada pieza lleva su cabecera y deja 153 (67 en Unicode). Por eso se cuenta
/// con la misma regla que la pasarela.</para>
/// <para>Es orientativo: solo se avisa de que, por ejemplo, el mensaje se va a partir en tres.</para>
/// </remarks>
public sealed class RecuentoSms
{
    /// <summary>
    /// Set by ContadorSms.Contar. It is Gsm7 only when every normalized character is in the basic
    /// or extended table.
    /// </summary>
    public CodificacionSms Codificacion { get; set; }

    /// <summary>Caracteres del texto ya normalizado. Cada carácter de la tabla extendida pesa por dos.</summary>
    public int Caracteres { get; set; }

    /// <summary>
    /// Zero only for an empty message. Otherwise it is at least 1, and once the first-segment limit
    /// is exceeded it is computed with the smaller per-part size.
    /// </summary>
    public int Segmentos { get; set; }

    /// <summary>Caracteres que caben en cada segmento.</summary>
    public int PorSegmento { get; set; }

    /// <summary>Caracteres que faltan para pasarse al siguiente segmento (o hasta llenar el actual).</summary>
    public int Restantes { get; set; }

    /// <summary>
    /// The LabsMobile body uses this flag to add the ucs2 marker.
    /// </summary>
    public bool EsUnicode => Codificacion == CodificacionSms.Ucs2;
}

/// <summary>
/// The numeric values are explicit, so Gsm7 is also the default value of the enum.
/// </summary>
public enum CodificacionSms
{
    /// <summary>GSM‑7: 160 caracteres por mensaje y 153 por cada parte adicional.</summary>
    Gsm7 = 0,

    /// <summary>Unicode: 70 caracteres por mensaje y 67 por cada parte adicional.</summary>
    Ucs2 = 1,
}

/// <summary>
/// These are stateless static helpers. The lookup tables are built once from the strings below and
/// are only read afterwards, so concurrent calls share them without locking.
/// </summary>
public static class ContadorSms
{
    /// <summary>Caracteres que admite un mensaje en GSM‑7.</summary>
    public const int MaxGsm7 = 160;

    /// <summary>Caracteres por segmento cuando el mensaje se parte en varios.</summary>
    public const int ParteGsm7 = 153;

    /// <summary>
    /// In UCS‑2 each UTF‑16 unit counts as one character. A single message holds 70 of them, and
    /// each part of a split message holds 67.
    /// </summary>
    public const int MaxUcs2 = 70;
    public const int ParteUcs2 = 67;

    /// <summary>
    /// Alfabeto GSM‑7 básico (GSM 03.38).
    /// </summary>
    private const string Basico =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    /// <summary>Tabla extendida: cada uno de estos caracteres ocupa dos posiciones.</summary>
    private const string Extendido = "^{}\\[~]|€\f";

    /// <summary>
    /// The sets are built from the strings character by character, so any character listed twice is
    /// stored once.
    /// </summary>
    private static readonly HashSet<char> TablaBasica = new(Basico);
    /// <summary>
    /// Characters here cost two positions because each one is sent as an escape plus the character.
    /// </summary>
    private static readonly HashSet<char> TablaExtendida = new(Extendido);

    /// <summary>
    /// Equivalencias con las que se adapta el texto a GSM‑7: comillas, guiones y otros signos tipográficos
    /// se cambian por su equivalente sencillo.
    /// </summary>
    private static readonly Dictionary<char, string> Equivalencias = new()
    {
        ['‘'] = "'", ['’'] = "'", ['´'] = "'", ['`'] = "'",
        ['“'] = "\"", ['”'] = "\"", ['«'] = "\"", ['»'] = "\"",
        ['–'] = "-", ['—'] = "-", ['…'] = "...", ['·'] = "-", ['•'] = "-",
        ['ª'] = "a", ['º'] = "o",
        ['\t'] = " ", ['\u00a0'] = " ",
        ['ç'] = "c", ['¢'] = "c", ['×'] = "x",
    };

    /// <summary>Un carácter cabe en GSM‑7 si está en el alfabeto básico o en el extendido.</summary>
    public static bool EsGsm7(char c) => TablaBasica.Contains(c) || TablaExtendida.Contains(c);

    /// <summary>
    /// Normaliza los saltos de línea (Windows usa CRLF y eso contaba como dos caracteres) y deja el texto
    /// tal y como se enviará.
    /// </summary>
    public static string Normalizar(string? texto)
        => (texto ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Cuenta el mensaje tal como lo cobra la pasarela. La codificación la decide <b>cualquier</b> carácter
    /// ajeno al alfabeto GSM‑7, y basta con uno solo: un emoji de más baja a Unicode el mensaje entero.
    /// </summary>
    public static RecuentoSms Contar(string? texto)
    {
        // Contar normalizes the text itself, so callers may pass raw text with CRLF line breaks.
        var normalizado = Normalizar(texto);

        // The loop stops at the first character outside both tables. The GSM‑7 weight collected so
        // far is then discarded, because in UCS‑2 the count becomes normalizado.Length.
        bool gsm7 = true;
        int caracteres = 0;
        foreach (char c in normalizado)
        {
            // Example: "a€" weighs 1 + 2 = 3 in GSM‑7.
            if (TablaBasica.Contains(c)) caracteres += 1;
            else if (TablaExtendida.Contains(c)) caracteres += 2;
            else { gsm7 = false; break; }
        }

        // An empty string keeps gsm7 true, so an empty message reports GSM‑7.
        var resultado = new RecuentoSms { Codificacion = gsm7 ? CodificacionSms.Gsm7 : CodificacionSms.Ucs2 };

        // En GSM‑7 cuenta el peso de cada carácter; en Unicode, cada unidad del texto.
        resultado.Caracteres = gsm7 ? caracteres : normalizado.Length;

        // The first limit applies only while the message fits in one segment. Past it, every part
        // uses the smaller maxResto, because each part loses room to its header.
        int maxPrimerSegmento = gsm7 ? MaxGsm7 : MaxUcs2;
        int maxResto = gsm7 ? ParteGsm7 : ParteUcs2;

        // Example: an empty or null text gives Segmentos 0, with PorSegmento and Restantes both
        // 160.
        if (resultado.Caracteres == 0)
        {
            // Un mensaje vacío no se envía, pero la cuenta y la ventana siguen respondiendo algo coherente.
            resultado.Segmentos = 0;
            resultado.PorSegmento = maxPrimerSegmento;
            resultado.Restantes = maxPrimerSegmento;
        }
        else if (resultado.Caracteres <= maxPrimerSegmento)
        {
            // Example: exactly 160 GSM‑7 characters give 1 segment with Restantes 0.
            resultado.Segmentos = 1;
            resultado.PorSegmento = maxPrimerSegmento;
            resultado.Restantes = maxPrimerSegmento - resultado.Caracteres;
        }
        else
        {
            // This is ceiling division. Example: 161 GSM‑7 characters give (161 + 152) / 153 = 2
            // segments, and Restantes = 306 − 161 = 145. In UCS‑2, 71 units give (71 + 66) / 67 =
            // 2 segments and 63 remaining.
            resultado.Segmentos = (resultado.Caracteres + maxResto - 1) / maxResto;
            resultado.PorSegmento = maxResto;
            resultado.Restantes = (resultado.Segmentos * maxResto) - resultado.Caracteres;
        }

        return resultado;
    }

    /// <summary>
    /// Adapta el texto para que pueda ir en GSM‑7: cambia los signos tipográficos por su equivalente y quita
    /// las tildes que el alfabeto no admite. Lo que no tiene equivalencia (los emoji, por ejemplo) se deja tal
    /// cual, y el recuento avisa de que el mensaje irá en Unicode.
    /// </summary>
    public static string AdaptarAGsm7(string? texto)
    {
        // The output is at most the normalized length except where an equivalence expands, such as
        // the ellipsis becoming three dots.
        var normalizado = Normalizar(texto);
        var salida = new StringBuilder(normalizado.Length);

        // Each character is handled on its own, in this order: keep it if it is already GSM‑7,
        // else use its table equivalent, else pass surrogates through, else try to decompose it.
        foreach (char c in normalizado)
        {
            // The equivalence table is consulted only for characters outside GSM‑7. Its entries
            // never replace a character the alphabet already has.
            if (EsGsm7(c)) salida.Append(c);
            else if (Equivalencias.TryGetValue(c, out var s)) salida.Append(s);
            // Los pares sustitutos (emoji y demás planos suplementarios) se transmiten en UCS‑2 o no se
            // transmiten: cortarlos por la mitad dejaría el texto roto, así que se dejan pasar y ya los
            // avisa el recuento.
            else if (char.IsSurrogate(c)) salida.Append(c);
            else
            {
                // Última opción: descomponer y quedarse con la letra base si cabe en GSM‑7.
                var descompuesto = c.ToString().Normalize(NormalizationForm.FormD);
                // FormD splits a precomposed letter into its base letter followed by combining
                // marks. The base is kept only when the second unit is a non-spacing mark and the
                // base itself fits in GSM‑7.
                char basePrimera = descompuesto[0];
                if (descompuesto.Length > 1
                    && CharUnicodeInfo.GetUnicodeCategory(descompuesto[1]) == UnicodeCategory.NonSpacingMark
                    && EsGsm7(basePrimera))
                {
                    salida.Append(basePrimera);
                }
                else
                {
                    // A character with no equivalent or usable base is left unchanged. Contar will
                    // then report the whole message as UCS‑2.
                    salida.Append(c);
                }
            }
        }

        // A typical call is to run this function and then Contar on its result to see whether the
        // text now fits in GSM‑7.
        return salida.ToString();
    }
}
