/*
 * Reads and writes the local SQLite record that links teachers to Moodle courses. LeerEstado
 * builds one snapshot on a single connection: the desired assignments, the rows already managed in
 * Moodle_Profesores, the user/course pairs in Moodle_Matriculas, the course names, and the record
 * of every teacher who appears in either list. The write methods each touch one thing: they upsert
 * or delete one managed row per teacher and course, or store a teacher's Moodle user link. Public
 * methods open their own connection through Db.Abrir, while the private overloads reuse the
 * caller's connection.
 */
using System.Data.SQLite;
using System.Globalization;
using Zalvolin.Infrastructure;
using static Zalvolin.Infrastructure.Sql;

namespace Zalvolin.Repositories;

/// <summary>
/// Estado local de la sincronización de profesores con Moodle: lo
/// que debería existir (actividades con curso Moodle y profesor asignado), lo ya gestionado
/// (<c>Moodle_Profesores</c>) y los enlaces cliente-usuario Moodle de cada profesor.
/// </summary>
public class MoodleProfesoresRepository
{
    private const string SqlDeseadas = @"
            SELECT DISTINCT x.profesor_id, a.moodle_curso_id, a.moodle_curso_nombre, a.nombre AS actividad
            FROM (SELECT profesor_id, actividad_id FROM Profesor_Actividades
                  UNION SELECT profesor_id, id FROM Actividades WHERE profesor_id IS NOT NULL
                  UNION SELECT profesor_id, actividad_id FROM Horarios
                        WHERE profesor_id IS NOT NULL AND activo = 1 AND (fecha_fin IS NULL OR fecha_fin >= @hoy)) x
            JOIN Actividades a ON a.id = x.actividad_id
            JOIN Profesores p ON p.id = x.profesor_id
            WHERE a.moodle_curso_id IS NOT NULL AND a.activo = 1 AND p.activo = 1";

