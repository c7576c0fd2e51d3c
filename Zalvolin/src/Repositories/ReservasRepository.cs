/*
 * Builds the weekly class grid by reading active, bookable schedule templates, overlaying the real
 * sessions stored for the date range, and repeating each template on every matching weekday. It
 * also lists bookings joined with their class and member, and counts pending ones for a day.
 * ObtenerHuecos and ObtenerHueco both go through Expandir, which can run on the caller's
 * connection and transaction. A slot with no real session yet keeps SesionId unset and zero
 * occupied places. Teacher names come from one lookup of all teachers per call.
 */
using System.Data.Common;
using System.Data.SQLite;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories;

/// <summary>
/// Acceso al cuadrante semanal de reservas: la plantilla fija de las clases está en Horarios,
/// las sesiones concretas en <see cref="Sesiones"/> y las reservas de los socios en <see cref="Reservas"/>.
/// Un hueco concreto se identifica con horario + fecha.
/// </summary>
public class ReservasRepository
{
    /// <summary>Huecos (slots) de la semana del <paramref name="desde"/>..<paramref name="hasta"/>, para el cuadrante.</summary>
    public List<Hueco> ObtenerHuecos(DateTime desde, DateTime hasta, int? actividadId = null)
    {
        using var conn = Db.Abrir();
        // Both ends are cut to midnight, so a time part in hasta cannot exclude that last day; the
        // connection lives until the method returns.
        return Expandir(conn, null, desde.Date, hasta.Date, actividadId, null);
    }

    /// <summary>Hueco único de un horario+fecha concretos (para operar sobre él).</summary>
    public Hueco? ObtenerHueco(int horarioId, DateTime fecha, SQLiteConnection? conn = null, SQLiteTransaction? tx = null)
    {
        // A given connection is reused with its transaction, so the read sees the caller's
        // uncommitted changes. It is not disposed here, so the caller keeps ownership.
        if (conn != null)
            return Expandir(conn, tx, fecha.Date, fecha.Date, null, horarioId).FirstOrDefault();
        using var c = Db.Abrir();
        return Expandir(c, null, fecha.Date, fecha.Date, null, horarioId).FirstOrDefault();
    }

