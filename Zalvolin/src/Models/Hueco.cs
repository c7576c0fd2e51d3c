/*
 * A concrete dated session of a weekly slot, with its capacity and current bookings, where
 * SesionId is nullable.
 */
namespace Zalvolin.Models;

/// <summary>
/// Plaza concreta: una sesión real con sus reservas y plazas.
/// </summary>
public class Hueco
{
    public int HorarioId { get; set; }
    public int? SesionId { get; set; }
    public DateTime Fecha { get; set; }
    public string HoraInicio { get; set; } = null!;
    public string HoraFin { get; set; } = null!;
    public string? Aula { get; set; }
    public int ActividadId { get; set; }
    public string Actividad { get; set; } = null!;
    public string? Color { get; set; }
    public int? ProfesorId { get; set; }
    public string? Profesor { get; set; }
    public int Capacidad { get; set; }
    public int Ocupadas { get; set; }
    public bool Cancelada { get; set; }

    /// <summary>
    /// With capacity 10 and 12 occupied, Libres is 0 and Completo is true; a capacity of 0 always
    /// reads as full.
    /// </summary>
    public int Libres => Math.Max(0, Capacidad - Ocupadas);
    public bool Completo => Ocupadas >= Capacidad;
    public string Franja => $"{HoraInicio}–{HoraFin}";
}
