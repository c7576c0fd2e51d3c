/*
 * Stand-in for QuestPDF (not used here: its licence is paid for larger companies), laying out through
 * PDFsharp. This file lays the pages out and writes them: GeneratePdf draws on PDFsharp pages
 * (XGraphics), GenerateImages draws the same layout on System.Drawing bitmaps and returns one PNG per
 * page. Text is measured with PDFsharp and a font resolver that reads TrueType files from the
 * machine (/usr/share/fonts on Linux, the Windows fonts folder on Windows); any family name maps to
 * the first sans family found (Liberation Sans, DejaVu Sans or Arial) with its bold/italic files.
 * The layout runs twice: once to count the pages (for TotalPages) and once to draw them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;
using QuestPDF.Maquetacion;

namespace QuestPDF.Fluent
{
    public static class GenerateExtensions
    {
        /// <summary>Escribe el documento como PDF en la ruta dada (la sobrescribe si existe).</summary>
        public static void GeneratePdf(this IDocument document, string filePath)
        {
            var imagenes = new Dictionary<byte[], XImage>();
            var pdf = new PdfDocument();
            try
            {
                Paginador.Maquetar(document, (ancho, alto) =>
                {
                    var hoja = pdf.AddPage();
                    hoja.Width = XUnit.FromPoint(ancho);
                    hoja.Height = XUnit.FromPoint(alto);
                    return new LienzoPdf(XGraphics.FromPdfPage(hoja), imagenes);
                });
                pdf.Save(filePath);
            }
            finally
            {
                pdf.Dispose();
                foreach (var i in imagenes.Values) i.Dispose();
            }
        }

        /// <summary>Cada página como imagen PNG a settings.RasterDpi puntos por pulgada.</summary>
        public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
        {
            float dpi = settings?.RasterDpi > 0 ? settings.RasterDpi : 288;
            var paginas = new List<byte[]>();
            var imagenes = new Dictionary<byte[], System.Drawing.Image>();
            try
            {
                Paginador.Maquetar(document, (ancho, alto) => new LienzoImagen(ancho, alto, dpi, imagenes, paginas));
            }
            finally
            {
                foreach (var i in imagenes.Values) i.Dispose();
            }
            return paginas;
        }
    }
}

namespace QuestPDF.Maquetacion
{
    using QuestPDF.Fluent;

    internal sealed class ContenedorDocumento : IDocumentContainer
    {
        public readonly List<PageDescriptor> Paginas = new();

        public void Page(Action<PageDescriptor> handler)
        {
            var p = new PageDescriptor();
            handler(p);
            Paginas.Add(p);
        }
    }

    /// <summary>Reparte cada conjunto de páginas en hojas: cabecera y pie en todas, el contenido donde quepa.</summary>
    internal static class Paginador
    {
        /// <summary>Un contenido que no avanzara nunca llenaría el disco; QuestPDF también se detiene con error.</summary>
        const int MaxHojas = 20000;

        public static void Maquetar(IDocument documento, Func<float, float, ILienzo> nuevaHoja)
        {
            var d = new ContenedorDocumento();
            documento.Compose(d);
            var c = new Contexto();
            int total = Pasada(d.Paginas, c, null, 0);
            Pasada(d.Paginas, c, nuevaHoja, total);
        }

        static float Alto(Plan p) => p.Estado == Estado.NoCabe ? 0 : p.Alto;

        static int Pasada(List<PageDescriptor> paginas, Contexto c, Func<float, float, ILienzo> nuevaHoja, int total)
        {
            c.Pagina = 0;
            c.TotalPaginas = total;
            foreach (var p in paginas)
            {
                p.Contenido.Reiniciar();
                c.Estilo = p.Estilo;
                float ancho = Math.Max(0, p.Ancho - p.MargenIzq - p.MargenDer);
                do
                {
                    if (++c.Pagina > MaxHojas)
                        throw new InvalidOperationException("El contenido del documento no cabe en la página.");
                    c.Lienzo = LienzoNulo.Instancia;
                    float util = (p.Continua ? 1e6f : p.Alto) - p.MargenArr - p.MargenAba;
                    p.Cabecera.Reiniciar();
                    p.Pie.Reiniciar();
                    p.PrimerPlano.Reiniciar();
                    float hc = Alto(p.Cabecera.Medir(c, ancho, util));
                    float hp = Alto(p.Pie.Medir(c, ancho, util - hc));
                    float disp = Math.Max(0, util - hc - hp), altoHoja = p.Alto;
                    if (p.Continua)
                    {
                        disp = Alto(p.Contenido.Medir(c, ancho, disp));
                        altoHoja = p.MargenArr + hc + disp + hp + p.MargenAba;
                    }
                    c.Lienzo = nuevaHoja?.Invoke(p.Ancho, altoHoja) ?? LienzoNulo.Instancia;
                    try
                    {
                        p.Cabecera.Dibujar(c, p.MargenIzq, p.MargenArr, ancho, hc);
                        p.Contenido.Dibujar(c, p.MargenIzq, p.MargenArr + hc, ancho, disp);
                        p.Pie.Dibujar(c, p.MargenIzq, altoHoja - p.MargenAba - hp, ancho, hp);
                        p.PrimerPlano.Dibujar(c, 0, 0, p.Ancho, altoHoja);
                    }
                    finally
                    {
                        c.Lienzo.Dispose();
                        c.Lienzo = LienzoNulo.Instancia;
                    }
                } while (!p.Contenido.Terminado);
            }
            return c.Pagina;
        }
    }

    /// <summary>Dónde se dibuja una hoja; Dispose la termina.</summary>
    internal interface ILienzo : IDisposable
    {
        void Rectangulo(float x, float y, float ancho, float alto, string color);
        /// <summary>Texto con la línea base en y.</summary>
        void Texto(string texto, Fuente fuente, string color, float x, float y);
        void Imagen(byte[] datos, float x, float y, float ancho, float alto);
    }

    /// <summary>Lienzo de la pasada que solo cuenta páginas.</summary>
    internal sealed class LienzoNulo : ILienzo
    {
        public static readonly LienzoNulo Instancia = new();
        public void Rectangulo(float x, float y, float ancho, float alto, string color) { }
        public void Texto(string texto, Fuente fuente, string color, float x, float y) { }
        public void Imagen(byte[] datos, float x, float y, float ancho, float alto) { }
        public void Dispose() { }
    }

    internal sealed class LienzoPdf : ILienzo
    {
        readonly XGraphics g;
        readonly Dictionary<byte[], XImage> imagenes;

        public LienzoPdf(XGraphics g, Dictionary<byte[], XImage> imagenes) { this.g = g; this.imagenes = imagenes; }

        static XBrush Pincel(string color)
        {
            var (a, r, v, b) = Colores.Componentes(color);
            return new XSolidBrush(XColor.FromArgb(a, r, v, b));
        }

        public void Rectangulo(float x, float y, float ancho, float alto, string color)
        {
            if (ancho > 0 && alto > 0) g.DrawRectangle(Pincel(color), x, y, ancho, alto);
        }

        public void Texto(string texto, Fuente fuente, string color, float x, float y)
        {
            if (texto.Length > 0) g.DrawString(texto, Fuentes.X(fuente), Pincel(color), x, y);
        }

        public void Imagen(byte[] datos, float x, float y, float ancho, float alto)
        {
            // La misma imagen (el logotipo en cada página) se incrusta una sola vez.
            if (!imagenes.TryGetValue(datos, out var img))
                imagenes[datos] = img = XImage.FromStream(new MemoryStream(datos));
            g.DrawImage(img, x, y, ancho, alto);
        }

        public void Dispose() => g.Dispose();
    }

    /// <summary>Hoja en un mapa de bits (unidades en puntos); al terminar se guarda como PNG.</summary>
    internal sealed class LienzoImagen : ILienzo
    {
        readonly System.Drawing.Bitmap bmp;
        readonly System.Drawing.Graphics g;
        readonly Dictionary<byte[], System.Drawing.Image> imagenes;
        readonly List<byte[]> paginas;
        readonly Dictionary<Fuente, System.Drawing.Font> fuentes = new();

        public LienzoImagen(float ancho, float alto, float dpi, Dictionary<byte[], System.Drawing.Image> imagenes, List<byte[]> paginas)
        {
            this.imagenes = imagenes;
            this.paginas = paginas;
            bmp = new System.Drawing.Bitmap(Math.Max(1, (int)Math.Round(ancho * dpi / 72)), Math.Max(1, (int)Math.Round(alto * dpi / 72)));
            bmp.SetResolution(dpi, dpi);
            g = System.Drawing.Graphics.FromImage(bmp);
            g.Clear(System.Drawing.Color.White);
            // Coordenadas en puntos por una transformación (libgdiplus no sitúa bien el texto con PageUnit = Point).
            g.ScaleTransform(dpi / 72f, dpi / 72f);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        }

        static System.Drawing.Color Color(string color)
        {
            var (a, r, v, b) = Colores.Componentes(color);
            return System.Drawing.Color.FromArgb(a, r, v, b);
        }

        public void Rectangulo(float x, float y, float ancho, float alto, string color)
        {
            if (ancho <= 0 || alto <= 0) return;
            using var pincel = new System.Drawing.SolidBrush(Color(color));
            g.FillRectangle(pincel, x, y, ancho, alto);
        }

        public void Texto(string texto, Fuente fuente, string color, float x, float y)
        {
            if (texto.Length == 0) return;
            if (!fuentes.TryGetValue(fuente, out var f))
            {
                var estilo = (fuente.Negrita ? System.Drawing.FontStyle.Bold : 0) | (fuente.Cursiva ? System.Drawing.FontStyle.Italic : 0);
                fuentes[fuente] = f = new System.Drawing.Font(Fuentes.Familia, fuente.Tamano, estilo, System.Drawing.GraphicsUnit.World);
            }
            // DrawString coloca la parte alta de la celda: se sube el ascenso para dejar la base en y.
            float ascenso = f.Size * f.FontFamily.GetCellAscent(f.Style) / f.FontFamily.GetEmHeight(f.Style);
            using var pincel = new System.Drawing.SolidBrush(Color(color));
            g.DrawString(texto, f, pincel, x, y - ascenso, System.Drawing.StringFormat.GenericTypographic);
        }

        public void Imagen(byte[] datos, float x, float y, float ancho, float alto)
        {
            if (!imagenes.TryGetValue(datos, out var img))
                imagenes[datos] = img = System.Drawing.Image.FromStream(new MemoryStream(datos));
            g.DrawImage(img, new System.Drawing.RectangleF(x, y, ancho, alto));
        }

        public void Dispose()
        {
            foreach (var f in fuentes.Values) f.Dispose();
            g.Dispose();
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                paginas.Add(ms.ToArray());
            }
            bmp.Dispose();
        }
    }

    internal static class Colores
    {
        /// <summary>"#RRGGBB" o "#AARRGGBB"; cualquier otra cosa se toma como negro.</summary>
        public static (int A, int R, int G, int B) Componentes(string color)
        {
            var h = (color ?? "").TrimStart('#');
            if (h.Length == 6) h = "FF" + h;
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                return (255, 0, 0, 0);
            return ((int)(v >> 24), (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255);
        }
    }

    internal readonly struct Fuente : IEquatable<Fuente>
    {
        public readonly float Tamano;
        public readonly bool Negrita, Cursiva;
        public Fuente(float tamano, bool negrita, bool cursiva) { Tamano = tamano; Negrita = negrita; Cursiva = cursiva; }
        public bool Equals(Fuente o) => Tamano == o.Tamano && Negrita == o.Negrita && Cursiva == o.Cursiva;
        public override bool Equals(object o) => o is Fuente f && Equals(f);
        public override int GetHashCode() => Tamano.GetHashCode() * 4 + (Negrita ? 2 : 0) + (Cursiva ? 1 : 0);
    }

    /// <summary>Fuentes TrueType de la máquina y medidas de texto (PDFsharp), las mismas para PDF e imágenes.</summary>
    internal static class Fuentes
    {
        /// <summary>Familias sans por orden de preferencia: normal, negrita, cursiva, negrita cursiva.</summary>
        static readonly (string Familia, string[] Ficheros)[] Candidatas =
        {
            ("Liberation Sans", new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf" }),
            ("DejaVu Sans", new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf" }),
            ("Arial", new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" }),
        };

        static readonly object cerrojo = new();
        static readonly Dictionary<Fuente, XFont> xfonts = new();
        static readonly Dictionary<(Fuente, string), float> anchos = new();
        static XGraphics medida;
        static string[] rutas;
        static string familia;

        public static string Familia { get { Preparar(); return familia; } }

        static void Preparar()
        {
            if (familia != null) return;
            var carpetas = new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) };
            var encontrados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in carpetas.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
                foreach (var f in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                    if (!encontrados.ContainsKey(Path.GetFileName(f))) encontrados[Path.GetFileName(f)] = f;
            foreach (var (nombre, ficheros) in Candidatas)
            {
                if (!encontrados.ContainsKey(ficheros[0])) continue;
                rutas = ficheros.Select(f => encontrados.TryGetValue(f, out var r) ? r : null).ToArray();
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new ResolutorFuentes();
                familia = nombre;
                return;
            }
            throw new InvalidOperationException("No se encuentra ninguna fuente TrueType para los PDF (instale fonts-liberation o fonts-dejavu-core).");
        }

        /// <summary>Fichero de la variante pedida; si falta, el normal con negrita/cursiva simuladas.</summary>
        internal static FontResolverInfo Resolver(bool negrita, bool cursiva)
        {
            Preparar();
            int i = (negrita ? 1 : 0) + (cursiva ? 2 : 0);
            if (rutas[i] != null) return new FontResolverInfo(rutas[i]);
            if (cursiva && negrita && rutas[1] != null) return new FontResolverInfo(rutas[1], false, true);
            if (cursiva && negrita && rutas[2] != null) return new FontResolverInfo(rutas[2], true, false);
            return new FontResolverInfo(rutas[0], negrita, cursiva);
        }

        public static XFont X(Fuente f)
        {
            lock (cerrojo)
            {
                Preparar();
                if (!xfonts.TryGetValue(f, out var x))
                {
                    var estilo = f.Negrita ? (f.Cursiva ? XFontStyleEx.BoldItalic : XFontStyleEx.Bold)
                                           : (f.Cursiva ? XFontStyleEx.Italic : XFontStyleEx.Regular);
                    xfonts[f] = x = new XFont(familia, f.Tamano, estilo, new XPdfFontOptions(PdfFontEncoding.Unicode));
                }
                return x;
            }
        }

        public static float Ancho(string texto, Fuente f)
        {
            if (string.IsNullOrEmpty(texto) || f.Tamano <= 0) return 0;
            lock (cerrojo)
            {
                if (anchos.TryGetValue((f, texto), out var w)) return w;
                medida ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards, null);
                if (anchos.Count > 100000) anchos.Clear();
                return anchos[(f, texto)] = (float)medida.MeasureString(texto, X(f)).Width;
            }
        }

        /// <summary>Distancia de la línea base a la parte alta de la línea.</summary>
        public static float Ascenso(Fuente f)
        {
            var m = X(f).Metrics;
            return (float)(m.Ascent * f.Tamano / m.UnitsPerEm);
        }

        /// <summary>Alto natural de línea de la fuente.</summary>
        public static float Interlinea(Fuente f) => (float)X(f).GetHeight();

    }

    /// <summary>Imágenes listas para PDFsharp, con su tamaño en píxeles.</summary>
    internal static class Imagenes
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], Tuple<byte[], int, int>> preparadas = new();

        /// <summary>
        /// PDFsharp no importa todos los PNG (los de paleta de QRCoder, por ejemplo): esos se recodifican
        /// como PNG de 32 bits con System.Drawing. Se guarda por array, así el mismo logotipo se prepara
        /// (y se incrusta) una sola vez.
        /// </summary>
        public static (byte[] Datos, int Ancho, int Alto) Preparar(byte[] datos)
        {
            var r = preparadas.GetValue(datos, d =>
            {
                try
                {
                    using var x = XImage.FromStream(new MemoryStream(d));
                    return Tuple.Create(d, x.PixelWidth, x.PixelHeight);
                }
                catch (Exception)
                {
                    using var img = System.Drawing.Image.FromStream(new MemoryStream(d));
                    using var bmp = new System.Drawing.Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = System.Drawing.Graphics.FromImage(bmp)) g.DrawImage(img, 0, 0, img.Width, img.Height);
                    using var ms = new MemoryStream();
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return Tuple.Create(ms.ToArray(), img.Width, img.Height);
                }
            });
            return (r.Item1, r.Item2, r.Item3);
        }
    }

    /// <summary>Resolutor de PDFsharp: cualquier familia se sirve con la familia sans encontrada en la máquina.</summary>
    internal sealed class ResolutorFuentes : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => Fuentes.Resolver(isBold, isItalic);

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
