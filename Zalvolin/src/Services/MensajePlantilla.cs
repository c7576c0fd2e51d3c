/*
 * Carries a message built from a template: subject, body, the amount it quotes if any, and whether
 * it is commercial.
 */
namespace Zalvolin.Services;

/// <summary>Un mensaje compuesto a partir de una plantilla, listo para enviar.</summary>
public sealed class MensajePlantilla
{
    public PlantillaMensaje Plantilla { get; set; }

    public string? Asunto { get; set; }

    public string? Cuerpo { get; set; }

    /// <summary>El importe que cita el mensaje, si cita alguno.</summary>
    public decimal? Importe { get; set; }

    /// <summary>Es una comunicación comercial.</summary>
    public bool Comercial { get; set; }
}