    /// <summary>
    /// desde and hasta are inclusive dates. actividadId and horarioId are optional filters on the
    /// template query only.
    /// </summary>
    private static List<Hueco> Expandir(SQLiteConnection conn, SQLiteTransaction? tx, DateTime desde, DateTime hasta,
        int? actividadId, int? horarioId)
    {
        // 1) Plantilla de horarios (con su actividad y aula).
        var horarios = new List<FilaHorario>();
        string sqlH = @"SELECT h.id, h.dia_semana, h.hora_inicio, h.hora_fin, h.fecha_inicio, h.fecha_fin, COALESCE(au.nombre, h.aula) AS aula, h.capacidad,
                                  a.id AS actividad_id, a.nombre, a.color, a.Reservas_por_hora, COALESCE(h.profesor_id, a.profesor_id) AS profesor_id
                           FROM Horarios h JOIN Actividades a ON a.id = h.actividad_id
                           LEFT JOIN Aulas au ON au.id = COALESCE(h.aula_id, a.aula_id)
                           WHERE h.activo = 1 AND a.activo = 1 AND a.reservable = 1";
        // Filters are appended only when given, and their parameters are added under the same
        // conditions below, so the SQL and the parameters stay in step.
        if (actividadId != null) sqlH += " AND a.id = @a";
        if (horarioId != null) sqlH += " AND h.id = @h";
        sqlH += " ORDER BY h.dia_semana, h.hora_inicio, h.id";
        using (var cmd = Sql.Cmd(conn, sqlH, tx))
        {
            if (actividadId != null) cmd.Parameters.AddWithValue("@a", actividadId.Value);
            if (horarioId != null) cmd.Parameters.AddWithValue("@h", horarioId.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A capacity below 1 falls back to the activity's Reservas_por_hora, with a floor
                // of 1. For example, capacidad 0 and Reservas_por_hora 12 gives 12, and capacidad
                // 0 and Reservas_por_hora 0 gives 1.
                int cap = Sql.Int(r, "capacidad"); if (cap < 1) cap = Math.Max(1, Sql.Int(r, "Reservas_por_hora"));
                horarios.Add(new FilaHorario
                {
                    HorarioId = Sql.Int(r, "id"), Dia = Sql.Int(r, "dia_semana"),
                    Inicio = HorariosRepository.Hora(r, "hora_inicio"), Fin = HorariosRepository.Hora(r, "hora_fin"),
                    Desde = Sql.FechaN(r, "fecha_inicio"), Hasta = Sql.FechaN(r, "fecha_fin"),
                    Aula = Sql.Str(r, "aula"), Capacidad = cap, ActividadId = Sql.Int(r, "actividad_id"),
                    Actividad = Sql.Str(r, "nombre"), Color = Sql.Str(r, "color"),
                    ProfesorId = Sql.IntN(r, "profesor_id")
                });
            }
        }

        // 2) Sesiones reales del rango (con su plazas ocupadas = reservas no canceladas).
        var sesiones = new Dictionary<(int hor, DateTime fecha), (int id, int ocupadas, bool cancelada, int? profe)>();
        // Sessions are read for the whole range without the activity or schedule filter; only
        // those whose key matches a loaded template are used. If two rows share schedule and date,
        // the one read last overwrites the earlier one in the dictionary.
        using (var cmd = Sql.Cmd(conn, @"SELECT s.id, s.horario_id, s.fecha, s.estado, s.profesor_id,
                        (SELECT COUNT(*) FROM Reservas r WHERE r.sesion_id = s.id AND r.estado <> 'cancelada') AS ocupadas
                    FROM Sesiones s WHERE s.fecha BETWEEN @d AND @h", tx))
        {
            cmd.Parameters.AddWithValue("@d", Sql.Fecha(desde)); cmd.Parameters.AddWithValue("@h", Sql.Fecha(hasta));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                sesiones[(Sql.Int(r, "horario_id"), Sql.Fecha(r, "fecha").Date)] =
                    (Sql.Int(r, "id"), Sql.Int(r, "ocupadas"), Sql.Str(r, "estado") == "cancelada", Sql.IntN(r, "profesor_id"));
        }

        // Nombres de profesores para mostrar la persona asignada (sobre todo en las sesiones de la plantilla).
        var profes = NombresProfesores(conn, tx);

        // 3) Expandir cada horario en las fechas de sus días de la semana dentro del rango.
        var huecos = new List<Hueco>();
        // The loop includes hasta. It yields nothing when desde is after hasta.
        for (var d = desde; d <= hasta; d = d.AddDays(1))
        {
            // The weekday from Semana.DiaDe must use the same numbering as dia_semana, or no
            // template would match.
            int dow = Semana.DiaDe(d);
            foreach (var h in horarios.Where(x => x.Dia == dow))
            {
                // The template's validity window is inclusive at both ends, and a null end leaves
                // that side open.
                if (h.Desde != null && d < h.Desde.Value.Date) continue;
                if (h.Hasta != null && d > h.Hasta.Value.Date) continue;
                var hu = new Hueco
                {
                    HorarioId = h.HorarioId, Fecha = d, HoraInicio = h.Inicio, HoraFin = h.Fin,
                    Aula = h.Aula, ActividadId = h.ActividadId, Actividad = h.Actividad, Color = h.Color,
                    Capacidad = h.Capacidad, ProfesorId = h.ProfesorId
                };
                // d is always at midnight, like the .Date key stored for sessions, so the tuple
                // lookup matches.
                if (sesiones.TryGetValue((h.HorarioId, d), out var s))
                {
                    hu.SesionId = s.id; hu.Ocupadas = s.ocupadas; hu.Cancelada = s.cancelada;
                    if (s.profe != null) hu.ProfesorId = s.profe;   // una sesión real manda sobre la plantilla
                }
                // The name is set only when the id is in the teacher lookup; otherwise Profesor
                // stays unset.
                if (hu.ProfesorId != null && profes.TryGetValue(hu.ProfesorId.Value, out var nombre)) hu.Profesor = nombre;
                huecos.Add(hu);
            }
        }
        // HoraInicio is a string, so times sort as text within each date, then by activity name.
        return huecos.OrderBy(x => x.Fecha).ThenBy(x => x.HoraInicio).ThenBy(x => x.Actividad).ToList();
    }

    // id → nombre completo de los profesores (para mostrar quién imparte cada clase).
    internal static Dictionary<int, string> NombresProfesores(SQLiteConnection conn, SQLiteTransaction? tx = null)
    {
        // Each name is the trimmed, non-blank parts of nombre and apellidos joined by one space.
        // For example, "Ana" with a blank surname gives "Ana".
        var d = new Dictionary<int, string>();
        using var cmd = Sql.Cmd(conn, "SELECT id, nombre, apellidos FROM Profesores", tx);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            d[Sql.Int(r, "id")] = string.Join(" ", new[] { Sql.Str(r, "nombre"), Sql.Str(r, "apellidos") }
                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
        return d;
    }

    /// <summary>Reservas de los clientes en un rango, ya unidas con fecha/actividad/cliente/profesor.</summary>
    public List<ReservaDetalle> ObtenerReservas(DateTime desde, DateTime hasta,
        int? clienteId = null, int? actividadId = null, bool incluirCanceladas = true)
    {
        var l = new List<ReservaDetalle>();
        // The WHERE clause is built only from fixed fragments; the caller's values always go in as
        // parameters.
        string where = "s.fecha BETWEEN @d AND @h";
        if (clienteId != null) where += " AND r.cliente_id = @c";
        if (actividadId != null) where += " AND a.id = @a";
        if (!incluirCanceladas) where += " AND r.estado <> 'cancelada'";
        // The teacher is taken from the session, then the schedule, then the activity. An
        // all-blank name becomes null when it is mapped below.
        string sql = @"SELECT r.id, r.sesion_id, r.cliente_id, r.estado, s.fecha, s.hora_inicio, s.hora_fin, s.aula,
                                  a.id AS actividad_id, a.nombre AS actividad, c.apellidos, c.nombre, c.telefono1,
                                  TRIM(COALESCE(p.nombre, '') || ' ' || COALESCE(p.apellidos, '')) AS profesor
                           FROM Reservas r
                           JOIN Sesiones s ON s.id = r.sesion_id
                           JOIN Horarios h ON h.id = s.horario_id
                           JOIN Actividades a ON a.id = h.actividad_id
                           JOIN Clientes c ON c.id = r.cliente_id
                           LEFT JOIN Profesores p ON p.id = COALESCE(s.profesor_id, h.profesor_id, a.profesor_id)
                           WHERE " + where
                     + " ORDER BY s.fecha, s.hora_inicio, a.nombre, c.apellidos, c.nombre, r.id";
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, sql);
        cmd.Parameters.AddWithValue("@d", Sql.Fecha(desde.Date)); cmd.Parameters.AddWithValue("@h", Sql.Fecha(hasta.Date));
        if (clienteId != null) cmd.Parameters.AddWithValue("@c", clienteId.Value);
        if (actividadId != null) cmd.Parameters.AddWithValue("@a", actividadId.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Cliente is "apellidos, nombre" with blank parts skipped. For example, "García" and
            // "Luis" give "García, Luis", and a blank surname gives just "Luis".
            var apellidos = Sql.Str(r, "apellidos");
            var nombre = Sql.Str(r, "nombre");
            l.Add(new ReservaDetalle
            {
                Id = Sql.Int(r, "id"), SesionId = Sql.Int(r, "sesion_id"), ClienteId = Sql.Int(r, "cliente_id"),
                ActividadId = Sql.Int(r, "actividad_id"), Fecha = Sql.Fecha(r, "fecha"),
                HoraInicio = HorariosRepository.Hora(r, "hora_inicio"), HoraFin = HorariosRepository.Hora(r, "hora_fin"),
                Actividad = Sql.Str(r, "actividad"), Aula = Sql.Str(r, "aula"),
                Cliente = string.Join(", ", new[] { apellidos, nombre }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Telefono = Sql.Str(r, "telefono1"),
                Profesor = string.IsNullOrWhiteSpace(Sql.Str(r, "profesor")) ? null : Sql.Str(r, "profesor"),
                Estado = Codigo.A(Sql.Str(r, "estado"), EstadoReserva.Pendiente)
            });
        }
        return l;
    }

    /// <summary>Citas pendientes de atender (confirmadas o pendientes) para una fecha.</summary>
    public int ContarCitasPorAtender(DateTime dia)
    {
        using var conn = Db.Abrir();
        // Only bookings in 'pendiente' or 'confirmada' state on sessions dated exactly that day
        // are counted.
        return Convert.ToInt32(Sql.Escalar(conn, null,
            @"SELECT COUNT(*) FROM Reservas r JOIN Sesiones s ON s.id = r.sesion_id
                    WHERE s.fecha = @d AND r.estado IN ('pendiente','confirmada')", ("@d", Sql.Fecha(dia.Date))));
    }

    // Forma interna del horario plano, para expandir la plantilla asignando el aula efectiva
    // (la del horario o, en su defecto, la de la actividad).
    private sealed class FilaHorario
    {
        /// <summary>
        /// Capacidad already holds the fallback value from the reader. Inicio and Fin are time
        /// strings as returned by HorariosRepository.Hora.
        /// </summary>
        public int HorarioId, Dia, ActividadId, Capacidad;
        public int? ProfesorId;
        public string Inicio = "", Fin = "", Aula = "", Actividad = "", Color = "";
        public DateTime? Desde, Hasta;
    }
}
