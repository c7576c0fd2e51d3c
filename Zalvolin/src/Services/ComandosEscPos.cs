namespace Zalvolin.Services;

/// <summary>
/// Las páginas de códigos que una impresora de tickets puede llevar cargadas, y la tabla
/// con la que cada una nombra su juego al pasarla. La elección se guarda por su clave.
/// </summary>
/// <remarks>Si la impresora carece de la tabla elegida, los acentos salen mal.</remarks>
public sealed class PaginaCodigosEscPos
{
    /// <summary>Clave estable: la que se guarda en ajustes.</summary>
    public string Clave { get; }

    /// <summary>Cómo se muestra, con un ejemplo: saber si tilda y trae € se nota en el nombre.</summary>
    public string Nombre { get; }

    /// <summary>Su número en la tabla de codificación de caracteres de .NET.</summary>
    public int CodePage { get; }

    /// <summary>Su número en la tabla <c>intf*.tbl</c> de Epson.</summary>
    public int TablaEpson { get; }

    /// <summary>
    /// El nombre que la especificación CPCL da a la página para el parámetro <c>CODEPAGE</c>.
    /// <c>null</c> cuando esa página no tiene nombre ahí: entonces no se manda y la
    /// impresora conserva la suya.
    /// </summary>
    public string? PaisCpcl { get; }

    private PaginaCodigosEscPos(string clave, string nombre, int codePage, int tabla, string? paisCpcl = null)
    {
        Clave = clave;
        Nombre = nombre;
        CodePage = codePage;
        TablaEpson = tabla;
        PaisCpcl = paisCpcl;
    }

    public static readonly PaginaCodigosEscPos Pc858 = new("PC858", "PC858 · Europa occidental con €", 858, 19);
    public static readonly PaginaCodigosEscPos Pc850 = new("PC850", "PC850 · Europa occidental (sin €)", 850, 2, "CP850");
    public static readonly PaginaCodigosEscPos Wpc1252 = new("WPC1252", "WPC1252 · Windows Latin-1 con €", 1252, 16);
    public static readonly PaginaCodigosEscPos Latin9 = new("LATIN9", "Latin-9 (ISO-8859-15) con € · Zebra", 28605, 40, "LATIN9");
    public static readonly PaginaCodigosEscPos Pc437 = new("PC437", "PC437 · EE. UU. (sin mayúsculas acentuadas ni €)", 437, 0);

    /// <summary>Todas, en el orden en que se ofrecen al elegir.</summary>
    public static IReadOnlyList<PaginaCodigosEscPos> Todas { get; } = [Pc858, Pc850, Wpc1252, Latin9, Pc437];

    /// <summary>La que tenga esa clave; las ajenas, la por defecto.</summary>
    public static PaginaCodigosEscPos De(string? clave)
        => Todas.FirstOrDefault(p => string.Equals(p.Clave, clave, StringComparison.OrdinalIgnoreCase)) ?? Pc858;

    public override string ToString() => Nombre;
}

/// <summary>
/// Comandos ESC/POS para impresoras térmicas de ticket: <c>0x1B</c> (ESC) o <c>0x1D</c>
/// (GS) con los parámetros que siguen. En el modo básico no se mandan tamaños dobles y el
/// QR sube como mapa de puntos.
/// </summary>
public sealed class ComandosEscPos : ComandosTicket
{
    public ComandosEscPos(
        int columnas,
        PaginaCodigosEscPos? pagina = null,
        int? tabla = null,
        bool basico = false,
        bool crLf = false) : base(columnas, pagina)
    {
        Tabla = tabla ?? Pagina.TablaEpson;
        if (Tabla is < 0 or > 255)
            throw new ArgumentOutOfRangeException(nameof(tabla));
        Basico = basico;
        CrLf = crLf;
        _finLinea = crLf ? [CR, LF] : [LF];
    }

    /// <summary>Código ESC (<c>0x1B</c>): abre cada comando de impresora térmica.</summary>
    public const byte ESC = 0x1B;

    /// <summary>Código GS (<c>0x1D</c>): marca los comandos de corte, QR e imagen.</summary>
    public const byte GS = 0x1D;

    /// <summary>Avance de línea (<c>0x0A</c>), el fin de línea clásico.</summary>
    public const byte LF = 0x0A;

    /// <summary>Retorno de carro (<c>0x0D</c>), el otro final de línea.</summary>
    public const byte CR = 0x0D;

    private readonly byte[] _finLinea;

    /// <summary>La tabla con la que se codifican los acentos (<c>ESC t</c>).</summary>
    public int Tabla { get; }

    /// <summary>Si solo se usa lo que entiende el juego mínimo de comandos, que es el de todas las térmicas.</summary>
    public bool Basico { get; }

