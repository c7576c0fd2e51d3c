/*
 * Flattens a booking with its session, times, activity, room, instructor and client contact for
 * display.
 */
namespace Zalvolin.Models;

public class ReservaDetalle
{
    public int Id { get; set; }
    public int SesionId { get; set; }
    public int ClienteId { get; set; }
    public int ActividadId { get; set; }
    public DateTime Fecha { get; set; }
    public string HoraInicio { get; set; } = null!;
    public string HoraFin { get; set; } = null!;
    public string Actividad { get; set; } = null!;
    public string? Aula { get; set; }
    public string? Profesor { get; set; }
    public string? Cliente { get; set; }
    public string? Telefono { get; set; }
    public EstadoReserva Estado { get; set; }

    public string Franja => $"{HoraInicio}–{HoraFin}";
    /// <summary>
    /// Every state except Cancelada counts as active, so any new state value added later is treated
    /// as active as well.
    /// </summary>
    public bool EsActiva => Estado != EstadoReserva.Cancelada;
}
