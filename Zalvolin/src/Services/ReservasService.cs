/*
 * Serves the agenda screens: reads of slots and bookings go straight to ReservasRepository, while
 * OfertasDelDia and SepararCitas sort those results against a reference time. Every write method
 * first requires a write licence, then opens its own connection and Serializable transaction. The
 * repository re-reads the slot inside that transaction, and the write inserts the Sesiones row
 * from its Horarios template on first use with INSERT OR IGNORE. Each write then commits and
 * raises the static Cambiado event. "Past" is decided the same way everywhere: an earlier date, or
 * today with an end time at or before the current "HH:mm".
 */
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Agenda: huecos disponibles y reservas de sesión.
///
/// Alta de reserva (verificada en tx Serializable): que la franja admita reservas ese día; que la fecha
/// no sea pasada (hoy solo si aún no ha acabado la sesión); que la sesión no esté cancelada; que el cliente
/// exista y esté de alta; que no esté llena y que el cliente no tenga ya una reserva viva allí; y aprovecha
/// la misma transacción para materializar la Sesion perezosa con hora_inicio/hora_fin/aula del horario.
///
/// Cambios de estado: confirmar, asistió, faltó, cancelar. También anular la sesión entera
/// (todas sus reservas que no lo estén ya) o reabrir una anulada.
/// </summary>
public class ReservasService
{
    /// <summary>
    /// The same repository instance is shared with callers through Repositorio.
    /// </summary>
    private readonly ReservasRepository _repo;
    public ReservasRepository Repositorio => _repo;

    /// <summary>
    /// Static, so it fires for changes made through any instance. It is raised only after a
    /// successful commit, so subscribers that re-query see the new data.
    /// </summary>
    public static event Action? Cambiado;

    /// <summary>
    /// With no repository passed, each service builds its own.
    /// </summary>
    public ReservasService(ReservasRepository? repo = null) => _repo = repo ?? new ReservasRepository();

    public List<Hueco> Huecos(DateTime desde, DateTime hasta, int? actividadId = null)
        => _repo.ObtenerHuecos(desde, hasta, actividadId);

    /// <summary>
    /// Cancelled bookings are included unless the caller passes false.
    /// </summary>
    public List<ReservaDetalle> Reservas(DateTime desde, DateTime hasta, int? clienteId = null,
        int? actividadId = null, bool incluirCanceladas = true)
        => _repo.ObtenerReservas(desde, hasta, clienteId, actividadId, incluirCanceladas);

    /// <summary>Número de citas del día que quedan por atender.</summary>
    public int CitasPorAtender(DateTime dia) => _repo.ContarCitasPorAtender(dia);

    /// <summary>
    /// Lo que el cliente ve al elegir cuándo ir: todos los huecos de <paramref name="fecha"/>
    /// (o de la actividad concreta), aunque ya esté reservado o no quepa; marca cada uno con si puede pedirlo
    /// y, si no, el motivo: ya reservada, sesión anulada, ya pasada, fuera del horario del centro o completa.
    /// </summary>
    public List<OfertaCita> OfertasDelDia(DateTime fecha, int clienteId, HorarioCentro? horario = null,
        int? actividadId = null, DateTime? ahora = null)
    {
        // The optional ahora lets a caller fix the reference moment; otherwise the local clock is
        // used.
        var t = ahora ?? DateTime.Now;
        fecha = fecha.Date;
        var huecos = _repo.ObtenerHuecos(fecha, fecha, actividadId);
        // Holds the session ids of this client's non-cancelled bookings that day. A booking the
        // client cancelled therefore does not block that slot.
        var suyas = new HashSet<int>(
            _repo.ObtenerReservas(fecha, fecha, clienteId, actividadId, incluirCanceladas: false).Select(r => r.SesionId));
        // Zero-padded 24-hour text, so ordinal comparison follows clock order: "09:30" sorts
        // before "10:00".
        var hora = t.ToString("HH:mm");
        var resultado = new List<OfertaCita>();
        foreach (var h in huecos)
        {
            var o = new OfertaCita { Hueco = h };
            // Without a horario the centre-hours check is skipped. A non-null result is the reason
            // text that is shown to the user.
            var fuera = horario?.MotivoFueraDeHorario(fecha, h.HoraInicio, h.HoraFin);
            o.FueraDeHorario = fuera != null;
            // A slot whose session row does not exist yet has no SesionId and so cannot already be
            // booked.
            o.YaReservada = h.SesionId != null && suyas.Contains(h.SesionId.Value);

            // Orden: suya > anulada > pasada > fuera de horario > llena.
            if (o.YaReservada) o.Motivo = "Ya tiene cita";
            else if (h.Cancelada) o.Motivo = "Sesión anulada";
            else if (fecha < t.Date || (fecha == t.Date && string.CompareOrdinal(h.HoraFin, hora) <= 0))
                o.Motivo = "Ya ha pasado";
            else if (o.FueraDeHorario) o.Motivo = fuera;
            else if (h.Completo) o.Motivo = $"Completa ({h.Ocupadas}/{h.Capacidad})";

            // For example, a slot today ending at "10:00" checked at 10:00 compares equal, so it
            // gets "Ya ha pasado" and is not available.
            o.Disponible = o.Motivo == null;
            resultado.Add(o);
        }
        return resultado;
    }

