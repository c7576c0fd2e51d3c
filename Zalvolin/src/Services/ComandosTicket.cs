/*
 * Base class for building the bytes sent to a receipt printer. Each subclass emits its own
 * language's commands through the abstract chainable methods, while this class fixes the line
 * width, the code page and how text becomes bytes. Codificar walks the text by visible characters:
 * line breaks and tabs become spaces and other control characters are dropped. A character the
 * code page cannot hold gets a plain substitute or, failing that, «?». MatrizQr supplies QR
 * modules for subclasses that draw the code themselves.
 */
using System.Globalization;
using System.Text;
using QRCoder;

namespace Zalvolin.Services;

/// <summary>
/// Los bytes que se mandan a una impresora de ticket, según su lenguaje (<see cref="PerfilesImpresora"/>). Cada perfil pone
/// sus comandos; aquí queda lo común: el ancho en columnas, la página de códigos y el paso del texto a bytes.
/// </summary>
public abstract class ComandosTicket
{
    private readonly Encoding _codificacion;

    protected ComandosTicket(int columnas, PaginaCodigosEscPos? pagina)
    {
        // Widths outside 16–80 are refused here, so separators and wrapping always work from a
        // checked value.
        if (columnas < 16 || columnas > 80)
            throw new ArgumentOutOfRangeException(nameof(columnas), "Entre 16 y 80 columnas.");
        Columnas = columnas;
        Pagina = pagina ?? PaginaCodigosEscPos.Pc858;
        // ExceptionFallback makes GetBytes throw on a character the page lacks instead of
        // substituting silently. That throw is what lets Codificar try its own substitutes.
        // Las páginas de las impresoras salen del proveedor sin registrarlo: registrado, en Mono
        // Encoding.GetEncoding(0) pasa a llamar a kernel32 y falla (p. ej. en HttpListener).
        _codificacion = CodePagesEncodingProvider.Instance.GetEncoding(Pagina.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback)
                        ?? Encoding.GetEncoding(Pagina.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
    }

    /// <summary>La clave del perfil (<see cref="PerfilesImpresora"/>).</summary>
    public abstract string Perfil { get; }

    /// <summary>La página de códigos con la que se escribe el texto.</summary>
    public PaginaCodigosEscPos Pagina { get; }

    /// <summary>Caracteres por línea.</summary>
    public int Columnas { get; }

    /// <summary>
    /// Capability flags default to true; a language lacking a feature overrides them.
    /// </summary>
    public virtual bool AdmiteTamanos => true;

    public virtual bool AdmiteCajon => true;

    /// <summary>Ancho máximo del logotipo, en puntos.</summary>
    public virtual int AnchoMaximoLogotipo => MapaBits.AnchoMaximoTicket;

    /// <summary>
    /// Every command returns a ComandosTicket so calls chain, as Normal does; Bytes returns what
    /// has been built.
    /// </summary>
    public abstract byte[] Bytes();
    public abstract ComandosTicket Inicializar();
    public abstract ComandosTicket Alinear(AlineacionEscPos a);
    public abstract ComandosTicket Negrita(bool activa);
    public abstract ComandosTicket Tamano(bool dobleAncho, bool dobleAlto);
    public abstract ComandosTicket Linea(string texto = "");
    public abstract ComandosTicket Avanzar(int lineas);
    public abstract ComandosTicket Cortar();
    public abstract ComandosTicket AbrirCajon(int pin = 0);
    public abstract ComandosTicket Qr(string datos, int modulo, bool comoImagen);
    public abstract ComandosTicket Logotipo(MapaBits imagen);
    public abstract IEnumerable<string> Diagnostico();

    /// <summary>Vuelve a letra normal, sin negrita y alineada a la izquierda.</summary>
    public ComandosTicket Normal() => Tamano(false, false).Negrita(false).Alinear(AlineacionEscPos.Izquierda);

    /// <summary>Texto partido por palabras en líneas de <paramref name="ancho"/> (por defecto, las columnas de la impresora).</summary>
    public ComandosTicket Parrafo(string texto, int? ancho = null)
    {
        foreach (var linea in TextoTicket.Partir(texto, ancho ?? Columnas))
            Linea(linea);
        return this;
    }

    /// <summary>Texto a la izquierda y a la derecha de una misma línea.</summary>
    public ComandosTicket DosColumnas(string izquierda, string derecha, int? ancho = null)
        => Linea(TextoTicket.DosColumnas(izquierda, derecha, ancho ?? Columnas));

    /// <summary>Separador con el carácter dado, de todo el ancho.</summary>
    public ComandosTicket Separador(char c = '-') => Linea(new string(c, Columnas));

    /// <summary>
    /// El texto en la página de códigos de la impresora: los saltos y tabuladores pasan a espacio, los demás caracteres de
    /// control se quitan, y lo que la página no tiene se sustituye por un equivalente o, si no lo hay, por «?».
    /// </summary>
    public byte[] Codificar(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return [];
        var bytes = new List<byte>(texto.Length);
        // FormC first joins a letter and a separate accent into one character where Unicode has
        // one. The enumerator then yields whole text elements, so «\r\n» arrives as one element
        // and becomes a single space.
        var elementos = StringInfo.GetTextElementEnumerator(texto.Normalize(NormalizationForm.FormC));
        while (elementos.MoveNext())
        {
            var e = (string)elementos.Current;
            if (e is "\r" or "\n" or "\t" or "\r\n")
                bytes.Add((byte)' ');
            else if (e.Length != 1 || (e[0] >= ' ' && e[0] != '\u007F'))
            {
                // Single characters below space, and DEL, match neither branch and are dropped. An
                // element the page lacks gets its substitute instead. An empty substitute, as for
                // «¡» and «¿», encodes as nothing, so those marks vanish rather than becoming «?».
                if (!IntentarCodificar(e, bytes))
                {
                    var alternativa = Alternativa(e);
                    if (alternativa == null || !IntentarCodificar(alternativa, bytes))
                        bytes.Add((byte)'?');
                }
            }
        }
        return bytes.ToArray();
    }

    private bool IntentarCodificar(string s, List<byte> salida)
    {
        if (s.Length == 0) return true;
        try
        {
            // GetBytes throws before AddRange runs, so a failed attempt adds no partial bytes.
            salida.AddRange(_codificacion.GetBytes(s));
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    private static string? Alternativa(string c) => c switch
    {
        "€" => "EUR",
        "‘" or "’" or "‚" => "'",
        "«" or "»" or "“" or "”" or "„" => "\"",
        "–" or "—" or "\u2212" => "-",
        "…" => "...",
        "\u00A0" or "\u202F" => " ",
        "·" => ".",
        "×" => "x",
        "ª" => "a",
        "º" => "o",
        "¡" or "¿" => "",
        _ => SinMarcas(c),
    };

    // La letra sin tilde ni diéresis; null si no cambia o no queda nada.
    private static string? SinMarcas(string c)
    {
        var sb = new StringBuilder();
        foreach (var ch in c.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        var sinMarcas = sb.ToString();
        // «é» gives «e». A character with no marks returns null, so Codificar writes «?» for it.
        return sinMarcas != c && sinMarcas.Length > 0 ? sinMarcas : null;
    }

    /// <summary>Los módulos de un código QR (corrección de errores media), fila a fila.</summary>
    public static bool[][] MatrizQr(string datos)
    {
        using var generador = new QRCodeGenerator();
        using var qr = generador.CreateQrCode(datos, QRCodeGenerator.ECCLevel.M);
        // Uses ECC level M. Each row is copied into a new bool array, so the result does not
        // depend on the generator objects, which the using statements dispose.
        return qr.ModuleMatrix
                 .Select(fila => Enumerable.Range(0, fila.Length).Select(i => fila[i]).ToArray())
                 .ToArray();
    }
}
