/*
 * Provides the reception desk's read and write access to clients, enrolments, debts and the
 * Accesos log, opening a fresh connection from Db.Abrir for each call. Buscar resolves whatever
 * the reader or clerk typed through a fixed cascade of lookups and then narrows ambiguous results
 * to the single active client. The debt methods sum pending invoice amounts and turn them into
 * decimals with Dinero.DeCentimos. Insertar and AsignarTarjeta write log rows. The list,
 * last-movement, first-entry and present-now queries all build on the Seleccion text and share Map
 * to read rows. Dates are compared as "yyyy-MM-dd" strings against the first ten characters of
 * stored timestamps.
 */
using System.Text;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;

namespace Zalvolin.Repositories;

/// <summary>Acceso de validación, altas/bajas (soft delete) y listado de registros de acceso.</summary>
public class AccesosRepository
{
    /// <summary>
    /// Shared column list and joins for reading Accesos rows through Map; it has no WHERE, so
    /// callers append one. LEFT JOINs keep rows with no client or activity, such as visits, and
    /// leave apellidos, nombre and actividad empty for them.
    /// </summary>
    private const string Seleccion =
        "SELECT x.id, x.cliente_id, x.actividad_id, x.fecha_hora, x.tipo, x.concepto, x.dispositivo, x.tarjeta, x.descripcion,\r\n" +
        "                                                  c.apellidos, c.nombre, a.nombre AS actividad\r\n" +
        "                                           FROM Accesos x LEFT JOIN Clientes c ON c.id = x.cliente_id LEFT JOIN Actividades a ON a.id = x.actividad_id";

    /// <summary>Busca clientes por tarjeta, código, NIF o nombre/apellidos, normalizando tildes y mayúsculas de forma que
    /// coincida en ambas direcciones (da igual que en la lectora llegue "Diego" y en la ficha figure "DIEGO", o un nombre
    /// sin tilde aunque el registro la lleve). Si por algún motivo hay varios y solo uno está activo, devuelve ese.</summary>
    public List<ClienteAcceso> Buscar(string identificador)
    {
        // A null or blank identifier returns an empty list without opening the database.
        string t = (identificador ?? "").Trim();
        if (t.Length == 0) return[];
        using var conn = Db.Abrir();
        // Each lookup runs only if every earlier one found nothing, so a card number beats a
        // client code, a code beats a NIF, and so on. Only cards with activa = 1 count.
        var r = Consultar(conn, "id IN (SELECT cliente_id FROM Tarjetas_Acceso WHERE activa = 1 AND codigo = @v)", TarjetasAccesoService.Normalizar(t));
        // Both sides are compared trimmed and upper-cased, so " ab12" in the data matches "AB12"
        // typed.
        if (r.Count == 0) r = Consultar(conn, "upper(trim(codigo)) = @v", t.ToUpperInvariant());
        // The SQL expression and NormalizarNif strip the same characters, so "12.345.678-z" and
        // "12345678Z" match.
        if (r.Count == 0) r = Consultar(conn, "upper(replace(replace(replace(nif,' ',''),'-',''),'.','')) = @v", NormalizarNif(t));
        // NumberStyles.None rejects signs, spaces and thousands separators, so "-5" or "1,000"
        // skip this step, and values too large for an int fail TryParse. Only a parsed integer is
        // spliced into the SQL.
        if (r.Count == 0 && int.TryParse(t, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int id))
            r = Consultar(conn, "id = " + id.ToString(System.Globalization.CultureInfo.InvariantCulture), null);
        if (r.Count == 0)
        {
            // por nombre/apellidos: todas las palabras (ambas, en cualquier orden) tienen que aparecer en el nombre completo
            var palabras = t.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(SinTildes).ToList();
            // Names are matched in memory because SinTildes runs in C#, so every client is loaded.
            // Each word must be a substring of the folded full name: "garcia diego" matches Nombre
            // "Diego", Apellidos "GARCÍA LÓPEZ" through "diego garcia lopez".
            r = Consultar(conn, "1=1", null).Where(c =>
            {
                string completo = SinTildes(c.Nombre + " " + c.Apellidos);
                return palabras.All(p => completo.Contains(p));
            }).ToList();
        }
        // Narrowing happens only when exactly one of several matches is active; with two active
        // clients, or none, the whole list is returned.
        if (r.Count > 1 && r.Count(c => c.Activo) == 1) r = r.Where(c => c.Activo).ToList();
        return r;
    }

