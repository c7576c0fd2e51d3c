/*
 * Manages the Aulas table and its link to Horarios. It lists and loads rooms through the shared
 * Map, resolves a name to an id, saves a room by inserting or updating depending on whether its Id
 * is 0, and counts the active time slots that use a room. Each method opens its own connection,
 * except BuscarPorNombre, which can reuse one the caller passes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories
{
    public class AulasRepository
    {
        public List<Aula> Listar(bool soloActivas = true)
        {
            var lista = new List<Aula>();
            using var cn = Db.Abrir();
            // Sorting by name without case, then by id, keeps the order stable when two rooms
            // share a name.
            using var cmd = Sql.Cmd(cn, "SELECT * FROM Aulas" + (soloActivas ? " WHERE activa=1" : "") + " ORDER BY nombre COLLATE NOCASE, id");
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(Map(r));
            return lista;
        }

        public Aula Obtener(int id)
        {
            using var cn = Db.Abrir();
            using var cmd = Sql.Cmd(cn, "SELECT * FROM Aulas WHERE id=@id");
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            // Returns null when no room has that id.
            return r.Read() ? Map(r) : null;
        }

        /// <summary>Devuelve el id del aula con ese nombre (sin distinguir mayúsculas), o null si no existe.</summary>
        public int? BuscarPorNombre(string nombre, SQLiteConnection conn = null)
        {
            // A blank name returns null without touching the database.
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            if (conn == null)
            {
                // With no connection given, opens one and calls itself once with it, so the lookup
                // always runs on a connection.
                using var cn = Db.Abrir();
                return BuscarPorNombre(nombre, cn);
            }
            var r = Sql.Escalar(conn, null, "SELECT id FROM Aulas WHERE nombre = @n COLLATE NOCASE", ("@n", nombre.Trim()));
            return r == null || r == DBNull.Value ? (int?)null : Convert.ToInt32(r);
        }

        public int Guardar(Aula a)
        {
            // One parameter array feeds both branches. The name is trimmed before it is stored.
            var p = new[] { ("@n", (object)a.Nombre.Trim()), ("@af", Sql.Nulo(a.Aforo)),
                            ("@ac", a.Activa ? 1 : 0), ("@no", Sql.Nulo(a.Notas)), ("@id", a.Id) };
            using var cn = Db.Abrir();
            // An Id of 0 marks a new room. Its generated id is written back into a and returned.
            if (a.Id == 0)
                a.Id = Convert.ToInt32(Sql.Escalar(cn, null,
                    "INSERT INTO Aulas (nombre, aforo, activa, notas) VALUES (@n, @af, @ac, @no); SELECT last_insert_rowid();", p));
            else
            {
                Sql.Ejecutar(cn, null, "UPDATE Aulas SET nombre=@n, aforo=@af, activa=@ac, notas=@no WHERE id=@id", p);
                // Campo plano heredado: lo dejamos al día para los consumidores que lo siguen leyendo.
                Sql.Ejecutar(cn, null, "UPDATE Horarios SET aula=@n WHERE aula_id=@id", p);
            }
            // For an update, the returned value is the unchanged Id.
            return a.Id;
        }

        public int ContarFranjas(int id)
        {
            using var cn = Db.Abrir();
            // A slot's own aula_id wins and the course's room is the fallback. A slot with NULL
            // aula_id in a course with aula_id 3 counts for room 3, while a slot with aula_id 5 in
            // that course counts only for room 5. Only the slot's activo flag is checked, and
            // slots without a matching course are left out by the JOIN.
            return Convert.ToInt32(Sql.Escalar(cn, null,
                @"SELECT COUNT(*) FROM Horarios h JOIN Actividades a ON a.id = h.actividad_id
                    WHERE h.activo = 1 AND COALESCE(h.aula_id, a.aula_id) = @id", ("@id", id)));
        }

        private static Aula Map(SQLiteDataReader r) => new Aula
        {
            Id = Sql.Int(r, "id"), Nombre = Sql.Str(r, "nombre"), Aforo = Sql.IntN(r, "aforo"),
            Activa = Sql.Int(r, "activa") != 0, Notas = Sql.Str(r, "notas"),
        };
    }
}
