/*
 * Keeps one logo for the centre in a single fixed row of Centro_Logotipo and prepares it for
 * ticket printing. Saving first normalises the source with System.Drawing: it decodes the image,
 * shrinks it to at most AnchoMaximo pixels wide, redraws it on a transparent 32-bit canvas and
 * encodes it as PNG. Only then is the row written, replacing any previous logo. Reading comes in a
 * strict version and a tolerant version; the ticket path uses the tolerant one behind the logo
 * switch, so a read error leaves the ticket without a logo instead of stopping it.
 */
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services;

/// <summary>
/// Logotipo del centro para los tickets ESC/POS.
///
/// Solo hay <b>uno</b> y no se versiona: guardar un logo nuevo pisa al anterior.
/// Se guarda en la tabla <c>Centro_Logotipo</c>.
/// </summary>
public static class LogotipoCentroService
{
    /// <summary>Ancho máximo en píxeles del logotipo normalizado.</summary>
    public const int AnchoMaximo = 600;

    /// <summary>Para no analizar ni guardar lo que no es un logo (una foto enorme, por ejemplo).</summary>
    public const long TamanoMaximoOrigen = 15L * 1024 * 1024;

    /// <summary>El logotipo guardado (PNG), o <c>null</c> si no hay ninguno.</summary>
    public static byte[]? Obtener()
    {
        // Always reads row id 1; a missing row or a non-blob value gives null through the cast.
        using var db = Db.Abrir();
        return Sql.Escalar(db, null, "SELECT imagen FROM Centro_Logotipo WHERE id = 1") as byte[];
    }

    /// <summary>¿Hay logotipo guardado?</summary>
    public static bool Existe() => Obtener() is not null;

    /// <summary>
    /// Lectura TOLERANTE de la imagen: nadie debe quedarse sin imprimir un ticket porque falle la lectura del logo.
    /// Si no se puede leer, se escribe en el log y se devuelve <c>null</c> --> ticket impreso sin logotipo.
    /// </summary>
    public static byte[]? ObtenerOpcional()
    {
        // Every exception is logged and swallowed here, unlike Obtener, which lets read errors
        // reach the caller.
        try { return Obtener(); }
        catch (Exception ex) { Logger.Escribir("No se pudo leer el logotipo del centro: " + ex.Message); return null; }
    }

    /// <summary>Logotipo para un ticket: respeta el interruptor del logotipo y un fallo de lectura
    /// NUNCA impide imprimir el ticket.</summary>
    public static byte[]? ParaTicket(Zalvolin.Infrastructure.OpcionesTicket op)
        => TicketEscPos.LogotipoActivo(op) ? ObtenerOpcional() : null;

    /// <summary>
    /// Reduce la imagen original al ancho máximo, la convierte a PNG y la guarda.
    /// Devuelve los bytes normalizados (PNG).
    /// </summary>
    public static byte[] Guardar(byte[] origen)
    {
        // Normalising before opening the database means an invalid image throws before anything is
        // written.
        byte[] png = Normalizar(origen, out int ancho, out int alto);
        using var db = Db.Abrir();
        // INSERT OR REPLACE on id 1 overwrites the previous logo, together with its stored size
        // and update time.
        Sql.Ejecutar(db, null,
            "INSERT OR REPLACE INTO Centro_Logotipo(id, imagen, ancho, alto, actualizado) VALUES (1, @i, @a, @h, datetime('now','localtime'))",
            ("@i", png), ("@a", ancho), ("@h", alto));
        return png;
    }

    /// <summary>Carga la imagen de un fichero y la guarda normalizada. Lanza ReglaNegocioException si el fichero no es una imagen.</summary>
    public static byte[] GuardarDesdeArchivo(string ruta)
    {
        // Missing paths are rejected with a business-rule message instead of a file exception.
        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
            throw new ReglaNegocioException("No se encuentra el archivo de la imagen.");
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(ruta).Length > TamanoMaximoOrigen)
            throw new ReglaNegocioException("La imagen es demasiado grande (máximo 15 MB). Elija una más pequeña.");
        return Guardar(File.ReadAllBytes(ruta));
    }

    /// <summary>Quita el logotipo: los tickets salen solo con texto.</summary>
    public static void Quitar()
    {
        // Deleting a row that does not exist is harmless, so this can be called when there is no
        // logo.
        using var db = Db.Abrir();
        Sql.Ejecutar(db, null, "DELETE FROM Centro_Logotipo WHERE id = 1");
    }

    // --------------------------------------------------------- procesado ---

    /// <summary>
    /// Imagen original --> PNG reducido al ancho máximo.
    /// Decodifica con System.Drawing (formato de origen JPEG/PNG/BMP...); si no es imagen
    /// reconocible lanza ReglaNegocioException.
    /// </summary>
    public static byte[] Normalizar(byte[] origen, out int ancho, out int alto, int anchoMax = AnchoMaximo)
    {
        // An empty or null array is rejected before any decoding is attempted.
        if (origen is null || origen.Length == 0)
            throw new ReglaNegocioException("No se ha indicado ninguna imagen.");

        using MemoryStream entrada = new(origen);
        // The input stream stays open until the method ends, because GDI+ needs it for as long as
        // the decoded image is in use.
        Image original;
        // Decoding failures from GDI+ (invalid data, unknown format) are turned into a single
        // readable business-rule message.
        try { original = Image.FromStream(entrada); }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or ExternalException)
        {
            throw new ReglaNegocioException("El archivo no es una imagen válida. Use un PNG, JPG o BMP.");
        }

        using (original)
        {
            if (original.Width <= 0 || original.Height <= 0)
                throw new ReglaNegocioException("La imagen está vacía.");

            // The factor never exceeds 1, so images are only shrunk: 1200×300 becomes 600×150, and
            // 400×100 keeps its size.
            double f = Math.Min(1.0, (double)anchoMax / original.Width);
            ancho = Math.Max(1, (int)Math.Round(original.Width * f));
            // Math.Max keeps very thin images from collapsing: 6000×4 gives a factor of 0.1 and a
            // height of 0.4, which would round to 0 and is raised to 1.
            alto = Math.Max(1, (int)Math.Round(original.Height * f));

            using Bitmap lienzo = new(ancho, alto, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(lienzo))
            {
                // Starting from transparent keeps the source's alpha channel in the resized PNG.
                g.Clear(Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                // Drawing into the full target rectangle does the scaling; the high-quality
                // settings above affect only how it is resampled.
                g.DrawImage(original, new Rectangle(0, 0, ancho, alto));
            }

            using MemoryStream salida = new();
            lienzo.Save(salida, ImageFormat.Png);
            // ToArray copies the encoded bytes, so the result remains valid after the stream is
            // disposed.
            return salida.ToArray();
        }
    }

    /// <summary>Tamaño en píxeles de un PNG guardado.</summary>
    public static Size Dimensiones(byte[] png)
    {
        using MemoryStream ms = new(png);
        using Image img = Image.FromStream(ms);
        // Decodes the whole image just to read its size; bytes that are not an image make
        // Image.FromStream throw.
        return img.Size;
    }
}
