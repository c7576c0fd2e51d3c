/*
 * Holds one invoice line with its quantity, unit price, discount and VAT rate, the stored base,
 * tax and total, and optional links to the enrolment, activity, product, fee or session pack it
 * comes from.
 */
namespace Zalvolin.Models;

public class FacturaLinea
{
    /// <summary>
    /// Clonar copies this value too, so a cloned line carries the source's Id and FacturaId until
    /// they are changed.
    /// </summary>
    public int Id { get; set; }
    public int FacturaId { get; set; }
    public int Orden { get; set; }

    /// <summary>Copia la línea (reparto de bonos entre varias facturas).</summary>
    public FacturaLinea Clonar() => (FacturaLinea)MemberwiseClone();

    public TipoLinea Tipo { get; set; }
    public int? MatriculaId { get; set; }
    public int? ActividadId { get; set; }
    public int? ProductoId { get; set; }

    /// <summary>Bono que paga esta línea (en vez de cobrarse).</summary>
    public int? BonoId { get; set; }

    /// <summary>
    /// Con qué tipo de bono se cubrió esta línea.
    /// </summary>
    public int? BonoTipoId { get; set; }

    public string Concepto { get; set; } = "";
    /// <summary>
    /// Defaults to one unit; Base, CuotaIva and Total are stored as given and are not recomputed
    /// here from quantity, price, discount or rate.
    /// </summary>
    public decimal Cantidad { get; set; } = 1;
    public decimal PrecioUnitario { get; set; }
    public decimal DescuentoPct { get; set; }
    public decimal TipoIva { get; set; } = 21;
    /// <summary>
    /// Defaults to empty rather than null, though the type allows null.
    /// </summary>
    public string? CausaExencion { get; set; } = "";
    public decimal Base { get; set; }
    public decimal CuotaIva { get; set; }
    public decimal Total { get; set; }

    public DateTime? PeriodoDesde { get; set; }
    public DateTime? PeriodoHasta { get; set; }
    public int? CuotaId { get; set; }
}
