/*
 * Works out, on demand, which clients with an active enrolment show signs of leaving. Buscar loads
 * the options (from the saved configuration when none are passed), checks once whether the centre
 * records attendance at all, and reads one summary row per active client through LeerDatos. It
 * keeps the rows for which Evaluar finds at least one reason, ordered by number of reasons and
 * then by name. Evaluar only compares a row with the thresholds and the given date, and a
 * threshold of zero or less switches its indicator off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using Zalvolin.Infrastructure;

// Sugerencias de bajas: alumnos con matrícula activa que ya no pisan el centro.
//
// La base de datos no sabe nada de esto y no tiene por qué: es una conjetura, no un hecho. Un
// cliente que ha dado de baja su matrícula para dejarla en pausa no aparece porque no tiene
// ninguna matrícula «activa», y uno que se ha marchado a medio curso sin decir nada sí, pero eso
// solo lo sabe la recepcionista. Por eso la lista no se guarda ni se avisa por email: se calcula
// cuando se pide, con tres indicios y los umbrales que dice el administrador.
namespace Zalvolin.Services;

/// <summary>Una persona con matrícula activa para la que se sugiere consultar la baja.</summary>
public sealed class PosibleBaja
{
    /// <summary>
    /// Must be set before any property below is read, since they all forward to it.
    /// </summary>
    public DatosPosibleBaja Datos { get; set; }
    public int ClienteId => Datos.ClienteId;
    public string Nombre => Datos.Nombre;
    public string? Telefono => Datos.Telefono;
    public DateTime? UltimaAsistencia => Datos.UltimaAsistencia;
    public DateTime? UltimoCobro => Datos.UltimoCobro;
    public int FacturasImpagadas => Datos.FacturasImpagadas;
    public decimal Pendiente => Datos.Pendiente;
    public int Devoluciones => Datos.Devoluciones;

    /// <summary>Por qué aparece, en castellano, unido con «·». P. ej.: «41 días sin venir · 2 facturas vencidas sin cobrar».</summary>
    public string MotivosTexto => string.Join(" · ", Motivos);
    /// <summary>
    /// Filled by Evaluar. Its count is also the first sort key in Buscar.
    /// </summary>
    public List<string> Motivos { get; set; } = new();
}

/// <summary>Los hechos de una persona con matrícula activa.</summary>
public sealed class DatosPosibleBaja
{
    public int ClienteId { get; set; }
    public string Nombre { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Earliest start date among the client's active enrolments. It is used as the attendance
    /// baseline when there is no later attendance.
    /// </summary>
    public DateTime? Alta { get; set; }
    public DateTime? UltimaAsistencia { get; set; }
    public DateTime? UltimoCobro { get; set; }
    public int FacturasImpagadas { get; set; }
    /// <summary>
    /// Total outstanding on every emitted invoice with a balance, overdue or not, converted from
    /// cents.
    /// </summary>
    public decimal Pendiente { get; set; }
    /// <summary>
    /// Returned payments dated inside the dias_devoluciones window that ends today.
    /// </summary>
    public int Devoluciones { get; set; }
}

public static class PosiblesBajasService
{
    /// <summary>Días hacia atrás en los que se busca algún acceso para saber si el centro lleva el control de asistencia.</summary>
    public const int DiasActividadAsistencia = 90;

    /// <summary>Qué evidencia hay contra una persona. Vacía si no hay ninguna.</summary>
    public static List<string> Evaluar(DatosPosibleBaja d, OpcionesPosiblesBajas o, DateTime hoy, bool centroRegistraAsistencia)
    {
        var motivos = new List<string>();
        // Truncating to the date keeps a time of day from making the day count one short.
        hoy = hoy.Date;

        // Without attendance records the absence check is skipped entirely; the invoice and return
        // checks below still run.
        if (o.dias_sin_asistir > 0 && centroRegistraAsistencia)
        {
            // El alta cuenta como último signo de vida: se toma lo más reciente de las dos.
            var desde = d.UltimaAsistencia != null && d.Alta != null
                ? (d.UltimaAsistencia > d.Alta ? d.UltimaAsistencia : d.Alta)
                : d.UltimaAsistencia ?? d.Alta;
            // A client with neither an attendance nor a start date gets no absence reason.
            if (desde != null)
            {
                // For example, last attendance 41 days ago and start date 55 days ago give desde =
                // the attendance and 41 days. With dias_sin_asistir at 30, «41 días sin venir» is
                // added.
                var dias = (hoy - desde.Value.Date).Days;
                if (dias >= o.dias_sin_asistir)
                    motivos.Add(d.UltimaAsistencia != null ? $"{dias} días sin venir" : $"no ha venido desde el alta ({dias} días)");
            }
        }

        // Only overdue invoices are counted. With a threshold of 2, one overdue invoice adds
        // nothing and two add «2 facturas vencidas sin cobrar».
        if (o.facturas_impagadas > 0 && d.FacturasImpagadas >= o.facturas_impagadas)
            motivos.Add($"{d.FacturasImpagadas} facturas vencidas sin cobrar");

        // Here the option is a window length, not a count. LeerDatos has already applied the date
        // filter, so a single return inside the window is enough.
        if (o.dias_devoluciones > 0 && d.Devoluciones > 0)
            motivos.Add(d.Devoluciones == 1 ? "1 recibo devuelto" : $"{d.Devoluciones} recibos devueltos");

        return motivos;
    }

    /// <summary>Las personas sugeridas, la más indicada la primera.</summary>
    public static List<PosibleBaja> Buscar(OpcionesPosiblesBajas? o = null, DateTime? referencia = null)
    {
        // Falls back to a new OpcionesPosiblesBajas when the configuration or its section is null,
        // and that object's defaults decide which indicators are on.
        o ??= ConfigManager.Cargar()?.posibles_bajas ?? new OpcionesPosiblesBajas();
        // referencia lets a caller evaluate as of another day; only its date part is used.
        var hoy = (referencia ?? DateTime.Today).Date;
        // Computed once per search, since it depends only on the date and not on the client.
        var registra = CentroRegistraAsistencia(hoy);
        // Clients with more reasons come first; ties are broken by name, ignoring case, in the
        // current culture.
        return LeerDatos(hoy, o)
            .Select(d => new PosibleBaja { Datos = d, Motivos = Evaluar(d, o, hoy, registra) })
            .Where(p => p.Motivos.Count > 0)
            .OrderByDescending(p => p.Motivos.Count)
            .ThenBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Runs the full search and throws the list away, so it costs as much as Buscar.
    /// </summary>
    public static int Contar(OpcionesPosiblesBajas? o = null, DateTime? referencia = null)
        => Buscar(o, referencia).Count;

    /// <summary>
    /// ¿Lleva este centro el control de asistencia? Si nadie ha registrado un acceso en los últimos
    /// noventa días no se puede presumir que un cliente no venga: sería juzgar cómo trabaja el
    /// centro y no hechos. Las facturas y las devoluciones, en cambio, no dependen de ello.
    /// </summary>
    public static bool CentroRegistraAsistencia(DateTime hoy)
    {
        // The bound is compared as text, so Sql.Fecha has to produce the same sortable format as
        // the first ten characters of fecha_hora and as Sesiones.fecha.
        var desde = Sql.Fecha(hoy.AddDays(-DiasActividadAsistencia));
        using var cn = Db.Abrir();
        // An entry or manual access, or a reservation marked as attended, within the last 90 days
        // is enough. EXISTS OR EXISTS evaluates to 1 or 0.
        return Convert.ToInt32(Sql.Escalar(cn, null,
            @"SELECT EXISTS (SELECT 1 FROM Accesos WHERE tipo IN ('entrada','manual') AND substr(fecha_hora,1,10) >= @d)
                     OR EXISTS (SELECT 1 FROM Reservas r JOIN Sesiones s ON s.id = r.sesion_id
                                WHERE r.estado = 'asistio' AND s.fecha >= @d)",
            ("@d", desde))) == 1;
    }

    /// <summary>Una fila por cada cliente con matrícula «activa», con el resumen de su actividad.</summary>
    private static List<DatosPosibleBaja> LeerDatos(DateTime hoy, OpcionesPosiblesBajas o)
    {
        // One query does all the aggregation, with correlated subqueries per client. In
        // ultima_asistencia, a UNION ALL branch with no rows yields NULL and the outer MAX ignores
        // it, so either source alone is enough.
        var r = new List<DatosPosibleBaja>();
        // Se cuentan los accesos y las reservas asistidas por separado y se coge lo más reciente de las dos,
        // que hay centros que controlan las clases y otros la entrada, o los dos.
        const string sql = @"
                SELECT c.id, c.apellidos, c.nombre, c.telefono1, c.email,
                       (SELECT MIN(m.fecha_desde) FROM Matriculas m WHERE m.cliente_id = c.id AND m.estado = 'activa') AS alta,
                       (SELECT MAX(x) FROM (
                            SELECT MAX(substr(a.fecha_hora,1,10)) AS x FROM Accesos a WHERE a.cliente_id = c.id AND a.tipo IN ('entrada','manual')
                            UNION ALL
                            SELECT MAX(s.fecha) FROM Reservas r JOIN Sesiones s ON s.id = r.sesion_id WHERE r.cliente_id = c.id AND r.estado = 'asistio')) AS ultima_asistencia,
                       (SELECT MAX(p.fecha) FROM Pagos p JOIN Facturas f ON f.id = p.factura_id WHERE f.cliente_id = c.id AND p.tipo = 'cobro') AS ultimo_cobro,
                       (SELECT COUNT(*) FROM v_facturas_estado v WHERE v.cliente_id = c.id AND v.estado = 'emitida' AND v.pendiente_cent > 0
                                AND COALESCE(v.fecha_vencimiento, v.fecha_expedicion) < @hoy) AS impagadas,
                       (SELECT COALESCE(SUM(v.pendiente_cent), 0) FROM v_facturas_estado v WHERE v.cliente_id = c.id AND v.estado = 'emitida' AND v.pendiente_cent > 0) AS pendiente,
                       (SELECT COUNT(*) FROM Pagos p JOIN Facturas f ON f.id = p.factura_id WHERE f.cliente_id = c.id AND p.tipo = 'devolucion' AND p.fecha >= @dev) AS devoluciones
                FROM Clientes c
                WHERE c.activo = 1 AND EXISTS (SELECT 1 FROM Matriculas m WHERE m.cliente_id = c.id AND m.estado = 'activa')";
        using var cn = Db.Abrir();
        using var cmd = Sql.Cmd(cn, sql);
        // @hoy bounds only the overdue count, using the due date or else the issue date. The
        // comparison is strict, so an invoice falling due today is not yet overdue.
        cmd.Parameters.AddWithValue("@hoy", Sql.Fecha(hoy));
        // Math.Max stops a negative setting from moving the window into the future. With 60,
        // returns dated 60 days ago or later are counted.
        cmd.Parameters.AddWithValue("@dev", Sql.Fecha(hoy.AddDays(-Math.Max(0, o.dias_devoluciones))));
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // The name is built as «apellidos, nombre». Blank parts are dropped, so a client
            // without a surname shows only the first name, with no comma.
            r.Add(new DatosPosibleBaja
            {
                ClienteId = Sql.Int(rd, "id"),
                Nombre = string.Join(", ", new[] { Sql.Str(rd, "apellidos"), Sql.Str(rd, "nombre") }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Telefono = Sql.Str(rd, "telefono1"),
                Email = Sql.Str(rd, "email"),
                Alta = Sql.FechaN(rd, "alta"),
                UltimaAsistencia = Sql.FechaN(rd, "ultima_asistencia"),
                UltimoCobro = Sql.FechaN(rd, "ultimo_cobro"),
                FacturasImpagadas = Sql.Int(rd, "impagadas"),
                Pendiente = Sql.DeCent(rd, "pendiente"),
                Devoluciones = Sql.Int(rd, "devoluciones"),
            });
        }
        return r;
    }
}
