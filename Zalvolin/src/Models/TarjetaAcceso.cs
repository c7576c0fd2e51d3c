/*
 * A proximity card linked to a client by ClienteId, with issue and optional withdrawal dates.
 * Estado shows Activa or De baja from the Activa flag alone, whatever Baja holds.
 */
namespace Zalvolin.Models;

/// <summary>
/// Tarjeta de proximidad asociada a un cliente (vía de entrada a las instalaciones).
/// </summary>
public class TarjetaAcceso
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public string Codigo { get; set; } = null!;
    public string? Etiqueta { get; set; }
    public DateTime Alta { get; set; }
    public DateTime? Baja { get; set; }
    public string? MotivoBaja { get; set; }
    public bool Activa { get; set; } = true;

    public string? Cliente { get; set; }
    public string Estado => Activa ? "Activa" : "De baja";
}
