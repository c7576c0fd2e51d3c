/*
 * Converts a PNG or JPG into a one-bit-per-pixel bitmap for a thermal ticket printer. DePng
 * shrinks the image onto a white canvas and computes each pixel's luminance. DeLuminancia turns
 * that luminance into black bits, either by a fixed threshold or by error diffusion. MapaBits
 * holds the packed rows, most significant bit first with a set bit meaning black, and offers
 * single-pixel reads and hexadecimal dumps.
 */
using System;
using System.IO;
using System.Text;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure.Llaveros;

namespace Zalvolin.Services
{
    /// <summary>
    /// Mapa de bits de una imagen en blanco y negro, para imprimirla en tickets.
    /// Cada fila se completa hasta byte entero; los bits de relleno quedan en blanco.
    /// </summary>
    public sealed class MapaBits
    {
        /// <summary>
        /// Default pixel limits that DePng fits the image into; it only reduces an image, never
        /// enlarges it.
        /// </summary>
        public const int AnchoMaximoTicket = 384;
        public const int AltoMaximoTicket = 160;

        public int Ancho { get; }
        public int Alto { get; }
        public int BytesFila { get; }
        public byte[] Datos { get; }

        public MapaBits(int ancho, int alto, byte[] datos)
        {
            if (ancho < 1 || alto < 1) throw new ArgumentOutOfRangeException(nameof(ancho), "La imagen no puede estar vacía.");
            // Rows are rounded up to whole bytes: ancho 10 gives (10 + 7) / 8 = 2 bytes, with the
            // last 6 bits of each row left as padding.
            BytesFila = (ancho + 7) / 8;
            if (datos == null || datos.Length != BytesFila * alto) throw new ArgumentException("Los datos no coinciden con el tamaño.", nameof(datos));
            Ancho = ancho;
            Alto = alto;
            Datos = datos;
        }

        public bool Negro(int x, int y)
        {
            // Reads byte x >> 3 of row y, at bit 7 − (x & 7). For x = 10 that is byte 1 of the row
            // with mask 0x80 >> 2 = 0x20.
            return (Datos[y * BytesFila + (x >> 3)] & (0x80 >> (x & 7))) != 0;
        }

        /// <summary>Las filas pedidas, en hexadecimal mayúscula.</summary>
        public string Hexadecimal(int desde, int filas)
        {
            var sb = new StringBuilder(filas * BytesFila * 2);
            // Covers rows desde to desde + filas − 1 as one contiguous run of Datos, two uppercase
            // hex digits per byte, with no separator between rows.
            int ultimo = (desde + filas) * BytesFila;
            for (int i = desde * BytesFila; i < ultimo; i++) sb.Append(Datos[i].ToString("X2"));
            return sb.ToString();
        }

