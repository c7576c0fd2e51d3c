/*
 * Records a collection or refund against an invoice, with its method, reference, optional
 * remittance link and reconciliation state.
 */
namespace Zalvolin.Models;

/// <summary>Cobro o devolución asociada a una factura.</summary>
public class Pago
{
    public int Id { get; set; }
    public int FacturaId { get; set; }
    /// <summary>
    /// Defaults to today's date with no time part.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Today;
    public TipoPago Tipo { get; set; }
    /// <summary>
    /// Stored unsigned; ImporteNeto adds the sign, so a refund of 30 counts as -30, and every type
    /// other than Cobro is negated.
    /// </summary>
    public decimal Importe { get; set; }
    public FormaPago Metodo { get; set; }
    public string? Referencia { get; set; }
    public int? RemesaId { get; set; }
    public bool Conciliado { get; set; }
    public DateTime? ConciliacionFecha { get; set; }
    public int? UsuarioId { get; set; }
    public string? Notas { get; set; }

    /// <summary>Importe con signo (negativo para devoluciones).</summary>
    public decimal ImporteNeto => Tipo == TipoPago.Cobro ? Importe : -Importe;
}