    /// <summary>Si cada renglón termina en <c>CR LF</c> o solo en <c>LF</c>.</summary>
    public bool CrLf { get; }

    public override string Perfil => Basico ? "escpos_basico" : "escpos";

    public override bool AdmiteTamanos => !Basico;

    private readonly List<byte> _bytes = [];

    /// <summary>El ticket tal como se enviará.</summary>
    public override byte[] Bytes() => _bytes.ToArray();

    /// <summary>Bytes emitidos hasta el momento (precomprobación antes del límite de trabajo).</summary>
    public int Longitud => _bytes.Count;

    /// <summary>Bytes tal cual (para ajustes o comandos propios).</summary>
    public ComandosEscPos Raw(params byte[] datos)
    {
        _bytes.AddRange(datos);
        return this;
    }

    /// <summary>
    /// <c>ESC @</c>: vuelve la impresora al arranque; luego <c>ESC t</c> elige la tabla
    /// de caracteres.
    /// </summary>
    public override ComandosTicket Inicializar() => Raw(ESC, (byte)'@').Raw(ESC, (byte)'t', (byte)Tabla);

    /// <summary>Alineación de párrafo con <c>ESC a n</c>.</summary>
    public override ComandosTicket Alinear(AlineacionEscPos a) => Raw(ESC, (byte)'a', (byte)a);

    /// <summary>Énfasis con <c>ESC E</c>.</summary>
    public override ComandosTicket Negrita(bool activa) => Raw(ESC, (byte)'E', (byte)(activa ? 1 : 0));

    /// <summary>
    /// Doble ancho y doble alto, con <c>GS ! n</c>. En el modo básico no se manda nada.
    /// </summary>
    public override ComandosTicket Tamano(bool dobleAncho, bool dobleAlto)
    {
        if (Basico) return this;
        return Raw(GS, (byte)'!', (byte)((dobleAncho ? 0x10 : 0x00) | (dobleAlto ? 0x01 : 0x00)));
    }

    /// <summary>El texto, codificado en la página del ticket.</summary>
    public ComandosEscPos Texto(string texto)
    {
        _bytes.AddRange(Codificar(texto));
        return this;
    }

    /// <summary>Texto más final de línea con la codificación del ticket; véase <see cref="Texto"/>.</summary>
    public override ComandosTicket Linea(string texto = "") => Texto(texto).Raw(_finLinea);

    /// <summary>
    /// Alimenta el papel con <c>ESC d n</c>; en el modo básico, con finales de línea.
    /// </summary>
    public override ComandosTicket Avanzar(int lineas)
    {
        lineas = Math.Max(0, Math.Min(255, lineas));
        if (!Basico) return Raw(ESC, (byte)'d', (byte)lineas);
        for (var i = 0; i < lineas; i++) Raw(_finLinea);
        return this;
    }

    /// <summary>
    /// Avanza y corta con <c>GS V 66 n</c>; en el modo básico avanza dos líneas y corta
    /// con <c>GS V 1</c>.
    /// </summary>
    public override ComandosTicket Cortar()
    {
        if (!Basico) return Raw(GS, (byte)'V', 0x42, 0x03);
        return ((ComandosEscPos)Avanzar(2)).Raw(GS, (byte)'V', 0x01);
    }

    /// <summary>
    /// <c>ESC p m t1 t2</c>: pulso al cajón de monedas.
    /// </summary>
    public override ComandosTicket AbrirCajon(int pin = 0)
        => Raw(ESC, (byte)'p', (byte)(pin == 1 ? 1 : 0), 25, 250);

    /// <summary>
    /// El QR centrado: como imagen en el modo básico o si se pide así; si no, con el
    /// comando nativo.
    /// </summary>
    public override ComandosTicket Qr(string datos, int modulo, bool comoImagen)
    {
        if (string.IsNullOrEmpty(datos)) return this;
        Alinear(AlineacionEscPos.Centro);
        if (Basico || comoImagen)
            ImagenQr(MatrizQr(datos), modulo);
        else
            QrNativo(datos, modulo);
        return this;
    }

