/*
 * Formats amounts and percentages with Spanish separators from one fixed NumberFormatInfo, so the
 * output does not depend on the machine's culture.
 */
using System.Globalization;

namespace Zalvolin.Controls
{
    /// <summary>Formato euro español compartido por los formularios con cuadro de resumen.</summary>
    public static class FormatoEuro
    {
        /// <summary>
        /// Dot for thousands and comma for decimals: Euros(1234.5) gives "1.234,50 €".
        /// </summary>
        private static readonly NumberFormatInfo Nfi = new NumberFormatInfo
        {
            NumberGroupSeparator = ".",
            NumberDecimalSeparator = ",",
            NumberGroupSizes = new[] { 3 },
            NegativeSign = "-",
        };

        public static string Euros(decimal v) => v.ToString("N2", Nfi) + " €";

        public static string EurosSinDecimales(decimal v) => v.ToString("N0", Nfi) + " €";

        public static string Porcentaje(decimal v, int decimales = 1) => v.ToString("N" + decimales, Nfi) + " %";

        /// <summary>
        /// Only positive values get a plus. Zero has no sign, and negatives keep the format's
        /// minus: -3.5 gives "-3,5 %".
        /// </summary>
        public static string PorcentajeConSigno(decimal v, int decimales = 1) =>
            (v > 0 ? "+" : "") + Porcentaje(v, decimales);
    }
}
