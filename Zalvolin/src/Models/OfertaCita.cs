/*
 * Wraps a concrete session offered to a client, with whether a place is free, the reason when not,
 * and flags for an existing booking or a time outside the client's usual schedule.
 */
namespace Zalvolin.Models;

/// <summary>
/// Un hueco real que se ofrece a un cliente y su disponibilidad.
/// </summary>
public class OfertaCita
{
    /// <summary>
    /// Initialised with null! and so must be assigned before use.
    /// </summary>
    public Hueco Hueco { get; set; } = null!;

    /// <summary>¿Queda una plaza libre en este hueco?</summary>
    public bool Disponible { get; set; }

    /// <summary>Cuando no hay sitio: por qué. Null si hay plaza.</summary>
    public string? Motivo { get; set; }

    /// <summary>Ya tenía reserva en este hueco.</summary>
    public bool YaReservada { get; set; }

    /// <summary>Cae fuera de su horario habitual.</summary>
    public bool FueraDeHorario { get; set; }
}
