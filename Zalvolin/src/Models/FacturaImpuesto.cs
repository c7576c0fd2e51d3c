/*
 * One row of an invoice's VAT breakdown: the base and tax amount for a single rate, with any
 * exemption cause.
 */
namespace Zalvolin.Models;

/// <summary>Desglose fiscal por tipo de IVA dentro de una factura.</summary>
public class FacturaImpuesto
{
    public decimal TipoIva { get; set; }
    public decimal Base { get; set; }
    public decimal Cuota { get; set; }
    public string CausaExencion { get; set; } = "";
}