    /// <summary>Citas del cliente, de pasado y de futuro, incluidas las canceladas.</summary>
    public List<ReservaDetalle> CitasDeCliente(int clienteId, DateTime? ahora = null)
    {
        // The window runs from 30 years back to 5 years ahead of today, so in practice it covers
        // every booking the client has.
        var hoy = (ahora ?? DateTime.Now).Date;
        return _repo.ObtenerReservas(hoy.AddYears(-30), hoy.AddYears(5), clienteId, null, true);
    }

    /// <summary>
    /// Separa las citas en <b>próximas</b> (sesión a partir de hoy y, si es de hoy, aún no terminada) y
    /// <b>pasadas</b> (el resto). Las próximas van de la más cercana a la más lejana; las pasadas, de la
    /// más reciente a la más antigua.
    /// </summary>
    public static (List<ReservaDetalle> proximas, List<ReservaDetalle> pasadas) SepararCitas(
        IEnumerable<ReservaDetalle> citas, DateTime ahora)
    {
        var hoy = ahora.Date;
        var hora = ahora.ToString("HH:mm");
        // A null sequence yields two empty lists.
        var todas = (citas ?? Enumerable.Empty<ReservaDetalle>()).ToList();
        // Por is true for upcoming bookings. A session ending exactly at the current minute counts
        // as past, which matches OfertasDelDia and Reservar.
        bool Por(ReservaDetalle r) => r.Fecha.Date > hoy
            || (r.Fecha.Date == hoy && string.CompareOrdinal(r.HoraFin, hora) > 0);

        // HoraInicio and then Id break ties, so bookings on the same date keep a fixed order.
        var proximas = todas.Where(r => Por(r)).OrderBy(r => r.Fecha)
            .ThenBy(r => r.HoraInicio).ThenBy(r => r.Id).ToList();
        var pasadas = todas.Where(r => !Por(r)).OrderByDescending(r => r.Fecha)
            .ThenByDescending(r => r.HoraInicio).ThenByDescending(r => r.Id).ToList();
        return (proximas, pasadas);
    }

