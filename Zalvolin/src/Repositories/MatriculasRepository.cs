/*
 * Reads and writes student enrolments in the Matriculas table, and each call opens a connection of
 * its own. Every read joins Actividades to add the activity's name; the LEFT JOIN keeps enrolments
 * whose activity row is missing, and all reads share MapearMatricula. Insert returns the new id
 * without setting it on the object. Update and Delete report whether a row matched, and DarDeBaja
 * records a withdrawal by setting the state to 'baja' and filling in the end date.
 */
using System;
using System.Collections.Generic;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using System.Data.SQLite;

namespace Zalvolin.Repositories
{
    public class MatriculasRepository
    {

        /// <summary>
        /// There is no ORDER BY, so the list comes back in whatever order SQLite returns.
        /// </summary>
        public List<Matricula> GetAll()
        {
            var matriculas = new List<Matricula>();
            using (var connection = Db.Abrir())
            {
                using (var cmd = new SQLiteCommand(
                    "SELECT m.*, a.nombre AS nombre_actividad " +
                    "FROM Matriculas m " +
                    "LEFT JOIN Actividades a ON m.actividad_id = a.id",
                    connection))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        matriculas.Add(MapearMatricula(reader));
                    }
                }
            }
            return matriculas;
        }
        public Matricula GetById(int id)
        {
            using (var connection = Db.Abrir())
            using (var cmd = new SQLiteCommand(
                "SELECT m.*, a.nombre AS nombre_actividad FROM Matriculas m " +
                "LEFT JOIN Actividades a ON m.actividad_id = a.id WHERE m.id = @id",
                connection))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // Returns null when no enrolment has that id.
                    return reader.Read() ? MapearMatricula(reader) : null;
                }
            }
        }
        /// <summary>
        /// Returns all enrolments of one client whatever their state, withdrawn ones included, in
        /// no set order.
        /// </summary>
        public List<Matricula> GetByCliente(int clienteId)
        {
            var matriculas = new List<Matricula>();
            using (var connection = Db.Abrir())
            using (var cmd = new SQLiteCommand(@"
                            SELECT m.*, a.nombre as nombre_actividad 
                            FROM Matriculas m
                            LEFT JOIN Actividades a ON m.actividad_id = a.id
                            WHERE m.cliente_id = @clienteId", connection))
            {
                cmd.Parameters.AddWithValue("@clienteId", clienteId);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        matriculas.Add(MapearMatricula(reader));
                    }
                }
            }
            return matriculas;
        }

        /// <summary>
        /// Returns the id of the new row; matricula.Id is left unchanged, so a caller that keeps
        /// the object must set it.
        /// </summary>
        public int Insert(Matricula matricula)
        {
            using (var connection = Db.Abrir())
            using (var cmd = new SQLiteCommand(@"INSERT INTO Matriculas 
                               (cliente_id, actividad_id, precio, tax, descuento, total, fecha_desde, fecha_hasta, frecuencia, estado, notas)
                               VALUES (@clienteId, @actividadId, @precio, @tax, @descuento, @total, @fechaDesde, @fechaHasta, @frecuencia, @estado, @notas);
                               SELECT last_insert_rowid();", connection))
            {
                // Update binds the same eleven values, so both parameter lists must stay in step
                // with their column lists.
                cmd.Parameters.AddWithValue("@clienteId", matricula.ClienteId);
                cmd.Parameters.AddWithValue("@actividadId", matricula.ActividadId);
                cmd.Parameters.AddWithValue("@precio", matricula.Precio);
                cmd.Parameters.AddWithValue("@tax", matricula.Tax);
                cmd.Parameters.AddWithValue("@descuento", matricula.Descuento);
                cmd.Parameters.AddWithValue("@total", matricula.Total);
                cmd.Parameters.AddWithValue("@fechaDesde", matricula.FechaDesde);
                // A missing end date is stored as NULL, which MapearMatricula reads back as null.
                cmd.Parameters.AddWithValue("@fechaHasta", matricula.FechaHasta ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@frecuencia", matricula.Frecuencia);
                cmd.Parameters.AddWithValue("@estado", matricula.Estado);
                // Null notes are saved as an empty string.
                cmd.Parameters.AddWithValue("@notas", matricula.Notas ?? "");
                // The INSERT yields no rows, so ExecuteScalar returns the id from the SELECT
                // last_insert_rowid() that follows it.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }

        }
        /// <summary>
        /// Overwrites every column from the object, so fields the caller did not fill in are
        /// written as they stand; returns true when a row with matricula.Id exists.
        /// </summary>
        public bool Update(Matricula matricula)
        {
            using (var connection = Db.Abrir())
            using (var cmd = new SQLiteCommand(@"UPDATE Matriculas SET 
                               cliente_id=@clienteId, actividad_id=@actividadId, precio=@precio, tax=@tax,
                               descuento=@descuento, total=@total, fecha_desde=@fechaDesde, fecha_hasta=@fechaHasta,
                               frecuencia=@frecuencia, estado=@estado, notas=@notas
                               WHERE id=@id", connection))
            {
                cmd.Parameters.AddWithValue("@clienteId", matricula.ClienteId);
                cmd.Parameters.AddWithValue("@actividadId", matricula.ActividadId);
                cmd.Parameters.AddWithValue("@precio", matricula.Precio);
                cmd.Parameters.AddWithValue("@tax", matricula.Tax);
                cmd.Parameters.AddWithValue("@descuento", matricula.Descuento);
                cmd.Parameters.AddWithValue("@total", matricula.Total);
                cmd.Parameters.AddWithValue("@fechaDesde", matricula.FechaDesde);
                cmd.Parameters.AddWithValue("@fechaHasta", matricula.FechaHasta ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@frecuencia", matricula.Frecuencia);
                cmd.Parameters.AddWithValue("@estado", matricula.Estado);
                cmd.Parameters.AddWithValue("@notas", matricula.Notas ?? "");
                cmd.Parameters.AddWithValue("@id", matricula.Id);

                return cmd.ExecuteNonQuery() > 0;
            }

        }
        public bool Delete(int id)
        {
            using (var connection = Db.Abrir())
            using (var cmd = new SQLiteCommand("DELETE FROM Matriculas WHERE id=@id", connection))
            {
                cmd.Parameters.AddWithValue("@id", id);
                // Returns true only when a row with that id was removed.
                return cmd.ExecuteNonQuery() > 0;
            }

        }
        private Matricula MapearMatricula(SQLiteDataReader reader)
        {
            // Amounts are read as double and dates through Convert.ToDateTime; estado and notas
            // become text, and a NULL in notas turns into an empty string.
            return new Matricula
            {
                Id = Convert.ToInt32(reader["id"]),
                ClienteId = Convert.ToInt32(reader["cliente_id"]),
                ActividadId = Convert.ToInt32(reader["actividad_id"]),
                Precio = Convert.ToDouble(reader["precio"]),
                Tax = Convert.ToDouble(reader["tax"]),
                Descuento = Convert.ToDouble(reader["descuento"]),
                Total = Convert.ToDouble(reader["total"]),
                FechaDesde = Convert.ToDateTime(reader["fecha_desde"]),
                FechaHasta = reader["fecha_hasta"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(reader["fecha_hasta"]),
                Frecuencia = Convert.ToInt32(reader["frecuencia"]),
                Estado = reader["estado"].ToString(),
                Notas = reader["notas"].ToString(),
                NombreActividad = reader["nombre_actividad"] == DBNull.Value ? "Uknown" : reader["nombre_actividad"].ToString()
            };
        }

        /// <summary>
        /// Marks an enrolment as withdrawn: estado becomes 'baja' and fecha_hasta becomes the given
        /// day as yyyy-MM-dd text. It does not check the current state, so a second call only moves
        /// the end date. Returns false when no row has that id.
        /// </summary>
        public bool DarDeBaja(int id, DateTime fechaBaja)
        {
            using (var connection = Db.Abrir())
            using (var cmd = new SQLiteCommand(
"UPDATE Matriculas SET estado = 'baja', fecha_hasta = @fechaBaja WHERE id = @id",
                connection))
            {
                // Only the date part is written, and the time of fechaBaja is dropped.
                cmd.Parameters.AddWithValue("@fechaBaja", fechaBaja.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@id", id);
                return cmd.ExecuteNonQuery() > 0;
            }
        }
    }
}
