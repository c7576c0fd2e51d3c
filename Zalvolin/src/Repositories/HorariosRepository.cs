/*
 * Keeps the weekly time slots of each activity in the Horarios table. A slot may set its own
 * teacher and room; when it leaves them empty, the activity's are used, both for the names shown
 * by Listar and Obtener and for the ids returned by ListarPlan. ListarPlan gathers the active
 * slots of every active activity into FranjaPlan entries with a readable description. A slot that
 * already has sessions is deactivated rather than deleted.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using DB = Zalvolin.Infrastructure.Db;
using Sql = Zalvolin.Infrastructure.Sql;

namespace Zalvolin.Repositories
{
    public class HorariosRepository
    {
        // Al presentar el turno, el profesor y el aula son los de ESE turno (heredan de la actividad
        // si el turno no los fija).
        private const string SelectConNombres = @"SELECT h.*, COALESCE(au.nombre, h.aula) AS aula_nombre,
                   TRIM(COALESCE(p.nombre, '') || ' ' || COALESCE(p.apellidos, '')) AS profesor_nombre
            FROM Horarios h JOIN Actividades a ON a.id = h.actividad_id
            LEFT JOIN Aulas au ON au.id = COALESCE(h.aula_id, a.aula_id)
            LEFT JOIN Profesores p ON p.id = COALESCE(h.profesor_id, a.profesor_id)";

        public List<Horario> Listar(int actividadId, bool soloActivos = true)
        {
            var lista = new List<Horario>();
            using var conn = DB.Abrir();
            // Only active slots are returned by default, sorted by weekday, then start time, then
            // id. The room name comes from Aulas for the effective room id and falls back to the
            // text kept in h.aula; a slot with no teacher on either level yields an empty
            // profesor_nombre.
            using var cmd = Sql.Cmd(conn, SelectConNombres + " WHERE h.actividad_id=@a" + (soloActivos ? " AND h.activo=1" : "") +
                                          " ORDER BY h.dia_semana, h.hora_inicio, h.id");
            cmd.Parameters.AddWithValue("@a", actividadId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(Map(r));
            return lista;
        }

        public Horario Obtener(int id)
        {
            using var conn = DB.Abrir();
            using var cmd = Sql.Cmd(conn, SelectConNombres + " WHERE h.id=@id");
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            // Returns null when no slot has that id.
            return r.Read() ? Map(r) : null;
        }

        /// <summary>Turnos activos de TODAS las actividades activas.</summary>
        public List<FranjaPlan> ListarPlan()
        {
            var lista = new List<FranjaPlan>();
            using var conn = DB.Abrir();
            // A slot of an inactive activity is left out even when the slot itself is active.
            using var cmd = Sql.Cmd(conn, @"SELECT h.id, h.actividad_id, h.dia_semana, h.hora_inicio, h.hora_fin, h.fecha_inicio, h.fecha_fin,
                                                   COALESCE(h.profesor_id, a.profesor_id) AS profesor_id, COALESCE(h.aula_id, a.aula_id) AS aula_id, a.nombre
                                            FROM Horarios h JOIN Actividades a ON a.id = h.actividad_id
                                            WHERE h.activo = 1 AND a.activo = 1");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var f = new FranjaPlan
                {
                    Id = Sql.Int(r, "id"), ActividadId = Sql.Int(r, "actividad_id"), DiaSemana = Sql.Int(r, "dia_semana"),
                    HoraInicio = Hora(r, "hora_inicio"), HoraFin = Hora(r, "hora_fin"), Desde = Sql.FechaN(r, "fecha_inicio"),
                    Hasta = Sql.FechaN(r, "fecha_fin"), ProfesorId = Sql.IntN(r, "profesor_id"), AulaId = Sql.IntN(r, "aula_id")
                };
                // Example: an activity named "Yoga" with start 10:00 and end 11:00 reads "Yoga
                // (<day name in lower case> 10:00–11:00)", with the day name coming from
                // Semana.Nombre.
                f.Descripcion = $"{Sql.Str(r, "nombre")} ({Semana.Nombre(f.DiaSemana).ToLowerInvariant()} {f.HoraInicio}–{f.HoraFin})";
                lista.Add(f);
            }
            return lista;
        }

        public int Guardar(Horario h)
        {
            using var conn = DB.Abrir();
            // The (object) cast on the first value makes the whole array hold object values, so
            // one array carries ints, strings and nulls for both statements.
            var p = new[] { ("@a", (object)h.ActividadId), ("@d", h.DiaSemana), ("@hi", h.HoraInicio), ("@hf", h.HoraFin), ("@fi", Sql.Fecha(h.FechaInicio)), ("@ff", Sql.Fecha(h.FechaFin)),
                            ("@aid", Sql.Nulo(h.AulaId)), ("@pid", Sql.Nulo(h.ProfesorId)), ("@cap", Sql.Nulo(h.Capacidad)), ("@act", h.Activo ? 1 : 0), ("@id", h.Id) };
            // The aula column stores a copy of the chosen room's name, looked up by the subquery
            // on every save; it is null when no room is set.
            if (h.Id == 0)
                h.Id = System.Convert.ToInt32(Sql.Escalar(conn, null,
                    @"INSERT INTO Horarios (actividad_id, dia_semana, hora_inicio, hora_fin, fecha_inicio, fecha_fin,
                            aula_id, aula, profesor_id, capacidad, activo)
                        VALUES (@a, @d, @hi, @hf, @fi, @ff, @aid, (SELECT nombre FROM Aulas WHERE id=@aid), @pid, @cap, @act); SELECT last_insert_rowid();", p));
            else
                Sql.Ejecutar(conn, null, @"UPDATE Horarios SET actividad_id=@a, dia_semana=@d, hora_inicio=@hi, hora_fin=@hf,
                        fecha_inicio=@fi, fecha_fin=@ff, aula_id=@aid, aula=(SELECT nombre FROM Aulas WHERE id=@aid), profesor_id=@pid,
                        capacidad=@cap, activo=@act WHERE id=@id", p);
            return h.Id;
        }

        /// <summary>
        /// True when at least one session row points to this slot, the same test Eliminar uses to
        /// choose between deleting and deactivating.
        /// </summary>
        public bool TieneSesiones(int id)
        {
            using var conn = DB.Abrir();
            return System.Convert.ToInt64(Sql.Escalar(conn, null, "SELECT COUNT(*) FROM Sesiones WHERE horario_id=@id", ("@id", id))) > 0;
        }

        public bool Eliminar(int id)
        {
            using var conn = DB.Abrir();
            // When sessions exist, the slot is only marked inactive so that those sessions keep
            // their horario_id, and false is returned.
            if (System.Convert.ToInt64(Sql.Escalar(conn, null, "SELECT COUNT(*) FROM Sesiones WHERE horario_id=@id", ("@id", id))) > 0)
            {
                Sql.Ejecutar(conn, null, "UPDATE Horarios SET activo=0 WHERE id=@id", ("@id", id));
                return false;
            }
            // With no sessions, the row is removed and true is returned.
            Sql.Ejecutar(conn, null, "DELETE FROM Horarios WHERE id=@id", ("@id", id));
            return true;
        }

        internal static string Hora(SQLiteDataReader r, string col)
        {
            // A null column gives null. A value the provider reads as a DateTime is formatted as
            // HH:mm, and any other value comes back as its invariant-culture text, so a stored
            // "09:30" is returned unchanged.
            object v = r[col];
            if (v == System.DBNull.Value) return null;
            return v is System.DateTime dt ? dt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// AulaId and ProfesorId come from the slot's own columns and stay null when inherited,
        /// while Aula and Profesor carry the effective names; a blank teacher name becomes null.
        /// </summary>
        private static Horario Map(SQLiteDataReader r) => new Horario
        {
            Id = Sql.Int(r, "id"), ActividadId = Sql.Int(r, "actividad_id"), DiaSemana = Sql.Int(r, "dia_semana"),
            HoraInicio = Hora(r, "hora_inicio"), HoraFin = Hora(r, "hora_fin"),
            FechaInicio = Sql.FechaN(r, "fecha_inicio"), FechaFin = Sql.FechaN(r, "fecha_fin"),
            Aula = Sql.Str(r, "aula_nombre"), AulaId = Sql.IntN(r, "aula_id"), ProfesorId = Sql.IntN(r, "profesor_id"),
            Profesor = string.IsNullOrWhiteSpace(Sql.Str(r, "profesor_nombre")) ? null : Sql.Str(r, "profesor_nombre"),
            Capacidad = Sql.IntN(r, "capacidad"), Activo = Sql.Int(r, "activo") != 0
        };
    }
}