    /// <summary>Reserva la sesión de la franja en esa fecha (creándola si no existe) y devuelve el id de la reserva.</summary>
    public int Reservar(int horarioId, DateTime fecha, int clienteId, DateTime? ahora = null)
    {
        LicenciaService.ExigirEscritura("reservar");
        var t = ahora ?? DateTime.Now;
        fecha = fecha.Date;
        using var conn = Db.Abrir();
        // Serializable keeps the capacity and duplicate checks and the insert atomic against
        // concurrent bookings for the same session.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        // The repository reads through the same connection and transaction, so its occupancy
        // figures are the ones this transaction sees.
        var hueco = _repo.ObtenerHueco(horarioId, fecha, conn, tx) ?? throw new ReglaNegocioException(
            "Esa franja no admite reservas ese día (actividad no reservable o inactiva, franja inactiva o fuera de vigencia).");
        // The checks run in this order, which decides which message the user gets when several
        // apply.
        if (fecha < t.Date)
            throw new ReglaNegocioException("No se puede reservar en una fecha pasada.");
        // A session that has started but not ended can still be booked: at 18:30, one ending
        // "19:00" is accepted and one ending "18:00" is rejected.
        if (fecha == t.Date && string.CompareOrdinal(hueco.HoraFin, t.ToString("HH:mm")) <= 0)
            throw new ReglaNegocioException("La sesión de las " + hueco.HoraInicio + " ya ha terminado.");
        if (hueco.Cancelada)
            throw new ReglaNegocioException("La sesión está cancelada.");

        // A null result means no client row exists; activo 0 means the client is de baja.
        var estadoCliente = Sql.Escalar(conn, tx, "SELECT activo FROM Clientes WHERE id=@c", ("@c", clienteId));
        if (estadoCliente == null)
            throw new ReglaNegocioException("El cliente no existe.");
        if (Convert.ToInt32(estadoCliente) == 0)
            throw new ReglaNegocioException("El cliente está de baja.");
        if (hueco.Completo)
            throw new ReglaNegocioException($"Sesión completa ({hueco.Ocupadas}/{hueco.Capacidad}).");

        // Materializar la sesión perezosamente.
        Sql.Ejecutar(conn, tx, @"INSERT OR IGNORE INTO Sesiones (horario_id, fecha, hora_inicio, hora_fin, aula)
                    SELECT id, @f, hora_inicio, hora_fin, aula FROM Horarios WHERE id=@h",
            ("@f", Sql.Fecha(fecha)), ("@h", horarioId));
        // When the session row already existed the insert did nothing, so the id is looked up by
        // horario and date instead of taken from the insert.
        int sesionId = Convert.ToInt32(Sql.Escalar(conn, tx, "SELECT id FROM Sesiones WHERE horario_id=@h AND fecha=@f",
            ("@h", horarioId), ("@f", Sql.Fecha(fecha))));

        // ¿Ya tiene reserva (viva) en esa sesión?
        if (Convert.ToInt64(Sql.Escalar(conn, tx,
                "SELECT COUNT(*) FROM Reservas WHERE sesion_id=@s AND cliente_id=@c AND estado<>'cancelada'",
                ("@s", sesionId), ("@c", clienteId))) > 0)
            throw new ReglaNegocioException("El cliente ya tiene una reserva en esa sesión.");

        // The insert and last_insert_rowid run in one command. New bookings start as 'pendiente',
        // stamped with the same moment t used for the date checks.
        int reservaId = Convert.ToInt32(Sql.Escalar(conn, tx,
            "INSERT INTO Reservas (sesion_id, cliente_id, fecha_reserva, estado) VALUES (@s, @c, @fr, 'pendiente'); SELECT last_insert_rowid();",
            ("@s", sesionId), ("@c", clienteId), ("@fr", Sql.FechaHora(t))));

        // Any exception before this point disposes the transaction uncommitted, which also undoes
        // the session row inserted above.
        tx.Commit();
        Cambiado?.Invoke();
        return reservaId;
    }

