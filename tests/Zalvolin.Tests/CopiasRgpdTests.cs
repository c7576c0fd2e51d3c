/*
 * Tests backups and personal-data handling by calling the application's services directly and
 * checking the results on disk, in the client repository, or in a status-bar label. Each test
 * first calls Entorno.Nuevo and creates clients through NuevoCliente. It then drives one area:
 * BackupService for local copies and retention, CopiasAutomaticas for the daily copy,
 * CopiaNubeService for encrypted remote copies, RgpdService for rights requests, consents and
 * anonymization, or AvisoSolicitudesRgpd for the status-bar notice. Hoy and Frase are shared by
 * every test.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Copias;
using Zalvolin.Views;

namespace Zalvolin.Tests;

/// <summary>
/// Copias de seguridad (locales, automáticas, retención y nube cifrada) y protección de datos
/// (solicitudes de derechos, consentimientos, anonimización y el aviso de solicitudes).
/// </summary>
public class CopiasRgpdTests
{
    /// <summary>
    /// Captured once when the class is first used, so every test compares against the same day even
    /// though some calls inside the services read the clock themselves.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;
    private const string Frase = "caballo grapa bateria correcta";

    private static int NuevoCliente(string nombre, DateTime? nacimiento = null) =>
        new ClientesService().Crear(new Cliente
        {
            Codigo = "C" + Guid.NewGuid().ToString("N").Substring(0, 6), Nif = "12345678Z", Nombre = nombre, Apellidos = "García López",
            Email = nombre.ToLowerInvariant() + "@example.com", Telefono1 = "600111222", Direccion = "Calle Mayor 1",
            FechaNacimiento = nacimiento, FechaAlta = Hoy, FormaPago = "efectivo"
        });

    /// <summary>
    /// The Any with exact equality counts only clients whose Nombre matches the argument, whatever
    /// else Filtrar returns for that text.
    /// </summary>
    private static bool Existe(string nombre) => ClienteRepository.Filtrar(nombre, null, null).Any(c => c.Nombre == nombre);

    /// <summary>Renombra una copia como si se hubiera hecho <paramref name="dias"/> días antes.</summary>
    private static string Envejecer(string ruta, int dias, TipoCopia tipo)
    {
        // Keeps the file in its folder but gives it the name NombreCopia.Nuevo builds for a moment
        // dias days ago. The contents are unchanged; only the name reports an older date with the
        // same type.
        var nueva = Path.Combine(Path.GetDirectoryName(ruta)!, NombreCopia.Nuevo(DateTime.Now.AddDays(-dias), tipo));
        File.Move(ruta, nueva);
        return nueva;
    }

    [Fact]
    public void Copia_local_se_hace_verifica_restaura_y_borra()
    {
        // The folder returned here is used later to hold a plain file standing in for a chosen
        // backup folder.
        var dir = Entorno.Nuevo();
        NuevoCliente("Ana");

        // With no options, the copy goes to the default folder, is verified on creation and
        // carries no notice.
        var copia = BackupService.Crear(TipoCopia.Manual);
        Assert.True(copia.Verificada);
        Assert.Null(copia.Aviso);
        Assert.Equal(BackupService.CarpetaPorDefecto, Path.GetDirectoryName(copia.Ruta));
        // Single also checks that this first copy is the only one listed in the folder.
        var listada = BackupService.Listar(BackupService.Carpeta).Single();
        Assert.Equal(EstadoCopia.Verificada, listada.Estado);
        Assert.Equal(TipoCopia.Manual, listada.Tipo);
        Assert.True(BackupService.Verificar(copia.Ruta).Correcta);
        Assert.NotNull(BackupService.UltimaCopiaCorrecta());

        // Lo escrito después de la copia desaparece al restaurarla; lo de antes se guarda en la previa.
        NuevoCliente("Bea");
        // Bea was added after the copy. Restoring removes her, and the returned "previa" copy
        // keeps the state from just before the restore.
        var previa = BackupService.Restaurar(copia.Ruta);
        Assert.True(File.Exists(previa));
        Assert.Equal(TipoCopia.Previa, NombreCopia.Tipo(previa));
        Assert.True(Existe("Ana"));
        Assert.False(Existe("Bea"));

        // Una copia dañada no se da por buena ni se restaura.
        var danada = Path.Combine(BackupService.Carpeta, NombreCopia.Nuevo(Hoy.AddDays(-1), TipoCopia.Manual));
        File.WriteAllText(danada, "esto no es un zip");
        Assert.False(BackupService.Verificar(danada).Correcta);
        Assert.Equal(EstadoCopia.Danada, BackupService.Listar(BackupService.Carpeta).Single(c => c.Ruta == danada).Estado);
        // The refused restore leaves the live data untouched, which the check on Ana confirms.
        Assert.Throws<ReglaNegocioException>(() => BackupService.Restaurar(danada));
        Assert.True(Existe("Ana"));

        // Borrar: solo copias, nunca la base de datos en uso.
        BackupService.Borrar(copia.Ruta);
        Assert.DoesNotContain(BackupService.Listar(BackupService.Carpeta), c => c.Ruta == copia.Ruta);
        // Borrar refuses the database in use, and the file is still there afterwards.
        Assert.Throws<ReglaNegocioException>(() => BackupService.Borrar(Db.RutaBaseDatos!));
        Assert.True(File.Exists(Db.RutaBaseDatos));

        // Una carpeta elegida que no se puede usar: la copia va a la de por defecto, con aviso.
        var archivo = Path.Combine(dir, "no-es-carpeta");
        File.WriteAllText(archivo, "x");
        // The chosen folder is really a file, so Crear writes to the default folder and puts the
        // rejected path in Aviso.
        var desviada = BackupService.Crear(TipoCopia.Manual, new OpcionesCopias { carpeta = archivo });
        Assert.Equal(BackupService.CarpetaPorDefecto, Path.GetDirectoryName(desviada.Ruta));
        Assert.Contains(archivo, desviada.Aviso);
    }

    [Fact]
    public async Task Copia_diaria_automatica_se_hace_una_vez_al_dia_y_quita_el_aviso()
    {
        Entorno.Nuevo();
        NuevoCliente("Ana");
        // With no copy yet, the day count is null, and TextoAviso with null gives the "no copy"
        // text whatever the warning threshold is.
        Assert.Null(CopiasAutomaticas.DiasDesdeUltimaCopia(DateTime.Now));
        Assert.Equal("⚠ No hay ninguna copia de seguridad", CopiasAutomaticas.TextoAviso(null, new OpcionesCopias().aviso_dias));
        // CopiaDiariaSiToca does nothing and returns null when the daily copy is turned off.
        Assert.Null(BackupService.CopiaDiariaSiToca(new OpcionesCopias { automatica_diaria = false }));

        // The first run of the day makes a local copy of type Automatica. No cloud is set up, so
        // SubidaNube and ErrorNube both stay null, meaning no upload and no error.
        var primera = await CopiasAutomaticas.EjecutarDiariaAsync();
        Assert.NotNull(primera.Local);
        Assert.Equal(TipoCopia.Automatica, NombreCopia.Tipo(primera.Local!.Ruta));
        Assert.Null(primera.SubidaNube);   // sin la nube contratada no se sube nada, y no es error
        Assert.Null(primera.ErrorNube);

        // A second run on the same day makes no new copy; the listing still holds just one, dated
        // today (0 days).
        var segunda = await CopiasAutomaticas.EjecutarDiariaAsync();
        Assert.Null(segunda.Local);
        Assert.Single(BackupService.Listar(BackupService.Carpeta));
        Assert.Equal(0, CopiasAutomaticas.DiasDesdeUltimaCopia(DateTime.Now));
        // Below the threshold (0 against 3) no text is returned; above it (4 against 3) the text
        // gives the day count.
        Assert.Null(CopiasAutomaticas.TextoAviso(0, 3));
        Assert.Equal("⚠ Última copia de seguridad hace 4 días", CopiasAutomaticas.TextoAviso(4, 3));
    }

    [Fact]
    public void Retencion_borra_las_copias_manuales_sobrantes_al_crear_otra()
    {
        var dir = Entorno.Nuevo();
        var carpeta = Path.Combine(dir, "copias");
        // The retention options keep two days of copies and no weekly or monthly ones. The setup
        // copies use sinRetencion with 100 days, so making them does not prune the earlier ones.
        var opciones = new OpcionesCopias { conservar_diarias = 2, conservar_semanales = 0, conservar_mensuales = 0 };
        var sinRetencion = new OpcionesCopias { conservar_diarias = 100 };
        // Each setup copy is created in the test folder and then renamed to dias days in the past.
        string Vieja(int dias, TipoCopia tipo) => Envejecer(BackupService.Crear(tipo, sinRetencion, carpeta).Ruta, dias, tipo);
        var hace10 = Vieja(10, TipoCopia.Manual);
        var hace2 = Vieja(2, TipoCopia.Cierre);
        var ayer = Vieja(1, TipoCopia.Manual);
        var automatica = Vieja(20, TipoCopia.Automatica);
        Assert.Equal(4, BackupService.Listar(carpeta).Count);

        // Creating this copy with the two-day options starts the retention pass over the folder.
        var nueva = BackupService.Crear(TipoCopia.Manual, opciones, carpeta);

        // Dos días con copia: hoy (la nueva) y ayer; la automática no entra en la retención.
        var quedan = BackupService.Listar(carpeta).Select(c => c.Ruta).ToList();
        // Worked case: the copies that count are dated today (nueva), 1 day ago (ayer, Manual), 2
        // days ago (hace2, Cierre) and 10 days ago (hace10). Keeping two days leaves today and
        // yesterday, so the Cierre copy is pruned too. The Automatica copy from 20 days ago is
        // left alone.
        Assert.Equal(new[] { nueva.Ruta, ayer, automatica }.OrderBy(r => r), quedan.OrderBy(r => r));
        Assert.False(File.Exists(hace10));
        Assert.False(File.Exists(hace2));
    }

    [Fact]
    public async Task Copia_en_la_nube_cifrada_sube_y_se_restaura_solo_con_su_frase()
    {
        var dir = Entorno.Nuevo();
        NuevoCliente("Ana");
        var o = new OpcionesCopias { nube_activa = true };
        // A rejected passphrase leaves the options unchanged: no salt is stored.
        Assert.Throws<ReglaNegocioException>(() => CopiaNubeService.EstablecerFrase(o, "corta"));
        Assert.Null(o.nube_sal);
        CopiaNubeService.EstablecerFrase(o, Frase, 1000);
        CopiaNubeService.EstablecerToken(o, "token-de-prueba");
        // El servicio de Zalvolin Cloud es de pago: la demo no lo tiene.
        Assert.False(CopiaNubeService.Lista(o));
        Assert.Throws<ReglaNegocioException>(() => CopiaNubeService.CrearDestino(o));

        var nube = new CopiaNubeService(new DestinoCarpetaLocal(Path.Combine(dir, "nas")));
        var local = BackupService.Crear(TipoCopia.Manual).Ruta;
        var nombre = await nube.SubirAsync(local, o);
        // The uploaded name is the local copy's name without its extension, plus ".cgnube".
        Assert.Equal(Path.GetFileNameWithoutExtension(local) + ".cgnube", nombre);
        Assert.Equal(nombre, (await nube.ListarAsync()).Single().Nombre);
        // The stored file starts with the ASCII bytes "CGNB", so what was uploaded is not the
        // plain zip.
        Assert.Equal("CGNB", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dir, "nas", nombre)), 0, 4));
        // Default options report an upload as due; o, which has just uploaded, does not.
        Assert.True(CopiaNubeService.TocaSubir(new OpcionesCopias(), DateTime.Now));
        Assert.False(CopiaNubeService.TocaSubir(o, DateTime.Now));

        // En otro equipo (sin la clave guardada) hace falta la frase; una frase equivocada no vale
        // y no deja un .zip a medias.
        var zip = Path.Combine(dir, "bajada.zip");
        var otroEquipo = new OpcionesCopias();
        // Options with no saved key and no passphrase cannot supply a key, so the download stops
        // with FraseNecesariaException.
        await Assert.ThrowsAsync<CopiaNubeService.FraseNecesariaException>(() => nube.DescargarAsync(nombre, zip, CopiaNubeService.ProveedorClave(otroEquipo)));
        // A wrong passphrase fails decryption with a message that mentions the passphrase, and no
        // partial zip is left behind.
        var mal = await Assert.ThrowsAsync<CifradoCopias.CopiaCifradaException>(() => nube.DescargarAsync(nombre, zip, CopiaNubeService.ProveedorClave(otroEquipo, "otra frase cualquiera")));
        Assert.Contains("frase", mal.Message);
        Assert.False(File.Exists(zip));

        NuevoCliente("Bea");
        // The right passphrase gives a zip that verifies, and restoring it removes Bea, who was
        // added after the upload.
        await nube.DescargarAsync(nombre, zip, CopiaNubeService.ProveedorClave(otroEquipo, Frase));
        Assert.True(BackupService.Verificar(zip).Correcta);
        BackupService.Restaurar(zip);
        Assert.True(Existe("Ana"));
        Assert.False(Existe("Bea"));

        // Con la clave guardada del propio negocio no hace falta escribir la frase.
        File.Delete(zip);
        // o kept the key from EstablecerFrase, so no passphrase is needed.
        await nube.DescargarAsync(nombre, zip, CopiaNubeService.ProveedorClave(o));
        Assert.True(BackupService.Verificar(zip).Correcta);
    }

    [Fact]
    public async Task Copia_en_Zalvolin_Cloud_sube_por_trozos_al_sustituto_y_se_restaura_con_su_frase()
    {
        var dir = Entorno.Nuevo();
        NuevoCliente("Ana");
        var o = new OpcionesCopias { nube_activa = true };
        CopiaNubeService.EstablecerFrase(o, Frase, 1000);
        CopiaNubeService.EstablecerToken(o, "token-de-prueba");
        // Sustituto de la nube (stubs/CopiaNube/servidor_nube.py) en el host de la dirección de
        // ZalvolinCloudDestino. La demo no tiene el servicio (CrearDestino lo niega): el destino se
        // da a mano, con un identificador de licencia de prueba y el token de las opciones.
        var cert = CertificadosPrueba.Crear(Path.Combine(dir, "certs"), "zalvolin.example");
        using var servidor = SustitutoTls.Arrancar(cert, "CopiaNube/servidor_nube.py",
            $"--carpeta \"{Path.Combine(dir, "nube")}\" --token token-de-prueba --licencia lic-pruebas");
        // The token is read back with SecretoProtegido.Desproteger from what EstablecerToken
        // stored. A chunk size of 8192 makes a normal copy need several chunks.
        using var destino = new ZalvolinCloudDestino("lic-pruebas", SecretoProtegido.Desproteger(o.nube_token)!, tamanoTrozo: 8192);
        var nube = new CopiaNubeService(destino);

        var local = BackupService.Crear(TipoCopia.Manual).Ruta;
        var nombre = await nube.SubirAsync(local, o);
        var copia = Assert.Single(await nube.ListarAsync());
        Assert.Equal(nombre, copia.Nombre);
        // A size over 8192 proves the upload went in more than one chunk. The server's output is
        // added to the failure message.
        Assert.True(copia.Tamano > 8192, "una copia de un solo trozo" + servidor.Salida);

        // Una frase equivocada no descifra ni deja un .zip; con la buena se restaura.
        var zip = Path.Combine(dir, "bajada.zip");
        // Fresh options hold no saved key, so only the passphrase decides whether decryption
        // works.
        var mal = await Assert.ThrowsAsync<CifradoCopias.CopiaCifradaException>(() => nube.DescargarAsync(nombre, zip, CopiaNubeService.ProveedorClave(new OpcionesCopias(), "otra frase cualquiera")));
        Assert.Contains("frase", mal.Message);
        Assert.False(File.Exists(zip));
        NuevoCliente("Bea");
        await nube.DescargarAsync(nombre, zip, CopiaNubeService.ProveedorClave(new OpcionesCopias(), Frase));
        BackupService.Restaurar(zip);
        Assert.True(Existe("Ana"));
        Assert.False(Existe("Bea"));

        // Un token que el servicio no reconoce se rechaza con su mensaje; una copia borrada ya no está.
        using (var otroToken = new ZalvolinCloudDestino("lic-pruebas", "token-caducado"))
        {
            var ex = await Assert.ThrowsAsync<ReglaNegocioException>(() => new CopiaNubeService(otroToken).ListarAsync());
            Assert.StartsWith("El token del servicio de copia en la nube no es válido", ex.Message);
        }
        await nube.BorrarAsync(nombre);
        Assert.Empty(await nube.ListarAsync());
        // After the delete, downloading the same name fails with the message MensajeError builds
        // for a 404 "no_existe" reply.
        var noEsta = await Assert.ThrowsAsync<ReglaNegocioException>(() => nube.DescargarAsync(nombre, zip + "2", CopiaNubeService.ProveedorClave(o)));
        Assert.StartsWith(ZalvolinCloudDestino.MensajeError(404, "no_existe", null), noEsta.Message);
    }

    [Fact]
    public void Solicitud_de_derechos_se_registra_se_prorroga_y_se_responde()
    {
        Entorno.Nuevo();
        int cli = NuevoCliente("Ana");
        var rgpd = new RgpdService();
        var hace10 = Hoy.AddDays(-10);
        // A request dated in the future is rejected.
        Assert.Throws<ReglaNegocioException>(() => rgpd.RegistrarSolicitud(new SolicitudDerecho { ClienteId = cli, Solicitante = "Ana", Tipo = TipoDerecho.Acceso, FechaSolicitud = Hoy.AddDays(1) }));

        int id = rgpd.RegistrarSolicitud(new SolicitudDerecho { ClienteId = cli, Solicitante = "Ana García", Tipo = TipoDerecho.Acceso, FechaSolicitud = hace10, Medio = "email" });
        var s = rgpd.Solicitud(id);
        Assert.Equal(EstadoSolicitud.Pendiente, s.Estado);
        // The deadline is one month after the request date; 10 days in, the request is still
        // within it.
        Assert.Equal(hace10.AddMonths(1), s.FechaLimite);
        Assert.Equal(PlazoSolicitud.EnPlazo, RgpdService.Plazo(s, Hoy));

        // Extending needs a non-blank reason.
        Assert.Throws<ReglaNegocioException>(() => rgpd.Prorrogar(id, " "));
        rgpd.Prorrogar(id, "Volumen de datos");
        s = rgpd.Solicitud(id);
        Assert.True(s.Prorrogada);
        // Extending moves the deadline to three months after the request date and records the
        // reason in Detalle. Only one extension is allowed.
        Assert.Equal(hace10.AddMonths(3), s.FechaLimite);
        Assert.Contains("Volumen de datos", s.Detalle);
        Assert.Throws<ReglaNegocioException>(() => rgpd.Prorrogar(id, "otra vez"));

        // Answering is refused without a reason for a denial, and with a date before the request
        // date.
        Assert.Throws<ReglaNegocioException>(() => rgpd.Responder(id, false, ""));       // denegar exige motivo
        Assert.Throws<ReglaNegocioException>(() => rgpd.Responder(id, true, "ok", hace10.AddDays(-1)));
        // With no date given, the answer is dated today, the request becomes Atendida and leaves
        // the pending list.
        rgpd.Responder(id, true, "Enviada copia de sus datos");
        s = rgpd.Solicitud(id);
        Assert.Equal(EstadoSolicitud.Atendida, s.Estado);
        Assert.Equal(Hoy, s.FechaRespuesta);
        Assert.Equal(PlazoSolicitud.Respondida, RgpdService.Plazo(s, Hoy));
        Assert.Empty(rgpd.Solicitudes(soloPendientes: true));
        Assert.Throws<ReglaNegocioException>(() => rgpd.Prorrogar(id, "tarde"));

        // Pasado el primer mes ya no se puede prorrogar.
        int vencida = rgpd.RegistrarSolicitud(new SolicitudDerecho { Solicitante = "Luis", Tipo = TipoDerecho.Supresion, FechaSolicitud = Hoy.AddDays(-40) });
        Assert.Equal(PlazoSolicitud.Vencida, RgpdService.Plazo(rgpd.Solicitud(vencida), Hoy));
        Assert.Throws<ReglaNegocioException>(() => rgpd.Prorrogar(vencida, "tarde"));
    }

    [Fact]
    public void Consentimiento_se_registra_y_se_revoca()
    {
        Entorno.Nuevo();
        int cli = NuevoCliente("Ana", Hoy.AddYears(-30));
        var rgpd = new RgpdService();
        // Picks the Imagen entry from the client's consent summary.
        EstadoConsentimiento Estado() => rgpd.Situacion(cli).Single(x => x.Tipo == TipoConsentimiento.Imagen).Estado;
        Assert.Equal(EstadoConsentimiento.NoConsta, Estado());

        // A paper consent dated 5 days ago makes the state Otorgado. A later revocation makes it
        // Revocado and adds a new history entry.
        rgpd.Registrar(cli, TipoConsentimiento.Imagen, true, MedioConsentimiento.Papel, Hoy.AddDays(-5));
        Assert.Equal(EstadoConsentimiento.Otorgado, Estado());
        rgpd.Registrar(cli, TipoConsentimiento.Imagen, false, MedioConsentimiento.Digital, notas: "Lo pide por email");
        Assert.Equal(EstadoConsentimiento.Revocado, Estado());
        var historial = rgpd.Historial(cli);
        // The history lists newest first: the revocation, then the grant, which carries a Version.
        Assert.Equal(new[] { false, true }, historial.Select(h => h.Otorgado));
        Assert.NotNull(historial[1].Version);

        // Unknown consent types, unknown media and future dates are all rejected.
        Assert.Throws<ReglaNegocioException>(() => rgpd.Registrar(cli, "inventado", true, MedioConsentimiento.Papel));
        Assert.Throws<ReglaNegocioException>(() => rgpd.Registrar(cli, TipoConsentimiento.Imagen, true, "paloma"));
        Assert.Throws<ReglaNegocioException>(() => rgpd.Registrar(cli, TipoConsentimiento.Imagen, true, MedioConsentimiento.Papel, Hoy.AddDays(1)));
        // Un menor de 14 años no consiente por sí mismo: lo firma su tutor.
        int nino = NuevoCliente("Leo", Hoy.AddYears(-10));
        Assert.Throws<ReglaNegocioException>(() => rgpd.Registrar(nino, TipoConsentimiento.Imagen, true, MedioConsentimiento.Papel));
        rgpd.GuardarTutor(new TutorCliente { ClienteId = nino, Nombre = "Marta Ruiz", Nif = "87654321X", Relacion = "madre" });
        rgpd.Registrar(nino, TipoConsentimiento.Imagen, true, MedioConsentimiento.Papel);
        Assert.Equal("Marta Ruiz", rgpd.Historial(nino).Single().Firmante);
    }

    [Fact]
    public void Anonimizar_borra_los_datos_personales_y_conserva_las_facturas()
    {
        Entorno.Nuevo();
        int cli = NuevoCliente("Ana", Hoy.AddYears(-30));
        var fact = new FacturacionService();
        // Ana gets one issued invoice with a single line, which anonymization must keep.
        var borrador = fact.NuevoBorrador(cli);
        borrador.Lineas.Add(new FacturaLinea { Concepto = "Cuota", Cantidad = 1, PrecioUnitario = 30m, TipoIva = 21m });
        var factura = fact.Emitir(borrador, Hoy);
        var rgpd = new RgpdService();
        rgpd.Registrar(cli, TipoConsentimiento.Imagen, true, MedioConsentimiento.Papel, notas: "Firmado en recepción");
        int supresion = rgpd.RegistrarSolicitud(new SolicitudDerecho { ClienteId = cli, Solicitante = "Ana", Tipo = TipoDerecho.Supresion, FechaSolicitud = Hoy });

        // Un borrador pendiente impide anonimizar.
        int otro = NuevoCliente("Bea");
        var b2 = fact.NuevoBorrador(otro);
        b2.Lineas.Add(new FacturaLinea { Concepto = "Cuota", Cantidad = 1, PrecioUnitario = 30m, TipoIva = 21m });
        // Bea's saved, unissued draft blocks her anonymization, and her name is left as it was.
        fact.Guardar(b2);
        Assert.Throws<ReglaNegocioException>(() => rgpd.Anonimizar(otro));
        Assert.Equal("Bea", ClienteRepository.GetById(otro).Nombre);

        // The preview counts Ana's one issued invoice before anything changes.
        Assert.Equal(1, rgpd.PreverAnonimizacion(cli).FacturasEmitidas);
        var r = rgpd.Anonimizar(cli);
        Assert.True(r.DadoDeBaja);
        Assert.Equal(1, r.SolicitudesAtendidas);

        var c = ClienteRepository.GetById(cli);
        Assert.Equal(RgpdService.NombreAnonimizado, c.Nombre);
        // The personal fields end up empty or null, and the client is made inactive.
        Assert.All(new[] { c.Nif, c.Email, c.Telefono1, c.Direccion }, d => Assert.True(string.IsNullOrEmpty(d)));
        Assert.Null(c.FechaNacimiento);
        Assert.False(c.Activo);
        Assert.True(rgpd.EstaAnonimizado(cli));
        Assert.True(string.IsNullOrEmpty(rgpd.Historial(cli).Single().Notas));
        Assert.Equal(EstadoSolicitud.Atendida, rgpd.Solicitud(supresion).Estado);

        // Las facturas emitidas se conservan (obligación legal).
        var guardada = new FacturasRepository().Obtener(factura.Id)!;
        Assert.Equal(EstadoFactura.Emitida, guardada.Estado);
        Assert.Equal(factura.NumeroCompleto, guardada.NumeroCompleto);
        Assert.Equal(factura.Total, guardada.Total);

        // Once anonymized, the client cannot be anonymized again or given new consents.
        Assert.Throws<ReglaNegocioException>(() => rgpd.Anonimizar(cli));
        Assert.Throws<ReglaNegocioException>(() => rgpd.Registrar(cli, TipoConsentimiento.Imagen, true, MedioConsentimiento.Papel));
    }

    [Fact]
    public void Aviso_de_solicitudes_cuenta_las_vencidas_y_las_por_vencer()
    {
        Entorno.Nuevo();
        var rgpd = new RgpdService();
        // Reading Handle creates the form's window before Instalar runs against it.
        using var principal = new Form();
        var tira = new StatusStrip();
        principal.Controls.Add(tira);
        _ = principal.Handle;

        // Sin el kit RGPD contratado (la demo no lo trae) no hay aviso.
        AvisoSolicitudesRgpd.Instalar(principal);
        Assert.Empty(tira.Items);

        // The forced flag is reset in finally so it does not carry over to other tests, and the
        // form is closed there too.
        RgpdService.ForzarContratadoParaPruebas(true);
        try
        {
            AvisoSolicitudesRgpd.Instalar(principal);
            var aviso = tira.Items.OfType<ToolStripStatusLabel>().Single();
            // The label is installed but hidden while there is nothing to report.
            Assert.False(aviso.Available);

            // Filed 40 days ago, Luis's request is overdue and Eva's, from 25 days ago, is close
            // to its deadline. The text shows one of each, so Sara's request from today falls in
            // neither count.
            int vencida = rgpd.RegistrarSolicitud(new SolicitudDerecho { Solicitante = "Luis", Tipo = TipoDerecho.Acceso, FechaSolicitud = Hoy.AddDays(-40) });
            rgpd.RegistrarSolicitud(new SolicitudDerecho { Solicitante = "Eva", Tipo = TipoDerecho.Oposicion, FechaSolicitud = Hoy.AddDays(-25) });
            rgpd.RegistrarSolicitud(new SolicitudDerecho { Solicitante = "Sara", Tipo = TipoDerecho.Rectificacion, FechaSolicitud = Hoy });
            AvisoSolicitudesRgpd.Refrescar();
            Assert.True(aviso.Available);
            Assert.Equal("RGPD: 1 vencida(s) · 1 por vencer", aviso.Text);
            // The tooltip names the requester behind the overdue count.
            Assert.Contains("Luis", aviso.ToolTipText);

            // Answering the overdue request, even with a denial, drops the overdue part of the
            // text.
            rgpd.Responder(vencida, false, "No se acredita la identidad");
            AvisoSolicitudesRgpd.Refrescar();
            Assert.Equal("RGPD: 1 por vencer", aviso.Text);
        }
        finally
        {
            RgpdService.ForzarContratadoParaPruebas(null);
            principal.Close();
        }
    }
}
