/*
 * Represents one generated fee for a period of an enrolment, with its price, discount, VAT rate
 * and state. FacturaLineaId links it to the invoice line that billed it, and ClienteNombre is
 * carried for display.
 */
namespace Zalvolin.Models;

/// <summary>
/// Una cuota generada de una matrícula para un periodo determinado.
/// </summary>
public class Cuota
{
    public int Id { get; set; }
    public int MatriculaId { get; set; }
    public int ClienteId { get; set; }
    public int ActividadId { get; set; }
    public DateTime PeriodoDesde { get; set; }
    public DateTime PeriodoHasta { get; set; }
    public string Concepto { get; set; } = null!;
    public decimal Precio { get; set; }
    public decimal DescuentoPct { get; set; }
    public decimal TipoIva { get; set; }
    public EstadoCuota Estado { get; set; }
    public int? FacturaLineaId { get; set; }
    public string? ClienteNombre { get; set; }

    /// <summary>Campo de trabajo: si la línea está marcada para facturar.</summary>
    public bool Seleccionada { get; set; }
}