    /// <summary>Datos completos de un cliente (incluida su deuda máxima) para un momento de acceso.</summary>
    public ClienteAcceso? ObtenerCliente(int id)
    {
        using var conn = Db.Abrir();
        // Returns null when no client has that id.
        return Consultar(conn, "id = " + id.ToString(System.Globalization.CultureInfo.InvariantCulture), null).FirstOrDefault();
    }

    private static List<ClienteAcceso> Consultar(System.Data.SQLite.SQLiteConnection conn, string condicion, string? valor)
    {
        var lista = new List<ClienteAcceso>();
        using var cmd = Sql.Cmd(conn, "SELECT id, codigo, nif, nombre, apellidos, activo, deuda_maxima FROM Clientes WHERE " + condicion + " ORDER BY apellidos, nombre, id");
        if (valor is not null) cmd.Parameters.AddWithValue("@v", valor);
        using var r = cmd.ExecuteReader();
        // deuda_maxima is checked for DBNull first, so a client without a limit gets null rather
        // than a value read through Sql.Dec.
        while (r.Read()) lista.Add(new ClienteAcceso
        {
            Id = Sql.Int(r, "id"),
            Codigo = Sql.Str(r, "codigo"),
            Nif = Sql.Str(r, "nif"),
            Nombre = Sql.Str(r, "nombre"),
            Apellidos = Sql.Str(r, "apellidos"),
            Activo = Sql.Int(r, "activo") != 0,
            DeudaMaxima = r["deuda_maxima"] == DBNull.Value ? null : Sql.Dec(r, "deuda_maxima")
        });
        return lista;
    }

    /// <summary>
    /// Must strip the same characters as the SQL expression in Buscar, or typed NIFs stop matching
    /// stored ones.
    /// </summary>
    private static string NormalizarNif(string s) => s.ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace(".", "");

    /// <summary>Quita tildes y pasa a minúsculas, para buscar por nombre/apellidos ignorando acentos y mayúsculas.</summary>
    public static string SinTildes(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        // FormD splits "í" into "i" plus a combining accent, which is a NonSpacingMark and is
        // dropped; "Ñ" becomes "N" and later "n". "GARCÍA" ends as "garcia".
        string d = s.Normalize(NormalizationForm.FormD);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().ToLowerInvariant();
    }

    /// <summary>Foto del cliente para el control de acceso (null si no tiene).</summary>
    public byte[]? Foto(int clienteId)
    {
        using var conn = Db.Abrir();
        // The "as" cast gives null both when the row is missing and when the column is NULL.
        return Sql.Escalar(conn, null, "SELECT foto FROM Clientes WHERE id=@id", ("@id", clienteId)) as byte[];
    }

    // ---------- Ficha de socio (lector de fotografías y deudas) ----------

