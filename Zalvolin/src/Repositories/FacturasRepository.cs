/*
 * Persists invoices in SQLite. Drafts are saved by rewriting the header, lines and tax rows, then
 * issued in one transaction. That transaction checks date order, takes the next number from a
 * counter per series and year, copies the client's fiscal data and marks the linked Cuotas rows as
 * invoiced. Every public method opens its own connection through Db.Abrir, and multi-step writes
 * run in a transaction committed at the end, so a thrown exception leaves no partial change. Reads
 * share one header query joined to a status view; Obtener adds lines, taxes and payments on the
 * same connection.
 */
using System.Data.SQLite;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories;

/// <summary>
/// Facturación (frontera formal):
///  - Emisión y numeración: <see cref="Emitir"/> (numeración correlativa atómica por serie+ejercicio).
///  - Huella VERI*FACTU: <see cref="GuardarRegistroVerifactu"/> + <see cref="UltimaHuella"/>.
///    El repositorio solo persiste la huella.
///  - Anulación: <see cref="Anular"/>.
/// Principio clave (dinero): los datos fiscales del cliente se COPIAN al emitir; las cuotas de
/// las facturas emitidas pasan a estado 'facturada'. Una factura emitida NO se modifica nunca
/// (el DAO rechaza actualizar facturas que no estén en 'borrador').
/// </summary>
public class FacturasRepository
{
    /// <summary>
    /// Shared header query. Display name and NIF prefer the copies stored on the invoice at issue
    /// and fall back to the live Clientes row, so drafts show current client data while issued
    /// invoices keep their snapshot. The inner join to v_facturas_estado supplies cobrado_cent and
    /// estado_cobro, and an invoice with no row in that view does not appear. Callers append WHERE
    /// and ORDER BY text after it.
    /// </summary>
    private const string SelectCabecera = @"
            SELECT f.*, s.codigo AS serie_codigo,
                   COALESCE(f.cliente_nombre, TRIM(COALESCE(c.nombre,'') || ' ' || COALESCE(c.apellidos,''))) AS nombre_mostrar,
                   COALESCE(f.cliente_nif, c.nif) AS nif_mostrar,
                   v.cobrado_cent, v.estado_cobro
            FROM Facturas f
            JOIN Series s ON s.id = f.serie_id
            LEFT JOIN Clientes c ON c.id = f.cliente_id
            JOIN v_facturas_estado v ON v.id = f.id";

    // ---------------------------------------------------------------- series
    public List<Serie> ObtenerSeries(bool soloActivas = true)
    {
        var lista = new List<Serie>();
        using var conn = Db.Abrir();
        // Only constant filter text is concatenated here. With soloActivas false, every series is
        // returned, still ordered by id.
        using var cmd = Sql.Cmd(conn, "SELECT * FROM Series" + (soloActivas ? " WHERE activa = 1" : "") + " ORDER BY id");
        using var r = cmd.ExecuteReader();
        // Activa is true only when the stored column equals 1; any other value maps to false.
        while (r.Read())
            lista.Add(new Serie
            {
                Id = Sql.Int(r, "id"),
                Codigo = Sql.Str(r, "codigo"),
                Descripcion = Sql.Str(r, "descripcion"),
                Tipo = Sql.Str(r, "tipo"),
                Formato = Sql.Str(r, "formato"),
                Activa = Sql.Int(r, "activa") == 1
            });
        return lista;
    }

    /// <summary>
    /// Looks up a series by code among all series, inactive ones included, comparing
    /// case-insensitively in memory. The first match wins, and null is returned when nothing
    /// matches.
    /// </summary>
    public Serie? ObtenerSerie(string codigo) =>
        ObtenerSeries(soloActivas: false).FirstOrDefault(s => string.Equals(s.Codigo, codigo, StringComparison.OrdinalIgnoreCase));

