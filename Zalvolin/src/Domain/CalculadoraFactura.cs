/*
 * The one place where invoice amounts are worked out. A line's base is quantity × unit price less
 * its discount, rounded to the cent; its VAT is the rounded base × rate, rounded again; its total
 * is the sum of both. The VAT breakdown groups the lines by rate and exemption cause and adds up
 * their bases and VAT, and the header totals are the sums of that breakdown, so header, lines and
 * breakdown always agree to the cent. A fee (Cuota) is priced with the same rule as a one-unit line.
 */
using Zalvolin.Models;

namespace Zalvolin.Domain
{
    /// <summary>
    /// Cálculo de importes de factura: líneas, desglose de IVA y totales.
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public static class CalculadoraFactura
    {
        /// <summary>Redondeo a céntimo, con los medios céntimos hacia fuera del cero (0,005 → 0,01).</summary>
        public static decimal Redondear(decimal importe) => Math.Round(importe, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Recalcula en la factura la base, la cuota y el total de cada línea, el desglose de IVA
        /// (una fila por tipo y causa de exención, del tipo mayor al menor) y los totales de cabecera.
        /// </summary>
        public static void Calcular(Factura f)
        {
            foreach (var l in f.Lineas)
                CalcularLinea(l);

            // Example: 2 × 10,00 at 21 % and 1 × 5,00 at 10 % give 20,00 + 4,20 and 5,00 + 0,50;
            // the header is base 25,00, VAT 4,70 and total 29,70.
            f.Impuestos = f.Lineas
                .GroupBy(l => (l.TipoIva, Causa: (l.CausaExencion ?? "").Trim()))
                .Select(g => new FacturaImpuesto
                {
                    TipoIva = g.Key.TipoIva,
                    CausaExencion = g.Key.Causa,
                    Base = g.Sum(l => l.Base),
                    Cuota = g.Sum(l => l.CuotaIva),
                })
                .OrderByDescending(i => i.TipoIva)
                .ThenBy(i => i.CausaExencion, StringComparer.Ordinal)
                .ToList();

            f.BaseImponible = f.Impuestos.Sum(i => i.Base);
            f.CuotaIva = f.Impuestos.Sum(i => i.Cuota);
            f.Total = f.BaseImponible + f.CuotaIva;
        }

        private static void CalcularLinea(FacturaLinea l)
        {
            l.Base = Redondear(l.Cantidad * l.PrecioUnitario * (1 - l.DescuentoPct / 100m));
            l.CuotaIva = Redondear(l.Base * l.TipoIva / 100m);
            l.Total = l.Base + l.CuotaIva;
        }

        /// <summary>
        /// Problemas de una línea que impiden guardarla o emitirla; vacío si está bien.
        /// Las cantidades y precios negativos se admiten (abonos y rectificativas).
        /// </summary>
        public static IEnumerable<string> Validar(FacturaLinea l)
        {
            var errores = new List<string>();
            string quien = string.IsNullOrWhiteSpace(l.Concepto) ? "Línea sin concepto" : $"«{l.Concepto.Trim()}»";
            if (string.IsNullOrWhiteSpace(l.Concepto))
                errores.Add("Hay una línea sin concepto.");
            if (l.Cantidad == 0)
                errores.Add($"{quien}: la cantidad no puede ser 0.");
            if (l.DescuentoPct < 0 || l.DescuentoPct > 100)
                errores.Add($"{quien}: el descuento debe estar entre 0 y 100 %.");
            if (l.TipoIva < 0 || l.TipoIva > 100)
                errores.Add($"{quien}: el tipo de IVA debe estar entre 0 y 100 %.");

            string causa = (l.CausaExencion ?? "").Trim();
            if (causa.Length > 0)
            {
                if (!CausasExencion.Todas.ContainsKey(causa))
                    errores.Add($"{quien}: la causa de exención «{causa}» no existe (E1 a E6).");
                else if (l.TipoIva != 0)
                    errores.Add($"{quien}: una línea exenta ({causa}) no puede llevar IVA.");
            }
            return errores;
        }

        /// <summary>
        /// Total con IVA de una cuota, redondeado a céntimo: la misma cuenta que su línea de factura
        /// (base con el descuento, redondeada; IVA sobre esa base, redondeado; y la suma).
        /// </summary>
        public static decimal TotalCuota(Cuota q)
        {
            var baseImponible = Redondear(q.Precio * (1 - q.DescuentoPct / 100m));
            return baseImponible + Redondear(baseImponible * q.TipoIva / 100m);
        }
    }
}
