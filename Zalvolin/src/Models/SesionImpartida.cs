/*
 * Models a session actually taught and the per-instructor totals built from such sessions for pay
 * settlement. Minutos comes from LiquidacionProfesores.Minutos over the stored start and end
 * strings. Hours are that figure divided by 60 and rounded to two decimals. ResumenProfesor keeps
 * its own summed Minutos, so its hours are rounded once on the total rather than per session.
 */
using Zalvolin.Domain;

namespace Zalvolin.Models;

/// <summary>
/// Una clase de verdad (no una plaza): el día en que un profesor dio un horario, hubiera habido
/// reservas o no. Es la materia prima de la liquidación de precio/hora.
/// </summary>
public class SesionImpartida
{
    public int HorarioId { get; set; }
    public int? SesionId { get; set; }
    public DateTime Fecha { get; set; }
    public string HoraInicio { get; set; } = null!;
    public string HoraFin { get; set; } = null!;
    public int ActividadId { get; set; }
    public string? Actividad { get; set; }
    public string? Aula { get; set; }

    public int? ProfesorId { get; set; }
    public string? Profesor { get; set; }

    /// <summary>La lleva otra persona en sustitución del monitor habitual.</summary>
    public bool Sustitucion { get; set; }

    public int Asistentes { get; set; }

    public int Minutos => LiquidacionProfesores.Minutos(HoraInicio, HoraFin);
    /// <summary>
    /// Example: 50 minutes gives 0.83 hours and 45 minutes gives 0.75; the value is recomputed on
    /// every read.
    /// </summary>
    public decimal Horas => Math.Round(Minutos / 60m, 2, MidpointRounding.AwayFromZero);
    public string Franja => $"{HoraInicio}–{HoraFin}";
}

/// <summary>Lo que lleva un monitor, ya sumado y con su importe, para el listado y el resumen.</summary>
public class ResumenProfesor
{
    public int? ProfesorId { get; set; }
    public string? Profesor { get; set; }
    public string? Nif { get; set; }

    public int Sesiones { get; set; }
    /// <summary>
    /// Three 50-minute sessions sum to 150 minutes and 2.50 hours, whereas adding each session's
    /// rounded 0.83 would give 2.49.
    /// </summary>
    public int Minutos { get; set; }

    public TipoTarifa TipoTarifa { get; set; }
    /// <summary>
    /// A null rate or Manual pay leaves TextoTarifa empty, following the same rule as Profesor.
    /// </summary>
    public decimal? Tarifa { get; set; }

    /// <summary>null en tarifa manual.</summary>
    public decimal? Importe { get; set; }

    public decimal Horas => Math.Round(Minutos / 60m, 2, MidpointRounding.AwayFromZero);

    public string TextoTarifa => TipoTarifa == TipoTarifa.Manual || Tarifa is null
        ? ""
        : Tarifa.Value.ToString("N2") + (TipoTarifa == TipoTarifa.Hora ? " / hora" : " / sesión");

    /// <summary>Si ya hay liquidación escrita para el periodo.</summary>
    public string? Liquidado { get; set; }
}