    // ---------------------------------------------------------------- consultas
    public List<Factura> Buscar(FiltroFacturas? filtro = null)
    {
        // A null filter becomes an empty one, which adds no conditions and so returns every
        // invoice.
        filtro ??= new FiltroFacturas();
        var condiciones = new List<string>();
        var parametros = new List<(string, object?)>();

        // Conditions are collected as fixed SQL fragments and joined with AND, while the values go
        // only into parameters, so user text never enters the statement itself.
        if (!string.IsNullOrWhiteSpace(filtro.Texto))
        {
            condiciones.Add("(f.numero_completo LIKE @txt OR f.cliente_nombre LIKE @txt OR c.nombre LIKE @txt OR c.apellidos LIKE @txt OR c.nif LIKE @txt)");
            // The text is trimmed and wrapped for a contains match, so " Ana " becomes "%Ana%".
            // The same parameter is tested against the number, the snapshot name and the client's
            // name, surnames and NIF.
            parametros.Add(("@txt", "%" + filtro.Texto.Trim() + "%"));
        }
        if (filtro.Estado.HasValue) { condiciones.Add("f.estado = @estado"); parametros.Add(("@estado", Codigo.De(filtro.Estado.Value))); }
        if (filtro.EstadoCobro.HasValue) { condiciones.Add("v.estado_cobro = @ec"); parametros.Add(("@ec", Codigo.De(filtro.EstadoCobro.Value))); }
        // Pending-collection mode accepts any of three collection states through three separate
        // parameters. It can be combined with EstadoCobro, in which case both conditions must
        // hold.
        if (filtro.SoloPendientesDeCobro)
        {
            condiciones.Add("v.estado_cobro IN (@pc1, @pc2, @pc3)");
            parametros.Add(("@pc1", Codigo.De(EstadoCobro.Pendiente)));
            parametros.Add(("@pc2", Codigo.De(EstadoCobro.Parcial)));
            parametros.Add(("@pc3", Codigo.De(EstadoCobro.Vencida)));
        }
        // Drafts have no issue date, so date bounds fall back to the date part of the creation
        // timestamp. Both bounds are inclusive.
        if (filtro.Desde.HasValue) { condiciones.Add("COALESCE(f.fecha_expedicion, date(f.fecha_creacion)) >= @desde"); parametros.Add(("@desde", Sql.Fecha(filtro.Desde))); }
        if (filtro.Hasta.HasValue) { condiciones.Add("COALESCE(f.fecha_expedicion, date(f.fecha_creacion)) <= @hasta"); parametros.Add(("@hasta", Sql.Fecha(filtro.Hasta))); }
        if (filtro.ClienteId.HasValue) { condiciones.Add("f.cliente_id = @cli"); parametros.Add(("@cli", filtro.ClienteId.Value)); }
        if (!string.IsNullOrEmpty(filtro.SerieCodigo)) { condiciones.Add("s.codigo = @serie"); parametros.Add(("@serie", filtro.SerieCodigo)); }

        // Results come newest first by that same effective date, with id descending as a tie-break
        // so invoices of the same day keep a stable order.
        var sql = SelectCabecera + (condiciones.Count > 0 ? " WHERE " + string.Join(" AND ", condiciones) : "")
                  + " ORDER BY COALESCE(f.fecha_expedicion, date(f.fecha_creacion)) DESC, f.id DESC";
        var lista = new List<Factura>();
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, sql);
        // Each collected name/value pair is bound in the order it was added.
        foreach (var (nombre, valor) in parametros)
            cmd.Parameters.AddWithValue(nombre, valor);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(MapCabecera(r));
        return lista;
    }

    public int ContarBorradores(string? origen = null)
    {
        using var conn = Db.Abrir();
        // With a null origen the first test is true for every row, so drafts of every origin are
        // counted; otherwise only drafts with that exact origin count.
        var n = Sql.Escalar(conn, null, "SELECT COUNT(*) FROM Facturas WHERE estado='borrador' AND (@o IS NULL OR origen=@o)",
            ("@o", Sql.Nulo(origen)));
        return Convert.ToInt32(n);
    }

    public Factura? Obtener(int id)
    {
        using var conn = Db.Abrir();
        // The header is read inside its own block so its reader is disposed before the next
        // commands run on the same connection. A missing id returns null before any lines are
        // loaded.
        Factura f;
        using (var cmd = Sql.Cmd(conn, @"
            SELECT f.*, s.codigo AS serie_codigo,
                   COALESCE(f.cliente_nombre, TRIM(COALESCE(c.nombre,'') || ' ' || COALESCE(c.apellidos,''))) AS nombre_mostrar,
                   COALESCE(f.cliente_nif, c.nif) AS nif_mostrar,
                   v.cobrado_cent, v.estado_cobro
            FROM Facturas f
            JOIN Series s ON s.id = f.serie_id
            LEFT JOIN Clientes c ON c.id = f.cliente_id
            JOIN v_facturas_estado v ON v.id = f.id WHERE f.id = @id"))
        {
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read())
                return null;
            f = MapCabecera(r);
        }
        // Lines come back in saved order. The id of the Cuotas row linked to each line is exposed
        // as cuota_id, so a re-saved draft can keep its link to that instalment.
        using (var cmdl = Sql.Cmd(conn, @"SELECT l.*, q.id AS cuota_id FROM Factura_Lineas l
                                                 LEFT JOIN Cuotas q ON q.factura_linea_id = l.id
                                                 WHERE l.factura_id = @id ORDER BY l.orden, l.id"))
        {
            cmdl.Parameters.AddWithValue("@id", id);
            using var r = cmdl.ExecuteReader();
            while (r.Read())
                f.Lineas.Add(MapLinea(r));
        }
        // Tax breakdown rows are returned highest VAT rate first.
        using (var cmdi = Sql.Cmd(conn, "SELECT * FROM Factura_Impuestos WHERE factura_id = @id ORDER BY tipo_iva DESC"))
        {
            cmdi.Parameters.AddWithValue("@id", id);
            using var r = cmdi.ExecuteReader();
            while (r.Read())
                f.Impuestos.Add(new FacturaImpuesto
                {
                    TipoIva = Sql.Dec(r, "tipo_iva"),
                    CausaExencion = Sql.Str(r, "causa_exencion") ?? "",
                    Base = Sql.DeCent(r, "base_cent"),
                    Cuota = Sql.DeCent(r, "cuota_cent")
                });
        }
        // Payments reuse the open connection through the private overload instead of opening
        // another one.
        f.Pagos = ObtenerPagos(conn, id);
        return f;
    }

    // ---------------------------------------------------------------- borradores
    /// <summary>Inserta o actualiza el borrador (cabecera + líneas + impuestos). Devuelve el id.</summary>
    public int GuardarBorrador(Factura f)
    {
        // Header, lines and tax rows are written in one transaction. If anything fails, the
        // transaction is disposed without commit and the previously stored draft stays unchanged.
        using var conn = Db.Abrir();
        using var t = conn.BeginTransaction();

        (string, object?)[] cab = [
            ("@serie", f.SerieId), ("@tipo", f.Tipo ?? "F1"), ("@origen", f.Origen ?? "manual"),
            ("@fop", Sql.Fecha(f.FechaOperacion)), ("@fv", Sql.Fecha(f.FechaVencimiento)),
            ("@cli", Sql.Nulo(f.ClienteId)), ("@fp", Codigo.De(f.FormaPago)), ("@cta", Sql.Nulo(f.CuentaCargoId)),
            ("@rect", Sql.Nulo(f.FacturaRectificadaId)), ("@motivo", Sql.Nulo(f.MotivoRectificacion)),
            ("@base", Sql.Cent(f.BaseImponible)), ("@cuota", Sql.Cent(f.CuotaIva)), ("@total", Sql.Cent(f.Total)),
            ("@notas", Sql.Nulo(f.Notas)), ("@usr", Sql.Nulo(f.CreadoPor))];

        // An Id of 0 means a new draft. The generated row id is read back with last_insert_rowid
        // in the same batch and written into the object. Tipo defaults to F1 and Origen to manual
        // when unset.
        if (f.Id == 0)
        {
            f.Id = Convert.ToInt32(Sql.Escalar(conn, t, @"
                        INSERT INTO Facturas (serie_id, tipo, origen, fecha_operacion, fecha_vencimiento, cliente_id,
                            forma_pago, cuenta_cargo_id, factura_rectificada_id, motivo_rectificacion,
                            base_imponible_cent, cuota_iva_cent, total_cent, notas, creado_por)
                        VALUES (@serie, @tipo, @origen, @fop, @fv, @cli, @fp, @cta, @rect, @motivo,
                            @base, @cuota, @total, @notas, @usr);
                        SELECT last_insert_rowid();", cab));
        }
        else
        {
            // The update matches only while the row is still a draft, so issued or voided invoices
            // are never rewritten. creado_por is set at insert and not changed here.
            using var cmd = Sql.Cmd(conn, @"
                        UPDATE Facturas SET serie_id=@serie, tipo=@tipo, origen=@origen, fecha_operacion=@fop,
                            fecha_vencimiento=@fv, cliente_id=@cli, forma_pago=@fp, cuenta_cargo_id=@cta,
                            factura_rectificada_id=@rect, motivo_rectificacion=@motivo,
                            base_imponible_cent=@base, cuota_iva_cent=@cuota, total_cent=@total, notas=@notas
                        WHERE id=@id AND estado='borrador'", t);
            // Null values are bound explicitly as DBNull for this command.
            foreach (var (nombre, valor) in cab)
                cmd.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", f.Id);
            // Zero affected rows means the id does not exist or is no longer a draft. The
            // exception aborts the whole save.
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("Solo se pueden modificar facturas en borrador.");
        }

        // Lines and tax rows are replaced wholesale rather than compared. Every save deletes them
        // and inserts the current lists, so line ids change on each save.
        Sql.Ejecutar(conn, t, "DELETE FROM Factura_Lineas WHERE factura_id=@id", ("@id", f.Id));
        Sql.Ejecutar(conn, t, "DELETE FROM Factura_Impuestos WHERE factura_id=@id", ("@id", f.Id));

        // Lines are renumbered 1, 2, 3 in list order, overwriting any Orden the caller set, and
        // each object receives its new FacturaId and Id.
        var orden = 1;
        foreach (var l in f.Lineas)
        {
            l.FacturaId = f.Id;
            l.Orden = orden++;
            l.Id = Convert.ToInt32(Sql.Escalar(conn, t, @"
                        INSERT INTO Factura_Lineas (factura_id, orden, tipo, matricula_id, actividad_id, producto_id, bono_id,
                            periodo_desde, periodo_hasta, concepto, cantidad, precio_unitario_cent, descuento_pct,
                            tipo_iva, causa_exencion, base_cent, cuota_iva_cent, total_cent)
                        VALUES (@f, @o, @t, @m, @a, @p, @b, @pd, @ph, @c, @cant, @pu, @dto, @iva, @causa, @base, @cuota, @total);
                        SELECT last_insert_rowid();",
                ("@f", f.Id), ("@o", l.Orden), ("@t", Codigo.De(l.Tipo)), ("@m", Sql.Nulo(l.MatriculaId)),
                ("@a", Sql.Nulo(l.ActividadId)), ("@p", Sql.Nulo(l.ProductoId)), ("@b", Sql.Nulo(l.BonoId)),
                ("@pd", Sql.Fecha(l.PeriodoDesde)), ("@ph", Sql.Fecha(l.PeriodoHasta)), ("@c", l.Concepto ?? ""),
                ("@cant", l.Cantidad), ("@pu", Sql.Cent(l.PrecioUnitario)), ("@dto", l.DescuentoPct),
                ("@iva", l.TipoIva), ("@causa", l.CausaExencion ?? ""),
                ("@base", Sql.Cent(l.Base)), ("@cuota", Sql.Cent(l.CuotaIva)), ("@total", Sql.Cent(l.Total))));
            // Recordar qué cuota origina la línea (para no facturarla dos veces en otro borrador).
            if (l.CuotaId.HasValue)
                Sql.Ejecutar(conn, t, @"UPDATE Cuotas SET factura_linea_id=@l
                                                 WHERE id=@q AND estado='pendiente' AND factura_linea_id IS NULL",
                    ("@l", l.Id), ("@q", l.CuotaId.Value));
        }

        // Tax rows are stored as given and no totals are recomputed here, so header, line and tax
        // amounts must already agree when passed in.
        foreach (var i in f.Impuestos)
            Sql.Ejecutar(conn, t, @"INSERT INTO Factura_Impuestos (factura_id, tipo_iva, causa_exencion, base_cent, cuota_cent)
                                             VALUES (@f, @t, @c, @b, @q)",
                ("@f", f.Id), ("@t", i.TipoIva), ("@c", i.CausaExencion ?? ""),
                ("@b", Sql.Cent(i.Base)), ("@q", Sql.Cent(i.Cuota)));

        // Returns the same id that was written into f.Id.
        t.Commit();
        return f.Id;
    }

    public void EliminarBorrador(int id)
    {
        using var conn = Db.Abrir();
        using var t = conn.BeginTransaction();
        // The state check and the delete share a transaction, so only a draft can be deleted. Any
        // other state, or a missing id, throws before anything is removed.
        if (Convert.ToInt32(Sql.Escalar(conn, t, "SELECT COUNT(*) FROM Facturas WHERE id=@id AND estado='borrador'", ("@id", id))) != 1)
            throw new InvalidOperationException("Solo se pueden eliminar borradores.");
        Sql.Ejecutar(conn, t, "DELETE FROM Facturas WHERE id=@id", ("@id", id));
        t.Commit();
    }

    // ---------------------------------------------------------------- emisión
    /// <summary>
    /// Emite el borrador: asigna número correlativo (transacción atómica), snapshot de datos fiscales
    /// y marca la factura como 'emitida' + sus cuotas como 'facturadas'. No tiene huella (eso va por
    /// separado). Devuelve la factura emitida.
    /// </summary>
    public Factura Emitir(int id, DateTime fechaExpedicion)
    {
        // The time of day is dropped so the issue date, the year taken from it and the date-order
        // check all work on calendar dates.
        fechaExpedicion = fechaExpedicion.Date;
        using var conn = Db.Abrir();
        // Everything from the draft check to marking instalments runs in one serializable
        // transaction. If any step throws nothing is committed, so a number is never consumed
        // without its invoice being updated.
        using var t = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        int serieId;
        int? clienteId;
        string serieCodigo;
        string? formato;
        // Reads the series and client only while the invoice is still a draft, so issuing the same
        // invoice twice fails here.
        using (var leer = Sql.Cmd(conn, @"SELECT f.serie_id, f.cliente_id, s.codigo, s.formato
                                                 FROM Facturas f JOIN Series s ON s.id = f.serie_id
                                                 WHERE f.id=@id AND f.estado='borrador'", t))
        {
            leer.Parameters.AddWithValue("@id", id);
            using var r = leer.ExecuteReader();
            if (!r.Read())
                throw new InvalidOperationException("La factura no existe o ya no es un borrador.");
            serieId = Sql.Int(r, "serie_id");
            clienteId = Sql.IntN(r, "cliente_id");
            serieCodigo = Sql.Str(r, "codigo")!;
            formato = Sql.Str(r, "formato");
        }

        // The counter key is the series plus the calendar year of the issue date, so numbering
        // restarts at 1 in each new year while continuing within the year.
        var ejercicio = fechaExpedicion.Year;
        // Control de orden cronológico (Verifactu/ENS): no se pueden emitir facturas en la serie con
        // fecha anterior a la última emitida. Si permitiéramos retroceder la fecha, la cadena quedaría
        // incoherente y la AEAT rechazaría todas las facturas siguientes.
        var ultimaFecha = Sql.Escalar(conn, t,
            "SELECT ultima_fecha FROM Series_Contadores WHERE serie_id=@s AND ejercicio=@e",
            ("@s", serieId), ("@e", ejercicio)) as string;
        // The formatted issue date is compared ordinally with the text stored by the previous
        // emission, which was written with the same Sql.Fecha formatting. An earlier date throws
        // and an equal date is allowed. With no counter row yet for this series and year, there is
        // nothing to compare.
        if (ultimaFecha is not null && string.CompareOrdinal(
                Sql.Fecha(fechaExpedicion)!.ToString(), ultimaFecha) < 0)
            throw new InvalidOperationException(
                $"La fecha {fechaExpedicion:d} es anterior a la última factura emitida en la serie {serieCodigo} " +
                $"({ultimaFecha}). La numeración debe seguir el orden cronológico.");

        // Numeración correlativa atómica en la transacción serializable: incremento + lectura.
        var num = Convert.ToInt32(Sql.Escalar(conn, t, @"
                    INSERT INTO Series_Contadores (serie_id, ejercicio, ultimo_numero, ultima_fecha) VALUES (@s, @e, 1, @f)
                    ON CONFLICT(serie_id, ejercicio) DO UPDATE SET ultimo_numero = ultimo_numero + 1, ultima_fecha = excluded.ultima_fecha
                    RETURNING ultimo_numero;", ("@s", serieId), ("@e", ejercicio), ("@f", Sql.Fecha(fechaExpedicion))));
        // A temporary Serie carrying only code and format is used just to build the full number
        // text from the year and the counter value.
        var numCompleto = new Serie { Codigo = serieCodigo, Formato = formato }.FormatearNumero(ejercicio, num);

        // Snapshot de datos fiscales del cliente.
        string? cn = null, cnif = null, cd = null, ccp = null, cpob = null, cprov = null, cpais = null;
        // Client data is copied onto the invoice now, so later edits to the client record do not
        // change an issued invoice. With no client, or a client id that no longer exists, all
        // snapshot fields stay null.
        if (clienteId.HasValue)
        {
            using var cmdc = Sql.Cmd(conn, "SELECT * FROM Clientes WHERE id=@c", t);
            cmdc.Parameters.AddWithValue("@c", clienteId.Value);
            using var r = cmdc.ExecuteReader();
            if (r.Read())
            {
                // Name and surnames are joined with a space and trimmed, so a missing surname
                // leaves no trailing space.
                cn = Sql.Str(r, "nombre") + " " + Sql.Str(r, "apellidos");
                cn = cn.Trim();
                cnif = Sql.Str(r, "nif");
                cd = Sql.Str(r, "direccion");
                ccp = Sql.Str(r, "cp");
                cpob = Sql.Str(r, "poblacion");
                cprov = Sql.Str(r, "provincia");
                cpais = Sql.Str(r, "pais");
            }
        }

        // The draft condition is repeated in the update. fecha_operacion keeps any value already
        // set and otherwise takes the issue date.
        Sql.Ejecutar(conn, t, @"
                    UPDATE Facturas SET ejercicio=@e, numero=@n, numero_completo=@nc, fecha_expedicion=@fe,
                        fecha_operacion=COALESCE(fecha_operacion, @fe),
                        cliente_nombre=@cn, cliente_nif=@cnif, cliente_direccion=@cd, cliente_cp=@ccp,
                        cliente_poblacion=@cpob, cliente_provincia=@cprov, cliente_pais=@cpais, estado='emitida'
                    WHERE id=@id AND estado='borrador'",
            ("@e", ejercicio), ("@n", num), ("@nc", numCompleto), ("@fe", Sql.Fecha(fechaExpedicion)),
            ("@cn", Sql.Nulo(cn)), ("@cnif", Sql.Nulo(cnif)), ("@cd", Sql.Nulo(cd)), ("@ccp", Sql.Nulo(ccp)),
            ("@cpob", Sql.Nulo(cpob)), ("@cprov", Sql.Nulo(cprov)), ("@cpais", Sql.Nulo(cpais)), ("@id", id));

        // Every instalment linked to one of this invoice's lines becomes invoiced, whatever its
        // previous state.
        Sql.Ejecutar(conn, t, @"UPDATE Cuotas SET estado='facturada'
                                         WHERE factura_linea_id IN (SELECT id FROM Factura_Lineas WHERE factura_id=@id)", ("@id", id));
        t.Commit();
        // The invoice is reloaded after commit on a new connection, so the caller gets the stored
        // number, snapshot and collection state. No fingerprint is set at this point.
        return Obtener(id)!;
    }

    // ---------------------------------------------------------------- Verifactu
    public void GuardarRegistroVerifactu(int id, string huella, string? huellaAnterior, DateTime fechaHora)
    {
        using var conn = Db.Abrir();
        // Only emitted invoices take a fingerprint; for any other state or id the update changes
        // nothing and raises no error. Each call overwrites huella and huella_anterior and resets
        // estado_aeat to pendiente.
        Sql.Ejecutar(conn, null, @"UPDATE Facturas SET huella=@h, huella_anterior=@ha, fecha_hora_registro=@fh, estado_aeat='pendiente'
                                           WHERE id=@id AND estado='emitida'",
            ("@h", huella), ("@ha", Sql.Nulo(huellaAnterior)), ("@fh", Sql.FechaHora(fechaHora)), ("@id", id));
    }

    /// <summary>Huella del último registro (por fecha) → base de la cadena del nuevo alta.</summary>
    public string? UltimaHuella()
    {
        using var conn = Db.Abrir();
        // The newest record by registration timestamp, with id breaking ties, becomes the base of
        // the chain; the result is null when no invoice has a fingerprint yet. The query does not
        // filter by estado, so a voided invoice that had been registered still counts.
        return Sql.Escalar(conn, null, @"SELECT huella FROM Facturas WHERE huella IS NOT NULL
                                                 ORDER BY fecha_hora_registro DESC, id DESC LIMIT 1") as string;
    }

    // ---------------------------------------------------------------- anulación
    /// <summary>Anula una factura emitida: deja de contar, libera sus cuotas (estado 'facturada' → 'pendiente').</summary>
    public void Anular(int id, string motivo)
    {
        using var conn = Db.Abrir();
        using var t = conn.BeginTransaction();
        // Only an emitted invoice can be voided. Drafts, already voided invoices and missing ids
        // throw before any change.
        if (Convert.ToInt32(Sql.Escalar(conn, t, "SELECT COUNT(*) FROM Facturas WHERE id=@id AND estado='emitida'", ("@id", id))) != 1)
            throw new InvalidOperationException("Solo se pueden anular facturas emitidas.");
        // The reason is appended to the existing notes after a line feed, prefixed with ANULADA:,
        // and a null reason is stored as empty text.
        Sql.Ejecutar(conn, t, @"UPDATE Facturas SET estado='anulada',
                                         notas = TRIM(COALESCE(notas,'') || char(10) || 'ANULADA: ' || @m) WHERE id=@id",
            ("@m", motivo ?? ""), ("@id", id));
        // Instalments linked to the invoice's lines go back to pending and lose their link, so
        // another draft can pick them up. The lines themselves remain.
        Sql.Ejecutar(conn, t, @"UPDATE Cuotas SET estado='pendiente', factura_linea_id=NULL
                                         WHERE factura_linea_id IN (SELECT id FROM Factura_Lineas WHERE factura_id=@id)", ("@id", id));
        t.Commit();
    }

    public void ActualizarNotas(int id, string? notas)
    {
        using var conn = Db.Abrir();
        // Replaces the whole notes text with no state check, so unlike the other columns it also
        // changes on issued and voided invoices.
        Sql.Ejecutar(conn, null, "UPDATE Facturas SET notas=@n WHERE id=@id", ("@n", Sql.Nulo(notas)), ("@id", id));
    }

    // ---------------------------------------------------------------- pagos
    public int InsertarPago(Pago p)
    {
        using var conn = Db.Abrir();
        // The payment is inserted without a transaction, and the new row id is read back in the
        // same batch and stored in p.Id. Nothing here checks the invoice state or compares the
        // amount with what is still owed.
        p.Id = Convert.ToInt32(Sql.Escalar(conn, null, @"
                    INSERT INTO Pagos (factura_id, tipo, fecha, importe_cent, metodo, referencia, remesa_id, usuario_id, notas)
                    VALUES (@f, @t, @fe, @i, @m, @r, @rem, @u, @n); SELECT last_insert_rowid();",
            ("@f", p.FacturaId), ("@t", Codigo.De(p.Tipo)), ("@fe", Sql.Fecha(p.Fecha)), ("@i", Sql.Cent(p.Importe)),
            ("@m", Codigo.De(p.Metodo)), ("@r", Sql.Nulo(p.Referencia)), ("@rem", Sql.Nulo(p.RemesaId)),
            ("@u", Sql.Nulo(p.UsuarioId)), ("@n", Sql.Nulo(p.Notas))));
        return p.Id;
    }

    /// <summary>
    /// Elimina un pago (cobro o devolución). Si <paramref name="notaAuditoria"/> viene informada
    /// (p.ej. el motivo o el usuario que registró el cobro original), se añade a las notas
    /// de la factura para dejar registro de quién y cuándo lo retiró.
    /// </summary>
    public void EliminarPago(int pagoId, string? notaAuditoria = null)
    {
        using var conn = Db.Abrir();
        using var t = conn.BeginTransaction();
        // The invoice id is read before the delete because it cannot be looked up afterwards. If
        // the payment does not exist, the delete affects nothing and no note is written.
        var factura = Sql.Escalar(conn, t, "SELECT factura_id FROM Pagos WHERE id=@id", ("@id", pagoId));
        Sql.Ejecutar(conn, t, "DELETE FROM Pagos WHERE id=@id", ("@id", pagoId));
        // The audit note is appended to the invoice's existing notes after a line feed, and only
        // when it contains non-blank text.
        if (factura is not null && !string.IsNullOrWhiteSpace(notaAuditoria))
            Sql.Ejecutar(conn, t, "UPDATE Facturas SET notas = TRIM(COALESCE(notas,'') || char(10) || @n) WHERE id=@f",
                ("@n", notaAuditoria), ("@f", Convert.ToInt32(factura)));
        t.Commit();
    }

    /// <summary>Recupera un pago concreto, o null si no existe (p.ej. ya se eliminó).</summary>
    public Pago? ObtenerPago(int pagoId)
    {
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, "SELECT * FROM Pagos WHERE id=@id");
        cmd.Parameters.AddWithValue("@id", pagoId);
        using var r = cmd.ExecuteReader();
        // Returns null when the id does not exist, for example after EliminarPago.
        return r.Read() ? MapPago(r) : null;
    }

    public List<Pago> ObtenerPagos(int facturaId)
    {
        using var conn = Db.Abrir();
        // This public overload opens its own connection; Obtener calls the private overload with a
        // connection it already holds.
        return ObtenerPagos(conn, facturaId);
    }

    private static List<Pago> ObtenerPagos(SQLiteConnection conn, int facturaId)
    {
        var lista = new List<Pago>();
        // Payments are listed oldest first, with id as a tie-break for several on the same date.
        using var cmd = Sql.Cmd(conn, "SELECT * FROM Pagos WHERE factura_id=@id ORDER BY fecha, id");
        cmd.Parameters.AddWithValue("@id", facturaId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(MapPago(r));
        return lista;
    }

    /// <summary>
    /// Maps one Pagos row. Codigo.A receives TipoPago.Cobro and FormaPago.Efectivo alongside the
    /// stored codes, and Conciliado is true only for a stored 1.
    /// </summary>
    private static Pago MapPago(SQLiteDataReader r) => new()
    {
        Id = Sql.Int(r, "id"),
        FacturaId = Sql.Int(r, "factura_id"),
        Tipo = Codigo.A(Sql.Str(r, "tipo"), TipoPago.Cobro),
        Fecha = Sql.Fecha(r, "fecha"),
        Importe = Sql.DeCent(r, "importe_cent"),
        Metodo = Codigo.A(Sql.Str(r, "metodo"), FormaPago.Efectivo),
        Referencia = Sql.Str(r, "referencia"),
        RemesaId = Sql.IntN(r, "remesa_id"),
        Conciliado = Sql.Int(r, "conciliado") == 1,
        ConciliacionFecha = Sql.FechaN(r, "conciliacion_fecha"),
        UsuarioId = Sql.IntN(r, "usuario_id"),
        Notas = Sql.Str(r, "notas")
    };

    /// <summary>
    /// Maps a row from the shared header query. It expects the aliased columns nombre_mostrar,
    /// nif_mostrar and serie_codigo plus the view's cobrado_cent and estado_cobro, so any query
    /// feeding it must select them. A missing creation date becomes the current time.
    /// </summary>
    private static Factura MapCabecera(SQLiteDataReader r) => new()
    {
        Id = Sql.Int(r, "id"),
        SerieId = Sql.Int(r, "serie_id"),
        SerieCodigo = Sql.Str(r, "serie_codigo"),
        Ejercicio = Sql.IntN(r, "ejercicio"),
        Numero = Sql.IntN(r, "numero"),
        NumeroCompleto = Sql.Str(r, "numero_completo"),
        Tipo = Sql.Str(r, "tipo"),
        Estado = Codigo.A(Sql.Str(r, "estado"), EstadoFactura.Borrador),
        Origen = Sql.Str(r, "origen"),
        FechaExpedicion = Sql.FechaN(r, "fecha_expedicion"),
        FechaOperacion = Sql.FechaN(r, "fecha_operacion"),
        FechaVencimiento = Sql.FechaN(r, "fecha_vencimiento"),
        ClienteId = Sql.IntN(r, "cliente_id"),
        ClienteNombre = Sql.Str(r, "nombre_mostrar"),
        ClienteNif = Sql.Str(r, "nif_mostrar"),
        ClienteDireccion = Sql.Str(r, "cliente_direccion"),
        ClienteCp = Sql.Str(r, "cliente_cp"),
        ClientePoblacion = Sql.Str(r, "cliente_poblacion"),
        ClienteProvincia = Sql.Str(r, "cliente_provincia"),
        ClientePais = Sql.Str(r, "cliente_pais"),
        FormaPago = Codigo.A(Sql.Str(r, "forma_pago"), FormaPago.Efectivo),
        CuentaCargoId = Sql.IntN(r, "cuenta_cargo_id"),
        FacturaRectificadaId = Sql.IntN(r, "factura_rectificada_id"),
        MotivoRectificacion = Sql.Str(r, "motivo_rectificacion"),
        BaseImponible = Sql.DeCent(r, "base_imponible_cent"),
        CuotaIva = Sql.DeCent(r, "cuota_iva_cent"),
        Total = Sql.DeCent(r, "total_cent"),
        Huella = Sql.Str(r, "huella"),
        HuellaAnterior = Sql.Str(r, "huella_anterior"),
        FechaHoraRegistro = Sql.FechaN(r, "fecha_hora_registro"),
        EstadoAeat = Sql.Str(r, "estado_aeat"),
        Notas = Sql.Str(r, "notas"),
        CreadoPor = Sql.IntN(r, "creado_por"),
        FechaCreacion = Sql.FechaN(r, "fecha_creacion") ?? DateTime.Now,
        // De la vista v_facturas_estado.
        Cobrado = Sql.DeCent(r, "cobrado_cent"),
        EstadoCobro = Codigo.A(Sql.Str(r, "estado_cobro"), EstadoCobro.Borrador)
    };

    /// <summary>
    /// Maps a line row. cuota_id comes from the left join in Obtener and is null for lines not
    /// linked to an instalment, while concept and exemption cause become empty text when null.
    /// </summary>
    private static FacturaLinea MapLinea(SQLiteDataReader r) => new()
    {
        Id = Sql.Int(r, "id"),
        FacturaId = Sql.Int(r, "factura_id"),
        Orden = Sql.Int(r, "orden"),
        Tipo = Codigo.A(Sql.Str(r, "tipo"), TipoLinea.Libre),
        MatriculaId = Sql.IntN(r, "matricula_id"),
        ActividadId = Sql.IntN(r, "actividad_id"),
        ProductoId = Sql.IntN(r, "producto_id"),
        BonoId = Sql.IntN(r, "bono_id"),
        PeriodoDesde = Sql.FechaN(r, "periodo_desde"),
        PeriodoHasta = Sql.FechaN(r, "periodo_hasta"),
        Concepto = Sql.Str(r, "concepto") ?? "",
        Cantidad = Sql.Dec(r, "cantidad"),
        PrecioUnitario = Sql.DeCent(r, "precio_unitario_cent"),
        DescuentoPct = Sql.Dec(r, "descuento_pct"),
        TipoIva = Sql.Dec(r, "tipo_iva"),
        CausaExencion = Sql.Str(r, "causa_exencion") ?? "",
        Base = Sql.DeCent(r, "base_cent"),
        CuotaIva = Sql.DeCent(r, "cuota_iva_cent"),
        Total = Sql.DeCent(r, "total_cent"),
        CuotaId = Sql.IntN(r, "cuota_id")
    };
}
