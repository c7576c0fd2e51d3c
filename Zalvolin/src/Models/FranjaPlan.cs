/*
 * One active weekly slot of an active activity as the timetable plan sees it: day, times, the
 * dates it is valid between, and the teacher and room that actually give it (the slot's own or,
 * when it leaves them empty, the activity's). Used to find clashes between slots.
 */
namespace Zalvolin.Models;

/// <summary>Una franja del plan semanal del centro, con el profesor y el aula efectivos.</summary>
public class FranjaPlan
{
    public int Id { get; set; }
    public int ActividadId { get; set; }

    /// <summary>0=lunes … 6=domingo, como <see cref="Zalvolin.Domain.Semana"/>.</summary>
    public int DiaSemana { get; set; }

    /// <summary>"HH:mm".</summary>
    public string HoraInicio { get; set; } = null!;

    /// <summary>"HH:mm".</summary>
    public string HoraFin { get; set; } = null!;

    /// <summary>Vigente desde esta fecha; null si no tiene inicio.</summary>
    public DateTime? Desde { get; set; }

    /// <summary>Vigente hasta esta fecha; null si no tiene fin.</summary>
    public DateTime? Hasta { get; set; }

    public int? ProfesorId { get; set; }
    public int? AulaId { get; set; }

    /// <summary>«Yoga (lunes 10:00–11:00)», para los avisos.</summary>
    public string Descripcion { get; set; } = "";
}
