/*
 * Defines a recurring weekly time slot for an activity, optionally bounded by start and end dates
 * and tied to a room and usual instructor.
 */
namespace Zalvolin.Models;

/// <summary>
/// Una franja horaria semanal en la que se imparte una actividad.
/// </summary>
public class Horario
{
    public int Id { get; set; }
    public int ActividadId { get; set; }

    /// <summary>1=lunes … 7=domingo.</summary>
    public int DiaSemana { get; set; }

    /// <summary>"HH:mm".</summary>
    public string HoraInicio { get; set; } = null!;

    /// <summary>"HH:mm".</summary>
    public string HoraFin { get; set; } = null!;

    /// <summary>Si no es null, el horario solo es válido a partir de esta fecha.</summary>
    public DateTime? FechaInicio { get; set; }

    /// <summary>Si no es null, el horario solo es válido hasta esta fecha.</summary>
    public DateTime? FechaFin { get; set; }

    /// <summary>Aula en que se imparte, en texto libre.</summary>
    public string? Aula { get; set; }

    /// <summary>Aula en que se imparte.</summary>
    public int? AulaId { get; set; }

    /// <summary>Profesor habitual que la imparte.</summary>
    public int? ProfesorId { get; set; }
    /// <summary>
    /// Display name of the instructor, carried alongside ProfesorId.
    /// </summary>
    public string? Profesor { get; set; }

    public bool Activo { get; set; } = true;
    /// <summary>
    /// Nullable, so a slot may have no capacity of its own set.
    /// </summary>
    public int? Capacidad { get; set; }

    /// <summary>
    /// Joins the two times with an en dash, e.g. 09:00–10:00; the strings are used as stored, with
    /// no validation here.
    /// </summary>
    public string Franja => $"{HoraInicio}–{HoraFin}";
}