    /// <summary>
    /// El código nativo <c>GS ( k</c>: modelo, módulo, nivel M y el texto a imprimir.
    /// </summary>
    public ComandosEscPos QrNativo(string datos, int modulo = 6)
    {
        if (string.IsNullOrEmpty(datos)) return this;
        var bytes = System.Text.Encoding.ASCII.GetBytes(datos);
        if (bytes.Length + 3 > 65_535)
            throw new ArgumentException("Datos demasiado largos para un QR.", nameof(datos));
        int pl = bytes.Length + 3;
        Raw(GS, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0);
        Raw(GS, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)Math.Max(1, Math.Min(16, modulo)));
        Raw(GS, (byte)'(', (byte)'k', 3, 0, 49, 69, 49);
        Raw(GS, (byte)'(', (byte)'k', (byte)(pl & 0xFF), (byte)((pl >> 8) & 0xFF), 49, 80, 48).Raw(bytes);
        return Raw(GS, (byte)'(', (byte)'k', 3, 0, 49, 81, 48);
    }

    /// <summary>
    /// La matriz de un QR (<see cref="ComandosTicket.MatrizQr"/>) como mapa de puntos, cada
    /// módulo ampliado a un cuadrado de <paramref name="escala"/> puntos.
    /// </summary>
    public ComandosEscPos ImagenQr(bool[][]? matriz, int escala)
    {
        if (matriz is not { Length: > 0 }) return this;
        escala = Math.Max(1, escala);
        var modulos = matriz.Length;
        int anchoPx = modulos * escala, altoPx = modulos * escala;
        int bytesFila = (anchoPx + 7) / 8;
        CabeceraRaster(bytesFila, altoPx);
        var fila = new byte[bytesFila];
        for (var py = 0; py < altoPx; py++)
        {
            Array.Clear(fila, 0, fila.Length);
            var fM = matriz[py / escala];
            for (var px = 0; px < anchoPx; px++)
                if (fM[px / escala]) fila[px >> 3] |= (byte)(0x80 >> (px & 7));
            _bytes.AddRange(fila);
        }

        return this;
    }

    /// <summary>
    /// Cabecera de todo mapa de puntos, <c>GS v 0</c>, con su ancho en bytes y su alto.
    /// </summary>
    private void CabeceraRaster(int bytesFila, int alto) =>
        Raw(GS, (byte)'v', (byte)'0', 0x00,
            (byte)(bytesFila & 0xFF), (byte)(bytesFila >> 8), (byte)(alto & 0xFF), (byte)(alto >> 8));

    /// <summary>
    /// Un mapa de puntos ya cortado al ancho de papel (<see cref="MapaBits"/>), que se
    /// manda tal cual con <c>GS v 0</c>.
    /// </summary>
    public ComandosEscPos ImagenBits(MapaBits imagen)
    {
        if (imagen == null) return this;
        CabeceraRaster(imagen.BytesFila, imagen.Alto);
        _bytes.AddRange(imagen.Datos);
        return this;
    }

    public override ComandosTicket Logotipo(MapaBits imagen)
    {
        if (imagen == null) return this;
        Alinear(AlineacionEscPos.Centro);
        ImagenBits(imagen);
        return Alinear(AlineacionEscPos.Izquierda);
    }

    public override IEnumerable<string> Diagnostico()
    {
        yield return $"Página {Pagina.Clave} · tabla ESC t {Tabla}";
        yield return "Fin de línea: " + (CrLf ? "CR+LF" : "LF");
        if (Basico) yield return "Sin tamaños dobles ni QR nativo (QR como imagen)";
    }
}

/// <summary>
/// El cortado del texto a lo ancho del papel: se parte por palabras y una palabra más
/// larga que la línea se corta en trozos del ancho.
/// </summary>
public static class TextoTicket
{
    /// <param name="texto">Lo que se va a imprimir; un salto de línea cierra párrafo.</param>
    public static List<string> Partir(string texto, int ancho)
    {
        var lineas = new List<string>();
        if (ancho < 1) ancho = 1;
        foreach (var parrafo in (texto ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var actual = new System.Text.StringBuilder();
            foreach (var pal0 in parrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var pal = pal0;
                while (pal.Length > ancho)
                {
                    if (actual.Length > 0) { lineas.Add(actual.ToString()); actual.Clear(); }
                    lineas.Add(pal[..ancho]);
                    pal = pal[ancho..];
                }
                if (pal.Length == 0) continue;
                if (actual.Length > 0 && actual.Length + 1 + pal.Length > ancho)
                { lineas.Add(actual.ToString()); actual.Clear(); }
                if (actual.Length > 0) actual.Append(' ');
                actual.Append(pal);
            }
            if (actual.Length > 0 || lineas.Count == 0) lineas.Add(actual.ToString());
        }

        return lineas;
    }

    /// <summary>
    /// Una línea en dos columnas: el texto a la izquierda y el importe a la derecha, con
    /// espacios por medio. Si no caben, se recorta la izquierda; si la derecha sola no
    /// cabe, se queda con su final.
    /// </summary>
    public static string DosColumnas(string izquierda, string derecha, int ancho)
    {
        izquierda ??= ""; derecha ??= "";
        if (derecha.Length >= ancho) return derecha[^ancho..];
        var max = ancho - derecha.Length - 1;
        if (izquierda.Length > max) izquierda = izquierda[..Math.Max(0, max)];
        return izquierda + new string(' ', ancho - izquierda.Length - derecha.Length) + derecha;
    }
}
