/*
 * Keeps a per-issuer chain of system events in SQLite. Each new event's SHA-256 hash covers a text
 * string that includes the previous event's hash, so Registrar reads the last row and inserts the
 * new one inside one serializable transaction. RegistrarSiProcede and the startup, summary and
 * export helpers write only in non-Verifactu mode, and they log errors instead of throwing.
 * ComprobarIntegridad walks both the invoice record chain and the event chain again, checking
 * hashes, links, date order and signatures; ComprobarYRegistrar then records the results as new
 * events. ConstruirXml and ExportarEventos turn stored rows into namespaced XML and use a stored
 * signed copy when one exists.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Verifactu;

/// <summary>Registro de eventos del SIF (RD 1007/2023, art. 12.2 y Orden HAC/1177/2024, arts. 13-16).</summary>
public static class RegistroEventosService
{
    /// <summary>
    /// Namespace given to every element built here. Stored own-data fragments have no namespace,
    /// and ConNs moves them into this one.
    /// </summary>
    private static readonly XNamespace Ev =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/EventosSIF.xsd";

    /// <summary>
    /// Written as the value of the xmlns:sfe declaration on root elements. It must stay equal to
    /// Ev, or the sfe prefix would point to a different namespace than the elements use.
    /// </summary>
    public const string NsEventos =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/EventosSIF.xsd";

    /// <summary>
    /// Event type codes stored in tipo_evento and written as TipoEvento. The SQL in
    /// UltimoInicioOFin hardcodes '01' and '02', so changing these two values also requires
    /// changing that query.
    /// </summary>
    public const string InicioNoVerifactu = "01";
    public const string FinNoVerifactu = "02";
    public const string LanzamientoAnomaliasFacturacion = "03";
    public const string AnomaliaFacturacion = "04";
    public const string LanzamientoAnomaliasEventos = "05";
    public const string AnomaliaEventos = "06";
    public const string RestauracionCopia = "07";
    public const string ExportacionFacturacion = "08";
    public const string ExportacionEventos = "09";
    public const string ResumenEventos = "10";
    public const string Otros = "90";

    /// <summary>
    /// Limits how many anomalies from each chain ComprobarYRegistrar turns into separate anomaly
    /// events. The rest stay in the result but are not logged. For example, 8 invoice anomalies
    /// produce 5 events of type 04.
    /// </summary>
    public const int MaxAnomaliasRegistradas = 5;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------- huella de encadenamiento de eventos ----------

    /// <summary>Cadena de texto sobre la que se calcula la huella SHA-256 de un evento (Orden HAC/1177/2024, art. 15.1).</summary>
    public static string CadenaEvento(string sistemaNif, string sistemaId, string version,
        string numeroInstalacion, string nifObligado, string tipoEvento, string? huellaAnterior, string fechaHora) =>
        $"NIF={sistemaNif?.Trim()}&ID=&IdSistemaInformatico={sistemaId?.Trim()}&Version={version?.Trim()}&NumeroInstalacion={numeroInstalacion?.Trim()}&NIF={nifObligado?.Trim()}&TipoEvento={tipoEvento}&HuellaEvento={huellaAnterior ?? ""}&FechaHoraHusoGenEvento={fechaHora}";

    /// <summary>
    /// Registra un evento en la cadena del sistema. <paramref name="datosPropios"/> es el contenido del
    /// elemento <c>DatosPropiosEvento</c> (sin el elemento en sí). Devuelve el id del registro.
    /// </summary>
    public static int? Registrar(ContextoSistema ctx, string tipo, XElement? datosPropios = null, string? otrosDatos = null,
        DateTimeOffset? ahora = null)
    {
        // Returns null without opening the database when there is no issuer NIF or no system data.
        // Callers must read null as "nothing recorded".
        if (ctx == null || string.IsNullOrWhiteSpace(ctx.NifEmisor) || ctx.Sistema == null) return null;
        var s = ctx.Sistema;
        // The timestamp is fixed once and used both in the hash string and in the stored row. An
        // explicit ahora replaces the clock, so a batch of events can share one time.
        var fechaHora = VerifactuService.FormatoFechaHoraHuso(ahora ?? DateTimeOffset.Now);
        // Free text is cut to 100 characters before it is stored. Recortar keeps null as null, and
        // Sql.Nulo below receives that null.
        otrosDatos = Recortar(otrosDatos, 100);

        using var cn = Db.Abrir();
        // Serializable, so reading the last hash and inserting the next event form one unit.
        // Without it, two concurrent writers could both chain onto the same previous event and
        // fork the chain.
        using var t = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        string? huellaAnterior = null, tipoAnterior = null, fechaAnterior = null;
        // Takes this issuer's latest event by id, so the chain follows insertion order rather than
        // timestamps. When there is no row, this is the first event: huellaAnterior stays null and
        // becomes an empty HuellaEvento value in the string.
        using (var cmd = Sql.Cmd(cn, "SELECT huella, tipo_evento, fecha_hora_huso FROM Eventos_Sistema WHERE nif_emisor=@n ORDER BY id DESC LIMIT 1", t))
        {
            cmd.Parameters.AddWithValue("@n", ctx.NifEmisor);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                huellaAnterior = Sql.Str(r, "huella");
                tipoAnterior = Sql.Str(r, "tipo_evento");
                fechaAnterior = Sql.Str(r, "fecha_hora_huso");
            }
        }
        // The hash string uses the trimmed system and issuer fields, while the row stores them
        // untrimmed. ComprobarIntegridad rebuilds the string from the stored fields through the
        // same CadenaEvento, which trims again, so the two still match.
        var cadena = CadenaEvento(s.NifProductor, s.IdSistema, s.Version, s.NumeroInstalacion, ctx.NifEmisor,
            tipo, huellaAnterior, fechaHora);
        var huella = VerifactuService.Sha256Hex(cadena);

        // The row keeps the previous event's link data and the full hash string. This lets the XML
        // chaining block and the integrity check be rebuilt from this row alone. Names are cut to
        // 120 characters and the system name to 30, the same limits ConstruirXml applies.
        Sql.Ejecutar(cn, t, @"INSERT INTO Eventos_Sistema (nif_emisor, nombre_emisor, tipo_evento, fecha_hora_huso, datos_propios, otros_datos,
                        sistema_nif, sistema_nombre_razon, sistema_nombre, sistema_id, sistema_version, numero_instalacion,
                        huella_anterior, tipo_evento_anterior, fecha_hora_anterior, huella, cadena, firma_estado)
                    VALUES (@n, @nn, @t, @fh, @dp, @o, @sn, @snr, @snom, @si, @sv, @ni, @ha, @ta, @fa, @h, @c, 'pendiente')",
            ("@n", ctx.NifEmisor), ("@nn", Sql.Nulo(Recortar(ctx.NombreEmisor, 120))), ("@t", tipo), ("@fh", fechaHora),
            ("@dp", datosPropios == null ? DBNull.Value : datosPropios.ToString(SaveOptions.DisableFormatting)),
            ("@o", Sql.Nulo(otrosDatos)),
            ("@sn", s.NifProductor ?? ""), ("@snr", Recortar(s.NombreRazonProductor ?? "", 120)), ("@snom", Sql.Nulo(Recortar(s.NombreSistema, 30))),
            ("@si", s.IdSistema ?? ""), ("@sv", s.Version ?? ""), ("@ni", s.NumeroInstalacion ?? ""),
            ("@ha", Sql.Nulo(huellaAnterior)), ("@ta", Sql.Nulo(tipoAnterior)), ("@fa", Sql.Nulo(fechaAnterior)),
            ("@h", huella), ("@c", cadena));
        // last_insert_rowid is read on the same connection before commit, so it returns the id of
        // this insert.
        int id = Convert.ToInt32(Sql.Escalar(cn, t, "SELECT last_insert_rowid()"), Inv);
        // Nothing is committed before this line, so any earlier exception discards the insert when
        // the transaction is disposed.
        t.Commit();
        return id;
    }

    /// <summary>Registra un evento si el sistema está en modo no Verri*factu.</summary>
    public static int? RegistrarSiProcede(string tipo, XElement? datosPropios = null, string? otrosDatos = null,
        ContextoSistema? ctx = null)
    {
        // Any failure, including a database error, is logged and turned into null. Recording an
        // event therefore never interrupts the caller's own operation.
        try
        {
            // Without an explicit context the current one is loaded. Outside non-Verifactu mode
            // nothing is written and null is returned.
            ctx ??= ContextoSistema.Actual();
            if (!ctx.NoVerifactu) return null;
            var id = Registrar(ctx, tipo, datosPropios, otrosDatos);
            // Pending records are signed only after a successful insert, so a skipped or failed
            // registration triggers no signing.
            if (id != null) FirmaRegistrosService.FirmarPendientesConfigurado(ctx, false);
            return id;
        }
        catch (Exception ex)
        {
            Logger.Escribir("Registro de eventos: no se pudo registrar el evento " + tipo + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// These wrappers discard the returned id. The mode check and error handling come from
    /// RegistrarSiProcede.
    /// </summary>
    public static void RegistrarInicio() => RegistrarSiProcede(InicioNoVerifactu);
    public static void RegistrarFin() => RegistrarSiProcede(FinNoVerifactu);
    public static void RegistrarOtro(string texto) => RegistrarSiProcede(Otros, null, texto);

    /// <summary>Tipo del último evento de inicio (01) o fin (02) registrado, para saber si el programa estaba abierto.</summary>
    public static string? UltimoInicioOFin(string nifEmisor)
    {
        // Only start and end events are considered, newest by id. The result is null when the
        // issuer has neither.
        using var cn = Db.Abrir();
        return Sql.Escalar(cn, null, "SELECT tipo_evento FROM Eventos_Sistema WHERE nif_emisor=@n AND tipo_evento IN ('01','02') ORDER BY id DESC LIMIT 1",
            ("@n", nifEmisor)) as string;
    }

    /// <summary>Al arrancar: si el sistema no está en modo no Verri*factu no hace nada; si lo está, anota un cierre anterior no registrado y registra el inicio.</summary>
    public static void AlArrancar()
    {
        // Errors are only logged, so startup continues even if the event log cannot be written.
        try
        {
            var ctx = ContextoSistema.Actual();
            if (!ctx.NoVerifactu || string.IsNullOrWhiteSpace(ctx.NifEmisor)) return;
            // If the latest start or end event is a start, the previous run ended without
            // recording its end. An "other" event notes this before the new start is chained.
            // Example: a sequence 01, 02, 01 writes 90 and then 01.
            if (UltimoInicioOFin(ctx.NifEmisor) == InicioNoVerifactu)
                Registrar(ctx, Otros, null, "El cierre anterior del programa no quedó registrado");
            // Registrar is called directly after the mode check above, so a failure lands in the
            // catch below and skips the signing call.
            Registrar(ctx, InicioNoVerifactu);
            FirmaRegistrosService.FirmarPendientesConfigurado(ctx, true);
        }
        catch (Exception ex)
        {
            Logger.Escribir("Registro de eventos (arranque): " + ex.Message);
        }
    }

    // ---------- XML ----------

    private static XElement ConNs(XElement e) =>
        new(Ev + e.Name.LocalName, e.Attributes().Where(a => !a.IsNamespaceDeclaration), e.Nodes().Select(n => n is XElement ne ? ConNs(ne) : n));

    /// <summary>XML del evento, sin firmar. <c>DatosPropiosEvento</c> se guarda sin namespace; al generarlo son del namespace EventosSIF.</summary>
    public static XElement ConstruirXml(RegistroEventoSif e)
    {
        // Children are added in a fixed sequence that mirrors the event layout, so a new element
        // belongs at its position rather than at the end. A missing system name falls back to a
        // fixed literal, and a missing issuer name falls back to the NIF.
        var evento = new XElement(Ev + "Evento",
            new XElement(Ev + "SistemaInformatico",
                new XElement(Ev + "NombreRazon", Recortar(e.SistemaNombreRazon, 120)),
                new XElement(Ev + "NIF", e.SistemaNif),
                new XElement(Ev + "NombreSistemaInformatico", Recortar(e.SistemaNombre ?? "Zalvolin", 30)),
                new XElement(Ev + "IdSistemaInformatico", Recortar(e.SistemaId, 2)),
                new XElement(Ev + "Version", Recortar(e.SistemaVersion, 50)),
                new XElement(Ev + "NumeroInstalacion", Recortar(e.NumeroInstalacion, 100)),
                new XElement(Ev + "TipoUsoPosibleSoloVerifactu", "N"),
                new XElement(Ev + "TipoUsoPosibleMultiOT", "N"),
                new XElement(Ev + "IndicadorMultiplesOT", "N")),
            new XElement(Ev + "ObligadoEmision",
                new XElement(Ev + "NombreRazon", Recortar(e.NombreEmisor ?? e.NifEmisor, 120)),
                new XElement(Ev + "NIF", e.NifEmisor)),
            new XElement(Ev + "FechaHoraHusoGenEvento", e.FechaHoraHuso),
            new XElement(Ev + "TipoEvento", e.Tipo));
        // Stored DatosPropios has no namespace. ConNs rebuilds every element in the event
        // namespace, drops old xmlns declarations and keeps other attributes and text nodes.
        // Malformed stored XML makes XElement.Parse throw here.
        if (!string.IsNullOrEmpty(e.DatosPropios))
            evento.Add(new XElement(Ev + "DatosPropiosEvento", ConNs(XElement.Parse(e.DatosPropios))));
        if (!string.IsNullOrEmpty(e.OtrosDatos))
            evento.Add(new XElement(Ev + "OtrosDatosEvento", e.OtrosDatos));
        // An empty previous hash marks the start of the chain and gives PrimerEvento=S. Otherwise
        // the previous event's type, time and hash are copied from this row's own link columns,
        // without reading the earlier row.
        evento.Add(
            string.IsNullOrEmpty(e.HuellaAnterior)
                ? new XElement(Ev + "Encadenamiento", new XElement(Ev + "PrimerEvento", "S"))
                : new XElement(Ev + "Encadenamiento", new XElement(Ev + "EventoAnterior",
                    new XElement(Ev + "TipoEvento", e.TipoAnterior),
                    new XElement(Ev + "FechaHoraHusoGenEvento", e.FechaAnterior),
                    new XElement(Ev + "HuellaEvento", e.HuellaAnterior))),
            new XElement(Ev + "TipoHuella", InicioNoVerifactu),
            new XElement(Ev + "HuellaEvento", e.Huella));
        // The wrapper declares the sfe prefix, so serialisation uses it for every child. The
        // result carries no signature.
        return new XElement(Ev + "RegistroEvento",
            new XAttribute(XNamespace.Xmlns + "sfe", NsEventos),
            new XElement(Ev + "IDVersion", "1.0"),
            evento);
    }

    /// <summary>Texto (sin formato) del <c>RegistroEvento</c>, para enviarlo al firmador.</summary>
    public static string XmlParaFirmar(RegistroEventoSif e) => ConstruirXml(e).ToString(SaveOptions.DisableFormatting);

    /// <summary>Elemento <c>RegistroEvento</c> listo para insertar: el firmado, si existe, o uno nuevo sin firmar.</summary>
    public static XElement ElementoEvento(RegistroEventoSif e) =>
        string.IsNullOrEmpty(e.XmlFirmado) ? ConstruirXml(e) : XElement.Parse(e.XmlFirmado, LoadOptions.PreserveWhitespace);

    // ---------- lectura y comprobación de integridad (art. 16) ----------

    private static RegistroEventoSif Leer(SQLiteDataReader r) => new()
    {
        Id = Sql.Int(r, "id"),
        NifEmisor = Sql.Str(r, "nif_emisor"),
        NombreEmisor = Sql.Str(r, "nombre_emisor"),
        Tipo = Sql.Str(r, "tipo_evento"),
        FechaHoraHuso = Sql.Str(r, "fecha_hora_huso"),
        DatosPropios = Sql.Str(r, "datos_propios"),
        OtrosDatos = Sql.Str(r, "otros_datos"),
        SistemaNif = Sql.Str(r, "sistema_nif"),
        SistemaNombreRazon = Sql.Str(r, "sistema_nombre_razon"),
        SistemaNombre = Sql.Str(r, "sistema_nombre"),
        SistemaId = Sql.Str(r, "sistema_id"),
        SistemaVersion = Sql.Str(r, "sistema_version"),
        NumeroInstalacion = Sql.Str(r, "numero_instalacion"),
        HuellaAnterior = Sql.Str(r, "huella_anterior"),
        TipoAnterior = Sql.Str(r, "tipo_evento_anterior"),
        FechaAnterior = Sql.Str(r, "fecha_hora_anterior"),
        Huella = Sql.Str(r, "huella"),
        Cadena = Sql.Str(r, "cadena"),
        FirmaEstado = Sql.Str(r, "firma_estado"),
        XmlFirmado = Sql.Str(r, "xml_firmado"),
    };

    /// <summary>
    /// Loads all events of an issuer in id order, optionally only those awaiting signature, and
    /// then filters by date in memory. The filter compares the first 10 characters of the stored
    /// timestamp as yyyy-MM-dd text, which sorts the same way as the dates. Both bounds are
    /// inclusive whole days.
    /// </summary>
    public static List<RegistroEventoSif> Listar(string nifEmisor, DateTime? desde = null, DateTime? hasta = null, bool soloPendientesFirma = false)
    {
        var l = new List<RegistroEventoSif>();
        using (var cn = Db.Abrir())
        using (var cmd = Sql.Cmd(cn, "SELECT * FROM Eventos_Sistema WHERE nif_emisor=@n" + (soloPendientesFirma ? " AND firma_estado='pendiente'" : "") + " ORDER BY id", null))
        {
            cmd.Parameters.AddWithValue("@n", nifEmisor);
            using var r = cmd.ExecuteReader();
            while (r.Read()) l.Add(Leer(r));
        }
        // With no bounds, every row is returned, including rows whose timestamp is shorter than 10
        // characters.
        if (desde != null || hasta != null)
        {
            // A missing bound is replaced by DateTime.MinValue or MaxValue in the same format, so
            // it never excludes anything. Only the date part of each bound is used.
            string fd = (desde ?? DateTime.MinValue).ToString("yyyy-MM-dd", Inv);
            string fh = (hasta ?? DateTime.MaxValue).ToString("yyyy-MM-dd", Inv);
            // When any bound is given, rows whose timestamp is shorter than 10 characters are
            // dropped.
            l = l.Where(e => e.FechaHoraHuso.Length >= 10 && string.CompareOrdinal(e.FechaHoraHuso.Substring(0, 10), fd) >= 0
                && string.CompareOrdinal(e.FechaHoraHuso.Substring(0, 10), fh) <= 0).ToList();
        }
        return l;
    }

    /// <summary>
    /// Comprueba la integridad del encadenamiento: coincidencia de cada huella con el contenido, encadenamiento con
    /// el registro anterior y orden cronológico (artículo 16).
    /// </summary>
    public static ResultadoIntegridadSif ComprobarIntegridad(string nifEmisor, DateTimeOffset? ahora = null)
    {
        var res = new ResultadoIntegridadSif();
        // Example: with the current time at 10:00:00, a record stamped 10:00:59 passes, and one
        // stamped 10:01:30 is flagged as lying in the future.
        var limite = (ahora ?? DateTimeOffset.Now).AddMinutes(1);  // margen de 1 min por desfases
        using var cn = Db.Abrir();

        // Invoice records are checked first, in id order, each against the hash carried over from
        // the previous row.
        using (var cmd = Sql.Cmd(cn, "SELECT * FROM Registros_Facturacion WHERE nif_emisor=@n ORDER BY id", null))
        {
            cmd.Parameters.AddWithValue("@n", nifEmisor);
            // There is no previous hash at the start, so the first record passes the link check
            // only with an empty or null huella_anterior.
            string? huellaAnterior = null; DateTimeOffset? fechaAnterior = null;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                res.RegistrosFacturacion++;
                int id = Sql.Int(r, "id");
                void AnomaliaRegistro(string tipo, string detalle) =>
                    res.AnomaliasRegistros.Add(new AnomaliaSif { Tipo = tipo, Detalle = detalle, RegistroId = id });
                string? cadena = Sql.Str(r, "cadena"), huella = Sql.Str(r, "huella");
                // SHA-256 is computed again over the stored string, and a null string is hashed as
                // the empty text. Editing the hash or the string without the other shows up here.
                if (VerifactuService.Sha256Hex(cadena ?? "") != huella || cadena != VerifactuService.CadenaDeFila(r))
                    AnomaliaRegistro(InicioNoVerifactu, $"Registro {id}: la huella no corresponde a su contenido");
                // Null and empty previous hashes count as equal. The stored string is searched for
                // "&Huella=<previous>&" only when the link column matches, so one broken link
                // gives one anomaly, not two.
                if ((Sql.Str(r, "huella_anterior") ?? "") != (huellaAnterior ?? ""))
                    AnomaliaRegistro(ExportacionFacturacion, $"Registro {id}: la huella anterior no coincide con la del registro anterior");
                else if (cadena == null || !cadena.Contains("&Huella=" + huellaAnterior + "&"))
                    AnomaliaRegistro(LanzamientoAnomaliasFacturacion, $"Registro {id}: la cadena no incluye la huella anterior");
                // A timestamp that fails to parse skips both date checks and does not update
                // fechaAnterior. The next record is then compared with the last timestamp that
                // parsed.
                if (DateTimeOffset.TryParse(Sql.Str(r, "fecha_hora_huso"), Inv, DateTimeStyles.None, out var fecha))
                {
                    if (fechaAnterior != null && fecha < fechaAnterior) AnomaliaRegistro("11", $"Registro {id}: fecha-hora anterior a la del registro anterior");
                    if (fecha > limite) AnomaliaRegistro("13", $"Registro {id}: fecha-hora de generación posterior a la actual del sistema");
                    fechaAnterior = fecha;
                }
                // Only the states "pendiente" and "firmado" are counted. Any other state is
                // neither counted nor checked.
                string? estado = Sql.Str(r, "firma_estado");
                if (estado == "pendiente") res.RegistrosPendientesFirma++;
                else if (estado == "firmado")
                {
                    res.RegistrosFirmados++;
                    string? prob = ProblemaFirma(Sql.Str(r, "xml_firmado"), huella);
                    if (prob != null) AnomaliaRegistro(FinNoVerifactu, $"Registro {id}: {prob}");
                }
                // The stored hash is carried forward even if it failed verification, so each link
                // is judged against what is actually stored.
                huellaAnterior = huella;
            }
        }

        // Events are checked the same way, except that their string is rebuilt from the row's
        // fields and must equal the stored one. This also detects edits to fields that are not
        // part of the hash columns.
        using (var cmd = Sql.Cmd(cn, "SELECT * FROM Eventos_Sistema WHERE nif_emisor=@n ORDER BY id", null))
        {
            cmd.Parameters.AddWithValue("@n", nifEmisor);
            string? huellaAnterior = null; DateTimeOffset? fechaAnterior = null;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                res.RegistrosEvento++;
                var e = Leer(r);
                void AnomaliaEvento(string tipo, string detalle) =>
                    res.AnomaliasEventos.Add(new AnomaliaSif { Tipo = tipo, Detalle = detalle, EventoId = e.Id });
                string cadena = CadenaEvento(e.SistemaNif, e.SistemaId, e.SistemaVersion, e.NumeroInstalacion, e.NifEmisor,
                    e.Tipo, e.HuellaAnterior, e.FechaHoraHuso);
                if (VerifactuService.Sha256Hex(e.Cadena ?? "") != e.Huella || e.Cadena != cadena)
                    AnomaliaEvento(InicioNoVerifactu, $"Evento {e.Id}: la huella no corresponde a su contenido");
                // There is no separate search for the previous hash in the string. The rebuild
                // above already places HuellaAnterior into the expected string.
                if ((e.HuellaAnterior ?? "") != (huellaAnterior ?? ""))
                    AnomaliaEvento(ExportacionFacturacion, $"Evento {e.Id}: la huella anterior no coincide con la del evento anterior");
                if (DateTimeOffset.TryParse(e.FechaHoraHuso, Inv, DateTimeStyles.None, out var fecha))
                {
                    if (fechaAnterior != null && fecha < fechaAnterior) AnomaliaEvento("11", $"Evento {e.Id}: fecha-hora anterior a la del evento anterior");
                    if (fecha > limite) AnomaliaEvento("13", $"Evento {e.Id}: fecha-hora de generación posterior a la actual del sistema");
                    fechaAnterior = fecha;
                }
                if (e.FirmaEstado == "pendiente") res.EventosPendientesFirma++;
                else if (e.FirmaEstado == "firmado")
                {
                    res.EventosFirmados++;
                    string? prob = ProblemaFirma(e.XmlFirmado, e.Huella);
                    if (prob != null) AnomaliaEvento(FinNoVerifactu, $"Evento {e.Id}: {prob}");
                }
                huellaAnterior = e.Huella;
            }
        }
        return res;
    }

    /// <summary>
    /// Returns null when the signed XML exists, passes FirmaXades.Verificar and carries the same
    /// hash as the row. Otherwise it returns a short reason that is used in the anomaly text.
    /// </summary>
    private static string? ProblemaFirma(string? xmlFirmado, string? huella)
    {
        if (string.IsNullOrEmpty(xmlFirmado)) return "falta el XML firmado";
        var v = FirmaXades.Verificar(xmlFirmado);
        if (!v.Valida) return v.Motivo;
        try
        {
            var doc = XElement.Parse(xmlFirmado);
            // For an event, the hash is the HuellaEvento child of the last Evento element. For an
            // invoice record, it is the first direct Huella child. Names are matched by local name
            // only, so any prefix or namespace is accepted.
            var elHuella = doc.Name.LocalName == "RegistroEvento"
                ? doc.Elements().Last(x => x.Name.LocalName == "Evento").Elements().FirstOrDefault(x => x.Name.LocalName == "HuellaEvento")
                : doc.Elements().FirstOrDefault(x => x.Name.LocalName == "Huella");
            if (elHuella == null || elHuella.Value != huella) return "el XML firmado no corresponde a la huella del registro";
        }
        catch (XmlException) { return "el XML firmado no es válido"; }
        return null;
    }

    /// <summary>Comprueba la integridad y, en modo no Verri*factu, registra los eventos de detección de anomalías con su resultado.</summary>
    public static ResultadoIntegridadSif ComprobarYRegistrar(ContextoSistema? ctx = null, DateTimeOffset? ahora = null)
    {
        // Caps a count at the field's maximum instead of failing. For example, N(12000000,
        // 9999999) gives "9999999".
        static string N(int n, int max) => Math.Min(n, max).ToString(Inv);
        ctx ??= ContextoSistema.Actual();
        // Without an issuer NIF nothing is checked, and an empty result with zero counts is
        // returned.
        if (string.IsNullOrWhiteSpace(ctx.NifEmisor)) return new ResultadoIntegridadSif();
        var res = ComprobarIntegridad(ctx.NifEmisor, ahora);
        // The check runs in every mode, but events are written only in non-Verifactu mode.
        if (!ctx.NoVerifactu) return res;

        // The launch event is written before its anomaly events, so in the chain each 04 follows
        // its 03. All four checks are reported as done. The signature count is the number of
        // signed records; the other counts use the total.
        Registrar(ctx, LanzamientoAnomaliasFacturacion, new XElement("LanzamientoProcesoDeteccionAnomaliasRegFacturacion",
            new XElement("RealizadoProcesoSobreIntegridadHuellasRegFacturacion", "S"),
            new XElement("NumeroDeRegistrosFacturacionProcesadosSobreIntegridadHuellas", N(res.RegistrosFacturacion, 9999999)),
            new XElement("RealizadoProcesoSobreIntegridadFirmasRegFacturacion", "S"),
            new XElement("NumeroDeRegistrosFacturacionProcesadosSobreIntegridadFirmas", N(res.RegistrosFirmados, 9999999)),
            new XElement("RealizadoProcesoSobreTrazabilidadCadenaRegFacturacion", "S"),
            new XElement("NumeroDeRegistrosFacturacionProcesadosSobreTrazabilidadCadena", N(res.RegistrosFacturacion, 9999999)),
            new XElement("RealizadoProcesoSobreTrazabilidadFechasRegFacturacion", "S"),
            new XElement("NumeroDeRegistrosFacturacionProcesadosSobreTrazabilidadFechas", N(res.RegistrosFacturacion, 9999999))), ahora: ahora);
        // Anomalies are taken in detection order, which follows record ids. Each one gets its own
        // Registrar call and transaction.
        foreach (var a in res.AnomaliasRegistros.Take(MaxAnomaliasRegistradas))
        {
            var otros = new XElement("DeteccionAnomaliasRegFacturacion",
                new XElement("TipoAnomalia", a.Tipo),
                new XElement("OtrosDatosAnomalia", Recortar(a.Detalle, 100)));
            // The invoice record is read again to identify it. If its row no longer exists, the
            // event is written without the RegistroFacturacionAnomalo block.
            var reg = a.RegistroId.HasValue ? DatosRegistro(a.RegistroId.Value) : null;
            if (reg != null)
                otros.Add(new XElement("RegistroFacturacionAnomalo",
                    new XElement("IDEmisorFactura", reg.NifEmisor),
                    new XElement("NumSerieFactura", Recortar(reg.NumSerie, 60)),
                    new XElement("FechaExpedicionFactura", reg.FechaExpedicion)));
            // Registrar is called directly, so a database error here reaches the caller instead of
            // being logged. Events already written in earlier iterations stay committed.
            Registrar(ctx, AnomaliaFacturacion, otros, ahora: ahora);
        }

        // This total was counted before the events above were added, so the numbers describe the
        // chain as it was checked, without these new entries.
        int totalEventos = res.RegistrosEvento;
        Registrar(ctx, LanzamientoAnomaliasEventos, new XElement("LanzamientoProcesoDeteccionAnomaliasRegEvento",
            new XElement("RealizadoProcesoSobreIntegridadHuellasRegEvento", "S"),
            new XElement("NumeroDeRegistrosEventoProcesadosSobreIntegridadHuellas", N(totalEventos, 99999)),
            new XElement("RealizadoProcesoSobreIntegridadFirmasRegEvento", "S"),
            new XElement("NumeroDeRegistrosEventoProcesadosSobreIntegridadFirmas", N(res.EventosFirmados, 99999)),
            new XElement("RealizadoProcesoSobreTrazabilidadCadenaRegEvento", "S"),
            new XElement("NumeroDeRegistrosEventoProcesadosSobreTrazabilidadCadena", N(totalEventos, 99999)),
            new XElement("RealizadoProcesoSobreTrazabilidadFechasRegEvento", "S"),
            new XElement("NumeroDeRegistrosEventoProcesadosSobreTrazabilidadFechas", N(totalEventos, 99999))), ahora: ahora);
        foreach (var a in res.AnomaliasEventos.Take(MaxAnomaliasRegistradas))
        {
            var otros = new XElement("DeteccionAnomaliasRegEvento",
                new XElement("TipoAnomalia", a.Tipo),
                new XElement("OtrosDatosAnomalia", Recortar(a.Detalle, 100)));
            // The issuer's whole event list is reloaded for each anomaly to find the event by id.
            // The Take above limits this to at most five reloads.
            var ev = a.EventoId.HasValue ? Listar(ctx.NifEmisor).FirstOrDefault(x => x.Id == a.EventoId.Value) : null;
            if (ev != null)
                otros.Add(new XElement("RegEventoAnomalo",
                    new XElement("TipoEvento", ev.Tipo),
                    new XElement("FechaHoraHusoEvento", ev.FechaHoraHuso),
                    new XElement("HuellaEvento", ev.Huella)));
            Registrar(ctx, AnomaliaEventos, otros, ahora: ahora);
        }
        return res;
    }

    /// <summary>
    /// Reads only the fields that identify an invoice record. Returns null when the id has no row.
    /// </summary>
    private static RegistroVerifactu? DatosRegistro(int id)
    {
        using var cn = Db.Abrir();
        using var cmd = Sql.Cmd(cn, "SELECT nif_emisor, num_serie, fecha_expedicion FROM Registros_Facturacion WHERE id=@i", null);
        cmd.Parameters.AddWithValue("@i", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new RegistroVerifactu { NifEmisor = Sql.Str(r, "nif_emisor"), NumSerie = Sql.Str(r, "num_serie"), FechaExpedicion = Sql.Str(r, "fecha_expedicion") };
    }

    // ---------- evento de exportación (08) ----------

    private static string FechaHoraPeriodo(DateTime fecha, bool fin)
    {
        // The start of a period is midnight and the end is 23:59:59 of the same day. The offset is
        // the local zone's offset at midnight of that day, and the end time uses it as well.
        var d = fecha.Date.AddHours(fin ? 23 : 0).AddMinutes(fin ? 59 : 0).AddSeconds(fin ? 59 : 0);
        return VerifactuService.FormatoFechaHoraHuso(new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(fecha.Date)));
    }

    /// <summary>
    /// Identifies an invoice record by issuer, series number, issue date and hash, under the given
    /// element name. The elements have no namespace; ConNs adds it when the event XML is built.
    /// </summary>
    private static XElement IdHuella(string nombre, RegistroVerifactu r) => new(nombre,
        new XElement("IDEmisorFactura", r.NifEmisor),
        new XElement("NumSerieFactura", Recortar(r.NumSerie, 60)),
        new XElement("FechaExpedicionFactura", r.FechaExpedicion),
        new XElement("Huella", r.Huella));

    /// <summary>Registra que se ha generado un envío o una exportación de registros de facturación (evento 08).</summary>
    public static void RegistrarExportacionFacturacion(IReadOnlyList<RegistroVerifactu> exportados, DateTime desde, DateTime hasta, ContextoSistema? ctx = null)
    {
        // A null or empty list records nothing.
        if (exportados == null || exportados.Count == 0) return;
        // The first and last records are taken by list position, so the caller's ordering decides
        // which records count as initial and final.
        var otros = new XElement("ExportacionRegFacturacionPeriodo",
            new XElement("FechaHoraHusoInicioPeriodoExport", FechaHoraPeriodo(desde, fin: false)),
            new XElement("FechaHoraHusoFinPeriodoExport", FechaHoraPeriodo(hasta, fin: true)),
            IdHuella("RegistroFacturacionInicialPeriodo", exportados[0]),
            IdHuella("RegistroFacturacionFinalPeriodo", exportados[^1]),
            new XElement("NumeroDeRegistrosFacturacionAltaExportados", exportados.Count(x => x.EsAlta).ToString(Inv)),
            new XElement("SumaCuotaTotalAlta", Suma(x => x.CuotaTotal).ToString("0.00", Inv)),
            new XElement("SumaImporteTotalAlta", Suma(x => x.ImporteTotal).ToString("0.00", Inv)),
            new XElement("NumeroDeRegistrosFacturacionAnulacionExportados", exportados.Count(x => !x.EsAlta).ToString(Inv)),
            new XElement("RegistrosFacturacionExportadosDejanDeConservarse", "N"));
        // Goes through RegistrarSiProcede, so outside non-Verifactu mode, or on error, nothing is
        // written and no exception escapes.
        RegistrarSiProcede(ExportacionFacturacion, otros, ctx: ctx);

        // Sums alta records only. Values that don't parse as invariant decimals count as 0:
        // "10.50" and "x" give 10.50. The total is then formatted to two decimals.
        decimal Suma(Func<RegistroVerifactu, string?> campo) => exportados.Where(x => x.EsAlta)
            .Sum(x => decimal.TryParse(campo(x), NumberStyles.Number, Inv, out var v) ? v : 0m);
    }

    // ---------- resumen de eventos (10) ----------

    /// <summary>Construye el XML del evento de resumen del periodo, o null si no hay eventos.</summary>
    public static XElement? ConstruirResumenEventos(string nifEmisor, DateTime desde, DateTime hasta)
    {
        // Earlier summary events (10) are excluded, so a summary never counts previous summaries.
        // Groups are ordered by code ordinally, for example 01, 02, 09, 90.
        var grupos = Listar(nifEmisor, desde, hasta).Where(e => e.Tipo != ResumenEventos)
            .GroupBy(e => e.Tipo).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        // A period with no events gets no summary, even if it has invoice records.
        if (grupos.Count == 0) return null;
        string fd = desde.Date.ToString("yyyy-MM-dd", Inv), fh = hasta.Date.ToString("yyyy-MM-dd", Inv);
        var regs = new List<RegistroVerifactu>();
        // Invoice records are filtered in SQL by the date part of their generation timestamp,
        // inclusive at both ends, like Listar's filter for events.
        using (var cn = Db.Abrir())
        using (var cmd = Sql.Cmd(cn, @"SELECT tipo, nif_emisor, num_serie, fecha_expedicion, cuota_total, importe_total, huella
                                              FROM Registros_Facturacion
                                              WHERE nif_emisor=@n AND substr(fecha_hora_huso,1,10) BETWEEN @d AND @h ORDER BY id", null))
        {
            cmd.Parameters.AddWithValue("@n", nifEmisor);
            cmd.Parameters.AddWithValue("@d", fd);
            cmd.Parameters.AddWithValue("@h", fh);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                regs.Add(new RegistroVerifactu { Tipo = Sql.Str(r, "tipo"), NifEmisor = Sql.Str(r, "nif_emisor"),
                    NumSerie = Sql.Str(r, "num_serie"), FechaExpedicion = Sql.Str(r, "fecha_expedicion"),
                    CuotaTotal = Sql.Str(r, "cuota_total"), ImporteTotal = Sql.Str(r, "importe_total"), Huella = Sql.Str(r, "huella") });
        }
        var altas = regs.Where(x => x.EsAlta).ToList();
        decimal Suma(Func<RegistroVerifactu, string?> campo) => altas.Sum(x => decimal.TryParse(campo(x), NumberStyles.Number, Inv, out var v) ? v : 0m);
        // Unlike the capping in ComprobarYRegistrar, a count above the field limit throws. For
        // example, 10000 events of one type exceed 9999 and abort the whole summary.
        string Cabe(int r, int max, string que)
        {
            if (r > max) throw new ReglaNegocioException($"No se puede resumir el periodo: demasiados {que} ({r}; máximo {max}). Use un periodo más corto.");
            return r.ToString(Inv);
        }
        // Every record that is not an alta counts as an annulment.
        int anulaciones = regs.Count - altas.Count;
        var resumen = new XElement("ResumenEventos");
        foreach (var g in grupos)
            resumen.Add(new XElement("TipoEvento",
                new XElement("TipoEvento", g.Key),
                new XElement("NumeroDeEventos", Cabe(g.Count(), 9999, "eventos del tipo " + g.Key))));
        // The initial and final record blocks are left out when the period has no invoice records.
        // The counts and sums are still written, as zero.
        if (regs.Count > 0)
            resumen.Add(IdHuella("RegistroFacturacionInicialPeriodo", regs[0]),
                IdHuella("RegistroFacturacionFinalPeriodo", regs[^1]));
        resumen.Add(new XElement("NumeroDeRegistrosFacturacionAltaGenerados", Cabe(altas.Count, 999999, "registros de alta")),
            new XElement("SumaCuotaTotalAlta", Suma(x => x.CuotaTotal).ToString("0.00", Inv)),
            new XElement("SumaImporteTotalAlta", Suma(x => x.ImporteTotal).ToString("0.00", Inv)),
            new XElement("NumeroDeRegistrosFacturacionAnulacionGenerados", Cabe(anulaciones, 999999, "registros de anulación")));
        return resumen;
    }

    /// <summary>Genera y registra el evento de resumen del periodo (10), si hay eventos. Devuelve el id o null.</summary>
    public static int? RegistrarResumenEventos(DateTime desde, DateTime hasta, ContextoSistema? ctx = null)
    {
        // Any exception, including the too-many-items rule raised by Cabe, is logged and turned
        // into null.
        try
        {
            ctx ??= ContextoSistema.Actual();
            if (!ctx.NoVerifactu || string.IsNullOrWhiteSpace(ctx.NifEmisor)) return null;
            var otros = ConstruirResumenEventos(ctx.NifEmisor, desde, hasta);
            // Mode and NIF are already checked above, so the summary is not built when
            // RegistrarSiProcede would only discard it.
            return otros == null ? null : RegistrarSiProcede(ResumenEventos, otros, ctx: ctx);
        }
        catch (Exception ex)
        {
            Logger.Escribir("Registro de eventos: no se pudo generar el resumen (evento 10): " + ex.Message);
            return null;
        }
    }

    // ---------- exportación de eventos (RD 1007/2023, art. 12.2) ----------

    public sealed class ResultadoExportacionEventos
    {
        /// <summary>
        /// Path of the combined XML file.
        /// </summary>
        public string Archivo { get; set; } = "";
        /// <summary>
        /// Eventos and SinFirmar describe the exported list, including any summary event added
        /// during the export.
        /// </summary>
        public int Eventos { get; set; }
        public int SinFirmar { get; set; }
        /// <summary>
        /// Filled only when one file per record was requested.
        /// </summary>
        public List<string> ArchivosFirmados { get; } = new();
    }

    /// <summary>Exporta los registros de evento de un periodo en un fichero XML <c>RegistrosEvento</c>.</summary>
    public static ResultadoExportacionEventos ExportarEventos(ContextoSistema ctx, DateTime desde, DateTime hasta,
        string carpeta, bool unArchivoPorRegistro = false)
    {
        // The rule checks run before anything is written, so a rejected request leaves no summary
        // event, no file and no export event.
        if (ctx == null || string.IsNullOrWhiteSpace(ctx.NifEmisor))
            throw new ReglaNegocioException("Falta el NIF del centro (Opciones → Datos del centro).");
        if (hasta.Date < desde.Date) throw new ReglaNegocioException("La fecha final es anterior a la inicial.");
        if (string.IsNullOrWhiteSpace(carpeta)) throw new ArgumentException("Falta la carpeta de destino.", nameof(carpeta));
        var lista = Listar(ctx.NifEmisor, desde, hasta);
        // An empty period is rejected before the summary is attempted, so no summary is written
        // for a period with nothing to export.
        if (lista.Count == 0) throw new ReglaNegocioException("No hay registros de evento en ese periodo.");
        // When a summary event was written, the list is reloaded so that the export includes it if
        // its timestamp falls inside the period. Otherwise the earlier list is kept.
        if (RegistrarResumenEventos(desde, hasta, ctx) != null)
            lista = Listar(ctx.NifEmisor, desde, hasta);

        Directory.CreateDirectory(carpeta);
        var raiz = new XElement(Ev + "RegistrosEvento", new XAttribute(XNamespace.Xmlns + "sfe", NsEventos));
        // Each event is added as its stored signed copy when one exists, and otherwise as freshly
        // built unsigned XML.
        foreach (var e in lista) raiz.Add(ElementoEvento(e));
        // The file name is built from the NIF and both dates, so exporting the same period again
        // overwrites the earlier file.
        string archivo = Path.Combine(carpeta, $"EVENTOS_{ctx.NifEmisor}_{desde:yyyyMMdd}_{hasta:yyyyMMdd}.xml");
        // The file is written as UTF-8 without a BOM and without indentation. Signed copies, which
        // were parsed with whitespace preserved, are therefore written without reformatting.
        using (var w = XmlWriter.Create(archivo, new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false) }))
            new XDocument(new XDeclaration("1.0", "UTF-8", null), raiz).Save(w);

        // The per-record files are made before the export event below is recorded, so that event
        // is not among them.
        var sueltos = unArchivoPorRegistro ? ExportacionFirmados.ExportarEventos(lista, carpeta) : null;

        // The 09 event describes the list as it was exported, including any summary but not the 09
        // event itself.
        var primero = lista[0]; var ultimo = lista[^1];
        RegistrarSiProcede(ExportacionEventos, new XElement("ExportacionRegEventoPeriodo",
            new XElement("FechaHoraHusoInicioPeriodoExport", FechaHoraPeriodo(desde, false)),
            new XElement("FechaHoraHusoFinPeriodoExport", FechaHoraPeriodo(hasta, true)),
            new XElement("RegistroEventoInicialPeriodo",
                new XElement("TipoEvento", primero.Tipo), new XElement("FechaHoraHusoEvento", primero.FechaHoraHuso), new XElement("HuellaEvento", primero.Huella)),
            new XElement("RegistroEventoFinalPeriodo",
                new XElement("TipoEvento", ultimo.Tipo), new XElement("FechaHoraHusoEvento", ultimo.FechaHoraHuso), new XElement("HuellaEvento", ultimo.Huella)),
            new XElement("NumeroDeRegEventoExportados", Math.Min(lista.Count, 9999999).ToString(Inv)),
            new XElement("RegEventoExportadosDejanDeConservarse", "N")), ctx: ctx);

        // SinFirmar counts events with no stored signed XML, whatever their firma_estado says.
        var r = new ResultadoExportacionEventos { Archivo = archivo, Eventos = lista.Count,
            SinFirmar = lista.Count(e => string.IsNullOrEmpty(e.XmlFirmado)) };
        if (sueltos != null) r.ArchivosFirmados.AddRange(sueltos.Archivos);
        return r;
    }

    /// <summary>
    /// Cuts the string to at most max UTF-16 characters. Null stays null, and a string that is
    /// already short enough is returned unchanged.
    /// </summary>
    private static string? Recortar(string? s, int max) => s == null ? null : (s.Length <= max ? s : s[..max]);
}
