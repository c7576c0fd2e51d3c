/*
 * Records a supplier expense whose base, VAT and total are stored independently of each other. It
 * defaults to today's date, a rate of 21 and already paid.
 */
namespace Zalvolin.Models;

/// <summary>
/// Gasto o factura de proveedor (cuentas por pagar).
/// </summary>
public class Gasto
{
    public int Id { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Today;
    public string? Proveedor { get; set; }
    public string? ProveedorNif { get; set; }
    public string? NumeroFactura { get; set; }
    public string? Concepto { get; set; }
    public string? Categoria { get; set; }
    public decimal TipoIva { get; set; } = 21;
    public decimal Base { get; set; }
    public decimal CuotaIva { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// New expenses start as paid, so an unpaid one has to be marked explicitly.
    /// </summary>
    public bool Pagado { get; set; } = true;
    public string? Notas { get; set; }
}
