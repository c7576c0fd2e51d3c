/*
 * Keeps the local side of the sync with the course platform in SQLite: which activity points to
 * which course, which enrolments the app wants there, which it has already made, and a log of
 * every sync action. Each public method opens its own connection with Db.Abrir and closes it on
 * return. The private overloads that take a connection let LeerEstado gather everything on a
 * single connection. LeerEstado sets the wanted enrolments from Matriculas beside the managed ones
 * from Moodle_Matriculas. GuardarMatricula and BorrarMatricula record what was done, and Registrar
 * logs it. Anonymised clients stay pending through Clientes.moodle_user_id until
 * MarcarAnonimizadoEnMoodle clears it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using Zalvolin.Infrastructure;

namespace Zalvolin.Repositories;

public class MoodleRepository
{
    /// <summary>
    /// These are the state values stored in Moodle_Matriculas.estado, and AlumnosActivos counts
    /// only rows holding EstadoActiva.
    /// </summary>
    public const string EstadoActiva = "activa";
    public const string EstadoSuspendida = "suspendida";

    /// <summary>
    /// Dates go to SQLite as yyyy-MM-dd text in the invariant culture. Year, month and day are
    /// fixed-width and most significant first, so the plain text comparisons in the queries follow
    /// date order.
    /// </summary>
    private static string Hoy(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// This is the signed-in user written to the log. With no user (UserId 0 or less) the column
    /// gets NULL rather than 0.
    /// </summary>
    private static object Usuario() => Session.UserId > 0 ? (object)Session.UserId : DBNull.Value;


    /// <summary>
    /// Lists every activity with its linked course, if any, and the number of enrolments that still
    /// count today: state 'activa' and either no end date or an end date on or after today, so an
    /// enrolment still counts on its last day. Active activities come first, then the rest by name,
    /// ignoring case.
    /// </summary>
    public List<ActividadMoodle> Actividades(DateTime hoy)
    {
        var lista = new List<ActividadMoodle>();
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn,
            @"SELECT a.id, a.nombre, a.activo, a.moodle_curso_id, a.moodle_curso_nombre,
                                                   (SELECT COUNT(*) FROM Matriculas m WHERE m.actividad_id = a.id AND m.estado = 'activa'
                                                       AND (m.fecha_hasta IS NULL OR m.fecha_hasta >= @hoy)) AS matriculas
                                            FROM Actividades a ORDER BY a.activo DESC, a.nombre COLLATE NOCASE");
        cmd.Parameters.AddWithValue("@hoy", Hoy(hoy));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(new ActividadMoodle
            {
                ActividadId = Sql.Int(r, "id"), Actividad = Sql.Str(r, "nombre"), Activa = Sql.Int(r, "activo") != 0,
                CursoId = Sql.IntN(r, "moodle_curso_id"), Curso = Sql.Str(r, "moodle_curso_nombre"),
                Matriculas = Sql.Int(r, "matriculas")
            });
        }
        return lista;
    }

    /// <summary>Enlaza (o desenlaza, con <paramref name="cursoId"/> a null) una actividad con un curso de Moodle.</summary>
    public bool EnlazarCurso(int actividadId, int? cursoId, string nombreCurso)
    {
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn,
            "UPDATE Actividades SET moodle_curso_id = @c, moodle_curso_nombre = @n WHERE id = @id");
        // A null cursoId unlinks the activity: both the course id and the name become NULL, and
        // nombreCurso is ignored in that case.
        cmd.Parameters.AddWithValue("@c", cursoId.HasValue ? (object)cursoId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@n", cursoId.HasValue ? Sql.Nulo(nombreCurso) : DBNull.Value);
        cmd.Parameters.AddWithValue("@id", actividadId);
        // Returns false when no activity has that id.
        return cmd.ExecuteNonQuery() > 0;
    }


    /// <summary>
    /// ¿Hay alguna actividad enlazada a curso? Si no, sincronizar no tiene nada que
    /// hacer y hacerlo crearía en Moodel usuarios que allí no entrarían en ningún curso.
    /// </summary>
    public bool HayActividadesEnlazadas()
    {
        using var conn = Db.Abrir();
        return Convert.ToInt64(Sql.Escalar(conn, null,
            "SELECT COUNT(*) FROM Actividades WHERE moodle_curso_id IS NOT NULL")) > 0;
    }


    /// <summary>
    /// Cómo debe quedar la matricula en Moodel. Sin <paramref name="clienteId"/>
    /// las cuentas de TODO el sistema (un sincronizado completo); con él, solo las de
    /// ese cliente, para reconciliar al momento sus cambios de matrícula.
    /// </summary>
    public EstadoLocalMoodle LeerEstado(DateTime hoy, int? clienteId = null)
    {
        // All reads share one connection. The per-client filter applies to wanted enrolments,
        // managed enrolments and overdue debt, but AlumnosActivos, ProfesoresEnCurso and the
        // course names always cover the whole system.
        var estado = new EstadoLocalMoodle();
        string filtro = clienteId.HasValue ? " AND m.cliente_id = @cli" : "";

        using var conn = Db.Abrir();

        // Wanted enrolments are those that are active, not ended before today, and in an activity
        // linked to a course. Rows come per enrolment, so a client enrolled in two activities
        // linked to the same course yields two rows for that client and course.
        using (var cmd = Sql.Cmd(conn,
            @"SELECT m.cliente_id, a.moodle_curso_id, a.moodle_curso_nombre, m.fecha_desde, m.fecha_hasta
                                                 FROM Matriculas m JOIN Actividades a ON a.id = m.actividad_id
                                                 WHERE a.moodle_curso_id IS NOT NULL AND m.estado = 'activa'
                                                   AND (m.fecha_hasta IS NULL OR m.fecha_hasta >= @hoy)" + filtro + @"
                                                 ORDER BY m.cliente_id, a.moodle_curso_id"))
        {
            cmd.Parameters.AddWithValue("@hoy", Hoy(hoy));
            if (clienteId.HasValue) cmd.Parameters.AddWithValue("@cli", clienteId.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                estado.Deseadas.Add(new MatriculaDeseadaMoodle
                {
                    ClienteId = Sql.Int(r, "cliente_id"), CursoId = Sql.Int(r, "moodle_curso_id"),
                    Curso = Sql.Str(r, "moodle_curso_nombre"),
                    Desde = Sql.FechaN(r, "fecha_desde"), Hasta = Sql.FechaN(r, "fecha_hasta")
                });
        }

        // The managed enrolments use the same client filter as the wanted ones, so in a partial
        // run both sides cover only that client.
        estado.Gestionadas  = Gestionadas(conn, clienteId);
        estado.AlumnosActivos = AlumnosActivos(conn);
        estado.ProfesoresEnCurso = MoodleProfesoresRepository.ProfesoresEnCurso(conn);

        // Builds course names keyed by course id. If several activities link the same course under
        // different names, DISTINCT keeps each pair and the last row read overwrites the
        // dictionary entry.
        using (var cmd = Sql.Cmd(conn,
            "SELECT DISTINCT moodle_curso_id, moodle_curso_nombre FROM Actividades WHERE moodle_curso_id IS NOT NULL"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) estado.NombresCurso[Sql.Int(r, "moodle_curso_id")] = Sql.Str(r, "moodle_curso_nombre");

        // Finds clients with an issued invoice still owing money (pendiente_cent above zero) whose
        // due date is before today. A due date equal to today does not count yet, and an invoice
        // with no due date never counts.
        using (var cmd = Sql.Cmd(conn,
            @"SELECT DISTINCT cliente_id FROM v_facturas_estado
                                                 WHERE estado = 'emitida' AND pendiente_cent > 0
                                                   AND fecha_vencimiento IS NOT NULL AND fecha_vencimiento < @hoy" + (clienteId.HasValue ? " AND cliente_id = @cli" : "")))
        {
            cmd.Parameters.AddWithValue("@hoy", Hoy(hoy));
            if (clienteId.HasValue) cmd.Parameters.AddWithValue("@cli", clienteId.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read()) estado.ConDeudaVencida.Add(Sql.Int(r, "cliente_id"));
        }

        // Solo los clientes que interesan a Moodel: los que tienen matrícula deseada o
        // ya gestionada; en uno parcial, además, el propio cliente pedido.
        var clientes = new List<int>();
        clientes.AddRange(System.Linq.Enumerable.Select(estado.Deseadas, d => d.ClienteId));
        clientes.AddRange(System.Linq.Enumerable.Select(estado.Gestionadas, g => g.ClienteId));

        // Distinct keeps first-seen order, so clients with wanted enrolments come before those
        // that are only managed.
        var relevantes = new List<int>(System.Linq.Enumerable.Distinct(clientes));
        if (clienteId.HasValue && !relevantes.Contains(clienteId.Value))
            relevantes.Add(clienteId.Value);

        foreach (int id in relevantes)
        {
            // Each client is read with its own query, and an id with no row in Clientes is skipped
            // rather than added as null.
            var cliente = Cliente(conn, id);
            if (cliente != null) estado.Clientes.Add(cliente);
        }

        return estado;
    }

    /// <summary>
    /// Cuántos alumnos tiene la app con matrícula activa en Moodel.
    /// </summary>
    public int ContarAlumnosActivos()
    {
        using var conn = Db.Abrir();
        // Counts distinct clients, so a student in three active courses counts once.
        return AlumnosActivos(conn).Count;
    }

    /// <summary>
    /// Returns distinct clients holding at least one managed enrolment in EstadoActiva, never
    /// filtered by client.
    /// </summary>
    private static HashSet<int> AlumnosActivos(SQLiteConnection conn)
    {
        var ids = new HashSet<int>();
        using var cmd = Sql.Cmd(conn, "SELECT DISTINCT cliente_id FROM Moodle_Matriculas WHERE estado = @e");
        cmd.Parameters.AddWithValue("@e", EstadoActiva);
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(Sql.Int(r, "cliente_id"));
        return ids;
    }


    /// <summary>Los datos que hacen falta para llevar a un cliente a Moodel.</summary>
    public ClienteParaMoodle Cliente(int clienteId)
    {
        using var conn = Db.Abrir();
        return Cliente(conn, clienteId);
    }

    /// <summary>
    /// Returns null when the id has no row, and LeerEstado relies on that to skip the client.
    /// </summary>
    private static ClienteParaMoodle Cliente(SQLiteConnection conn, int clienteId)
    {
        using var cmd = Sql.Cmd(conn,
            "SELECT id, codigo, nif, nombre, apellidos, email, moodle_user_id, moodle_username FROM Clientes WHERE id = @id");
        cmd.Parameters.AddWithValue("@id", clienteId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new ClienteParaMoodle
        {
            ClienteId = Sql.Int(r, "id"), Codigo = Sql.Str(r, "codigo"), Nif = Sql.Str(r, "nif"),
            Nombre = Sql.Str(r, "nombre"), Apellidos = Sql.Str(r, "apellidos"), Email = Sql.Str(r, "email"),
            MoodleUsuarioId = Sql.Int(r, "moodle_user_id"), MoodleUsername = Sql.Str(r, "moodle_username")
        };
    }


    /// <summary>Lo que ya hay en Moodle por nosotros, para conciliar.</summary>
    public List<MatriculaGestionadaMoodle> Gestionadas(int? clienteId = null)
    {
        using var conn = Db.Abrir();
        return Gestionadas(conn, clienteId);
    }

    /// <summary>
    /// With no clienteId, every managed enrolment is returned in client then course order.
    /// FechaHora stays null when the stored text is not exactly yyyy-MM-dd HH:mm:ss.
    /// </summary>
    private static List<MatriculaGestionadaMoodle> Gestionadas(SQLiteConnection conn, int? clienteId)
    {
        var lista = new List<MatriculaGestionadaMoodle>();
        using var cmd = Sql.Cmd(conn,
            "SELECT cliente_id, moodle_curso_id, moodle_usuario_id, estado, fecha_hora FROM Moodle_Matriculas"
            + (clienteId.HasValue ? " WHERE cliente_id = @cli" : "") + " ORDER BY cliente_id, moodle_curso_id");
        if (clienteId.HasValue) cmd.Parameters.AddWithValue("@cli", clienteId.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new MatriculaGestionadaMoodle
            {
                ClienteId = Sql.Int(r, "cliente_id"), CursoId = Sql.Int(r, "moodle_curso_id"),
                MoodleUsuarioId = Sql.Int(r, "moodle_usuario_id"), Estado = Sql.Str(r, "estado"),
                FechaHora = FechaHora(Sql.Str(r, "fecha_hora"))
            });
        return lista;
    }

    /// <summary>
    /// ¿Interesa este cliente a Moodel? Tiene alguna matrícula a un curso, o ya tiene
    /// matrículas gestionadas en Moodel.
    /// </summary>
    public bool ClienteImplicado(int clienteId)
    {
        using var conn = Db.Abrir();
        // Adds two counts: any enrolment in a linked activity, whatever its state or dates, plus
        // any managed row. A total of 0 + 2 gives true and 0 + 0 gives false. This is broader than
        // LeerEstado, which keeps only active, unexpired enrolments.
        return Convert.ToInt64(Sql.Escalar(conn, null,
            @"SELECT (SELECT COUNT(*) FROM Matriculas m JOIN Actividades a ON a.id = m.actividad_id
                              WHERE m.cliente_id = @c AND a.moodle_curso_id IS NOT NULL)
                           + (SELECT COUNT(*) FROM Moodle_Matriculas WHERE cliente_id = @c)",
            new("@c", clienteId))) > 0;
    }

    public void EnlazarUsuario(int clienteId, int moodleUsuarioId, string username)
    {
        using var conn = Db.Abrir();
        // Also sets moodle_sync to 1. MarcarAnonimizadoEnMoodle is the method that puts it back to
        // 0 and blanks the username.
        Sql.Ejecutar(conn, null,
            "UPDATE Clientes SET moodle_user_id = @u, moodle_username = @n, moodle_sync = 1 WHERE id = @c",
            new("@u", moodleUsuarioId), new("@n", Sql.Nulo(username)), new("@c", clienteId));
    }

    public void GuardarMatricula(int clienteId, int cursoId, int moodleUsuarioId, string estado, DateTime ahora)
    {
        using var conn = Db.Abrir();
        // Upserts on the client and course pair. A second call for the same pair replaces the user
        // id, state and timestamp instead of adding a row, so Moodle_Matriculas holds at most one
        // row per pair.
        Sql.Ejecutar(conn, null,
            @"INSERT INTO Moodle_Matriculas (cliente_id, moodle_curso_id, moodle_usuario_id, estado, fecha_hora) VALUES (@c, @k, @u, @e, @f)
                      ON CONFLICT(cliente_id, moodle_curso_id) DO UPDATE SET moodle_usuario_id = excluded.moodle_usuario_id,
                                                                             estado = excluded.estado, fecha_hora = excluded.fecha_hora",
            new("@c", clienteId), new("@k", cursoId), new("@u", moodleUsuarioId), new("@e", estado),
            new("@f", Sql.FechaHora(ahora)));
    }

    /// <summary>Borra la conciliación de una matrícula.</summary>
    public void BorrarMatricula(int clienteId, int cursoId)
    {
        using var conn = Db.Abrir();
        // Removes only the local record for that pair and sends nothing to the course platform.
        Sql.Ejecutar(conn, null,
            "DELETE FROM Moodle_Matriculas WHERE cliente_id = @c AND moodle_curso_id = @k",
            new("@c", clienteId), new("@k", cursoId));
    }


    /// <summary>
    /// La cuenta de Moodel de un cliente ya anonimizado en el programa (o 0).
    /// </summary>
    public int UsuarioPendienteDeAnonimizar(int clienteId)
    {
        using var conn = Db.Abrir();
        // MAX over the single matching row, wrapped in COALESCE, turns both a missing client and a
        // client not yet anonymised into 0, so callers never get null.
        return Convert.ToInt32(Sql.Escalar(conn, null,
            "SELECT COALESCE(MAX(moodle_user_id), 0) FROM Clientes WHERE id = @c AND anonimizado_fecha IS NOT NULL",
            new("@c", clienteId)));
    }

    /// <summary>
    /// Los clientes anonimizados en el programa que aún tienen cuenta enlazada en Moodel.
    /// </summary>
    public List<int> ClientesPendientesDeAnonimizar()
    {
        var lista = new List<int>();
        using var conn = Db.Abrir();
        // The moodle_user_id > 0 condition leaves out clients already cleared by
        // MarcarAnonimizadoEnMoodle, which sets it to 0.
        using var cmd = Sql.Cmd(conn,
            "SELECT id FROM Clientes WHERE anonimizado_fecha IS NOT NULL AND moodle_user_id > 0 ORDER BY id");
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Sql.Int(r, "id"));
        return lista;
    }

    /// <summary>
    /// Deja el cliente como sin cuenta en Moodel y olvida sus matrículas. Se hace cuando
    /// la cuenta ya queda anonimizada en Moodel, pues entonces no hay nada más que tocar.
    /// </summary>
    public void MarcarAnonimizadoEnMoodle(int clienteId)
    {
        using var conn = Db.Abrir();
        // Both statements share one transaction, so a client is never left without an account
        // while still holding managed enrolments. If either statement throws, the transaction is
        // disposed uncommitted and rolled back.
        using var tran = conn.BeginTransaction();
        Sql.Ejecutar(conn, tran,
            "UPDATE Clientes SET moodle_user_id = 0, moodle_username = '', moodle_sync = 0 WHERE id = @c",
            new("@c", clienteId));
        Sql.Ejecutar(conn, tran, "DELETE FROM Moodle_Matriculas WHERE cliente_id = @c",
            new("@c", clienteId));
        tran.Commit();
    }


    // --------------------------------------------------------------- registro

    public void Registrar(DateTime ahora, string accion, int? clienteId = null, int? moodleUsuarioId = null, int? moodleCursoId = null,
        string detalle = null, string error = null, int? profesorId = null)
    {
        using var conn = Db.Abrir();
        // Nullable ids and texts pass through Sql.Nulo. The resultado column depends on error
        // alone: 'ok' when it is null and 'error' for any other value, so callers report success
        // by passing null.
        Sql.Ejecutar(conn, null,
            @"INSERT INTO Moodle_Log (fecha_hora, accion, cliente_id, profesor_id, moodle_usuario_id, moodle_curso_id, detalle, resultado, error, usuario_id)
                      VALUES (@f, @a, @c, @p, @u, @k, @d, @r, @e, @us)",
            new("@f", Sql.FechaHora(ahora)), new("@a", accion), new("@c", Sql.Nulo(clienteId)),
            new("@p", Sql.Nulo(profesorId)),
            new("@u", Sql.Nulo(moodleUsuarioId)), new("@k", Sql.Nulo(moodleCursoId)), new("@d", Sql.Nulo(detalle)),
            new("@r", error == null ? "ok" : "error"), new("@e", Sql.Nulo(error)),
            new("@us", Usuario()));
    }

    /// <summary>Lo último de lo hecho en Moodel. Sin <paramref name="clienteId"/>/<paramref name="profesorId"/>, todo; con él, lo de ese alumno/profesor.</summary>
    public List<RegistroMoodle> Registro(int? clienteId = null, int limite = 500, int? profesorId = null)
    {
        var lista = new List<RegistroMoodle>();
        // The client filter takes precedence, so when both ids are given profesorId is ignored.
        string filtroCli = clienteId.HasValue ? " WHERE l.cliente_id = @cli"
            : profesorId.HasValue ? " WHERE l.profesor_id = @pro" : "";
        using var conn = Db.Abrir();
        // The client name is 'apellidos, nombre' with leading and trailing commas and spaces
        // trimmed, so a client with only a first name shows just that name. The LEFT JOINs keep
        // log rows whose client or teacher no longer exists.
        using var cmd = Sql.Cmd(conn,
            @"SELECT l.*, TRIM(COALESCE(c.apellidos, '') || ', ' || COALESCE(c.nombre, ''), ', ') AS cliente,
                                                   TRIM(COALESCE(p.nombre, '') || ' ' || COALESCE(p.apellidos, '')) AS profesor
                                            FROM Moodle_Log l LEFT JOIN Clientes c ON c.id = l.cliente_id LEFT JOIN Profesores p ON p.id = l.profesor_id"
            + filtroCli + " ORDER BY l.id DESC LIMIT @lim");
        if (clienteId.HasValue) cmd.Parameters.AddWithValue("@cli", clienteId.Value);
        else if (profesorId.HasValue) cmd.Parameters.AddWithValue("@pro", profesorId.Value);
        // Rows come newest first by id, cut to limite rows (500 by default).
        cmd.Parameters.AddWithValue("@lim", limite);
        using var r = cmd.ExecuteReader();
        // A timestamp that does not parse becomes DateTime.MinValue. Profesor stays null when the
        // row has no teacher, because the trimmed concatenation would otherwise give an empty
        // string.
        while (r.Read())
            lista.Add(new RegistroMoodle
            {
                Id = Sql.Int(r, "id"), FechaHora = FechaHora(Sql.Str(r, "fecha_hora")) ?? DateTime.MinValue,
                Accion = Sql.Str(r, "accion"), ClienteId = Sql.IntN(r, "cliente_id"), Cliente = Sql.Str(r, "cliente"),
                ProfesorId = Sql.IntN(r, "profesor_id"), Profesor = Sql.IntN(r, "profesor_id") != null ? Sql.Str(r, "profesor") : null,
                MoodleUsuarioId = Sql.IntN(r, "moodle_usuario_id"), CursoId = Sql.IntN(r, "moodle_curso_id"),
                Detalle = Sql.Str(r, "detalle"), Resultado = Sql.Str(r, "resultado"), Error = Sql.Str(r, "error")
            });
        return lista;
    }



    /// <summary>
    /// Accepts only yyyy-MM-dd HH:mm:ss in the invariant culture. Anything else, including null or
    /// a value with fractional seconds, gives null.
    /// </summary>
    private static DateTime? FechaHora(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : (DateTime?)null;
}
