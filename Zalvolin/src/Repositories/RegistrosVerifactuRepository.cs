/*
 * Stores and reads the Verifactu send state in SQLite. It covers a single-row wait/retry control
 * record, a history table of batch sends, per-record submission status with substitution chains,
 * and the AEAT status column of invoices. Every method opens its own connection through Db.Abrir
 * and disposes it before returning, so no state is shared between calls. Dates are always written
 * and parsed with one invariant, fixed-width format, so text comparison and ordering stay
 * consistent regardless of the machine's culture.
 */
using System.Data.SQLite;
using System.Globalization;
using Zalvolin.Infrastructure;

namespace Zalvolin.Repositories
{
    /// <summary>
    /// Acceso a datos de la cola de envío Verifactu: control de reintentos, histórico de envíos y
    /// registros de facturación. Fechas y horas en texto con el formato "yyyy-MM-dd HH:mm:ss" (invariante).
    /// </summary>
    public sealed class RegistrosVerifactuRepository
    {
        /// <summary>
        /// Fixed-width, year-first and invariant, so stored values sort correctly as plain text and
        /// parse back exactly with LeerFechaHora.
        /// </summary>
        private const string FormatoFechaHora = "yyyy-MM-dd HH:mm:ss";

        /// <summary>Fecha/hora en el formato literal usado en la base de datos.</summary>
        public static string FechaHora(DateTime d) => d.ToString(FormatoFechaHora, CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns null for any text that does not match the format exactly, including a null or
        /// empty column, because TryParseExact fails on those instead of throwing.
        /// </summary>
        private static DateTime? LeerFechaHora(string s) =>
            DateTime.TryParseExact(s, FormatoFechaHora, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        /// <summary>Estado de espera entre envíos (una sola fila, id 1).</summary>
        public ControlEnvioVerifactu LeerControl()
        {
            // With no row for id 1, the caller gets a default ControlEnvioVerifactu instead of an
            // error, so a fresh database reads as "no wait pending".
            using var con = Db.Abrir();
            using var cmd = Sql.Cmd(con, "SELECT * FROM Verifactu_Control WHERE id = 1");
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return new ControlEnvioVerifactu();
            return new ControlEnvioVerifactu
            {
                ProximoEnvio = LeerFechaHora(Sql.Str(r, "proximo_envio")),
                FallosSeguidos = Sql.Int(r, "fallos_seguidos"),
                ProximoReintento = LeerFechaHora(Sql.Str(r, "proximo_reintento")),
                TamanoLote = Sql.Int(r, "tamano_lote"),
                UltimoError = Sql.Str(r, "ultimo_error"),
            };
        }

        /// <summary>Guarda (inserta o actualiza) el estado de espera.</summary>
        public void GuardarControl(ControlEnvioVerifactu c)
        {
            // The upsert on id 1 keeps the control table at one row: the first save inserts it,
            // and every later save overwrites all five columns, including clearing the dates when
            // they are null.
            using var con = Db.Abrir();
            Sql.Ejecutar(con, null,
                @"INSERT INTO Verifactu_Control (id, proximo_envio, fallos_seguidos, proximo_reintento, tamano_lote, ultimo_error)
                                           VALUES (1, @pe, @f, @pr, @t, @e)
                                           ON CONFLICT(id) DO UPDATE SET proximo_envio = excluded.proximo_envio, fallos_seguidos = excluded.fallos_seguidos,
                                               proximo_reintento = excluded.proximo_reintento, tamano_lote = excluded.tamano_lote, ultimo_error = excluded.ultimo_error",
                ("@pe", c.ProximoEnvio.HasValue ? FechaHora(c.ProximoEnvio.Value) : null),
                ("@f", c.FallosSeguidos),
                ("@pr", c.ProximoReintento.HasValue ? FechaHora(c.ProximoReintento.Value) : null),
                ("@t", c.TamanoLote),
                ("@e", Sql.Nulo(c.UltimoError)));
        }

        /// <summary>Registra un envío realizado en el histórico y devuelve su id.</summary>
        public int RegistrarEnvio(DateTime fecha, string? entorno, int registros, string resultado, string? csv,
            int? tiempoEspera, int correctos, int conErrores, int rechazados, string? mensaje)
        {
            // The message is cut to 2000 characters before binding. A null retry time is bound as
            // null rather than as a boxed nullable.
            using var con = Db.Abrir();
            Sql.Ejecutar(con, null,
                @"INSERT INTO Verifactu_Envios (fecha, entorno, registros, resultado, csv, tiempo_espera, correctos, con_errores, rechazados, mensaje)
                                           VALUES (@f, @e, @n, @r, @c, @t, @ok, @ce, @re, @m)",
                ("@f", FechaHora(fecha)), ("@e", entorno), ("@n", registros), ("@r", resultado), ("@c", Sql.Nulo(csv)),
                ("@t", tiempoEspera.HasValue ? (object)tiempoEspera.Value : null), ("@ok", correctos), ("@ce", conErrores), ("@re", rechazados),
                ("@m", Sql.Nulo(Recortar(mensaje, 2000))));
            // last_insert_rowid is per connection in SQLite, so it must run on the same connection
            // as the INSERT; a newly opened connection would not see this insert's id.
            return Convert.ToInt32(Sql.Escalar(con, null, "SELECT last_insert_rowid()")!, CultureInfo.InvariantCulture);
        }

        /// <summary>Últimos envíos del histórico, del más reciente al más antiguo.</summary>
        public List<FilaHistorialEnvio> UltimosEnvios(int maximo = 50)
        {
            // Order is by id, not by the stored date text, so "most recent" means last inserted.
            var lista = new List<FilaHistorialEnvio>();
            using var con = Db.Abrir();
            using var cmd = Sql.Cmd(con, "SELECT * FROM Verifactu_Envios ORDER BY id DESC LIMIT @n");
            cmd.Parameters.AddWithValue("@n", maximo);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new FilaHistorialEnvio
                {
                    Id = Sql.Int(r, "id"),
                    Fecha = Sql.Str(r, "fecha"),
                    Entorno = Sql.Str(r, "entorno"),
                    Registros = Sql.Int(r, "registros"),
                    Resultado = Sql.Str(r, "resultado"),
                    Csv = Sql.Str(r, "csv"),
                    TiempoEspera = Sql.IntN(r, "tiempo_espera"),
                    Correctos = Sql.Int(r, "correctos"),
                    ConErrores = Sql.Int(r, "con_errores"),
                    Rechazados = Sql.Int(r, "rechazados"),
                    Mensaje = Sql.Str(r, "mensaje"),
                });
            return lista;
        }

        /// <summary>Actualiza el estado de un registro con el resultado de un envío.</summary>
        public void ActualizarRegistro(int id, string estadoRegistro, string? estadoEnAeat, string? codigoError, string? mensajeError,
            string? csv, DateTime fechaEnvio, string? entorno, int? envioId)
        {
            // Each call adds one to intentos, whatever the result. COALESCE keeps the previously
            // stored csv when the new one is SQL NULL, so a failed retry does not erase a code
            // obtained earlier. The description is limited to 1500 characters.
            using var con = Db.Abrir();
            Sql.Ejecutar(con, null,
                @"UPDATE Registros_Facturacion
                                              SET estado_envio = @e, respuesta = @r, codigo_error = @c, descripcion_error = @d,
                                                  csv = COALESCE(@csv, csv), fecha_envio = @f, entorno = @en, envio_id = @env, intentos = intentos + 1
                                            WHERE id = @id",
                ("@e", estadoRegistro), ("@r", Sql.Nulo(estadoEnAeat)), ("@c", Sql.Nulo(codigoError)), ("@d", Sql.Nulo(Recortar(mensajeError, 1500))),
                ("@csv", Sql.Nulo(csv)), ("@f", FechaHora(fechaEnvio)), ("@en", entorno), ("@env", envioId.HasValue ? (object)envioId.Value : null),
                ("@id", id));
        }

        /// <summary>Estado "Verifactu" de una factura.</summary>
        public void ActualizarEstadoFactura(int facturaId, string estado)
        {
            // Touches only the invoice row, not its billing records; callers update both when a
            // send result applies to both.
            using var con = Db.Abrir();
            Sql.Ejecutar(con, null, "UPDATE Facturas SET estado_aeat = @e WHERE id = @id", ("@e", estado), ("@id", facturaId));
        }

        /// <summary>Entorno de los registros ya enviados, o null si no hay ninguno.</summary>
        public string? EntornoUsado(string nifEmisor)
        {
            // Only records that received an answer count (correcto, aceptado_errores, rechazado),
            // and ORDER BY id picks the earliest one. The "as string" cast turns any non-string
            // scalar, such as a database null, into null.
            using var con = Db.Abrir();
            return Sql.Escalar(con, null,
                @"SELECT entorno FROM Registros_Facturacion
                                                  WHERE nif_emisor = @n AND entorno IS NOT NULL
                                                    AND estado_envio IN ('correcto','aceptado_errores','rechazado')
                                                  ORDER BY id LIMIT 1", ("@n", nifEmisor))
                as string;
        }

        /// <summary>Recuentos de la barra de envío (pendientes / rechazados / con errores).</summary>
        public RecuentoEnvioVerifactu Contar(string? nifEmisor)
        {
            // Rejected and accepted-with-errors records stop counting once any other record points
            // to them through sustituye_a. Records with error_comunicacion count as pending
            // together with pendiente. SUM over no matching rows yields NULL rather than 0.
            using var con = Db.Abrir();
            using var cmd = Sql.Cmd(con,
                @"SELECT
                        SUM(CASE WHEN estado_envio IN ('pendiente','error_comunicacion') THEN 1 ELSE 0 END) AS pendientes,
                        SUM(CASE WHEN estado_envio = 'rechazado'
                                 AND NOT EXISTS (SELECT 1 FROM Registros_Facturacion s WHERE s.sustituye_a = r.id) THEN 1 ELSE 0 END) AS rechazados,
                        SUM(CASE WHEN estado_envio = 'aceptado_errores'
                                 AND NOT EXISTS (SELECT 1 FROM Registros_Facturacion s WHERE s.sustituye_a = r.id) THEN 1 ELSE 0 END) AS con_errores
                      FROM Registros_Facturacion r WHERE nif_emisor = @n");
            // A null NIF is bound as DBNull; in SQL, "nif_emisor = NULL" matches no row.
            cmd.Parameters.AddWithValue("@n", (object?)nifEmisor ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return new RecuentoEnvioVerifactu();
            return new RecuentoEnvioVerifactu { Pendientes = Sql.Int(r, "pendientes"), Rechazados = Sql.Int(r, "rechazados"), ConErrores = Sql.Int(r, "con_errores") };
        }

        /// <summary>Listado de registros de facturación, con filtro opcional por estado.</summary>
        public List<FilaRegistroEnvio> Listar(IReadOnlyCollection<string>? estados = null, int maximo = 1000)
        {
            // The optional filter becomes one numbered parameter per state. For example,
            // {"pendiente","rechazado"} gives " WHERE r.estado_envio IN (@e0,@e1)". An empty
            // collection adds no WHERE, so every state is listed.
            var lista = new List<FilaRegistroEnvio>();
            string where = "";
            if (estados != null && estados.Count > 0)
            {
                var parametros = new List<string>();
                int i = 0;
                foreach (var _ in estados) parametros.Add("@e" + (i++));
                where = " WHERE r.estado_envio IN (" + string.Join(",", parametros) + ")";
            }
            using var con = Db.Abrir();
            // sustituido_por is the lowest id among records whose sustituye_a points at this row,
            // or NULL when none does.
            using var cmd = Sql.Cmd(con,
                @"SELECT r.*, (SELECT MIN(s.id) FROM Registros_Facturacion s WHERE s.sustituye_a = r.id) AS sustituido_por
                                              FROM Registros_Facturacion r" + where + " ORDER BY r.id DESC LIMIT @max");
            // Values are bound in the same enumeration order used to build the names, so @e0 gets
            // the first state, @e1 the second, and so on.
            if (estados != null) { int i = 0; foreach (var e in estados) cmd.Parameters.AddWithValue("@e" + (i++), e); }
            cmd.Parameters.AddWithValue("@max", maximo);
            using var r = cmd.ExecuteReader();
            // Any tipo other than "alta" is shown as "Anulación". The three mark columns are
            // merged into one display string by TextoMarcas.
            while (r.Read())
                lista.Add(new FilaRegistroEnvio
                {
                    Id = Sql.Int(r, "id"),
                    Generado = Sql.Str(r, "fecha_hora_huso"),
                    Tipo = Sql.Str(r, "tipo") == "alta" ? "Alta" : "Anulación",
                    Factura = Sql.Str(r, "num_serie"),
                    Estado = Sql.Str(r, "estado_envio"),
                    Codigo = Sql.Str(r, "codigo_error"),
                    Error = Sql.Str(r, "descripcion_error"),
                    Csv = Sql.Str(r, "csv"),
                    FechaEnvio = Sql.Str(r, "fecha_envio"),
                    Entorno = Sql.Str(r, "entorno"),
                    Intentos = Sql.Int(r, "intentos"),
                    SustituidoPor = Sql.IntN(r, "sustituido_por"),
                    SustituyeA = Sql.IntN(r, "sustituye_a"),
                    Marcas = TextoMarcas(Sql.Str(r, "subsanacion"), Sql.Str(r, "rechazo_previo"), Sql.Str(r, "sin_registro_previo")),
                });
            return lista;
        }

        /// <summary>
        /// Builds the mark text in a fixed order: Subsanacion, then SinRegistroPrevio, then
        /// RechazoPrevio. This differs from the parameter order. Empty or null marks are skipped,
        /// so all empty gives "". For example, ("S", "X", null) gives "Subsanacion=S ·
        /// RechazoPrevio=X".
        /// </summary>
        public static string TextoMarcas(string? subsanacion, string? rechazoPrevio, string? sinRegistroPrevio)
        {
            var partes = new List<string>();
            if (!string.IsNullOrEmpty(subsanacion)) partes.Add("Subsanacion=" + subsanacion);
            if (!string.IsNullOrEmpty(sinRegistroPrevio)) partes.Add("SinRegistroPrevio=" + sinRegistroPrevio);
            if (!string.IsNullOrEmpty(rechazoPrevio)) partes.Add("RechazoPrevio=" + rechazoPrevio);
            return string.Join(" · ", partes);
        }

        /// <summary>Datos mínimos de un registro (alta o anulación) para validar el envío de una anulación.</summary>
        public RegistroBasico? ObtenerBasico(int id)
        {
            // Returns null when the id does not exist. sustituido_por is computed the same way as
            // in Listar, so a caller can tell whether this record has already been replaced.
            using var con = Db.Abrir();
            using var cmd = Sql.Cmd(con, @"SELECT r.*, (SELECT MIN(s.id) FROM Registros_Facturacion s WHERE s.sustituye_a = r.id) AS sustituido_por
                                              FROM Registros_Facturacion r WHERE r.id = @id");
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new RegistroBasico
            {
                Id = Sql.Int(r, "id"),
                FacturaId = Sql.Int(r, "factura_id"),
                Tipo = Sql.Str(r, "tipo"),
                NifEmisor = Sql.Str(r, "nif_emisor"),
                NumSerie = Sql.Str(r, "num_serie"),
                Estado = Sql.Str(r, "estado_envio"),
                SustituidoPor = Sql.IntN(r, "sustituido_por"),
                DestNombre = Sql.Str(r, "dest_nombre"),
                DestNif = Sql.Str(r, "dest_nif"),
            };
        }

        /// <summary>Indica si este registro o alguno de los que sustituye en cadena consta como aceptado.</summary>
        public bool ConstaEnAeatLaCadena(int registroId)
        {
            // Walks back through sustituye_a from the given record and returns true at the first
            // link in correcto or aceptado_errores. For example, if record 7 (rechazado) replaces
            // 4 (correcto), the loop reads 7, moves to 4 and returns true. A missing row or the
            // end of the chain gives false. The counter caps the walk at 1000 steps, so a chain
            // that loops back on itself still ends.
            using var con = Db.Abrir();
            int? id = registroId;
            int guarda = 0;
            while (id.HasValue && guarda++ < 1000)
            {
                // The command and reader are created and disposed inside each iteration, so each
                // lookup reuses the one open connection.
                using var cmd = Sql.Cmd(con, "SELECT estado_envio, sustituye_a FROM Registros_Facturacion WHERE id=@i");
                cmd.Parameters.AddWithValue("@i", id.Value);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return false;
                string estado = Sql.Str(r, "estado_envio")!;
                if (estado == "correcto" || estado == "aceptado_errores") return true;
                id = Sql.IntN(r, "sustituye_a");
            }
            return false;
        }

        /// <summary>Estado de envío del último alta de una factura anterior a la fila indicada.</summary>
        public string? EstadoUltimaAlta(int facturaId, int antesDeRegistroId)
        {
            // Only alta rows with a smaller id than the given one are considered, and the nearest
            // one wins. For example, with altas 4 and 8 for the invoice and antesDeRegistroId 10,
            // the state of 8 is returned; with no earlier alta the result is null.
            using var con = Db.Abrir();
            return Sql.Escalar(con, null,
                @"SELECT estado_envio FROM Registros_Facturacion
                                                  WHERE factura_id = @f AND tipo = 'alta' AND id < @id ORDER BY id DESC LIMIT 1",
                ("@f", facturaId), ("@id", antesDeRegistroId)) as string;
        }

        /// <summary>Guarda las marcas de una anulación (sin registro previo / rechazo previo).</summary>
        public void GuardarMarcasAnulacion(int id, string? sinRegistroPrevio, string? rechazoPrevio)
        {
            // The tipo filter makes the update a no-op for alta rows, so an id that is not an
            // anulación changes nothing. Both marks are overwritten, so passing null clears a
            // mark.
            using var con = Db.Abrir();
            Sql.Ejecutar(con, null,
                "UPDATE Registros_Facturacion SET sin_registro_previo = @s, rechazo_previo = @r WHERE id = @id AND tipo = 'anulacion'",
                ("@s", Sql.Nulo(sinRegistroPrevio)), ("@r", Sql.Nulo(rechazoPrevio)), ("@id", id));
        }

        /// <summary>
        /// Keeps the first max characters. For example, a 2500-character message with max 2000
        /// becomes its first 2000 characters. Null and shorter strings are returned unchanged.
        /// </summary>
        private static string? Recortar(string? s, int max) => s != null && s.Length > max ? s[..max] : s;

        /// <summary>Registro básico para validar el envío de una anulación.</summary>
        public sealed class RegistroBasico
        {
            public int Id { get; set; }
            public int FacturaId { get; set; }
            public string? Tipo { get; set; }
            public string? NifEmisor { get; set; }
            public string? NumSerie { get; set; }
            public string? Estado { get; set; }
            /// <summary>
            /// Id of the lowest record that replaces this one, or null when it has not been
            /// replaced.
            /// </summary>
            public int? SustituidoPor { get; set; }
            public string? DestNombre { get; set; }
            public string? DestNif { get; set; }
        }
    }
}