    /// <summary>Cambia el estado de una reserva. No se marca asistencia de sesiones futuras, y una reserva
    /// cancelada solo se reactiva si la sesión no está cancelada, hay sitio y el cliente no tiene otra viva.</summary>
    public void CambiarEstado(int reservaId, EstadoReserva nuevo, DateTime? ahora = null)
    {
        LicenciaService.ExigirEscritura("modificar reservas");
        var hoy = (ahora ?? DateTime.Now).Date;
        using var conn = Db.Abrir();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        // Booking and session state are read together through the join.
        string estadoActual; int sesionId, clienteId; DateTime fecha; string estadoSesion;
        using (var cmd = Sql.Cmd(conn, @"SELECT r.estado, r.sesion_id, r.cliente_id, s.fecha, s.estado AS estado_sesion
                                                 FROM Reservas r JOIN Sesiones s ON s.id = r.sesion_id WHERE r.id=@id", tx))
        {
            cmd.Parameters.AddWithValue("@id", reservaId);
            using var r = cmd.ExecuteReader();
            // The reader is closed when this block ends, before the connection runs any further
            // commands.
            if (!r.Read()) throw new ReglaNegocioException("La reserva no existe.");
            estadoActual = Sql.Str(r, "estado");
            sesionId = Sql.Int(r, "sesion_id");
            clienteId = Sql.Int(r, "cliente_id");
            fecha = Sql.Fecha(r, "fecha").Date;
            estadoSesion = Sql.Str(r, "estado_sesion");
        }

        // The stored text for the requested state, compared with what the row holds now.
        var estadoNuevo = Codigo.De(nuevo);
        // Returns without committing and without raising Cambiado.
        if (estadoActual == estadoNuevo) return; // ya estaba así: nada que hacer.

        // Only dates after today are blocked, so today's sessions can be marked before they
        // finish.
        if ((nuevo == EstadoReserva.Asistio || nuevo == EstadoReserva.Falto) && fecha > hoy)
            throw new ReglaNegocioException("No se puede marcar asistencia de una sesión futura.");

        // A cancelled booking takes no place, so bringing it back to any live state repeats the
        // session, capacity and duplicate checks that Reservar makes.
        if (estadoActual == "cancelada" && nuevo != EstadoReserva.Cancelada)
        {
            if (estadoSesion == "cancelada")
                throw new ReglaNegocioException("La sesión está cancelada.");
            int horarioId = Convert.ToInt32(Sql.Escalar(conn, tx, "SELECT horario_id FROM Sesiones WHERE id=@s", ("@s", sesionId)));
            // If the slot no longer accepts bookings, the hueco is null and the capacity check is
            // skipped.
            var hueco = _repo.ObtenerHueco(horarioId, fecha, conn, tx);
            if (hueco is { Completo: true })
                throw new ReglaNegocioException($"No se puede reabrir: la sesión está completa ({hueco.Ocupadas}/{hueco.Capacidad}).");
            // The booking being reopened is still 'cancelada' here, so it does not count itself as
            // a duplicate.
            if (Convert.ToInt64(Sql.Escalar(conn, tx,
                    "SELECT COUNT(*) FROM Reservas WHERE sesion_id=@s AND cliente_id=@c AND estado<>'cancelada'",
                    ("@s", sesionId), ("@c", clienteId))) > 0)
                throw new ReglaNegocioException("El cliente ya tiene otra reserva viva en esa sesión.");
        }

        // Any other change, such as from asistio back to pendiente, is written without further
        // checks.
        Sql.Ejecutar(conn, tx, "UPDATE Reservas SET estado=@e WHERE id=@id", ("@e", estadoNuevo), ("@id", reservaId));
        tx.Commit();
        Cambiado?.Invoke();
    }

    /// <summary>
    /// The default arm covers Pendiente and any value not listed.
    /// </summary>
    public static string TextoEstado(EstadoReserva e) => e switch
    {
        EstadoReserva.Confirmada => "Confirmada",
        EstadoReserva.Asistio => "Asistió",
        EstadoReserva.Falto => "Faltó",
        EstadoReserva.Cancelada => "Cancelada",
        _ => "Pendiente",
    };

    /// <summary>
    /// Both use the current clock, since no ahora is passed on.
    /// </summary>
    public void Confirmar(int reservaId) => CambiarEstado(reservaId, EstadoReserva.Confirmada);
    public void Cancelar(int reservaId) => CambiarEstado(reservaId, EstadoReserva.Cancelada);

    /// <summary>
    /// Anula la sesión entera: todas sus reservas que aún no estaban canceladas pasan a 'cancelada'
    /// y la sesión queda cancelada. Devuelve el nº de reservas que se han anulado.
    /// </summary>
    public int CancelarSesion(int horarioId, DateTime fecha)
    {
        LicenciaService.ExigirEscritura("cancelar sesiones");
        fecha = fecha.Date;
        int canceladas;
        using var conn = Db.Abrir();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        // Refuses slots that do not take bookings that day, before any row is created.
        if (_repo.ObtenerHueco(horarioId, fecha, conn, tx) == null)
            throw new ReglaNegocioException("Esa franja no tiene sesión ese día.");

        // The session row is created if needed, so the cancelled state can be stored even for a
        // day that had no bookings.
        Sql.Ejecutar(conn, tx, @"INSERT OR IGNORE INTO Sesiones (horario_id, fecha, hora_inicio, hora_fin, aula)
                    SELECT id, @f, hora_inicio, hora_fin, aula FROM Horarios WHERE id=@h",
            ("@f", Sql.Fecha(fecha)), ("@h", horarioId));
        int sesionId = Convert.ToInt32(Sql.Escalar(conn, tx, "SELECT id FROM Sesiones WHERE horario_id=@h AND fecha=@f",
            ("@h", horarioId), ("@f", Sql.Fecha(fecha))));

        // Counted inside the same transaction just before the update, so the returned number
        // matches the rows changed. It is zero when there were no live bookings.
        canceladas = Convert.ToInt32(Sql.Escalar(conn, tx,
            "SELECT COUNT(*) FROM Reservas WHERE sesion_id=@s AND estado<>'cancelada'", ("@s", sesionId)));
        Sql.Ejecutar(conn, tx, "UPDATE Reservas SET estado='cancelada' WHERE sesion_id=@s AND estado<>'cancelada'", ("@s", sesionId));
        // Runs even if the session was already cancelled.
        Sql.Ejecutar(conn, tx, "UPDATE Sesiones SET estado='cancelada' WHERE id=@s", ("@s", sesionId));

        tx.Commit();
        Cambiado?.Invoke();
        return canceladas;
    }

    /// <summary>
    /// Cambia el profesor de UNA sesión concreta (materializándola si todavía no existía, igual que Reservar) sin tocar ni el
    /// horario ni los demás días. Si el profesor es null o coincide con el de la franja/actividad, se guarda null.
    /// </summary>
    public void AsignarProfesorSesion(int horarioId, DateTime fecha, int? profesorId)
    {
        LicenciaService.ExigirEscritura("cambiar el profesor de una sesión");
        fecha = fecha.Date;
        using var conn = Db.Abrir();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        if (_repo.ObtenerHueco(horarioId, fecha, conn, tx) == null)
            throw new ReglaNegocioException("Esa franja no tiene sesión ese día.");
        if (profesorId != null)
        {
            // Same existence and activo checks that Reservar applies to clients.
            var activo = Sql.Escalar(conn, tx, "SELECT activo FROM Profesores WHERE id=@p", ("@p", profesorId.Value));
            if (activo == null)
                throw new ReglaNegocioException("El profesor no existe.");
            if (Convert.ToInt32(activo) == 0)
                throw new ReglaNegocioException("El profesor está de baja.");
        }

        // El profesor por defecto: el de la franja o, si esta lo deja vacío, el de su actividad.
        var porDefecto = Sql.Escalar(conn, tx,
            "SELECT COALESCE(h.profesor_id, a.profesor_id) FROM Horarios h JOIN Actividades a ON a.id = h.actividad_id\r\n                                                      WHERE h.id=@h",
            ("@h", horarioId));
        // DBNull when neither the franja nor its actividad sets a profesor. Null when the join
        // finds no row.
        int? deNomina = porDefecto == null || porDefecto == DBNull.Value ? null : Convert.ToInt32(porDefecto);

        // The following UPDATE is keyed on horario and date, so it would change nothing if the
        // session row did not exist yet.
        Sql.Ejecutar(conn, tx, @"INSERT OR IGNORE INTO Sesiones (horario_id, fecha, hora_inicio, hora_fin, aula)
                    SELECT id, @f, hora_inicio, hora_fin, aula FROM Horarios WHERE id=@h",
            ("@f", Sql.Fecha(fecha)), ("@h", horarioId));
        // With a default of 4: passing 4 stores null and passing 7 stores 7. Null stays null, so
        // the session keeps following the default.
        Sql.Ejecutar(conn, tx, "UPDATE Sesiones SET profesor_id=@p WHERE horario_id=@h AND fecha=@f",
            ("@p", (object?)(profesorId == deNomina ? null : profesorId))!, ("@h", horarioId), ("@f", Sql.Fecha(fecha)));

        tx.Commit();
        Cambiado?.Invoke();
    }

    /// <summary>Reabre una sesión anulada (vuelve a 'programada'). No recupera las reservas: siguen 'cancelada'.</summary>
    public void ReabrirSesion(int horarioId, DateTime fecha)
    {
        // Runs without a transaction and without a slot check.
        LicenciaService.ExigirEscritura("reabrir sesiones");
        using var conn = Db.Abrir();
        // Only a session that is currently 'cancelada' matches. Otherwise nothing changes, but
        // Cambiado still fires.
        Sql.Ejecutar(conn, null, "UPDATE Sesiones SET estado='programada' WHERE horario_id=@h AND fecha=@f AND estado='cancelada'",
            ("@h", horarioId), ("@f", Sql.Fecha(fecha.Date)));
        Cambiado?.Invoke();
    }
}
