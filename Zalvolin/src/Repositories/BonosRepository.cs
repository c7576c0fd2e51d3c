/*
 * Reads and writes prepaid session passes: the catalogue of pass types, the passes sold to clients
 * and the session uses recorded against each pass. Pass reads go through the v_bonos view, which
 * adds used-session counts and invoice data, while writes go to the Bonos table. Obtener,
 * ObtenerTipo and Insertar accept an optional connection and transaction so a caller can run them
 * inside its own unit of work, and InsertarConsumo requires both. The other methods open and
 * dispose their own connection on every call. Passes and uses are voided with a flag rather than
 * removed, and a pass can only be deleted while it has no uses.
 */
using System;
using System.Collections.Generic;
using Zalvolin.Models;
using static Zalvolin.Infrastructure.Sql;

namespace Zalvolin.Repositories
{
    /// <summary>
    /// Holds no state between calls, so one instance can be shared freely.
    /// </summary>
    public class BonosRepository
    {
        /// <summary>
        /// Base query for passes; callers append their own WHERE and ORDER BY and refer to the view
        /// as b. The inner join to Clientes drops any pass whose client row is missing, while the
        /// left join keeps passes with no activity. In SQLite a NULL on either side of || makes the
        /// whole cliente value NULL; with apellidos empty, "Ana" + " " + "" trims to "Ana".
        /// </summary>
        private const string SelectBonos = @"SELECT b.*, a.nombre AS actividad, TRIM(c.nombre || ' ' || c.apellidos) AS cliente
                                             FROM v_bonos b
                                             JOIN Clientes c ON c.id = b.cliente_id
                                             LEFT JOIN Actividades a ON a.id = b.actividad_id";

        /// <summary>
        /// Base query for session uses, aliased c so appended filters can use c.id, c.bono_id or
        /// c.reserva_id. The left join to Usuarios keeps uses recorded with no user, leaving
        /// usuario null.
        /// </summary>
        private const string SelectConsumos = @"SELECT c.*, b.nombre AS bono, TRIM(cl.nombre || ' ' || cl.apellidos) AS cliente, u.username AS usuario
                                                FROM Bono_Consumos c
                                                JOIN Bonos b ON b.id = c.bono_id
                                                JOIN Clientes cl ON cl.id = b.cliente_id
                                                LEFT JOIN Usuarios u ON u.id = c.usuario_id";

        // ===================== TIPOS (catálogo) =====================

        public List<TipoBono> ListarTipos(bool soloActivos = true)
        {
            var lista = new List<TipoBono>();
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            // With soloActivos true only rows with activo = 1 are returned; ordering by name and
            // then id keeps types with the same name in a fixed order.
            using var cmd = Zalvolin.Infrastructure.Sql.Cmd(cnn,
                "SELECT t.*, a.nombre AS actividad FROM Bono_Tipos t LEFT JOIN Actividades a ON a.id = t.actividad_id"
                + (soloActivos ? " WHERE t.activo = 1" : "") + " ORDER BY t.nombre, t.id");
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(MapTipo(r));
            return lista;
        }

