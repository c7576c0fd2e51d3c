/*
 * Signs every pending invoice record and system event of one issuer with a single certificate and
 * collects the outcome in a ResultadoFirmaPendientes. FirmarPendientesConfigurado is the entry
 * point that never throws: it resolves the context, asks ProveedorCertificado for a certificate,
 * hands off to FirmarPendientes and raises FirmaPendiente when anything is left unsigned.
 * FirmarPendientes stops before writing anything if the certificate is unusable, so rows stay
 * 'pendiente' rather than half-signed. Otherwise it signs each record and event through FirmaXades
 * and updates its row one at a time. If any signature was late, it then registers and signs one
 * extra event. A static lock lets only one run work at a time.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Verifactu;

/// <summary>
/// Firma de los registros y eventos pendientes, y carga del certificado del centro.
/// </summary>
public sealed class ResultadoFirmaPendientes
{
    public int RegistrosFirmados { get; set; }
    public int EventosFirmados { get; set; }
    /// <summary>
    /// Pendientes starts as the total found and drops by one on each successful signature, so it
    /// ends as the number still unsigned; Motivo explains why rows were left or why the run did not
    /// start.
    /// </summary>
    public int Pendientes { get; set; }
    public List<string> Errores { get; } = new();
    public string? Motivo { get; set; }

    public int Firmados => RegistrosFirmados + EventosFirmados;
}

public static class FirmaRegistrosService
{
    /// <summary>
    /// Shared by every caller of FirmarPendientes, so two runs in this process cannot read the same
    /// pending rows and sign them at the same time.
    /// </summary>
    private static readonly object Cerrojo = new();

    /// <summary>
    /// Aviso de registros pendientes de firma.
    /// </summary>
    public static event Action<string>? FirmaPendiente;

    /// <summary>
    /// Origen del certificado. Por defecto carga el configurado en Opciones › VERI*FACTU.
    /// </summary>
    public static Func<X509Certificate2?> ProveedorCertificado { get; set; } = CargarCertificadoConfigurado;

    /// <summary>
    /// Returns null, without throwing, when no path is configured, the file is missing or the
    /// PKCS#12 cannot be opened; EphemeralKeySet keeps the private key in memory instead of
    /// persisting it to a key store. Exceptions other than CryptographicException reach the caller.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "El certificado vive hasta que termina la operación de firma")]
    private static X509Certificate2? CargarCertificadoConfigurado()
    {
        try
        {
            var vf = VerifactuOpciones.De(ConfigManager.Cargar());
            if (string.IsNullOrWhiteSpace(vf.certificado_ruta) || !File.Exists(vf.certificado_ruta))
                return null;
            return new X509Certificate2(File.ReadAllBytes(vf.certificado_ruta),
                VerifactuOpciones.PasswordCertificado(vf), X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            Logger.Escribir("Firma No VERI*FACTU: no se pudo abrir el certificado: " + ex.Message);
            return null;
        }
    }

    /// <summary>Número de registros y eventos sin firmar (pendientes de firma).</summary>
    public static int ContarPendientes()
    {
        // Adds the 'pendiente' rows of both tables in one scalar query, with no filter by issuer.
        using var cn = Db.Abrir();
        return Convert.ToInt32(Sql.Escalar(cn, null,
            "SELECT (SELECT COUNT(*) FROM Registros_Facturacion WHERE firma_estado='pendiente')" +
            " + (SELECT COUNT(*) FROM Eventos_Sistema WHERE firma_estado='pendiente')"), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Firma los pendientes con el certificado configurado y avisa por Logger y, si procede, con un
    /// aviso en la interfaz. No lanza: un fallo deja los registros en 'pendiente' para reintentar
    /// y no interrumpe la operación.
    /// </summary>
    public static ResultadoFirmaPendientes FirmarPendientesConfigurado(ContextoSistema? ctx = null,
        bool registrarEvento = true)
    {
        var res = new ResultadoFirmaPendientes();
        try
        {
            // With no context given, the current configuration is used; signing only proceeds when
            // ctx.NoVerifactu is true and an issuer NIF exists, otherwise an empty result with no
            // Motivo is returned and no warning is raised.
            ctx ??= ContextoSistema.Actual();
            if (!ctx.NoVerifactu || string.IsNullOrWhiteSpace(ctx.NifEmisor))
                return res;
            // The certificate is disposed when this method returns, after all signatures of the
            // run are made; a null certificate is still passed on so that FirmarPendientes can
            // report why.
            using var cert = ProveedorCertificado();
            res = FirmarPendientes(ctx, cert, registrarEvento: registrarEvento);
            // Subscribers receive Motivo, or a generic text when it is null.
            if (res.Pendientes > 0)
                FirmaPendiente?.Invoke(res.Motivo ?? "Hay registros pendientes de firma.");
        }
        catch (Exception ex)
        {
            // Any exception, including one from the provider or the database, is logged and added
            // to Errores; res may still be the empty initial result at this point.
            Logger.Escribir("Firma No VERI*FACTU: " + ex.Message);
            res.Errores.Add(ex.Message);
        }
        return res;
    }

    /// <summary>
    /// Firma los registros y eventos en estado 'pendiente' con el certificado dado. Si el
    /// certificado no está disponible (falta, caducado o contraseña incorrecta), los deja
    /// pendientes: ni campos de firma vacíos ni cadena rota.
    /// </summary>
    public static ResultadoFirmaPendientes FirmarPendientes(ContextoSistema ctx,
        X509Certificate2? cert, DateTimeOffset? ahora = null, bool registrarEvento = true)
    {
        var res = new ResultadoFirmaPendientes();
        // Checked before taking the lock; the missing NIF is reported in Motivo while Pendientes
        // stays 0.
        if (ctx is null || string.IsNullOrWhiteSpace(ctx.NifEmisor))
        {
            res.Motivo = "Falta el NIF del centro (Opciones › Datos del centro).";
            return res;
        }

        lock (Cerrojo)
        {
            // One instant is used for the validity check, every SigningTime, firma_fecha and the
            // lateness test, so all signatures of a run share it.
            var momento = ahora ?? DateTimeOffset.Now;
            // Only this issuer's records in state 'pendiente' are kept; every event returned by
            // Listar is treated as pending and counted.
            var pendientes = VerifactuExportacion.LeerCadena(ctx.NifEmisor, true)
                .Where(x => x.FirmaEstado == "pendiente").ToList();
            var eventos = RegistroEventosService.Listar(ctx.NifEmisor, null, null, true);
            res.Pendientes = pendientes.Count + eventos.Count;
            // With nothing pending the certificate is never examined, so a missing one produces no
            // warning.
            if (res.Pendientes == 0) return res;

            // A null certificate and an unusable one both stop the run here before anything is
            // written, so no row gets empty signature fields.
            string? estado = cert is null
                ? "No hay un certificado utilizable en Opciones › VERI*FACTU (falta, la contraseña no es correcta o no se puede abrir)."
                : FirmaXades.MotivoCertificadoNoValido(cert, momento);
            if (estado is not null)
            {
                res.Motivo = "Registros pendientes de firma: " + estado;
                return res;
            }

            // The certificate description and the local timestamp are computed once and stored on
            // every row signed in this run.
            string huella = FirmaXades.DescribirCertificado(cert!);
            string fecha = momento.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            int firmadosConRetraso = 0;

            // Las altas se completan en bloque; cada registro se guarda al firmarse.
            VerifactuExportacion.Completar(pendientes.Where(p => p.EsAlta).ToList());
            // Each record is signed and saved on its own, so an exception is logged in Errores and
            // leaves only that row pending while the loop goes on.
            foreach (var reg in pendientes)
                try
                {
                    string xml = FirmaXades.Firmar(VerifactuExportacion.XmlParaFirmar(
                        reg, ctx.NombreEmisor, ctx.Sistema), cert!, momento);
                    // The extra firma_estado condition leaves a row that is already signed
                    // unchanged.
                    using (var cn = Db.Abrir())
                        Sql.Ejecutar(cn, null, """
                            UPDATE Registros_Facturacion SET firma_estado='firmado', xml_firmado=@x, firma_fecha=@f, firma_certificado=@c
                                                        WHERE id=@id AND firma_estado='pendiente'
                            """, ("@x", xml), ("@f", fecha), ("@c", huella), ("@id", reg.Id));
                    res.RegistrosFirmados++;
                    res.Pendientes--;
                    // Example: a record generated at 10:00 and signed at 10:06 is six minutes old
                    // and counts as late; one generated at 10:03 does not.
                    if (EsDiferido(reg.FechaHoraHuso, momento)) firmadosConRetraso++;
                }
                catch (Exception ex) { Errores(res, $"registro {reg.Id}", ex); }

            // Events are signed after records with the same certificate and instant; FirmarEvento
            // returns false on failure, so only signed events count toward lateness.
            foreach (var ev in eventos)
                if (FirmarEvento(ev, cert!, momento, fecha, huella, res))
                    if (EsDiferido(ev.FechaHoraHuso, momento)) firmadosConRetraso++;

            // Los registros firmados con retraso generan un evento de indisponibilidad.
            if (res.Firmados > 0 && firmadosConRetraso > 0 && registrarEvento)
            {
                // Registers one new event stating how many signatures were late; with
                // registrarEvento false this step is skipped.
                var idEv = RegistroEventosService.Registrar(ctx, "90", null,
                    $"Firma diferida de {firmadosConRetraso} registro(s): certificado no disponible al generarlos",
                    momento);
                // The new event is looked up by Id in a fresh listing and, if found, counted as
                // pending and signed at once instead of waiting for the next run.
                var nuevo = idEv is null ? null
                    : RegistroEventosService.Listar(ctx.NifEmisor, null, null, true).LastOrDefault(x => x.Id == idEv);
                if (nuevo is not null)
                {
                    res.Pendientes++;
                    FirmarEvento(nuevo, cert!, momento, fecha, huella, res);
                }
            }

            // Example: 3 records and 1 event give Pendientes 4; if the records sign and the event
            // throws, Pendientes ends at 1 and Motivo quotes at most the first three errors.
            if (res.Pendientes > 0 && res.Motivo is null)
                res.Motivo = "Algunos registros no se pudieron firmar: " + string.Join("; ", res.Errores.Take(3));
        }
        return res;
    }

    /// <summary>Firma un evento pendiente, lo marca y deja constancia en log y resultado.</summary>
    private static bool FirmarEvento(RegistroEventoSif ev, X509Certificate2 cert, DateTimeOffset momento,
        string fecha, string descripcionCert, ResultadoFirmaPendientes res)
    {
        // Builds the event XML, signs it and marks its row, then updates the counters; any
        // exception is recorded through Errores and turns into false.
        try
        {
            string xml = FirmaXades.Firmar(RegistroEventosService.XmlParaFirmar(ev), cert, momento);
            using var cn = Db.Abrir();
            Sql.Ejecutar(cn, null, """
                UPDATE Eventos_Sistema SET firma_estado='firmado', xml_firmado=@x, firma_fecha=@f, firma_certificado=@c
                                                WHERE id=@id AND firma_estado='pendiente'
                """, ("@x", xml), ("@f", fecha), ("@c", descripcionCert), ("@id", ev.Id));
            res.EventosFirmados++;
            res.Pendientes--;
            return true;
        }
        catch (Exception ex) { Errores(res, $"evento {ev.Id}", ex); return false; }
    }

    /// <summary>
    /// The same label goes to the log and to Errores, e.g. "registro 12: " followed by the
    /// exception message.
    /// </summary>
    private static void Errores(ResultadoFirmaPendientes res, string que, Exception ex)
    {
        Logger.Escribir("Firma No VERI*FACTU (" + que + "): " + ex.Message);
        res.Errores.Add(que + ": " + ex.Message);
    }

    /// <summary>
    /// Un registro firmado más de 5 minutos después de generarse.
    /// </summary>
    private static bool EsDiferido(string fechaHoraHuso, DateTimeOffset momento) =>
        DateTimeOffset.TryParse(fechaHoraHuso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var gen)
        && (momento - gen) > TimeSpan.FromMinutes(5);
}
