/*
 * Converts between euro amounts and the whole cents the database stores. Rounding to the cent is
 * half away from zero, as on an invoice: 0.005 becomes 1 cent and -0.005 becomes -1 cent.
 */
namespace Zalvolin.Domain
{
    /// <summary>
    /// Importes en euros ↔ céntimos enteros.
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public static class Dinero
    {
        /// <summary>Euros de una cantidad en céntimos: 1234 → 12,34.</summary>
        public static decimal DeCentimos(long centimos) => centimos / 100m;

        /// <summary>Céntimos de un importe en euros, redondeado al céntimo: 12,345 → 1235.</summary>
        public static long ACentimos(decimal euros)
            => (long)Math.Round(euros * 100m, 0, MidpointRounding.AwayFromZero);
    }
}
