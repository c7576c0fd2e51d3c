/*
 * A room with a name, an optional capacity, notes and an active flag.
 */
namespace Zalvolin.Models;

/// <summary>
/// Sala del centro en la que se imparten las actividades.
/// </summary>
public class Aula
{
    public int Id { get; set; }

    /// <summary>
    /// ToString returns this value, so it is the text a room shows in any dropdown.
    /// </summary>
    public string? Nombre { get; set; }

    /// <summary>Personas que caben. Sin valor, la sala no tiene medida registrada.</summary>
    public int? Aforo { get; set; }

    public string? Notas { get; set; }

    public bool Activa { get; set; } = true;

    // Lo que se ve en cualquier desplegable en el que se elige
    public override string ToString() => Nombre!;
}