    private static string Hoy(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null profesorId loads every teacher. A given id narrows Deseadas, Gestionadas and
    /// Profesores, but SociosEnCurso and NombresCurso are always loaded in full.
    /// </summary>
    public EstadoProfesoresMoodle LeerEstado(DateTime hoy, int? profesorId = null)
    {
        var estado = new EstadoProfesoresMoodle();
        using var conn = Db.Abrir();

        // The teacher filter is appended straight after the shared WHERE clause. The order keeps
        // each teacher's rows together, sorted by course.
        using (var cmd = Sql.Cmd(conn, SqlDeseadas + (profesorId.HasValue
            ? " AND x.profesor_id = @p" : "") + " ORDER BY x.profesor_id, a.moodle_curso_id, a.nombre", null))
        {
            cmd.Parameters.AddWithValue("@hoy", Hoy(hoy));
            if (profesorId.HasValue) cmd.Parameters.AddWithValue("@p", profesorId.Value);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                estado.Deseadas.Add(new AsignacionDeseadaProfesor
                {
                    ProfesorId = Int(dr, "profesor_id"),
                    CursoId = Int(dr, "moodle_curso_id"),
                    Curso = Str(dr, "moodle_curso_nombre"),
                    Actividad = Str(dr, "actividad"),
                });
        }

        // Uses the same connection as the previous query instead of opening another one.
        estado.Gestionadas = Gestionadas(conn, profesorId);

        // Holds every distinct Moodle user/course pair in Moodle_Matriculas, whatever the teacher
        // filter.
        using (var cmd = Sql.Cmd(conn, "SELECT DISTINCT moodle_usuario_id, moodle_curso_id FROM Moodle_Matriculas", null))
        using (var dr = cmd.ExecuteReader())
            while (dr.Read())
                estado.SociosEnCurso.Add((Int(dr, "moodle_usuario_id"), Int(dr, "moodle_curso_id")));

        // If several activities share a course id with different names, each row overwrites the
        // previous entry, so the name read last wins.
        using (var cmd = Sql.Cmd(conn,
            "SELECT DISTINCT moodle_curso_id, moodle_curso_nombre FROM Actividades WHERE moodle_curso_id IS NOT NULL", null))
        using (var dr = cmd.ExecuteReader())
            while (dr.Read())
                estado.NombresCurso[Int(dr, "moodle_curso_id")] = Str(dr, "moodle_curso_nombre");

        // Takes the teachers from both lists, so a teacher who only has managed rows and no longer
        // any desired ones still gets a record.
        var ids = estado.Deseadas.Select(d => d.ProfesorId)
            .Concat(estado.Gestionadas.Select(g => g.ProfesorId)).Distinct().ToList();
        // When a specific teacher is asked for but has no rows of either kind, their record is
        // still loaded if it exists.
        if (profesorId.HasValue && !ids.Contains(profesorId.Value)) ids.Add(profesorId.Value);

        foreach (var id in ids)
        {
            // Runs one query per teacher. An id that no longer exists in Profesores returns null
            // and is left out.
            var p = Profesor(conn, id);
            if (p is not null) estado.Profesores.Add(p);
        }
        return estado;
    }

    public ProfesorParaMoodle? Profesor(int profesorId)
    {
        using var conn = Db.Abrir();
        return Profesor(conn, profesorId);
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    private static ProfesorParaMoodle? Profesor(SQLiteConnection conn, int profesorId)
    {
        using var cmd = Sql.Cmd(conn,
            "SELECT id, nif, nombre, apellidos, email, activo, moodle_user_id, moodle_username, moodle_rol " +
            "FROM Profesores WHERE id = @id", null);
        cmd.Parameters.AddWithValue("@id", profesorId);
        using var dr = cmd.ExecuteReader();
        if (!dr.Read()) return null;
        return new ProfesorParaMoodle
        {
            ProfesorId = Int(dr, "id"),
            Nif = Str(dr, "nif"),
            Nombre = Str(dr, "nombre"),
            Apellidos = Str(dr, "apellidos"),
            Email = Str(dr, "email"),
            Activo = Int(dr, "activo") != 0,
            MoodleUsuarioId = Int(dr, "moodle_user_id"),
            MoodleUsername = Str(dr, "moodle_username"),
            MoodleRol = Str(dr, "moodle_rol"),
        };
    }

    public List<AsignacionProfesorMoodle> Gestionadas(int? profesorId = null)
    {
        using var conn = Db.Abrir();
        return Gestionadas(conn, profesorId);
    }

    /// <summary>
    /// Rows are ordered by teacher and then course. A fecha_hora that is not exactly in "yyyy-MM-dd
    /// HH:mm:ss" form, for example one missing the seconds, gives a null FechaHora instead of an
    /// exception.
    /// </summary>
    private static List<AsignacionProfesorMoodle> Gestionadas(SQLiteConnection conn, int? profesorId)
    {
        var lista = new List<AsignacionProfesorMoodle>();
        using var cmd = Sql.Cmd(conn,
            "SELECT * FROM Moodle_Profesores" + (profesorId.HasValue ? " WHERE profesor_id = @p" : "") +
            " ORDER BY profesor_id, moodle_curso_id", null);
        if (profesorId.HasValue) cmd.Parameters.AddWithValue("@p", profesorId.Value);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
            lista.Add(new AsignacionProfesorMoodle
            {
                ProfesorId = Int(dr, "profesor_id"),
                CursoId = Int(dr, "moodle_curso_id"),
                MoodleUsuarioId = Int(dr, "moodle_usuario_id"),
                RolId = Int(dr, "rol_id"),
                Matriculado = Int(dr, "matriculado") != 0,
                RolPropio = Int(dr, "rol_propio") != 0,
                FechaHora = DateTime.TryParseExact(Str(dr, "fecha_hora"), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null,
            });
        return lista;
    }

    /// <summary>Pares (usuario Moodle, curso) con rol de profesor gestionado por Zalvolin.</summary>
    internal static HashSet<(int usuario, int curso)> ProfesoresEnCurso(SQLiteConnection conn)
    {
        // The set is keyed by Moodle user id, not teacher id, and it takes the caller's connection
        // so it can be read inside another query sequence.
        var set = new HashSet<(int, int)>();
        using var cmd = Sql.Cmd(conn, "SELECT DISTINCT moodle_usuario_id, moodle_curso_id FROM Moodle_Profesores", null);
        using var dr = cmd.ExecuteReader();
        while (dr.Read()) set.Add((Int(dr, "moodle_usuario_id"), Int(dr, "moodle_curso_id")));
        return set;
    }

    /// <summary>
    /// Returns true when the teacher has any managed row; this check runs first and skips the
    /// second query. Otherwise the result depends on whether at least one desired assignment exists
    /// for the given day. A teacher with neither gets false.
    /// </summary>
    public bool ProfesorImplicado(int profesorId, DateTime hoy)
    {
        using var conn = Db.Abrir();
        if (Convert.ToInt64(Sql.Escalar(conn, null,
            "SELECT COUNT(*) FROM Moodle_Profesores WHERE profesor_id = @p", ("@p", profesorId))) > 0) return true;

        // Repeats the desired-assignment query with the teacher filter inline and counts its rows.
        // Only whether the count is greater than zero matters.
        const string sqlDeseadas = @"SELECT COUNT(*) FROM (
            SELECT DISTINCT x.profesor_id, a.moodle_curso_id, a.moodle_curso_nombre, a.nombre AS actividad
            FROM (SELECT profesor_id, actividad_id FROM Profesor_Actividades
                  UNION SELECT profesor_id, id FROM Actividades WHERE profesor_id IS NOT NULL
                  UNION SELECT profesor_id, actividad_id FROM Horarios
                        WHERE profesor_id IS NOT NULL AND activo = 1 AND (fecha_fin IS NULL OR fecha_fin >= @hoy)) x
            JOIN Actividades a ON a.id = x.actividad_id
            JOIN Profesores p ON p.id = x.profesor_id
            WHERE a.moodle_curso_id IS NOT NULL AND a.activo = 1 AND p.activo = 1 AND x.profesor_id = @p)";
        return Convert.ToInt64(Sql.Escalar(conn, null, sqlDeseadas,
            ("@hoy", Hoy(hoy)), ("@p", profesorId))) > 0;
    }

    /// <summary>
    /// Overwrites both link columns. A teacher id that does not exist updates no rows, and nothing
    /// reports it.
    /// </summary>
    public void EnlazarUsuario(int profesorId, int moodleUsuarioId, string? username)
    {
        using var conn = Db.Abrir();
        Sql.Ejecutar(conn, null, "UPDATE Profesores SET moodle_user_id = @u, moodle_username = @n WHERE id = @p",
            ("@u", moodleUsuarioId), ("@n", Nulo(username)), ("@p", profesorId));
    }

    /// <summary>
    /// The upsert is keyed on (profesor_id, moodle_curso_id), so a second call for the same pair
    /// replaces every other column instead of adding a row. The flags are stored as 1/0, which is
    /// how Gestionadas reads them back with != 0.
    /// </summary>
    public void GuardarAsignacion(int profesorId, int cursoId, int moodleUsuarioId, int rolId,
        bool matriculado, bool rolPropio, DateTime ahora)
    {
        using var conn = Db.Abrir();
        Sql.Ejecutar(conn, null,
            @"INSERT INTO Moodle_Profesores (profesor_id, moodle_curso_id, moodle_usuario_id, rol_id, matriculado, rol_propio, fecha_hora)
                      VALUES (@p, @k, @u, @r, @m, @rp, @f)
                      ON CONFLICT(profesor_id, moodle_curso_id) DO UPDATE SET moodle_usuario_id = excluded.moodle_usuario_id, rol_id = excluded.rol_id,
                          matriculado = excluded.matriculado, rol_propio = excluded.rol_propio, fecha_hora = excluded.fecha_hora",
            ("@p", profesorId), ("@k", cursoId), ("@u", moodleUsuarioId), ("@r", rolId),
            ("@m", matriculado ? 1 : 0), ("@rp", rolPropio ? 1 : 0), ("@f", FechaHora(ahora)));
    }

    /// <summary>
    /// Removes at most the one row for this teacher and course; if no such row exists, nothing
    /// happens.
    /// </summary>
    public void BorrarAsignacion(int profesorId, int cursoId)
    {
        using var conn = Db.Abrir();
        Sql.Ejecutar(conn, null,
            "DELETE FROM Moodle_Profesores WHERE profesor_id = @p AND moodle_curso_id = @k",
            ("@p", profesorId), ("@k", cursoId));
    }
}

/// <summary>
/// One row of the desired-assignment query: a teacher, a course, and the activity that requires it.
/// </summary>
public sealed class AsignacionDeseadaProfesor
{
    public int ProfesorId { get; set; }
    public int CursoId { get; set; }
    public string? Curso { get; set; }
    public string? Actividad { get; set; }
}

/// <summary>
/// One row of Moodle_Profesores, as read back by Gestionadas.
/// </summary>
public sealed class AsignacionProfesorMoodle
{
    public int ProfesorId { get; set; }
    public int CursoId { get; set; }
    public int MoodleUsuarioId { get; set; }
    public int RolId { get; set; }
    public bool Matriculado { get; set; }
    public bool RolPropio { get; set; }
    public DateTime? FechaHora { get; set; }
}

/// <summary>
/// The snapshot returned by LeerEstado. Profesores holds only teachers found in the Profesores
/// table.
/// </summary>
public sealed class EstadoProfesoresMoodle
{
    public List<ProfesorParaMoodle> Profesores { get; set; } = [];
    public List<AsignacionDeseadaProfesor> Deseadas { get; set; } = [];
    public List<AsignacionProfesorMoodle> Gestionadas { get; set; } = [];
    public HashSet<(int usuario, int curso)> SociosEnCurso { get; set; } = [];
    public Dictionary<int, string> NombresCurso { get; set; } = [];
}
