/*
 * Works out the change for a cash payment at the till. The amount handed over is read from what
 * the cashier types (Spanish or plain decimal format, with or without a euro sign); a blank field
 * means the exact amount was handed over. Amounts are rounded to the cent before comparing.
 */
using System.Globalization;

namespace Zalvolin.Domain
{
    /// <summary>
    /// Resultado de un cobro en efectivo: lo entregado, el cambio que hay que devolver y lo que
    /// falta si no llega.
    /// </summary>
    public sealed class ResultadoCambio
    {
        /// <summary>Lo entregado, redondeado al céntimo; null si se entregó el importe justo sin teclearlo.</summary>
        public decimal? Entregado { get; init; }

        /// <summary>Lo que hay que devolver (0 si no llega o es justo).</summary>
        public decimal Cambio { get; init; }

        /// <summary>Lo que falta hasta el total (0 si llega).</summary>
        public decimal Falta { get; init; }

        /// <summary>Si lo entregado cubre el total.</summary>
        public bool Suficiente => Falta == 0m;
    }

    /// <summary>
    /// Cálculo del cambio en la caja.
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public static class CalculoCambio
    {
        private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

        /// <summary>Billetes de las teclas rápidas, de menor a mayor.</summary>
        public static IReadOnlyList<decimal> BilletesRapidos { get; } = new[] { 5m, 10m, 20m, 50m, 100m };

        /// <summary>
        /// Lee el importe entregado. Vacío es válido y da null (importe justo). Admite "20", "20,5",
        /// "1.234,56", "20.50" y el símbolo €; un texto que no es importe, o uno negativo, da false.
        /// </summary>
        public static bool TryLeerImporte(string? texto, out decimal? importe)
        {
            importe = null;
            if (string.IsNullOrWhiteSpace(texto)) return true;

            string t = texto.Replace("€", "").Replace(" ", "").Replace("\u00A0", "").Trim();
            if (t.Length == 0) return false;

            // With a comma present the text is Spanish ("1.234,56"); with only a dot and at most
            // two decimals after it ("20.50") the dot is the decimal point; otherwise the dots
            // group thousands ("1.000").
            decimal valor;
            bool ok;
            int punto = t.LastIndexOf('.');
            if (t.IndexOf(',') < 0 && punto >= 0 && t.Length - punto - 1 <= 2 && t.IndexOf('.') == punto)
                ok = decimal.TryParse(t, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out valor);
            else
                ok = decimal.TryParse(t, NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign, Es, out valor);

            if (!ok || valor < 0) return false;
            importe = CalculadoraFactura.Redondear(valor);
            return true;
        }

        /// <summary>Suma un billete a lo ya entregado (nada entregado cuenta como 0).</summary>
        public static decimal SumarBillete(decimal? actual, decimal billete) => (actual ?? 0m) + billete;

        /// <summary>
        /// Cambio de un total con lo entregado. Sin importe entregado (null) se da por pagado justo:
        /// suficiente y sin cambio. Ej.: total 18,50 y 20 entregados → cambio 1,50; 15 → faltan 3,50.
        /// </summary>
        public static ResultadoCambio Calcular(decimal total, decimal? entregado)
        {
            total = CalculadoraFactura.Redondear(total);
            if (entregado is null) return new ResultadoCambio { Entregado = null, Cambio = 0m, Falta = 0m };

            decimal dado = CalculadoraFactura.Redondear(entregado.Value);
            return new ResultadoCambio
            {
                Entregado = dado,
                Cambio = Math.Max(0m, dado - total),
                Falta = Math.Max(0m, total - dado),
            };
        }
    }
}