        public string Hexadecimal()
        {
            var sb = new StringBuilder(Datos.Length * 2);
            foreach (byte b in Datos) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Pasa la luminancia de la imagen a blanco y negro.
        /// <para>
        /// Si no se indica el tramado (<c>null</c>), se decide por la propia imagen: solo se
        /// aplica cuando tiene muchos grises.
        /// </para>
        /// </summary>
        public static MapaBits DeLuminancia(byte[] luminancia, int ancho, int alto, bool? tramado = null, int umbral = 128)
        {
            if (luminancia == null || ancho < 1 || alto < 1 || luminancia.Length != ancho * alto)
                throw new ArgumentException("La luminancia no coincide con el tamaño de la imagen.", nameof(luminancia));

            // An explicit tramado value wins; only null lets TieneMuchosGrises decide.
            bool conTramado = tramado ?? TieneMuchosGrises(luminancia);
            int bytesFila = (ancho + 7) / 8;
            var datos = new byte[bytesFila * alto];

            if (!conTramado)
            {
                // Plain threshold: a pixel strictly below umbral becomes black, so with the
                // default 128 a value of 127 is black and 128 is white.
                for (int y = 0; y < alto; y++)
                    for (int x = 0; x < ancho; x++)
                        if (luminancia[y * ancho + x] < umbral)
                            datos[y * bytesFila + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                return new MapaBits(ancho, alto, datos);
            }

            // Floyd-Steinberg: el error sobrante de cada píxel lo reparte entre sus vecinos.
            var t = new float[ancho * alto];
            // Floats are needed because diffused error accumulates and can push a value below 0 or
            // above 255 before that pixel is reached.
            for (int i = 0; i < t.Length; i++) t[i] = luminancia[i];

            for (int y = 0; y < alto; y++)
            {
                for (int x = 0; x < ancho; x++)
                {
                    int i = y * ancho + x;
                    float viejo = t[i];
                    bool negro = viejo < umbral;
                    float nuevo = negro ? 0f : 255f;
                    if (negro) datos[y * bytesFila + (x >> 3)] |= (byte)(0x80 >> (x & 7));

                    // Error only flows right and down, to pixels the raster scan has not yet
                    // visited. A pixel of 100 turns black with error 100, so its right neighbour
                    // gains 43.75, which pushes it towards white.
                    float error = viejo - nuevo;
                    if (x + 1 < ancho) t[i + 1] += error * 7f / 16f;
                    if (y + 1 < alto)
                    {
                        if (x > 0) t[i + ancho - 1] += error * 3f / 16f;
                        t[i + ancho] += error * 5f / 16f;
                        if (x + 1 < ancho) t[i + ancho + 1] += error * 1f / 16f;
                    }
                }
            }
            return new MapaBits(ancho, alto, datos);
        }

        /// <summary>Hay gris si más del 12 % de los píxeles andan entre ambos extremos.</summary>
        private static bool TieneMuchosGrises(byte[] luminancia)
        {
            int grises = 0;
            foreach (byte l in luminancia) if (l > 48 && l < 208) grises++;
            // Counts values from 49 to 207, and the products are widened to long so large images
            // cannot overflow. With 1000 pixels, 121 greys gives 12100 > 12000 and turns dithering
            // on, while 120 greys does not.
            return grises * 100L > luminancia.Length * 12L;
        }

        /// <summary>
        /// Pasa un PNG o JPG a mapa de bits para la impresora térmica, reduciéndolo hasta el área
        /// imprimible. La imagen se dibuja sobre superficie blanca y se lee la luminancia del
        /// mapa resultante.
        /// </summary>
        public static MapaBits DePng(byte[] imagen, int anchoMax = AnchoMaximoTicket, int altoMax = AltoMaximoTicket, bool? tramado = null)
        {
            if (imagen == null || imagen.Length == 0) throw new ArgumentException("No hay imagen.", nameof(imagen));

            using (var raw = new MemoryStream(imagen))
            using (System.Drawing.Image original = System.Drawing.Image.FromStream(raw))
            {
                // Encaja en el área sin estirarla y sin ampliarla.
                double escala = Math.Min(1d, Math.Min(
                    (double)anchoMax / original.Width, (double)altoMax / original.Height));
                // The scale is the tighter of the two ratios, capped at 1. A 768×200 image into
                // 384×160 gives min(0.5, 0.8) = 0.5, so 384×100. Rounding never lets a side drop
                // below one pixel.
                int ancho = Math.Max(1, (int)Math.Round(original.Width * escala));
                int alto = Math.Max(1, (int)Math.Round(original.Height * escala));

                using (var lienzo = new System.Drawing.Bitmap(ancho, alto, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (System.Drawing.Graphics dibujo = System.Drawing.Graphics.FromImage(lienzo))
                    {
                        // Clearing to white before drawing means transparent areas of the source
                        // are composited onto white and read as white.
                        dibujo.Clear(System.Drawing.Color.White);
                        dibujo.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        dibujo.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        dibujo.DrawImage(original, new System.Drawing.Rectangle(0, 0, ancho, alto));
                    }

                    var luminancia = new byte[ancho * alto];
                    for (int y = 0; y < alto; y++)
                        for (int x = 0; x < ancho; x++)
                        {
                            System.Drawing.Color c = lienzo.GetPixel(x, y);
                            // Weighted sum of red, green and blue in thousandths, truncated by
                            // integer division; pure white gives 255 and pure black 0.
                            luminancia[y * ancho + x] = (byte)((299 * c.R + 587 * c.G + 114 * c.B) / 1000);
                        }
                    return DeLuminancia(luminancia, ancho, alto, tramado);
                }
            }
        }
    }
}