        /// <summary>
        /// Runs on the caller's connection and transaction when one is passed, so it can read a
        /// type inside a larger transaction.
        /// </summary>
        public TipoBono ObtenerTipo(int id, System.Data.SQLite.SQLiteConnection conn = null,
            System.Data.SQLite.SQLiteTransaction tx = null)
            => Con(conn, c =>
            {
                using var cmd = Zalvolin.Infrastructure.Sql.Cmd(c,
                    @"SELECT t.*, a.nombre AS actividad FROM Bono_Tipos t
                                              LEFT JOIN Actividades a ON a.id = t.actividad_id WHERE t.id=@id", tx);
                cmd.Parameters.AddWithValue("@id", id);
                using var r = cmd.ExecuteReader();
                // Returns null when no type has that id.
                return r.Read() ? MapTipo(r) : null;
            });

        /// <summary>Crea o actualiza un tipo (por Id) y devuelve su Id.</summary>
        public int GuardarTipo(TipoBono t)
        {
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            // One parameter array serves both the INSERT and the UPDATE. Nombre is trimmed before
            // saving and must not be null, or Trim throws before anything is written.
            var p = new[]
            {
                ("@n", (object)t.Nombre.Trim()), ("@s", (object)t.Sesiones),
                ("@p", (object)Zalvolin.Infrastructure.Sql.Cent(t.Precio)), ("@iva", (object)t.TipoIva),
                ("@cad", Zalvolin.Infrastructure.Sql.Nulo(t.CaducidadDias)), ("@act", Zalvolin.Infrastructure.Sql.Nulo(t.ActividadId)),
                ("@activo", (object)(t.Activo ? 1 : 0)), ("@id", (object)t.Id)
            };
            // An Id of 0 marks a type that has never been saved; any other value updates the row
            // with that id.
            if (t.Id == 0)
            {
                // last_insert_rowid() runs in the same batch on the same connection, so it returns
                // this row's id, which is also written back into t.Id.
                t.Id = Convert.ToInt32(Zalvolin.Infrastructure.Sql.Escalar(cnn, null,
                    @"INSERT INTO Bono_Tipos (nombre, sesiones, precio_cent, tipo_iva, caducidad_dias, actividad_id, activo)
                        VALUES (@n, @s, @p, @iva, @cad, @act, @activo); SELECT last_insert_rowid();", p));
            }
            else
                Zalvolin.Infrastructure.Sql.Ejecutar(cnn, null,
                    @"UPDATE Bono_Tipos SET nombre=@n, sesiones=@s, precio_cent=@p, tipo_iva=@iva,
                        caducidad_dias=@cad, actividad_id=@act, activo=@activo WHERE id=@id", p);
            return t.Id;
        }

        // ===================== BONOS =====================

        public Bono Obtener(int id, System.Data.SQLite.SQLiteConnection conn = null,
            System.Data.SQLite.SQLiteTransaction tx = null)
            => Con(conn, c =>
            {
                using var cmd = Zalvolin.Infrastructure.Sql.Cmd(c,
                    SelectBonos + " WHERE b.id=@id", tx);
                cmd.Parameters.AddWithValue("@id", id);
                using var r = cmd.ExecuteReader();
                // Returns null when no pass has that id.
                return r.Read() ? MapBono(r) : null;
            });

        /// <summary>Bonos. <paramref name="clienteId"/> opcional para la ficha del cliente.</summary>
        public List<Bono> Listar(int? clienteId = null)
        {
            var lista = new List<Bono>();
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            // Without clienteId every pass is listed; results are newest purchase first, with ties
            // broken by the higher id.
            using var cmd = Zalvolin.Infrastructure.Sql.Cmd(cnn, SelectBonos
                + (clienteId.HasValue ? " WHERE b.cliente_id=@c" : "")
                + " ORDER BY b.fecha_compra DESC, b.id DESC");
            if (clienteId.HasValue) cmd.Parameters.AddWithValue("@c", clienteId.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(MapBono(r));
            return lista;
        }

        /// <summary>Crea un bono (sin factura todavía). Devuelve su Id.</summary>
        public int Insertar(Bono b, System.Data.SQLite.SQLiteConnection conn = null,
            System.Data.SQLite.SQLiteTransaction tx = null)
            => Con(conn, c =>
            {
                // Writes only the purchase data; consumidas, the invoice fields and rectificado
                // are not written here and are read back only through the view. The new id is
                // stored in b.Id. creado_por gets the session user when UserId is positive, and
                // null otherwise.
                b.Id = Convert.ToInt32(Zalvolin.Infrastructure.Sql.Escalar(c, tx, @"
                    INSERT INTO Bonos (cliente_id, tipo_id, nombre, actividad_id, sesiones_totales, precio_cent, tipo_iva,
                        fecha_compra, fecha_caducidad, origen, notas, creado_por)
                    VALUES (@cli, @tipo, @n, @act, @s, @p, @iva, @fc, @fcad, @o, @notas, @u); SELECT last_insert_rowid();",
                    ("@cli", b.ClienteId), ("@tipo", Zalvolin.Infrastructure.Sql.Nulo(b.TipoId)), ("@n", b.Nombre),
                    ("@act", Zalvolin.Infrastructure.Sql.Nulo(b.ActividadId)), ("@s", b.SesionesTotales),
                    ("@p", Zalvolin.Infrastructure.Sql.Cent(b.Precio)), ("@iva", b.TipoIva),
                    ("@fc", Zalvolin.Infrastructure.Sql.Fecha(b.FechaCompra)), ("@fcad", Zalvolin.Infrastructure.Sql.Fecha(b.FechaCaducidad)),
                    ("@o", b.Origen), ("@notas", Zalvolin.Infrastructure.Sql.Nulo(b.Notas)),
                    ("@u", Zalvolin.Infrastructure.Session.UserId > 0 ? (object)Zalvolin.Infrastructure.Session.UserId : null)));
                return b.Id;
            });

        /// <summary>
        /// Sets the void flag and reason whatever uses the pass already has; the row and its uses
        /// remain.
        /// </summary>
        public void MarcarAnulado(int id, string motivo)
        {
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            Zalvolin.Infrastructure.Sql.Ejecutar(cnn, null,
                "UPDATE Bonos SET anulado=1, motivo_anulacion=@m WHERE id=@id",
                ("@m", Zalvolin.Infrastructure.Sql.Nulo(motivo)), ("@id", id));
        }

        /// <summary>Borra un bono sin consumos registrados.</summary>
        public void Eliminar(int id)
        {
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            // The count and the delete share one transaction, so the check and the removal see the
            // same data.
            using var tx = cnn.BeginTransaction();
            var usados = Convert.ToInt64(Zalvolin.Infrastructure.Sql.Escalar(cnn, tx,
                "SELECT COUNT(*) FROM Bono_Consumos WHERE bono_id=@id", ("@id", id)));
            // Throwing leaves the transaction uncommitted, so disposing it rolls back and the pass
            // stays.
            if (usados > 0)
                throw new InvalidOperationException(
                    "El bono tiene consumos registrados: anúlelo en lugar de borrarlo.");
            Zalvolin.Infrastructure.Sql.Ejecutar(cnn, tx, "DELETE FROM Bonos WHERE id=@id", ("@id", id));
            tx.Commit();
        }

        // ===================== CONSUMOS =====================

        public int InsertarConsumo(BonoConsumo c,
            System.Data.SQLite.SQLiteConnection conn, System.Data.SQLite.SQLiteTransaction tx)
        {
            // No own connection is opened: the use is always written inside the caller's
            // transaction, and nothing here checks for remaining sessions, expiry or a voided
            // pass. The new id is stored in c.Id.
            c.Id = Convert.ToInt32(Zalvolin.Infrastructure.Sql.Escalar(conn, tx, @"
                INSERT INTO Bono_Consumos (bono_id, fecha_hora, reserva_id, usuario_id, notas)
                VALUES (@b, @fh, @r, @u, @n); SELECT last_insert_rowid();",
                ("@b", c.BonoId), ("@fh", Zalvolin.Infrastructure.Sql.FechaHora(c.FechaHora)),
                ("@r", Zalvolin.Infrastructure.Sql.Nulo(c.ReservaId)), ("@u", Zalvolin.Infrastructure.Sql.Nulo(c.UsuarioId)),
                ("@n", Zalvolin.Infrastructure.Sql.Nulo(c.Notas))));
            return c.Id;
        }

        public BonoConsumo ObtenerConsumo(int id)
        {
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            using var cmd = Zalvolin.Infrastructure.Sql.Cmd(cnn, SelectConsumos + " WHERE c.id=@id");
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            // Returns null when no use has that id.
            return r.Read() ? MapConsumo(r) : null;
        }

        /// <summary>Consumo activo asociado a una reserva (asistencia a clase), si lo hay.</summary>
        public BonoConsumo ConsumoDeReserva(int reservaId)
        {
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            // Voided uses are ignored, so a booking whose use was voided returns null. If several
            // active uses share the booking, only the first row read is returned.
            using var cmd = Zalvolin.Infrastructure.Sql.Cmd(cnn, SelectConsumos + " WHERE c.reserva_id=@r AND c.anulado=0");
            cmd.Parameters.AddWithValue("@r", reservaId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? MapConsumo(r) : null;
        }

        public List<BonoConsumo> ListarConsumos(int bonoId)
        {
            var lista = new List<BonoConsumo>();
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            // Newest uses first, voided ones included, with ties broken by the higher id.
            using var cmd = Zalvolin.Infrastructure.Sql.Cmd(cnn, SelectConsumos + " WHERE c.bono_id=@b ORDER BY c.fecha_hora DESC, c.id DESC");
            cmd.Parameters.AddWithValue("@b", bonoId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(MapConsumo(r));
            return lista;
        }

        public void MarcarConsumoAnulado(int id, DateTime cuando)
        {
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            // The anulado = 0 guard makes repeat calls do nothing, so the first voiding date is
            // kept.
            Zalvolin.Infrastructure.Sql.Ejecutar(cnn, null,
                "UPDATE Bono_Consumos SET anulado=1, fecha_anulacion=@f WHERE id=@id AND anulado=0",
                ("@f", Zalvolin.Infrastructure.Sql.FechaHora(cuando)), ("@id", id));
        }

        // ===================== AUXILIARES =====================

        private static T Con<T>(System.Data.SQLite.SQLiteConnection conn, Func<System.Data.SQLite.SQLiteConnection, T> accion)
        {
            // A supplied connection is used but not disposed, because the caller owns it;
            // otherwise a connection is opened for this call and disposed afterwards.
            if (conn != null) return accion(conn);
            using var cnn = Zalvolin.Infrastructure.Db.Abrir();
            return accion(cnn);
        }

        /// <summary>
        /// Activo is true only when the column holds exactly 1.
        /// </summary>
        private static TipoBono MapTipo(System.Data.SQLite.SQLiteDataReader r) => new()
        {
            Id = Zalvolin.Infrastructure.Sql.Int(r, "id"),
            Nombre = Zalvolin.Infrastructure.Sql.Str(r, "nombre"),
            Sesiones = Zalvolin.Infrastructure.Sql.Int(r, "sesiones"),
            Precio = Zalvolin.Infrastructure.Sql.DeCent(r, "precio_cent"),
            TipoIva = Zalvolin.Infrastructure.Sql.Dec(r, "tipo_iva"),
            CaducidadDias = Zalvolin.Infrastructure.Sql.IntN(r, "caducidad_dias"),
            ActividadId = Zalvolin.Infrastructure.Sql.IntN(r, "actividad_id"),
            Actividad = Zalvolin.Infrastructure.Sql.Str(r, "actividad"),
            Activo = Zalvolin.Infrastructure.Sql.Int(r, "activo") == 1
        };

        /// <summary>
        /// Expects a row from SelectBonos, since cliente, actividad and the view columns come from
        /// its joins.
        /// </summary>
        private static Bono MapBono(System.Data.SQLite.SQLiteDataReader r) => new()
        {
            Id = Zalvolin.Infrastructure.Sql.Int(r, "id"),
            ClienteId = Zalvolin.Infrastructure.Sql.Int(r, "cliente_id"),
            Cliente = Zalvolin.Infrastructure.Sql.Str(r, "cliente"),
            TipoId = Zalvolin.Infrastructure.Sql.IntN(r, "tipo_id"),
            Nombre = Zalvolin.Infrastructure.Sql.Str(r, "nombre"),
            ActividadId = Zalvolin.Infrastructure.Sql.IntN(r, "actividad_id"),
            Actividad = Zalvolin.Infrastructure.Sql.Str(r, "actividad"),
            SesionesTotales = Zalvolin.Infrastructure.Sql.Int(r, "sesiones_totales"),
            Precio = Zalvolin.Infrastructure.Sql.DeCent(r, "precio_cent"),
            TipoIva = Zalvolin.Infrastructure.Sql.Dec(r, "tipo_iva"),
            FechaCompra = Zalvolin.Infrastructure.Sql.Fecha(r, "fecha_compra"),
            FechaCaducidad = Zalvolin.Infrastructure.Sql.FechaN(r, "fecha_caducidad"),
            Origen = Zalvolin.Infrastructure.Sql.Str(r, "origen"),
            Anulado = Zalvolin.Infrastructure.Sql.Int(r, "anulado") == 1,
            MotivoAnulacion = Zalvolin.Infrastructure.Sql.Str(r, "motivo_anulacion"),
            Notas = Zalvolin.Infrastructure.Sql.Str(r, "notas"),
            Consumidas = Zalvolin.Infrastructure.Sql.Int(r, "consumidas"),
            FacturaId = Zalvolin.Infrastructure.Sql.IntN(r, "factura_id"),
            FacturaEstado = Zalvolin.Infrastructure.Sql.Str(r, "factura_estado"),
            FacturaNumero = Zalvolin.Infrastructure.Sql.Str(r, "factura_numero"),
            Rectificado = Zalvolin.Infrastructure.Sql.Int(r, "rectificado") == 1
        };

        /// <summary>
        /// Expects a row from SelectConsumos; bono, cliente and usuario come from its joins.
        /// </summary>
        private static BonoConsumo MapConsumo(System.Data.SQLite.SQLiteDataReader r) => new()
        {
            Id = Zalvolin.Infrastructure.Sql.Int(r, "id"),
            BonoId = Zalvolin.Infrastructure.Sql.Int(r, "bono_id"),
            FechaHora = Zalvolin.Infrastructure.Sql.Fecha(r, "fecha_hora"),
            ReservaId = Zalvolin.Infrastructure.Sql.IntN(r, "reserva_id"),
            UsuarioId = Zalvolin.Infrastructure.Sql.IntN(r, "usuario_id"),
            Usuario = Zalvolin.Infrastructure.Sql.Str(r, "usuario"),
            Notas = Zalvolin.Infrastructure.Sql.Str(r, "notas"),
            Anulado = Zalvolin.Infrastructure.Sql.Int(r, "anulado") == 1,
            FechaAnulacion = Zalvolin.Infrastructure.Sql.FechaN(r, "fecha_anulacion"),
            Bono = Zalvolin.Infrastructure.Sql.Str(r, "bono"),
            Cliente = Zalvolin.Infrastructure.Sql.Str(r, "cliente")
        };
    }
}
