/*
 * Records one attempt to email an invoice, linked by FacturaId: recipient, subject, time, whether
 * it succeeded, the error text and an optional user.
 */
namespace Zalvolin.Models;

/// <summary>Un envío por correo de una factura y su resultado.</summary>
public class EnvioFactura
{
    public int Id { get; set; }
    public int FacturaId { get; set; }
    public DateTime FechaHora { get; set; }
    public string? Destinatario { get; set; }
    public string? Asunto { get; set; }
    public bool Correcto { get; set; }
    public string? Error { get; set; }
    public int? UsuarioId { get; set; }
}
