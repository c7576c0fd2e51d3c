/*
 * Reads active enrolments, with their activity name, for the fee generator and writes the
 * generated fees back with INSERT OR IGNORE, so rows the table rejects as duplicates are skipped
 * and repeated runs add nothing new. The reading methods share one row mapper and return either
 * pending fees for invoicing, a client's full history, or a client's fees joined to the invoice
 * line and invoice that hold them. Voiding has two paths: Anular checks a single fee and throws if
 * it is no longer free, while AnularLibres skips such fees silently inside one transaction. Every
 * method opens and disposes its own connection through Db.Abrir, so no state is kept between
 * calls.
 */
using System.Data;
using System.Data.SQLite;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories;

public class CuotasRepository
{
    // ---------------- Motor de generación: lectura de matrículas y escritura de cuotas ----------------

    /// <summary>Matrículas activas candidatas a tener cuotas (opcionalmente de un cliente / matrícula concreta).</summary>
    public List<MatriculaParaCuotas> MatriculasActivas(int? clienteId = null, int? matriculaId = null)
    {
        var lista = new List<MatriculaParaCuotas>();
        using var cn = Db.Abrir();
        // The join with Clientes keeps only enrolments whose client row exists, even though no
        // client column is selected; each filter parameter left null turns its condition off, so
        // with no arguments every active enrolment is returned.
        using var cmd = Sql.Cmd(cn, @"
                SELECT m.id, m.cliente_id, m.actividad_id, a.nombre AS actividad, m.precio, m.descuento, m.tax,
                       m.fecha_desde, m.fecha_hasta, m.frecuencia, m.facturar_desde
                FROM Matriculas m JOIN Actividades a ON a.id = m.actividad_id
                JOIN Clientes c ON c.id = m.cliente_id
                WHERE m.estado = 'activa' AND (@cli IS NULL OR m.cliente_id = @cli) AND (@mat IS NULL OR m.id = @mat)");
        // Null ids are bound as DBNull.Value so that the "@cli IS NULL" and "@mat IS NULL" tests
        // in the query are true and the filter is skipped.
        cmd.Parameters.AddWithValue("@cli", clienteId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@mat", matriculaId ?? (object)DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Price is rounded to two decimals with decimal Math.Round, which rounds halves to
            // even, so 12.345 becomes 12.34; dates are cut to midnight, and frequency is clamped
            // so a stored 0 or negative value becomes 1.
            lista.Add(new MatriculaParaCuotas
            {
                Id = Sql.Int(r, "id"), ClienteId = Sql.Int(r, "cliente_id"), ActividadId = Sql.Int(r, "actividad_id"),
                Actividad = Sql.Str(r, "actividad"), Precio = Math.Round(Sql.Dec(r, "precio"), 2),
                DescuentoPct = Sql.Dec(r, "descuento"), TipoIva = Sql.Dec(r, "tax"),
                FechaDesde = Sql.Fecha(r, "fecha_desde").Date,
                FechaHasta = Sql.FechaN(r, "fecha_hasta")?.Date,
                Frecuencia = Math.Max(1, Sql.Int(r, "frecuencia")),
                FacturarDesde = Sql.FechaN(r, "facturar_desde")?.Date
            });
        }
        return lista;
    }

    /// <summary>Inserta solo las cuotas que no existan (la UNIQUE de matrícula+periodo lo garantiza con INSERT OR IGNORE).
    /// Devuelve el número realmente insertado.</summary>
    public int InsertarSiNoExisten(IEnumerable<Cuota> cuotas)
    {
        // Counts the rows ExecuteNonQuery reports; an ignored duplicate affects 0 rows, so a batch
        // of 5 fees of which 2 already exist returns 3.
        int insertadas = 0;
        using var cn = Db.Abrir();
        // One transaction covers the whole batch: if any insert throws, the transaction is
        // disposed without Commit and none of the batch is kept.
        using var tr = cn.BeginTransaction();
        // The command is bound to the transaction and reused for every fee, which is why its
        // parameters are cleared before each rebinding.
        using var cmd = Sql.Cmd(cn, @"
                    INSERT OR IGNORE INTO Cuotas (matricula_id, cliente_id, actividad_id, periodo_desde, periodo_hasta,
                        concepto, precio_cent, descuento_pct, tipo_iva)
                    VALUES (@m, @c, @a, @pd, @ph, @con, @p, @d, @i)", tr);
        foreach (var c in cuotas)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@m", c.MatriculaId);
            cmd.Parameters.AddWithValue("@c", c.ClienteId);
            cmd.Parameters.AddWithValue("@a", c.ActividadId);
            cmd.Parameters.AddWithValue("@pd", Sql.Fecha(c.PeriodoDesde));
            cmd.Parameters.AddWithValue("@ph", Sql.Fecha(c.PeriodoHasta));
            cmd.Parameters.AddWithValue("@con", c.Concepto);
            // The price goes into column precio_cent through Sql.Cent, and Map reads it back with
            // Sql.DeCent.
            cmd.Parameters.AddWithValue("@p", Sql.Cent(c.Precio));
            cmd.Parameters.AddWithValue("@d", c.DescuentoPct);
            cmd.Parameters.AddWithValue("@i", c.TipoIva);
            insertadas += cmd.ExecuteNonQuery();
        }
        tr.Commit();
        return insertadas;
    }

    // ---------------- Facturación: cuotas pendientes ----------------

    /// <summary>Cuotas pendientes (las no reservadas a un borrador). Filtro por cliente y hasta una fecha de periodo.
    /// Con <paramref name="incluirReservadas"/> se listan también las que ya están en un borrador.</summary>
    public List<Cuota> Pendientes(int? clienteId = null, DateTime? hasta = null, bool incluirReservadas = false)
    {
        var lista = new List<Cuota>();
        using var cn = Db.Abrir();
        // cliente_nombre is built as "apellidos, nombre" and TRIM strips commas and spaces at both
        // ends, so an empty surname with name "Ana" gives "Ana" and both empty give an empty
        // string; the date filter compares only periodo_desde, so a fee starting on or before the
        // date is included even if its period ends later.
        using var cmd = Sql.Cmd(cn, @"
                SELECT q.*, TRIM(COALESCE(c.apellidos,'') || ', ' || COALESCE(c.nombre,''), ', ') AS cliente_nombre
                FROM Cuotas q JOIN Clientes c ON c.id = q.cliente_id
                WHERE q.estado = 'pendiente'
                  AND (@res = 1 OR q.factura_linea_id IS NULL)
                  AND (@cli IS NULL OR q.cliente_id = @cli)
                  AND (@hasta IS NULL OR q.periodo_desde <= @hasta)
                ORDER BY c.apellidos, c.nombre, q.periodo_desde");
        // With 0, fees already attached to an invoice line are left out; with 1 they are listed
        // too, but the fee must still be in state 'pendiente'.
        cmd.Parameters.AddWithValue("@res", incluirReservadas ? 1 : 0);
        cmd.Parameters.AddWithValue("@cli", clienteId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@hasta", Sql.Fecha(hasta));
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    public List<Cuota> DeCliente(int clienteId)
    {
        var lista = new List<Cuota>();
        using var cn = Db.Abrir();
        // cliente_nombre is selected as an empty string because Map always reads that column; all
        // states are returned, newest period first.
        using var cmd = Sql.Cmd(cn, @"SELECT q.*, '' AS cliente_nombre FROM Cuotas q
                                             WHERE q.cliente_id = @c ORDER BY q.periodo_desde DESC");
        cmd.Parameters.AddWithValue("@c", clienteId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    /// <summary>Anula una cuota pendiente: deja de ser facturable (no borra el rastro).</summary>
    public void Anular(int cuotaId)
    {
        using var cn = Db.Abrir();
        // The count is 1 only for an existing fee that is pending and has no invoice line, so a
        // missing id, a voided or invoiced fee, or one reserved in a draft all throw.
        var libres = Convert.ToInt32(Sql.Escalar(cn, null,
            "SELECT COUNT(*) FROM Cuotas WHERE id=@id AND estado='pendiente' AND factura_linea_id IS NULL", ("@id", cuotaId)));
        if (libres != 1) throw new InvalidOperationException("Solo se pueden anular cuotas pendientes que no estén en una factura.");
        // The row is kept with state 'anulada', so it still shows in the client history but no
        // longer matches the pending queries.
        Sql.Ejecutar(cn, null, "UPDATE Cuotas SET estado='anulada' WHERE id=@id", ("@id", cuotaId));
    }

    // -------- Gestión de cuotas: vista por cliente con el estado/factura de cada cuota --------

    /// <summary>Una cuota junto a su estado y la factura en la que estuvo (si fue facturada).</summary>
    public sealed class CuotaConFactura : Cuota
    {
        /// <summary>
        /// These three invoice fields come from LEFT JOINs and stay null when the fee has no
        /// invoice line.
        /// </summary>
        public int? FacturaId { get; set; }
        public string? FacturaNumero { get; set; }
        public EstadoFactura? FacturaEstado { get; set; }
        /// <summary>Total de la cuota con IVA (base + IVA), redondeado a céntimo.</summary>
        public decimal Total => CalculadoraFactura.TotalCuota(this);

        /// <summary>Texto de estado para mostrar: Sin facturar / En borrador / Facturada / Anulada.</summary>
        public string EstadoMostrar => Estado == EstadoCuota.Facturada ? "Facturada"
            : Estado == EstadoCuota.Anulada ? "Anulada"
            : FacturaId is null ? "Sin facturar" : "En borrador";

        /// <summary>
        /// Shows the invoice number, or "(borrador 42)" for invoice id 42 when no number is stored,
        /// and an empty string when there is no invoice.
        /// </summary>
        public string FacturaMostrar => FacturaId is null ? "" : (FacturaNumero ?? $"(borrador {FacturaId})");
    }

    /// <summary>Todas las cuotas de un cliente (incluida histórica) con el estado y la factura de cada una,
    /// en un único SELECT apoyado en los índices (cliente_id, factura_linea_id, factura_id).</summary>
    public List<CuotaConFactura> DeClienteConFactura(int clienteId)
    {
        var lista = new List<CuotaConFactura>();
        using var cn = Db.Abrir();
        // LEFT JOINs keep fees that have no invoice line, the invoice columns are aliased with f_
        // so they do not clash with id and estado from q.*, and fees with the same period start
        // are ordered by id descending.
        using var cmd = Sql.Cmd(cn, @"
                SELECT q.*, '' AS cliente_nombre, f.id AS f_id, f.numero_completo AS f_numero, f.estado AS f_estado
                FROM Cuotas q
                LEFT JOIN Factura_Lineas l ON l.id = q.factura_linea_id
                LEFT JOIN Facturas f ON f.id = l.factura_id
                WHERE q.cliente_id = @c
                ORDER BY q.periodo_desde DESC, q.id DESC");
        cmd.Parameters.AddWithValue("@c", clienteId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Mapped inline instead of through Map because the subtype needs the extra invoice
            // columns; cliente_nombre is selected but not read here.
            var cc = new CuotaConFactura
            {
                Id = Sql.Int(r, "id"), MatriculaId = Sql.Int(r, "matricula_id"), ClienteId = Sql.Int(r, "cliente_id"),
                ActividadId = Sql.Int(r, "actividad_id"), PeriodoDesde = Sql.Fecha(r, "periodo_desde"),
                PeriodoHasta = Sql.Fecha(r, "periodo_hasta"), Concepto = Sql.Str(r, "concepto"),
                Precio = Sql.DeCent(r, "precio_cent"), DescuentoPct = Sql.Dec(r, "descuento_pct"), TipoIva = Sql.Dec(r, "tipo_iva"),
                Estado = Codigo.A<EstadoCuota>(Sql.Str(r, "estado"), EstadoCuota.Pendiente),
                FacturaLineaId = Sql.IntN(r, "factura_linea_id"),
                FacturaId = Sql.IntN(r, "f_id"), FacturaNumero = Sql.Str(r, "f_numero")
            };
            // f_estado is null when no invoice was joined, so FacturaEstado is only set when one
            // exists and otherwise stays null.
            var fe = Sql.Str(r, "f_estado");
            if (fe != null) cc.FacturaEstado = Codigo.A<EstadoFactura>(fe, EstadoFactura.Borrador);
            lista.Add(cc);
        }
        return lista;
    }

    /// <summary>Cuotas pendientes de una matrícula con periodo a partir de una fecha.</summary>
    public List<Cuota> PendientesDeMatriculaDesde(int matriculaId, DateTime desde)
    {
        var l = new List<Cuota>();
        using var cn = Db.Abrir();
        // factura_linea_id is not filtered, so pending fees already reserved in a draft are
        // returned too; the list runs from the oldest period start on or after desde.
        using var c = Sql.Cmd(cn, @"SELECT q.*, '' AS cliente_nombre FROM Cuotas q
                                             WHERE q.matricula_id = @m AND q.estado = 'pendiente' AND q.periodo_desde >= @d
                                             ORDER BY q.periodo_desde");
        c.Parameters.AddWithValue("@m", matriculaId);
        c.Parameters.AddWithValue("@d", Sql.Fecha(desde));
        using var r = c.ExecuteReader();
        while (r.Read()) l.Add(Map(r));
        return l;
    }

    /// <summary>Nº de cuotas facturadas de una matrícula con periodo a partir de una fecha.</summary>
    public int ContarFacturadasDesde(int matriculaId, DateTime desde)
    {
        using var cn = Db.Abrir();
        // Only state 'facturada' is counted, so pending fees sitting in a draft do not add to the
        // total.
        return Convert.ToInt32(Sql.Escalar(cn, null,
            "SELECT COUNT(*) FROM Cuotas WHERE matricula_id=@m AND estado='facturada' AND periodo_desde >= @d",
            ("@m", matriculaId), ("@d", Sql.Fecha(desde))));
    }

    /// <summary>Carga cuotas por Id (de cualquier estado). Para las vistas previas de anular/eliminar cuotas.</summary>
    public List<Cuota> PorIds(IEnumerable<int> cuotaIds)
    {
        var lista = new List<Cuota>();
        using var cn = Db.Abrir();
        // The same one-row query runs once per id; the parameter is added once and only its value
        // changes on each pass.
        using var cmd = Sql.Cmd(cn, "SELECT q.*, '' AS cliente_nombre FROM Cuotas q WHERE q.id = @id");
        var pId = cmd.Parameters.Add("@id", DbType.Int32);
        // The HashSet drops repeated ids so each fee loads once, and ids with no row are skipped
        // without error.
        foreach (var id in new HashSet<int>(cuotaIds))
        {
            pId.Value = id;
            // The reader is disposed at the end of each pass, before the same command runs again.
            using var r = cmd.ExecuteReader();
            if (r.Read()) lista.Add(Map(r));
        }
        // Sorted by period start, then by id, so two fees starting on the same date with ids 7 and
        // 3 come out as 3, then 7.
        lista.Sort((a, b) => a.PeriodoDesde != b.PeriodoDesde ? a.PeriodoDesde.CompareTo(b.PeriodoDesde) : a.Id.CompareTo(b.Id));
        return lista;
    }

    /// <summary>Id de la factura BORRADOR que contiene esa cuota, o null si está libre para anular.</summary>
    public int? BorradorDeCuota(int cuotaId)
    {
        using var cn = Db.Abrir();
        // The inner joins return an id only when the fee sits on a line of an invoice in state
        // 'borrador'; a fee on an invoice in any other state also gives null.
        var v = Sql.Escalar(cn, null,
            @"SELECT f.id FROM Cuotas q
                    JOIN Factura_Lineas l ON l.id = q.factura_linea_id
                    JOIN Facturas f ON f.id = l.factura_id
                    WHERE q.id = @id AND f.estado = 'borrador'", ("@id", cuotaId));
        // The scalar is null when no row matches; DBNull is treated the same way.
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }

    /// <summary>Anula cuotas idempotentemente (solo las que siguen pendientes y sin factura). Devuelve las anuladas.</summary>
    public int AnularLibres(IEnumerable<int> cuotaIds)
    {
        // n counts rows actually changed: ids already voided, invoiced, on an invoice line or
        // missing add 0, and a repeated id adds 0 the second time, so running the call again
        // returns 0.
        int n = 0;
        using var cn = Db.Abrir();
        using var tr = cn.BeginTransaction();
        foreach (var id in cuotaIds)
        {
            using var cmd = Sql.Cmd(cn, "UPDATE Cuotas SET estado='anulada' WHERE id=@id AND estado='pendiente' AND factura_linea_id IS NULL", tr);
            cmd.Parameters.AddWithValue("@id", id);
            n += cmd.ExecuteNonQuery();
        }
        // All updates become visible together; if one throws before this point, none of them are
        // kept.
        tr.Commit();
        return n;
    }

    /// <summary>
    /// Every query that feeds this mapper must supply a cliente_nombre column, which is why the
    /// other selects add an empty one; Pendiente is the value passed to Codigo.A as the fallback
    /// for the state.
    /// </summary>
    private static Cuota Map(SQLiteDataReader r) => new()
    {
        Id = Sql.Int(r, "id"), MatriculaId = Sql.Int(r, "matricula_id"), ClienteId = Sql.Int(r, "cliente_id"),
        ActividadId = Sql.Int(r, "actividad_id"), PeriodoDesde = Sql.Fecha(r, "periodo_desde"), PeriodoHasta = Sql.Fecha(r, "periodo_hasta"),
        Concepto = Sql.Str(r, "concepto"), Precio = Sql.DeCent(r, "precio_cent"), DescuentoPct = Sql.Dec(r, "descuento_pct"),
        TipoIva = Sql.Dec(r, "tipo_iva"), Estado = Codigo.A<EstadoCuota>(Sql.Str(r, "estado"), EstadoCuota.Pendiente),
        FacturaLineaId = Sql.IntN(r, "factura_linea_id"), ClienteNombre = Sql.Str(r, "cliente_nombre")
    };

    // ---------------- Tipos auxiliares del motor ----------------
    public sealed class MatriculaParaCuotas
    {
        public int Id { get; set; }
        public int ClienteId { get; set; }
        public int ActividadId { get; set; }
        public string? Actividad { get; set; }
        public decimal Precio { get; set; }
        public decimal DescuentoPct { get; set; }
        public decimal TipoIva { get; set; }
        public DateTime FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        /// <summary>
        /// At least 1 when filled by MatriculasActivas.
        /// </summary>
        public int Frecuencia { get; set; }
        /// <summary>Fecha a partir de la cual se generan cuotas, o null si desde el inicio de matrícula.</summary>
        public DateTime? FacturarDesde { get; set; }
    }
}
