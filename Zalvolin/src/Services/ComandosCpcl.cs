/*
 * Builds a CPCL print program for Zebra mobile printers behind the ComandosTicket interface.
 * Formatting calls only change the current alignment, bold and magnification. Linea, Avanzar, Qr
 * and Logotipo copy that state into queued elements, each with its height in dots, and nothing is
 * written until Bytes. Bytes splits the queue into forms of at most MaxAltoBloque dots. Bloque
 * then writes each form with its own header and y positions starting at zero, and sends formatting
 * commands only when they change. Cutting and the cash drawer are accepted but do nothing.
 */
using System.Text;

namespace Zalvolin.Services;

/// <summary>
/// Programa CPCL de Zebra: el lenguaje de las impresoras Zebra móviles. Los comandos llevan
/// salto de línea CR+LF.
/// </summary>
public sealed class ComandosCpcl : ComandosTicket
{
    /// <summary>
    /// One queued print item. Alto is the vertical space in dots that it reserves, which both
    /// positions the next item and decides where forms are split.
    /// </summary>
    private sealed class Elemento
    {
        public Tipo Tipo;
        public int Alto;
        public byte[]? Texto;
        public int Sangria;          // espacios iniciales
        public AlineacionEscPos Alineacion;
        public bool Negrita, DobleAncho, DobleAlto;
        public string? Datos;        // QR
        public int Modulo, Lado;
        public MapaBits? Imagen;     // logotipo
    }

    private enum Tipo { Texto, Espacio, Qr, Imagen }

    private readonly List<Elemento> _elementos = [];

    /// <summary>Ancho del cabezal de la impresora, en puntos (384 ó 576).</summary>
    public int AnchoCabezal { get; }

    /// <summary>Puntos útiles del papel: lo que ocupan las columnas del ticket.</summary>
    public int AnchoPuntos => Columnas * PuntosPorCaracter;

    /// <summary>Puntos iniciales antes del texto, para centrar el papel si es más estrecho.</summary>
    public int Desplazamiento => Math.Max(0, (AnchoCabezal - AnchoPuntos) / 2);

    /// <summary>País del comando COUNTRY; fija la tabla 8859 de los acentos.</summary>
    public string Pais => Pagina.PaisCpcl;

    /// <summary>Tamaño de la fuente interna 7: 12 puntos de ancho y 24 de alto.</summary>
    public const int PuntosPorCaracter = 12;
    /// <summary>Alto de la fuente interna 7; la línea es algo más holgada para no solaparse.</summary>
    public const int AltoFuente = 24;
    /// <summary>
    /// Line pitch is two dots more than the font height, and double-height lines reserve twice
    /// this.
    /// </summary>
    public const int AltoLinea = 26;
    /// <summary>Altura máxima de cada formulario; los elementos se reparten en bloques que no la superen.</summary>
    public const int MaxAltoBloque = 1200;

    public override string Perfil => "cpcl";
    public override bool AdmiteCajon => false;

    /// <summary>
    /// A code page with no CPCL country, or no page at all, is replaced by Latin9, so Pais always
    /// has a value. Any width other than 58 mm is treated as the 576-dot head.
    /// </summary>
    public ComandosCpcl(int columnas, PaginaCodigosEscPos? pagina = null, int anchoMm = 80)
        : base(columnas, pagina?.PaisCpcl != null ? pagina : PaginaCodigosEscPos.Latin9)
        => AnchoCabezal = AnchoCabezalDe(anchoMm);

    public static int AnchoCabezalDe(int anchoMm) => anchoMm switch { 58 => 384, _ => 576 };
    /// <summary>
    /// Example: 58 mm gives 384 / 12 = 32 columns, and every other width gives 576 / 12 = 48.
    /// </summary>
    public static int ColumnasDe(int anchoMm) => AnchoCabezalDe(anchoMm) / PuntosPorCaracter;

    /// <summary>
    /// Nothing is sent up front, because each form writes its own header in Bloque.
    /// </summary>
    public override ComandosTicket Inicializar() => this;

    /// <summary>
    /// The current formatting, copied into each text element when it is queued.
    /// </summary>
    private AlineacionEscPos _alineacion;
    private bool _negrita, _dobleAncho, _dobleAlto;

    public override ComandosTicket Alinear(AlineacionEscPos a) { _alineacion = a; return this; }
    public override ComandosTicket Negrita(bool activa) { _negrita = activa; return this; }
    public override ComandosTicket Tamano(bool dobleAncho, bool dobleAlto)
    {
        _dobleAncho = dobleAncho;
        _dobleAlto = dobleAlto;
        return this;
    }

    public override ComandosTicket Cortar() => this;
    public override ComandosTicket AbrirCajon(int pin = 0) => this;

