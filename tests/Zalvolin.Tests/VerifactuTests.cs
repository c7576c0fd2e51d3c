/*
 * Tests that issuing and cancelling invoices through the shared billing service appends
 * hash-chained records, and that the chain check catches rows edited or deleted in the table. They
 * also check that the signed export verifies and rejects tampering, that system events chain and
 * get signed, and that sending to the local tax-agency substitute accepts records and lets a
 * rejected one be corrected. Each test starts with Entorno.Nuevo() and Centro(...), and Dispose
 * then resets the static VERI*FACTU state and trust in the test CA. Records are read straight from
 * Registros_Facturacion ordered by id, so assertions index them by insertion order.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Verifactu;

namespace Zalvolin.Tests;

/// <summary>
/// VERI*FACTU: registros encadenados al emitir y anular (por ServiciosApp.Facturacion, como las
/// pantallas), comprobación de la cadena, exportación y firma No VERI*FACTU, registro de eventos y
/// envío a la AEAT contra el sustituto local stubs/AeatVerifactu/servidor_aeat.py.
/// </summary>
public class VerifactuTests : IDisposable
{
    /// <summary>
    /// Nif is both the centre's NIF and the key for listing events and checking integrity; Clave is
    /// the PFX password given to the settings and to X509Certificate2.
    /// </summary>
    const string Nif = "B12345674";
    const string Clave = "clave-pfx";
    static FacturacionService Svc => ServiciosApp.Facturacion;

    /// <summary>El modo y el entorno son estáticos: se dejan como en una instalación nueva.</summary>
    public void Dispose()
    {
        VerifactuOpciones.Aplicar(new ConfiguracionApp());
        // Tests that call ConfiarEnAc would otherwise leave the test CA trusted for later tests.
        CertificadosPrueba.RetirarConfianza();
    }

    /// <summary>Datos del centro y ajustes VERI*FACTU guardados y aplicados, como al guardar «Opciones».</summary>
    static void Centro(string modo, string? pfx = null)
    {
        var cfg = ConfigManager.Cargar();
        cfg.datosCentro = new DatosCentro { nif = Nif, nombre_fiscal = "Academia Prueba SL" };
        var v = VerifactuOpciones.De(cfg);
        v.modo = modo;
        // Always the test environment, which is why the QR assertion expects UrlCotejoPruebas.
        v.entorno = ConfigVerifactu.EntornoPruebas;
        v.certificado_ruta = pfx;
        // With no PFX the password is cleared too, so a mode without a certificate stores neither
        // path nor password.
        VerifactuOpciones.PonerPasswordCertificado(v, pfx == null ? null : Clave);
        ConfigManager.Guardar(cfg);
        VerifactuOpciones.Aplicar(cfg);
    }

    /// <summary>
    /// The default NIF is the valid one; passing another NIF is how the last test gets a record
    /// rejected.
    /// </summary>
    static int NuevoCliente(string nif = "12345678Z") => new ClientesService().Crear(new Cliente
    {
        Nombre = "Ana", Apellidos = "López", Nif = nif, Direccion = "C/ Mayor 1", Cp = "29001",
        Poblacion = "Málaga", Provincia = "Málaga", Pais = "España", FechaAlta = DateTime.Today,
    });

    /// <summary>
    /// One line, quantity 1, 21% VAT: 100 gives tax 21.00 and total 121.00; 50 gives 10.50 and
    /// 60.50, the figures asserted below.
    /// </summary>
    static Factura Emitir(int cliente, decimal precio = 100m)
    {
        var f = Svc.NuevoBorrador(cliente);
        f.Lineas.Add(new FacturaLinea { Concepto = "Clase particular", Cantidad = 1, PrecioUnitario = precio, TipoIva = 21m });
        return Svc.Emitir(f);
    }

    /// <summary>
    /// Mirrors the table columns: Estado comes from estado_envio, Codigo and Error from
    /// codigo_error and descripcion_error.
    /// </summary>
    sealed record Fila(int Id, string Tipo, int FacturaId, string? HuellaAnterior, string Huella, string Cadena,
        string? FirmaEstado, string Estado, string? Csv, string? Codigo, string? Error);

    static List<Fila> Registros()
    {
        var l = new List<Fila>();
        using var cn = Db.Abrir();
        // Ordering by id makes regs[0] the first record written, which the chain assertions rely
        // on.
        using var cmd = Sql.Cmd(cn, "SELECT * FROM Registros_Facturacion ORDER BY id", null);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            l.Add(new Fila(Sql.Int(r, "id"), Sql.Str(r, "tipo"), Sql.Int(r, "factura_id"), Sql.Str(r, "huella_anterior"),
                Sql.Str(r, "huella"), Sql.Str(r, "cadena"), Sql.Str(r, "firma_estado"), Sql.Str(r, "estado_envio"),
                Sql.Str(r, "csv"), Sql.Str(r, "codigo_error"), Sql.Str(r, "descripcion_error")));
        return l;
    }

    /// <summary>
    /// Runs raw SQL outside the services, used to tamper with stored rows as an outside edit would.
    /// </summary>
    static void Ejecutar(string sql)
    {
        using var cn = Db.Abrir();
        Sql.Ejecutar(cn, null, sql);
    }

    // ------------------------------------------------------------------ trabajos

    [Fact]
    public void Emitir_y_anular_anaden_registros_encadenados_con_huella_y_qr()
    {
        Entorno.Nuevo();
        Centro(ConfigVerifactu.ModoVerifactu);
        int cli = NuevoCliente();

        var a = Emitir(cli);
        var b = Emitir(cli, 50m);
        Svc.Anular(a.Id, "Importe equivocado");

        var regs = Registros();
        // Cancelling adds a new record for the same invoice rather than changing its alta, giving
        // three records for two invoices.
        Assert.Equal(new[] { "alta", "alta", "anulacion" }, regs.Select(r => r.Tipo));
        Assert.Equal(new[] { a.Id, b.Id, a.Id }, regs.Select(r => r.FacturaId));
        // The first record has no previous hash, and each later one carries the hash of the one
        // before it.
        Assert.Null(regs[0].HuellaAnterior);
        Assert.Equal(regs[0].Huella, regs[1].HuellaAnterior);
        Assert.Equal(regs[1].Huella, regs[2].HuellaAnterior);
        // The stored hash is the SHA-256 hex of the stored Cadena, so the chain can be recomputed
        // from the table alone.
        Assert.Equal(VerifactuService.Sha256Hex(regs[1].Cadena), regs[1].Huella);
        Assert.Contains($"&NumSerieFactura={b.NumeroCompleto}&", regs[1].Cadena);
        // For the 50 invoice: 50 × 21% = 10.50 tax, 60.50 total, and the Cadena embeds the
        // previous record's hash.
        Assert.Contains("&TipoFactura=F1&CuotaTotal=10.50&ImporteTotal=60.50&Huella=" + regs[0].Huella + "&", regs[1].Cadena);
        Assert.All(regs, r => Assert.Equal("pendiente", r.Estado));
        // The tuple is (chain intact, records checked, error); with three valid records it is
        // (true, 3, null).
        Assert.Equal((true, 3, (string?)null), VerifactuService.VerificarCadena());

        // La factura emitida guarda la huella de su alta y lleva el QR de cotejo; la anulada, no.
        var fb = Svc.Repositorio.Obtener(b.Id)!;
        Assert.Equal(regs[1].Huella, fb.Huella);
        // Invoice number is URI-escaped, date formatted dd-MM-yyyy, amount is the total with two
        // decimals.
        Assert.Equal($"{VerifactuService.UrlCotejoPruebas}?nif={Nif}&numserie={Uri.EscapeDataString(b.NumeroCompleto)}" +
                     $"&fecha={DateTime.Today:dd-MM-yyyy}&importe=60.50", ServiciosApp.UrlQrVerifactu(fb));
        // The cancelled invoice gets no QR URL at all.
        Assert.Null(ServiciosApp.UrlQrVerifactu(Svc.Repositorio.Obtener(a.Id)!));
    }

    [Fact]
    public void VerificarCadena_detecta_un_registro_cambiado_o_borrado()
    {
        Entorno.Nuevo();
        Centro(ConfigVerifactu.ModoVerifactu);
        int cli = NuevoCliente();
        Emitir(cli); Emitir(cli, 50m); Emitir(cli, 20m);

        // Un importe cambiado en la tabla ya no corresponde a la cadena con que se calculó la huella.
        Ejecutar("UPDATE Registros_Facturacion SET importe_total='6.05' WHERE id=2");
        var (integra, _, error) = VerifactuService.VerificarCadena();
        Assert.False(integra);
        Assert.StartsWith("Registro 2:", error);
        // The event-log integrity check flags the same row as an anomaly.
        Assert.Contains(RegistroEventosService.ComprobarIntegridad(Nif).AnomaliasRegistros, x => x.RegistroId == 2);

        // Restoring 60.50 makes the chain intact again, so the check recomputes from current field
        // values.
        Ejecutar("UPDATE Registros_Facturacion SET importe_total='60.50' WHERE id=2");
        Assert.True(VerifactuService.VerificarCadena().integra);

        // Sin el registro intermedio, el siguiente no enlaza con el anterior.
        Ejecutar("DELETE FROM Registros_Facturacion WHERE id=2");
        (integra, _, error) = VerifactuService.VerificarCadena();
        Assert.False(integra);
        Assert.Equal("Registro 3: la huella anterior no coincide (cadena rota).", error);
    }

    [Fact]
    public void NoVerifactu_firma_los_registros_y_la_exportacion_da_xml_firmado_que_verifica()
    {
        string carpeta = Entorno.Nuevo();
        var cert = CertificadosPrueba.Crear(Path.Combine(carpeta, "certs"));
        // Trust is granted before Centro so that records can be signed as they are generated.
        cert.ConfiarEnAc();
        Centro(ConfigVerifactu.ModoNoVerifactu, cert.Pfx);
        int cli = NuevoCliente();

        var a = Emitir(cli);
        Emitir(cli, 50m);
        Svc.Anular(a.Id, "Duplicada");

        // Cada registro se firma al generarse, con el certificado de «Opciones».
        Assert.All(Registros(), r => Assert.Equal("firmado", r.FirmaEstado));
        Assert.Equal(0, FirmaRegistrosService.ContarPendientes());

        var cfg = ConfigManager.Cargar();
        // A window from yesterday to tomorrow covers every record created today.
        var filtro = new FiltroExportacionVerifactu { NifEmisor = Nif, Desde = DateTime.Today.AddDays(-1), Hasta = DateTime.Today.AddDays(1) };
        var res = VerifactuExportacion.Exportar(filtro, Path.Combine(carpeta, "exportacion"), cfg.datosCentro.nombre_fiscal,
            VerifactuOpciones.Sistema(cfg), unArchivoPorRegistro: true);

        Assert.True(res.CadenaCorrecta, res.ErrorCadena);
        Assert.Equal((3, 2, 1), (res.Registros, res.Altas, res.Anulaciones));
        Assert.True(File.Exists(res.ArchivoCsv));
        // Four CSV lines for three records.
        Assert.Equal(4, File.ReadAllLines(res.ArchivoCsv).Length);
        // Whitespace is preserved because the XML signatures cover the exact text.
        var bloque = XDocument.Load(Path.Combine(carpeta, "exportacion", Assert.Single(res.ArchivosXml)), LoadOptions.PreserveWhitespace);
        var enBloque = bloque.Descendants().Where(e => e.Name.LocalName is "RegistroAlta" or "RegistroAnulacion").ToList();
        Assert.Equal(3, enBloque.Count);
        foreach (var reg in enBloque)
        {
            // Each record is extracted from the block and verified on its own; the signer is the
            // subject of the test certificate.
            var v = FirmaXades.Verificar(FirmaXades.ExtraerRegistro(reg));
            Assert.True(v.Valida, v.Motivo);
            Assert.Equal("CENTRO PRUEBAS", v.Firmante);
        }
        // unArchivoPorRegistro: true also writes one signed file per record, three here.
        Assert.Equal(3, res.ArchivosFirmados.Count);
        Assert.All(res.ArchivosFirmados, f => Assert.True(FirmaXades.Verificar(File.ReadAllText(f)).Valida));

        // Un registro firmado que se toca después ya no verifica.
        string alta = File.ReadAllText(res.ArchivosFirmados.First(f => Path.GetFileName(f).StartsWith("alta_")));
        // The alta of the 100 invoice shows 121.00; editing it to 12.10 breaks its signature.
        Assert.Contains(">121.00<", alta);
        string alterada = alta.Replace(">121.00<", ">12.10<");
        Assert.False(FirmaXades.Verificar(alterada).Valida);
        // Ni vuelto a firmar con un certificado hecho a mano, de una AC que no es de confianza.
        var ajeno = new X509Certificate2(CertificadosPrueba.Crear(Path.Combine(carpeta, "ajeno")).Pfx, Clave, X509KeyStorageFlags.EphemeralKeySet);
        var sinFirma = XElement.Parse(alterada);
        // The old ds:Signature is removed first so the document can be signed again; Firmar then
        // refuses the untrusted certificate.
        sinFirma.Descendants(XName.Get("Signature", FirmaXades.NsDs)).Remove();
        var rehecha = Assert.Throws<InvalidOperationException>(() => FirmaXades.Firmar(sinFirma.ToString(SaveOptions.DisableFormatting), ajeno, DateTimeOffset.Now));
        Assert.Contains("autoridad de confianza", rehecha.Message);
    }

    [Fact]
    public void Eventos_de_inicio_y_cierre_se_encadenan_firmados_y_su_comprobacion_detecta_cambios()
    {
        string carpeta = Entorno.Nuevo();
        var cert = CertificadosPrueba.Crear(Path.Combine(carpeta, "certs"));
        cert.ConfiarEnAc();
        Centro(ConfigVerifactu.ModoNoVerifactu, cert.Pfx);

        // Arranque: inicio y, en segundo plano, la comprobación de las dos cadenas (03 y 05).
        VerifactuUiArranque.Iniciar();
        // Polls at most 300 × 100 ms, about 30 seconds, until the background check's event 05 is
        // signed.
        for (int i = 0; i < 300 && !RegistroEventosService.Listar(Nif).Any(e => e.Tipo == "05" && e.FirmaEstado == "firmado"); i++)
            Thread.Sleep(100);
        VerifactuUiArranque.Cerrar();
        RegistroEventosService.AlArrancar();
        // Going by the expected list, the first call adds 01, while the second, finding no 02
        // since the last start, adds 90 before 01.
        RegistroEventosService.AlArrancar();     // el cierre anterior no quedó registrado

        var ev = RegistroEventosService.Listar(Nif);
        Assert.Equal(new[] { "01", "03", "05", "02", "01", "90", "01" }, ev.Select(e => e.Tipo));
        Assert.Null(ev[0].HuellaAnterior);
        for (int i = 1; i < ev.Count; i++) Assert.Equal(ev[i - 1].Huella, ev[i].HuellaAnterior);
        Assert.All(ev, e => Assert.Equal("firmado", e.FirmaEstado));

        var ok = RegistroEventosService.ComprobarIntegridad(Nif);
        Assert.True(ok.Correcta);
        // All seven events are counted and all seven are signed.
        Assert.Equal((7, 7), (ok.RegistrosEvento, ok.EventosFirmados));

        // Exportación: los eventos firmados del periodo, que verifican, más el resumen (10).
        var ctx = ContextoSistema.Actual();
        var exp = RegistroEventosService.ExportarEventos(ctx, DateTime.Today, DateTime.Today, Path.Combine(carpeta, "eventos"));
        var exportados = XDocument.Load(exp.Archivo, LoadOptions.PreserveWhitespace).Root!.Elements().ToList();
        // Eight exported: the seven listed events plus the summary, none unsigned.
        Assert.Equal((8, 0, 8), (exp.Eventos, exp.SinFirmar, exportados.Count));
        Assert.All(exportados, e => Assert.True(FirmaXades.Verificar(FirmaXades.ExtraerRegistro(e)).Valida));

        // Un evento cambiado en la tabla se detecta y la comprobación lo anota como anomalía (06).
        Ejecutar("UPDATE Eventos_Sistema SET tipo_evento='01' WHERE id=4");
        var mal = RegistroEventosService.ComprobarYRegistrar(ctx);
        Assert.False(mal.Correcta);
        Assert.Equal(4, Assert.Single(mal.AnomaliasEventos).EventoId);
        // The recorded anomaly is appended as the newest event.
        Assert.Equal("06", RegistroEventosService.Listar(Nif)[^1].Tipo);
    }

    [Fact]
    public async Task Envio_a_la_AEAT_deja_aceptados_con_csv_las_altas_y_la_anulacion()
    {
        string carpeta = Entorno.Nuevo();
        var cert = CertificadosPrueba.Crear(Path.Combine(carpeta, "certs"));
        // No ConfiarEnAc here; the certificate is used as the TLS client certificate the
        // substitute demands.
        Centro(ConfigVerifactu.ModoVerifactu, cert.Pfx);
        // using stops the substitute when the test ends.
        using var aeat = SustitutoAeat.Arrancar(cert);
        int cli = NuevoCliente();
        var a = Emitir(cli);
        var b = Emitir(cli, 50m);
        Svc.Anular(a.Id, "Importe equivocado");

        var r = await new VerifactuEnvioService().EnviarPendientesAsync();

        // The failure message joins the service error, the reason for skipping and the
        // substitute's output.
        Assert.True(r.Correctos == 3, r.Error + r.MotivoOmitido + aeat.Salida);
        // All three pending records go in a single call, which is why they share one CSV.
        Assert.Equal((1, 0, 0), (r.Llamadas, r.Rechazados, r.Pendientes));
        var regs = Registros();
        Assert.All(regs, x => Assert.Equal("correcto", x.Estado));
        Assert.StartsWith("A-", regs[0].Csv);
        Assert.All(regs, x => Assert.Equal(regs[0].Csv, x.Csv));
        Assert.Equal("correcto", Svc.Repositorio.Obtener(b.Id)!.EstadoAeat);
        var envio = Assert.Single(new RegistrosVerifactuRepository().UltimosEnvios());
        // The response asked for a 60-second wait, the gap the next test must let pass before
        // sending again.
        Assert.Equal(("Correcto", regs[0].Csv, 60), (envio.Resultado, envio.Csv, envio.TiempoEspera));

        // La consulta del mes devuelve lo que consta en la AEAT: la anulada y la vigente.
        var consta = await new VerifactuEnvioService().ConsultarAsync(DateTime.Today.Year, DateTime.Today.Month);
        Assert.Equal(new[] { (a.NumeroCompleto, "Anulada"), (b.NumeroCompleto, "Correcta") },
            consta.Select(x => (x.NumSerie, x.Estado)).OrderBy(x => x.NumSerie));
    }

    [Fact]
    public async Task Un_registro_rechazado_muestra_su_error_y_se_subsana()
    {
        string carpeta = Entorno.Nuevo();
        var cert = CertificadosPrueba.Crear(Path.Combine(carpeta, "certs"));
        Centro(ConfigVerifactu.ModoVerifactu, cert.Pfx);
        using var aeat = SustitutoAeat.Arrancar(cert);
        var reloj = DateTime.Now;
        // The lambda captures reloj, so reassigning it later moves the service's clock forward.
        var servicio = new VerifactuEnvioService(ahora: () => reloj);
        Emitir(NuevoCliente());
        var c = Emitir(NuevoCliente("12345678A"));          // letra del NIF equivocada

        var r = await servicio.EnviarPendientesAsync();

        Assert.True((r.Correctos, r.Rechazados) == (1, 1), r.Error + r.MotivoOmitido + aeat.Salida);
        // The substitute rejects the wrong NIF with code 1116, and the error text includes that
        // NIF.
        Assert.Contains("[1116]", Assert.Single(r.MensajesRechazo));
        var rechazado = new RegistrosVerifactuRepository().Listar(new[] { "rechazado" }).Single();
        Assert.Equal((c.NumeroCompleto, "1116"), (rechazado.Factura, rechazado.Codigo));
        Assert.Contains("12345678A", rechazado.Error);
        Assert.Equal(1, new RegistrosVerifactuRepository().Contar(Nif).Rechazados);

        // Subsanación con el NIF bien escrito: alta nueva que sustituye a la rechazada.
        int nuevo = VerifactuSubsanacion.Subsanar(rechazado.Id, "Ana López", "12345678Z");
        Assert.Contains("Subsanacion=S", new RegistrosVerifactuRepository().Listar().Single(x => x.Id == nuevo).Marcas);
        // Antes de que pase la espera que pidió la AEAT no se envía; después, sí.
        Assert.Equal(0, (await servicio.EnviarPendientesAsync()).Llamadas);
        // 61 seconds is just past the 60 seconds the AEAT asked for.
        reloj = reloj.AddSeconds(61);
        r = await servicio.EnviarPendientesAsync();

        Assert.True(r.Correctos == 1, r.Error + r.MotivoOmitido + aeat.Salida);
        var regs = Registros();
        Assert.Equal(("correcto", "12345678Z"), (regs.Single(x => x.Id == nuevo).Estado, VerifactuSubsanacion.DestinatarioDe(nuevo).Nif));
        Assert.NotNull(regs.Single(x => x.Id == nuevo).Csv);
        // The rejected record now points to its replacement, and it no longer counts as rejected.
        Assert.Equal(nuevo, new RegistrosVerifactuRepository().Listar().Single(x => x.Id == rechazado.Id).SustituidoPor);
        Assert.Equal(0, new RegistrosVerifactuRepository().Contar(Nif).Rechazados);
        Assert.Equal("correcto", Svc.Repositorio.Obtener(c.Id)!.EstadoAeat);
    }
}

/// <summary>
/// Sustituto de la AEAT (stubs/AeatVerifactu/servidor_aeat.py) para esta prueba, con certificado de
/// cliente obligatorio de la AC de la prueba (ver <see cref="SustitutoTls"/>).
/// </summary>
static class SustitutoAeat
{
    /// <summary>
    /// Passes the test CA's path as --ca so the script only accepts client certificates issued by
    /// it.
    /// </summary>
    public static SustitutoTls Arrancar(CertificadosPrueba cert)
        => SustitutoTls.Arrancar(cert, "AeatVerifactu/servidor_aeat.py", $"--ca \"{cert.Ac}\"");
}
