/*
 * The exemption causes an invoice line at 0 % VAT can carry, with the codes and wording of the
 * AEAT's list for VERI*FACTU (OperacionExenta): E1 to E6, by article of the Spanish VAT law (LIVA).
 */
namespace Zalvolin.Domain
{
    /// <summary>
    /// Causas de exención del IVA (clave → descripción).
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public static class CausasExencion
    {
        /// <summary>Las seis causas, en su orden; las claves distinguen mayúsculas.</summary>
        public static IReadOnlyDictionary<string, string> Todas { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["E1"] = "Exenta por el artículo 20 de la Ley del IVA (operaciones interiores: enseñanza, deporte, sanidad…)",
            ["E2"] = "Exenta por el artículo 21 de la Ley del IVA (exportaciones)",
            ["E3"] = "Exenta por el artículo 22 de la Ley del IVA (operaciones asimiladas a exportaciones)",
            ["E4"] = "Exenta por los artículos 23 y 24 de la Ley del IVA (zonas francas, depósitos y regímenes aduaneros)",
            ["E5"] = "Exenta por el artículo 25 de la Ley del IVA (entregas intracomunitarias)",
            ["E6"] = "Exenta por otros motivos",
        };
    }
}
