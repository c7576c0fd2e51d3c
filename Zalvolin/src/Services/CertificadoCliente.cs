/*
 * Holds one customer's fees paid in a year as report columns and string rows, plus the numeric
 * total and its display text; the class computes nothing itself.
 */
namespace Zalvolin.Services;

/// <summary>
/// Certificado de cuotas abonadas por un cliente en un ejercicio.
/// </summary>
public sealed class CertificadoCliente
{
    public string Titulo { get; set; }
    public int Anio { get; set; }
    public int ClienteId { get; set; }
    public string? ClienteNombre { get; set; }
    public string? ClienteNif { get; set; }
    public string Texto { get; set; }
    public List<InformeColumna> Columnas { get; } = new();
    public List<string[]> Filas { get; } = new();
    public decimal Total { get; set; }
    public string TotalTexto { get; set; }
    public string Nota { get; set; }
}