    /// <summary>Fichas de TODOS los clientes, con la deuda pendiente al día, si tienen foto y la última entrada (de
    /// cualquier actividad). Si <paramref name="soloVencidas"/>, la deuda es la ya exigible (vencida a la fecha
    /// indicada). Si se indica <paramref name="clienteId"/>, devuelve solo ese cliente.</summary>
    public List<FichaSocio> FichasSocios(DateTime dia, bool soloVencidas, int? clienteId = null)
    {
        // fecha_vencimiento < @f is strict, so an invoice due on the given day is not yet counted,
        // and invoices with no due date are left out.
        string filtroVenc = soloVencidas ? " AND fecha_vencimiento IS NOT NULL AND fecha_vencimiento < @f" : "";
        // The same @c filter goes into both subqueries and the outer WHERE, so for one client the
        // aggregates only read that client's rows.
        string filtroCliente = clienteId is not null ? " AND cliente_id = @c" : "";
        // tiene_foto requires a non-empty blob; COALESCE gives 0 to clients with no pending
        // invoice; ultima is the latest 'entrada' of any activity, null if the client never
        // entered.
        string sql =
            "SELECT c.id, c.codigo, c.nif, c.nombre, c.apellidos, c.activo, c.deuda_maxima,\r\n" +
            "                                  (c.foto IS NOT NULL AND length(c.foto) > 0) AS tiene_foto,\r\n" +
            "                                  COALESCE(d.pendiente, 0) AS deuda_cent, u.ultima\r\n" +
            "                           FROM Clientes c\r\n" +
            "                           LEFT JOIN (SELECT cliente_id, SUM(pendiente_cent) AS pendiente FROM v_facturas_estado\r\n" +
            "                                      WHERE estado = 'emitida' AND pendiente_cent > 0" + filtroVenc + filtroCliente + "\r\n" +
            "                                      GROUP BY cliente_id) d ON d.cliente_id = c.id\r\n" +
            "                           LEFT JOIN (SELECT cliente_id, MAX(fecha_hora) AS ultima FROM Accesos\r\n" +
            "                                      WHERE tipo = 'entrada' AND cliente_id IS NOT NULL" + filtroCliente + "\r\n" +
            "                                      GROUP BY cliente_id) u ON u.cliente_id = c.id" +
            (clienteId is not null ? " WHERE c.id = @c" : "") +
            " ORDER BY c.apellidos, c.nombre, c.id";
        var lista = new List<FichaSocio>();
        using (var conn = Db.Abrir())
        using (var cmd = Sql.Cmd(conn, sql))
        {
            // Parameters are bound only when their filter text was added above, keeping
            // placeholders and values in step.
            if (soloVencidas) cmd.Parameters.AddWithValue("@f", dia.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            if (clienteId is not null) cmd.Parameters.AddWithValue("@c", clienteId.Value);
            using var r = cmd.ExecuteReader();
            // The summed deuda_cent arrives as an integer and is converted with Convert.ToInt64
            // before Dinero.DeCentimos turns it into a decimal.
            while (r.Read()) lista.Add(new FichaSocio
            {
                Id = Sql.Int(r, "id"),
                Codigo = Sql.Str(r, "codigo"),
                Nif = Sql.Str(r, "nif"),
                Nombre = Sql.Str(r, "nombre"),
                Apellidos = Sql.Str(r, "apellidos"),
                Activo = Sql.Int(r, "activo") != 0,
                DeudaMaxima = r["deuda_maxima"] == DBNull.Value ? null : Sql.Dec(r, "deuda_maxima"),
                TieneFoto = Sql.Int(r, "tiene_foto") != 0,
                Deuda = Dinero.DeCentimos(Convert.ToInt64(r["deuda_cent"], System.Globalization.CultureInfo.InvariantCulture)),
                UltimaEntrada = r["ultima"] == DBNull.Value ? null : Sql.Fecha(r, "ultima")
            });
        }
        return lista;
    }

    // ---------- Matrículas y pago por sesión ----------

    /// <summary>Matrículas activas del cliente que dan acceso ese día (con la fecha de inicio vacía o no posterior y la de
    /// fin vacía o posterior).</summary>
    public List<MatriculaVigente> MatriculasVigentes(int clienteId, DateTime fecha)
    {
        var lista = new List<MatriculaVigente>();
        using var conn = Db.Abrir();
        // The start date is inclusive and the end date exclusive: an enrolment whose fecha_hasta
        // is the queried day no longer grants access. substr keeps only the date part of stored
        // timestamps.
        using var cmd = Sql.Cmd(conn,
            "SELECT m.id, m.actividad_id, a.nombre FROM Matriculas m JOIN Actividades a ON a.id = m.actividad_id\r\n" +
            "                                              WHERE m.cliente_id = @c AND m.estado = 'activa'\r\n" +
            "                                                AND (m.fecha_desde IS NULL OR substr(m.fecha_desde,1,10) <= @f)\r\n" +
            "                                                AND (m.fecha_hasta IS NULL OR substr(m.fecha_hasta,1,10) > @f)\r\n" +
            "                                              ORDER BY m.id");
        cmd.Parameters.AddWithValue("@c", clienteId);
        cmd.Parameters.AddWithValue("@f", fecha.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(new MatriculaVigente
        {
            MatriculaId = Sql.Int(r, "id"),
            ActividadId = Sql.Int(r, "actividad_id"),
            Actividad = Sql.Str(r, "nombre")
        });
        return lista;
    }

    /// <summary>Importe pendiente del cliente. Con <paramref name="soloVencidas"/> solo cuenta lo ya exigible (con
    /// vencimiento anterior a la fecha indicada); sin él, todo lo pendiente.</summary>
    public decimal DeudaPendiente(int clienteId, DateTime hoy, bool soloVencidas)
    {
        // COALESCE makes the sum 0 when nothing is pending, so ExecuteScalar yields a number to
        // convert.
        string sql = "SELECT COALESCE(SUM(pendiente_cent), 0) FROM v_facturas_estado WHERE cliente_id = @c AND estado = 'emitida' AND pendiente_cent > 0";
        // Same due-date rule as FichasSocios: strictly before the given day, undated invoices
        // excluded.
        if (soloVencidas) sql += " AND fecha_vencimiento IS NOT NULL AND fecha_vencimiento < @f";
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, sql);
        cmd.Parameters.AddWithValue("@c", clienteId);
        if (soloVencidas) cmd.Parameters.AddWithValue("@f", hoy.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        return Dinero.DeCentimos(Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Graba un registro de acceso (acceso permitido/denegado, visita, entrada o salida).</summary>
    public int Insertar(RegistroAcceso a)
    {
        using var conn = Db.Abrir();
        // The insert and last_insert_rowid run in one command on the same connection, so the id
        // read is the new row's. It is written back into a and also returned. The tarjeta column
        // is not set here; AsignarTarjeta fills it afterwards.
        a.Id = Convert.ToInt32(Sql.Escalar(conn, null,
            @"INSERT INTO Accesos (cliente_id, actividad_id, fecha_hora, tipo, concepto, dispositivo, descripcion)
                      VALUES (@c, @a, @f, @t, @con, @dis, @des); SELECT last_insert_rowid();",
            ("@c", Sql.Nulo(a.ClienteId)), ("@a", Sql.Nulo(a.ActividadId)), ("@f", Sql.FechaHora(a.FechaHora)),
            ("@t", a.Tipo), ("@con", Sql.Nulo(a.Concepto)), ("@dis", Sql.Nulo(a.Dispositivo)), ("@des", Sql.Nulo(a.Descripcion))));
        return a.Id;
    }

    /// <summary>Anota el código de tarjeta en un registro ya grabado (p. ej. una visita a la que le pasan la tarjeta en
    /// mitad de la validación).</summary>
    public void AsignarTarjeta(int registroId, string tarjeta)
    {
        using var conn = Db.Abrir();
        // An unknown registroId updates nothing and raises no error. A null tarjeta goes through
        // Sql.Nulo.
        Sql.Escalar(conn, null, "UPDATE Accesos SET tarjeta=@t WHERE id=@i; SELECT 1;",
            ("@t", Sql.Nulo(tarjeta)), ("@i", registroId));
    }

    private static RegistroAcceso Map(System.Data.SQLite.SQLiteDataReader r)
    {
        // Cliente is shown as "Apellidos, Nombre". Trim drops the comma when one part is empty, so
        // surname "" and name "Ana" give "Ana". When both are empty Cliente is null.
        string ape = Sql.Str(r, "apellidos"), nom = Sql.Str(r, "nombre");
        return new RegistroAcceso
        {
            Id = Sql.Int(r, "id"), ClienteId = Sql.IntN(r, "cliente_id"), ActividadId = Sql.IntN(r, "actividad_id"), FechaHora = Sql.Fecha(r, "fecha_hora"),
            Tipo = Sql.Str(r, "tipo"), Concepto = Sql.Str(r, "concepto"), Dispositivo = Sql.Str(r, "dispositivo"), Tarjeta = Sql.Str(r, "tarjeta"),
            Descripcion = Sql.Str(r, "descripcion"), Cliente = (string.IsNullOrEmpty(ape) && string.IsNullOrEmpty(nom)) ? null : (ape + ", " + nom).Trim(' ', ','), Actividad = Sql.Str(r, "actividad")
        };
    }

    /// <summary>Consulta de registros con el socio y la actividad embebidos, del más reciente al más antiguo. Con
    /// <paramref name="limite"/> devuelve solo los más recientes.</summary>
    public List<RegistroAcceso> Listar(DateTime desde, DateTime hasta, int? clienteId = null, bool incluirDenegados = true, int? limite = null)
    {
        var lista = new List<RegistroAcceso>();
        // Both ends are inclusive and only the date part is compared, so desde = hasta lists that
        // whole day. If desde is after hasta, nothing is returned.
        string sql = Seleccion
            + " WHERE substr(x.fecha_hora,1,10) BETWEEN @d AND @h";
        if (clienteId is not null) sql += " AND x.cliente_id = @c";
        // Only 'denegado' rows are dropped; every other type stays.
        if (!incluirDenegados) sql += " AND x.tipo <> 'denegado'";
        sql += " ORDER BY x.fecha_hora DESC, x.id DESC";
        // LIMIT is applied after the descending sort, so it keeps the newest rows.
        if (limite is not null) sql += " LIMIT " + limite.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, sql);
        cmd.Parameters.AddWithValue("@d", desde.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@h", hasta.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        if (clienteId is not null) cmd.Parameters.AddWithValue("@c", clienteId.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    /// <summary>Último movimiento de un socio el día indicado (entrada o salida), o null si ese día no ha registrado ninguno.</summary>
    public RegistroAcceso? UltimoMovimientoDelDia(int clienteId, DateTime dia)
    {
        using var conn = Db.Abrir();
        // Only entrada and salida count. When two moves share a timestamp, the higher id is taken
        // as the later one.
        using var cmd = Sql.Cmd(conn,
            Seleccion + " WHERE x.cliente_id = @c AND substr(x.fecha_hora,1,10) = @d AND x.tipo IN ('entrada','salida')\r\n" +
            "                                                          ORDER BY x.fecha_hora DESC, x.id DESC LIMIT 1");
        cmd.Parameters.AddWithValue("@c", clienteId);
        cmd.Parameters.AddWithValue("@d", dia.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>Primera entrada del día de un socio (su primera llegada), o null si ese día no ha entrado.</summary>
    public RegistroAcceso? PrimeraEntradaDelDia(int clienteId, DateTime dia)
    {
        using var conn = Db.Abrir();
        // Ascending order with id as tie-break returns the earliest entrada of that day.
        using var cmd = Sql.Cmd(conn,
            Seleccion + " WHERE x.cliente_id = @c AND substr(x.fecha_hora,1,10) = @d AND x.tipo = 'entrada'\r\n" +
            "                                                          ORDER BY x.fecha_hora, x.id LIMIT 1");
        cmd.Parameters.AddWithValue("@c", clienteId);
        cmd.Parameters.AddWithValue("@d", dia.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>Personas presentes una fecha: las que han entrado y aún no han salido (un socio con varias anotaciones
    /// del día cuenta como una sola).</summary>
    public List<RegistroAcceso> Presentes(DateTime dia)
    {
        var lista = new List<RegistroAcceso>();
        using var conn = Db.Abrir();
        // For each client, the subquery finds their last entrada or salida of the day. The outer
        // row survives only if that last move is this entrada. So someone whose last move was a
        // salida is left out, and someone with several entries appears once. Rows without a client
        // are excluded.
        using var cmd = Sql.Cmd(conn,
            Seleccion + " WHERE x.tipo = 'entrada' AND x.cliente_id IS NOT NULL AND x.id = (\r\n" +
            "                                                              SELECT x2.id FROM Accesos x2\r\n" +
            "                                                              WHERE x2.cliente_id = x.cliente_id AND substr(x2.fecha_hora,1,10) = @d AND x2.tipo IN ('entrada','salida')\r\n" +
            "                                                              ORDER BY x2.fecha_hora DESC, x2.id DESC LIMIT 1)\r\n" +
            "                                                          ORDER BY x.fecha_hora, x.id");
        cmd.Parameters.AddWithValue("@d", dia.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    /// <summary>Asistencias por mes de un año (las doce filas, en cero si no hay).</summary>
    public List<AsistenciasMes> PorMes(int anio, int? clienteId = null)
    {
        // All twelve months are created first, so months with no entries stay at zero.
        var lista = Enumerable.Range(1, 12).Select(m => new AsistenciasMes { Mes = m }).ToList();
        // entradas counts rows, while dias counts distinct day and client pairs. Client 7 entering
        // twice on one day and once on the next gives entradas 3 and dias 2. All entries without a
        // client on one day fold into a single pair through COALESCE(cliente_id,0).
        string sql = @"SELECT CAST(substr(fecha_hora,6,2) AS INTEGER) AS mes, COUNT(*) AS entradas, COUNT(DISTINCT substr(fecha_hora,1,10) || ':' || COALESCE(cliente_id,0)) AS dias
                           FROM Accesos WHERE tipo = 'entrada' AND substr(fecha_hora,1,4) = @a";
        if (clienteId is not null) sql += " AND cliente_id = @c";
        sql += " GROUP BY mes";
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, sql);
        // The year is padded to four digits to match substr(fecha_hora,1,4).
        cmd.Parameters.AddWithValue("@a", anio.ToString("0000", System.Globalization.CultureInfo.InvariantCulture));
        if (clienteId is not null) cmd.Parameters.AddWithValue("@c", clienteId.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            int m = Sql.Int(r, "mes");
            // A month outside 1 to 12, for example from a malformed timestamp, is ignored instead
            // of indexing out of range.
            if (m is >= 1 and <= 12) { lista[m - 1].Entradas = Sql.Int(r, "entradas"); lista[m - 1].Dias = Sql.Int(r, "dias"); }
        }
        return lista;
    }
}