    public override ComandosTicket Linea(string texto = "")
    {
        // Only left-aligned text keeps its leading spaces, as an indent. For example, "   Total"
        // gives Sangria 3 and is printed at x = 36 dots, or 72 in double width. Centred or
        // right-aligned text drops the spaces and relies on CPCL justification.
        texto ??= "";
        // El ticket se centra sangrando los espacios iniciales; en CPCL se empotran en la posición.
        int sangria = _alineacion == AlineacionEscPos.Izquierda
            ? texto.Length - texto.TrimStart(' ').Length : 0;
        _elementos.Add(new Elemento
        {
            Tipo = Tipo.Texto,
            Alto = _dobleAlto ? AltoLinea * 2 : AltoLinea,
            Texto = Codificar(texto.Trim(' ')),
            Sangria = sangria,
            Alineacion = _alineacion,
            Negrita = _negrita,
            DobleAncho = _dobleAncho,
            DobleAlto = _dobleAlto,
        });
        return this;
    }

    public override ComandosTicket Avanzar(int lineas)
    {
        // A count of zero or less adds nothing.
        if (lineas > 0) _elementos.Add(new Elemento { Tipo = Tipo.Espacio, Alto = lineas * AltoLinea });
        return this;
    }

    public override ComandosTicket Qr(string datos, int modulo, bool comoImagen)
    {
        if (string.IsNullOrEmpty(datos)) return this;
        // Solo se admite ASCII imprimible.
        if (datos.Any(c => c is < ' ' or > '~'))
            throw new ArgumentException("Los datos del QR deben ser ASCII imprimible.", nameof(datos));

        // The module size is clamped to 1..32 dots.
        modulo = Math.Max(1, Math.Min(32, modulo));
        // Example: a 29-module matrix gives Lado 21. With module 4 it reserves 29 × 4 = 116 dots,
        // so the margin stays as blank space above and below the code.
        int lado = MatrizQr(datos).Length;      // incluye 4 módulos de margen por cada lado
        _elementos.Add(new Elemento
        {
            Tipo = Tipo.Qr,
            Datos = datos,
            Modulo = modulo,
            Lado = lado - 8,
            Alto = lado * modulo,
        });
        return this;
    }

    public override int AnchoMaximoLogotipo => Math.Min(MapaBits.AnchoMaximoTicket, AnchoPuntos);

    // El logotipo se envía en bandas de 24 filas.
    private const int BandaLogotipo = 24;

    public override ComandosTicket Logotipo(MapaBits? imagen)
    {
        if (imagen == null) return this;
        // Si no cabe en el papel o en un bloque, no se imprime.
        if (imagen.Ancho > AnchoPuntos || imagen.Alto > MaxAltoBloque) return this;
        // Images wider than the paper or taller than a form were skipped above, not scaled. The 4
        // extra dots leave a gap below the logo.
        _elementos.Add(new Elemento { Tipo = Tipo.Imagen, Imagen = imagen, Alto = imagen.Alto + 4 });
        return this;
    }

    public override IEnumerable<string> Diagnostico()
    {
        yield return "Lenguaje CPCL · COUNTRY " + Pais + " · fuente 7 (12x24 puntos)";
        yield return $"Ancho {AnchoPuntos} de {AnchoCabezal} puntos · fin de línea CR+LF";
        yield return $"Etiquetas de hasta {MaxAltoBloque} puntos, papel continuo";
    }

    // -------------------------------------------------------------------
    // Generación del programa

    public override byte[] Bytes()
    {
        var salida = new List<byte>();

        // Una etiqueta es un formulario acotado por altura.
        // Los elementos se parten en bloques que no lo superen, formulario por formulario.
        int desde = 0;
        // Greedy split: a form takes elements while the running height stays within MaxAltoBloque,
        // but always at least one, so a single taller element gets a form of its own. Example:
        // heights 600, 500 and 300 give forms of 1100 and 300.
        while (desde < _elementos.Count)
        {
            int hasta = desde, alto = 0;
            while (hasta < _elementos.Count && (hasta == desde || alto + _elementos[hasta].Alto <= MaxAltoBloque))
                alto += _elementos[hasta++].Alto;
            Bloque(salida, desde, hasta, alto);
            desde = hasta;
        }
        return salida.ToArray();
    }

