/*
 * Carries optional invoice search criteria, where each null field is an unset criterion and Desde
 * and Hasta bound a date range.
 */
namespace Zalvolin.Models;

/// <summary>Criterios para buscar facturas en el listado.</summary>
public class FiltroFacturas
{
    public string? Texto { get; set; }
    public EstadoFactura? Estado { get; set; }
    public EstadoCobro? EstadoCobro { get; set; }
    public bool SoloPendientesDeCobro { get; set; }
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    public int? ClienteId { get; set; }
    public string? SerieCodigo { get; set; }
}
