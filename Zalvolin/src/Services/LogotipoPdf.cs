/*
 * Checks that stored logo bytes decode as an image, and if they do, places them in a QuestPDF
 * column scaled to fit a bounded box. Bytes that fail to decode are treated as no logo, so a bad
 * stored image never reaches the document.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Zalvolin.Services
{
    /// <summary>
    /// Logotipo del centro para los documentos PDF.
    /// </summary>
    public static class LogotipoPdf
    {
        /// <summary>
        /// Default box for Poner, in PDF points. Both limits cap the logo, and FitArea scales it to
        /// whichever is tighter while keeping its proportions.
        /// </summary>
        public const float AnchoMaximo = 150f;   // ~53 mm
        public const float AltoMaximo = 55f;     // ~19 mm

        public static byte[] Obtener()
        {
            return Validar(LogotipoCentroService.ObtenerOpcional());
        }

        /// <summary>
        /// Decodes the bytes with image data validation on and returns the same array untouched.
        /// Null input, empty input and any decoding exception all yield null, and the exception is
        /// swallowed.
        /// </summary>
        public static byte[] Validar(byte[] logotipo)
        {
            if (logotipo == null || logotipo.Length == 0) return null;

            try
            {
                using (var ms = new MemoryStream(logotipo))
                using (Image.FromStream(ms, false, true))
                    return logotipo;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Encaja el logotipo en el espacio reservado conservando su relación: 
        /// nunca lo recorta ni distorsiona. Si no hay logotipo, no escribe nada y el
        /// documento se genera como hasta ahora.
        /// </summary>
        public static void Poner(ColumnDescriptor columna, byte[] logotipo,
            float ancho = AnchoMaximo, float alto = AltoMaximo)
        {
            logotipo = Validar(logotipo);
            if (logotipo == null) return;

            columna.Item()
                .PaddingBottom(4)
                .MaxWidth(ancho)
                .MaxHeight(alto)
                .Image(logotipo)
                .FitArea();
        }
    }
}