    // Un formulario por bloque: la posición absoluta hay que restablecerla en cada uno y los
    // posicionales (CENTER, SETBOLD, SETMAG) se repiten en todos.
    private void Bloque(List<byte> s, int desde, int hasta, int alto)
    {
        // The first header value is the left offset that centres the used width on the head, for
        // example (576 − 384) / 2 = 96 for 32 columns on an 80 mm printer. The form height is the
        // block's summed Alto, forced to at least 1.
        Orden(s, $"! {Desplazamiento} 200 200 {Math.Max(alto, 1)} 1");
        Orden(s, $"PAGE-WIDTH {AnchoPuntos}");
        Orden(s, "COUNTRY " + Pais);
        Orden(s, "JOURNAL");
        Orden(s, "SETMAG 0 0");

        // These locals track what has been issued in this form. They start as left-aligned, not
        // bold and unmagnified, so the first element emits only the commands it needs.
        var ali = AlineacionEscPos.Izquierda;
        bool neg = false, dwp = false, dhp = false;
        int y = 0;
        for (int i = desde; i < hasta; i++)
        {
            var e = _elementos[i];
            // Empty text only advances y, and no TEXT command or formatting change is emitted for
            // it.
            if (e.Tipo == Tipo.Texto && e.Texto!.Length == 0) { y += e.Alto; continue; }   // línea en blanco
            switch (e.Tipo)
            {
                case Tipo.Texto:
                {
                    if (e.Alineacion != ali)
                    {
                        Orden(s, NombreAlineacion(e.Alineacion));
                        ali = e.Alineacion;
                    }
                    if (e.Negrita != neg)
                    {
                        Orden(s, e.Negrita ? "SETBOLD 1" : "SETBOLD 0");
                        neg = e.Negrita;
                    }
                    if (e.DobleAncho != dwp || e.DobleAlto != dhp)
                    {
                        Orden(s, e.DobleAncho || e.DobleAlto
                            ? $"SETMAG {(e.DobleAncho ? 2 : 1)} {(e.DobleAlto ? 2 : 1)}"
                            : "SETMAG 0 0");
                        dwp = e.DobleAncho;
                        dhp = e.DobleAlto;
                    }

                    // The indent becomes dots only under left alignment. For centre or right, x is
                    // 0 and the printer justifies the text.
                    int x = ali == AlineacionEscPos.Izquierda ? e.Sangria * PuntosPorCaracter * (e.DobleAncho ? 2 : 1) : 0;
                    s.AddRange(Encoding.ASCII.GetBytes($"TEXT 7 0 {x} {y} "));
                    s.AddRange(e.Texto!);
                    s.AddRange(CrLf);
                    break;
                }
                case Tipo.Imagen:
                {
                    // Sin CENTER: el centrado se hace a mano en puntos.
                    int xi = Math.Max(0, (AnchoPuntos - e.Imagen!.Ancho) / 2);
                    // The logo goes out in 24-row bands, each at its own y. For example, a 50-row
                    // image sends bands of 24, 24 and 2 rows.
                    for (int fila = 0; fila < e.Imagen.Alto; fila += BandaLogotipo)
                    {
                        int h = Math.Min(BandaLogotipo, e.Imagen.Alto - fila);
                        Orden(s, $"EG {e.Imagen.BytesFila} {h} {xi} {y + fila} {e.Imagen.Hexadecimal(fila, h)}");
                    }
                    break;
                }
                case Tipo.Qr:
                {
                    // The QR is centred by hand in dots, so any justification in force is first
                    // reset to LEFT and recorded.
                    if (ali != AlineacionEscPos.Izquierda)
                    {
                        Orden(s, "LEFT");
                        ali = AlineacionEscPos.Izquierda;
                    }
                    // x is based on Lado, the matrix without margins, and the y offset of 4
                    // modules skips the top margin reserved in Alto.
                    int x = Math.Max(0, (AnchoPuntos - e.Lado * e.Modulo) / 2);
                    Orden(s, $"B QR {x} {y + 4 * e.Modulo} M 2 U {e.Modulo}");
                    Orden(s, "MA," + e.Datos);
                    Orden(s, "ENDQR");
                    break;
                }
            }
            y += e.Alto;
        }

        // Bold and magnification left on are switched off before PRINT.
        if (neg) Orden(s, "SETBOLD 0");
        if (dwp || dhp) Orden(s, "SETMAG 0 0");
        Orden(s, "PRINT");
    }

    private static string NombreAlineacion(AlineacionEscPos a) => a switch
    {
        AlineacionEscPos.Derecha => "RIGHT",
        AlineacionEscPos.Centro => "CENTER",
        _ => "LEFT",
    };

    private static readonly byte[] CrLf = [0x0D, 0x0A];

    /// <summary>
    /// Commands are plain ASCII ended by CR+LF; only the text payload of TEXT goes through
    /// Codificar.
    /// </summary>
    private static void Orden(List<byte> s, string orden)
    {
        s.AddRange(Encoding.ASCII.GetBytes(orden));
        s.AddRange(CrLf);
    }

    /// <summary>Altura total del programa en puntos.</summary>
    public int AltoTotal => _elementos.Sum(e => e.Alto);
}
