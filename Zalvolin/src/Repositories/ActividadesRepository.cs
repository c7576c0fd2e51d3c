/*
 * Reads and writes rows of the Actividades table. Each public method opens its own connection
 * through Db.Abrir and disposes it before returning, so calls share no state. GetAll maps every
 * column into an Actividad and turns NULL dates and teacher or room ids into null. Insert and
 * Update write only the name, price, tax, date, booking and active columns. Teacher and room are
 * set only by AsignarProfesorYAula, and SetActivo can flip the active flag on its own. Insert
 * writes the generated id back into the object it is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Zalvolin.Models;

namespace Zalvolin.Repositories
{
    public static class ActividadesRepository
    {
        public static List<Actividad> GetAll(bool soloActivas = true)
        {
            var list = new List<Actividad>();
            using var conn = Zalvolin.Infrastructure.Db.Abrir();

            // There is no ORDER BY, so rows come back in whatever order SQLite returns them.
            string sql = "SELECT * FROM Actividades";
            // With soloActivas false, disabled courses are listed too, which an edit screen needs
            // to re-enable them.
            if (soloActivas)
                sql += " WHERE activo = 1";

            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                // Only the columns tested against DBNull become null in the model. Every other
                // column is converted directly.
                list.Add(new Actividad
                {
                    Id = Convert.ToInt32(reader["id"]),
                    Nombre = reader["nombre"].ToString(),
                    MoodleId = Convert.ToInt32(reader["moodle_id"]),
                    MoodleShortname = reader["moodle_shortname"].ToString(),
                    MoodleCategoryId = Convert.ToInt32(reader["moodle_categoryid"]),
                    MoodleSummary = reader["moodle_summary"].ToString(),
                    Precio = Convert.ToDouble(reader["precio"]),
                    Tax = Convert.ToDouble(reader["tax"]),
                    FechaAlta = Convert.ToDateTime(reader["fecha_alta"]),
                    FechaDesde = reader["fecha_desde"] == DBNull.Value
                        ? null
                        : Convert.ToDateTime(reader["fecha_desde"]),
                    FechaHasta = reader["fecha_hasta"] == DBNull.Value
                        ? null
                        : Convert.ToDateTime(reader["fecha_hasta"]),
                    FechaBaja = reader["fecha_baja"] == DBNull.Value
                        ? null
                        : Convert.ToDateTime(reader["fecha_baja"]),
                    Reservable = Convert.ToBoolean(reader["reservable"]),
                    ReservasPorHora = Convert.ToInt32(reader["Reservas_por_hora"]),
                    Activo = Convert.ToBoolean(reader["activo"]),
                    Color = reader["color"].ToString(),
                    Notas = reader["notas"].ToString(),
                    ProfesorId = reader["profesor_id"] == DBNull.Value
                        ? null
                        : Convert.ToInt32(reader["profesor_id"]),
                    AulaId = reader["aula_id"] == DBNull.Value
                        ? null
                        : Convert.ToInt32(reader["aula_id"]),
                });
            }

            return list;
        }

        public static void SetActivo(int id, bool activo)
        {
            using var conn = Zalvolin.Infrastructure.Db.Abrir();
            // The flag is stored as 1 or 0 because GetAll filters on activo = 1 and reads the
            // column back with Convert.ToBoolean.
            using var cmd = new SQLiteCommand("UPDATE Actividades SET activo = @activo WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@activo", activo ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Asigna (o limpia, con null) el profesor y el aula estables de la actividad.
        /// No los guarda el vincular Moodle, así que se conservan al volver a sincronizar.</summary>
        public static void AsignarProfesorYAula(int id, int? profesorId, int? aulaId)
        {
            // Only profesor_id and aula_id are written, so the course's other fields stay as they
            // are.
            using var conn = Zalvolin.Infrastructure.Db.Abrir();
            Zalvolin.Infrastructure.Sql.Ejecutar(conn, null,
                "UPDATE Actividades SET profesor_id=@p, aula_id=@a WHERE id=@id",
                ("@p", Zalvolin.Infrastructure.Sql.Nulo(profesorId)),
                ("@a", Zalvolin.Infrastructure.Sql.Nulo(aulaId)),
                ("@id", id));
        }

        public static void Insert(Actividad act)
        {
            using var conn = Zalvolin.Infrastructure.Db.Abrir();
            // The trailing SELECT returns the rowid that the INSERT just generated, because both
            // statements run on the same connection.
            using var cmd = new SQLiteCommand(@"
            INSERT INTO Actividades
            (nombre, precio, tax, fecha_alta, fecha_desde, fecha_hasta, reservable, Reservas_por_hora, activo)
            VALUES
            (@nombre, @precio, @tax, @fecha_alta, @fecha_desde, @fecha_hasta, @reservable, @reservas_por_hora, @activo);
            SELECT last_insert_rowid();
        ", conn);

            cmd.Parameters.AddWithValue("@nombre", act.Nombre);
            cmd.Parameters.AddWithValue("@precio", act.Precio);
            cmd.Parameters.AddWithValue("@tax", act.Tax);
            // The registration date is always today's date. Any FechaAlta already set on act is
            // ignored.
            cmd.Parameters.AddWithValue("@fecha_alta", DateTime.Today);
            // The cast to object lets ?? put DBNull.Value in place of a null date, so the column
            // is stored as NULL and GetAll reads it back as null.
            cmd.Parameters.AddWithValue("@fecha_desde", (object)act.FechaDesde ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@fecha_hasta", (object)act.FechaHasta ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@reservable", act.Reservable ? 1 : 0);
            cmd.Parameters.AddWithValue("@reservas_por_hora", act.ReservasPorHora);
            cmd.Parameters.AddWithValue("@activo", act.Activo ? 1 : 0);

            // Writes the new id into the caller's object, so the same instance can be passed to
            // Update or AsignarProfesorYAula afterwards.
            act.Id = Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Leaves fecha_alta, the Moodle columns, color, notas, profesor_id and aula_id untouched,
        /// so editing a course keeps its assigned teacher and room.
        /// </summary>
        public static void Update(Actividad act)
        {
            using var conn = Zalvolin.Infrastructure.Db.Abrir();
            using var cmd = new SQLiteCommand(@"
            UPDATE Actividades
            SET nombre=@nombre,
                precio=@precio,
                tax=@tax,
                fecha_desde=@fecha_desde,
                fecha_hasta=@fecha_hasta,
                reservable=@reservable,
                Reservas_por_hora=@reservas_por_hora,
                activo=@activo
            WHERE id=@id;
        ", conn);

            cmd.Parameters.AddWithValue("@nombre", act.Nombre);
            cmd.Parameters.AddWithValue("@precio", act.Precio);
            cmd.Parameters.AddWithValue("@tax", act.Tax);
            cmd.Parameters.AddWithValue("@fecha_desde", (object)act.FechaDesde ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@fecha_hasta", (object)act.FechaHasta ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@reservable", act.Reservable ? 1 : 0);
            cmd.Parameters.AddWithValue("@reservas_por_hora", act.ReservasPorHora);
            cmd.Parameters.AddWithValue("@activo", act.Activo ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", act.Id);

            // An id that matches no row changes nothing and raises no error.
            cmd.ExecuteNonQuery();
        }

        public static void Delete(int id)
        {
            using var conn = Zalvolin.Infrastructure.Db.Abrir();
            using var cmd = new SQLiteCommand("DELETE FROM Actividades WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            // As in Update, an unknown id deletes nothing and raises no error.
            cmd.ExecuteNonQuery();
        }

        public static (double precio, double tax) GetPrecioYTax(int id)
        {
            using var conn = Zalvolin.Infrastructure.Db.Abrir();
            using var cmd = new SQLiteCommand("SELECT precio, tax FROM Actividades WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // The columns are read by position, in the order listed in the SELECT: precio
                // first, then tax.
                return (reader.GetDouble(0), reader.GetDouble(1));
            }

            // A missing course gives (0, 0). For example, an id with no row returns the same pair
            // as a course saved with price 0 and tax 0, so callers cannot tell the two apart.
            return (0, 0);
        }
    }
}
