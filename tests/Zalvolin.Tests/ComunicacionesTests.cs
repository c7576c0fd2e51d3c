/*
 * Tests the outbound messaging services end to end: the SMTP test message, batch email,
 * single-client email and SMS, invoice delivery and appointment reminders. Email tests start a
 * local SMTP sink on a free loopback port and save that port into the configuration through a
 * helper, so services that load the configuration reach the sink. SMS tests use the simulated
 * provider or a fake HTTP handler that returns fixed gateway replies. Each test calls
 * Entorno.Nuevo first, then creates its clients, and after sending checks both what was received
 * and what was recorded in the client's communications history.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Sms;

namespace Zalvolin.Tests;

/// <summary>Correo de prueba por SMTP, envío en lote por email y SMS con el proveedor simulado.</summary>
public class ComunicacionesTests
{
    /// <summary>
    /// Servidor SMTP mínimo en 127.0.0.1 que guarda cada mensaje. Rechaza (550) los destinatarios
    /// que empiezan por «rechazo».
    /// </summary>
    sealed class SumideroSmtp : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; Puerto reads the chosen one from
        /// LocalEndpoint, so it is only meaningful after Start in the constructor.
        /// </summary>
        readonly TcpListener _escucha = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Written by the listener thread and read by the test thread; adds are done under a lock
        /// on the list itself.
        /// </summary>
        public List<(List<string> Para, MimeMessage Mensaje)> Recibidos { get; } = new();
        public int Puerto => ((IPEndPoint)_escucha.LocalEndpoint).Port;

        public SumideroSmtp()
        {
            // The listener must be started before the constructor returns so that Puerto is valid
            // and clients can connect straight away.
            _escucha.Start();
            new Thread(() =>
            {
                // Sessions are served one at a time on a background thread, so the thread does not
                // keep the test process alive. The loop only ends when AcceptTcpClient throws,
                // which happens once Dispose stops the listener.
                try { while (true) using (var c = _escucha.AcceptTcpClient()) Sesion(c.GetStream()); }
                catch (Exception) { }   // al parar la escucha
            }) { IsBackground = true }.Start();
        }

        void Sesion(Stream s)
        {
            var r = new StreamReader(s, Encoding.UTF8);
            // SMTP replies must end in CRLF, and the encoding omits the byte order mark, which
            // would otherwise be written in front of the 220 greeting. AutoFlush sends each reply
            // at once; without it the client would wait for the server indefinitely.
            var w = new StreamWriter(s, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            w.WriteLine("220 sumidero");
            // Accepted recipients accumulate here until DATA, then move with the parsed message
            // into Recibidos, and a fresh list starts the next message.
            var para = new List<string>();
            for (string? l; (l = r.ReadLine()) != null;)
            {
                // The verb is the first four characters in upper case; shorter lines are compared
                // whole, so a bare short command still falls through to the 250 reply.
                string orden = l.Length < 4 ? l.ToUpperInvariant() : l.Substring(0, 4).ToUpperInvariant();
                if (orden == "QUIT") { w.WriteLine("221 adios"); return; }
                if (orden == "RCPT")
                {
                    // Takes everything after the first '<' and drops the trailing '>', leaving the
                    // bare address of a RCPT TO line.
                    string dir = l.Substring(l.IndexOf('<') + 1).TrimEnd('>');
                    // A rejected recipient gets 550 instead of 250; continue skips the shared 250
                    // reply below and leaves the address out of the recipient list.
                    if (dir.StartsWith("rechazo")) { w.WriteLine("550 buzon inexistente"); continue; }
                    para.Add(dir);
                }
                if (orden == "DATA")
                {
                    w.WriteLine("354 adelante");
                    var datos = new StringBuilder();
                    while ((l = r.ReadLine()) != null && l != ".") datos.Append(l.StartsWith(".") ? l.Substring(1) : l).Append("\r\n");
                    // MimeKit parses the collected text, so the tests can check headers, body and
                    // attachments.
                    lock (Recibidos) Recibidos.Add((para, MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(datos.ToString())))));
                    para = new List<string>();
                }
                // Every other command (greeting, MAIL, an accepted RCPT and the end of DATA) gets
                // a single 250 reply.
                w.WriteLine("250 ok");
            }
        }

        public void Dispose() => _escucha.Stop();
    }

    /// <summary>El correo saliente apuntando al sumidero, guardado como lo guarda frmSmtp.</summary>
    static ConfiguracionApp Smtp(int puerto)
    {
        // The configuration is saved, not just returned, because the batch, invoice and reminder
        // tests never pass it on and rely on the services reading it again.
        var cfg = ConfigManager.Cargar();
        cfg.config.smtp_server = "127.0.0.1";
        cfg.config.smtp_port = puerto;
        cfg.config.smtp_ssl = (int)SmtpSeguridad.Oportunista;
        cfg.config.smtp_remitente = "recepcion@academia-sol.es";
        cfg.config.smtp_connection_timeout = 5;
        cfg.datosCentro ??= new DatosCentro();
        cfg.datosCentro.nombre_comercial = "Academia Sol";
        ConfigManager.Guardar(cfg);
        return cfg;
    }

    /// <summary>
    /// Consent is recorded only when comercial is not null; passing null leaves it unrecorded,
    /// which the batch test expects to be excluded as ComercialNoConsta.
    /// </summary>
    static int Cliente(string nombre, string? email, bool? comercial, string? telefono = null)
    {
        int id = new ClientesService().Crear(new Cliente { Nombre = nombre, Apellidos = "García", Email = email, Telefono1 = telefono, Activo = true });
        if (comercial != null) new ComunicacionesService().EstablecerConsentimiento(id, comercial);
        return id;
    }

    [Fact]
    public void Correo_de_prueba_llega_al_servidor_smtp_configurado()
    {
        Entorno.Nuevo();
        using var sumidero = new SumideroSmtp();
        var cfg = Smtp(sumidero.Puerto);

        new PruebaCorreoService().EnviarPrueba(cfg, "duena@academia-sol.es");
        // Single also proves the sink received exactly one message.
        var (para, m) = sumidero.Recibidos.Single();
        Assert.Equal(new[] { "duena@academia-sol.es" }, para);
        Assert.Equal("Prueba de correo de Zalvolin", m.Subject);
        Assert.Equal("recepcion@academia-sol.es", m.From.Mailboxes.Single().Address);
        Assert.Equal("Academia Sol", m.From.Mailboxes.Single().Name);

        var svc = new PruebaCorreoService();
        // A recipient in display-name form is rejected as a business rule before any connection is
        // made.
        Assert.Throws<ReglaNegocioException>(() => svc.EnviarPrueba(cfg, "Ana <ana@correo.es>"));
        // The 550 returned by the sink for this recipient has to show up in the exception message.
        var ex = Assert.Throws<EnvioCorreoException>(() => svc.EnviarPrueba(cfg, "rechazo@academia-sol.es"));
        Assert.Contains("550", ex.Message);
        cfg.config.smtp_remitente = null;   // sin remitente ni email del centro no se intenta
        // With no sender configured the send is refused as a business rule; the comment above
        // notes the centre's email would also have served as sender.
        Assert.Throws<ReglaNegocioException>(() => svc.EnviarPrueba(cfg, "duena@academia-sol.es"));
        var cerrado = new TcpListener(IPAddress.Loopback, 0);
        // Starting and stopping a listener yields a port that is free right now, so connecting to
        // it is expected to fail, which lets the test check the connection-error message.
        cerrado.Start(); int libre = ((IPEndPoint)cerrado.LocalEndpoint).Port; cerrado.Stop();
        cfg.config.smtp_remitente = "recepcion@academia-sol.es";
        cfg.config.smtp_port = libre;
        Assert.Contains("No se pudo conectar", Assert.Throws<EnvioCorreoException>(() => svc.EnviarPrueba(cfg, "duena@academia-sol.es")).Message);
        // None of the failed attempts delivered anything; the sink still holds only the first
        // message.
        Assert.Single(sumidero.Recibidos);
    }

    [Fact]
    public async Task Envio_en_lote_por_email_excluye_a_quien_no_debe_recibirlo_y_registra_cada_envio()
    {
        Entorno.Nuevo();
        using var sumidero = new SumideroSmtp();
        Smtp(sumidero.Puerto);
        // Five clients cover each outcome: consent and email, consent not recorded, no email,
        // deregistered, and a recipient the sink rejects with 550.
        int ana = Cliente("Ana", "ana@correo.es", true);
        int luis = Cliente("Luis", "luis@correo.es", null);
        int eva = Cliente("Eva", null, true);
        int pepe = Cliente("Pepe", "pepe@correo.es", true);
        new ClientesService().DarDeBaja(pepe);
        int malo = Cliente("Rosa", "rechazo@correo.es", true);

        var svc = new EnvioLoteService();
        var plantilla = EnvioLoteService.PlantillaPredefinida(PlantillaMensaje.Libre, CanalLote.Email);
        plantilla.Asunto = "Novedades de {centro}";
        plantilla.Texto = "Hola {socio}: este mes abrimos clases de yoga.";
        var candidatos = svc.Candidatos(new CriteriosLote { Filtro = FiltroLote.Manual, ClienteIds = new[] { ana, luis, eva, pepe, malo } });
        var vista = svc.VistaPrevia(candidatos, CanalLote.Email, plantilla);
        Assert.Null(vista.AvisoConfiguracion);
        // The rejected address counts as valid in the preview; the 550 only shows up at send time.
        Assert.Equal(new[] { ana, malo }, vista.Validos.Select(d => d.Candidato.ClienteId).OrderBy(i => i));
        Assert.Equal(MotivoExclusion.ComercialNoConsta, vista.Excluidos.Single(d => d.Candidato.ClienteId == luis).Motivo);
        Assert.Equal(MotivoExclusion.SinEmail, vista.Excluidos.Single(d => d.Candidato.ClienteId == eva).Motivo);
        Assert.Equal(MotivoExclusion.DeBaja, vista.Excluidos.Single(d => d.Candidato.ClienteId == pepe).Motivo);

        var lote = EnvioLoteService.CrearLote(vista);
        var resumen = await svc.EnviarAsync(lote, porSegundo: 10);
        // One sent, one failed from the 550, three skipped from the preview exclusions and none
        // left pending: (1, 1, 3, 0).
        Assert.Equal((1, 1, 3, 0), (resumen.Enviados, resumen.Fallidos, resumen.Omitidos, resumen.Pendientes));
        var (para, m) = sumidero.Recibidos.Single();
        Assert.Equal(new[] { "ana@correo.es" }, para);
        // The {centro} placeholder is filled with the commercial name saved by Smtp, and {socio}
        // with the client's first name.
        Assert.Equal("Novedades de Academia Sol", m.Subject);
        Assert.StartsWith("Hola Ana: este mes abrimos clases de yoga.", m.TextBody);

        var com = new ComunicacionesService();
        // Both the delivered message and the failed one are logged; excluded clients get no entry.
        Assert.Equal("enviado", com.Listar(ana).Single().Resultado);
        Assert.Equal("error", com.Listar(malo).Single().Resultado);
        Assert.Empty(com.Listar(luis));
        var informe = EnvioLoteService.InformeResultado(lote);
        // Rows are shown as "Surname, Name", and the failed client is listed first. All five
        // candidates appear, excluded ones included.
        Assert.Equal("García, Rosa", informe.Filas[0][0]);   // los fallidos, primero
        Assert.Equal(5, informe.Filas.Count);

        // Repetir hoy el mismo mensaje no le llega dos veces a quien ya lo recibió; el fallido sí se reintenta.
        var otra = svc.VistaPrevia(svc.Candidatos(new CriteriosLote { Filtro = FiltroLote.Manual, ClienteIds = new[] { ana, malo } }), CanalLote.Email, plantilla);
        // The client who already got this message today is excluded; the failed one is offered
        // again.
        Assert.Equal(MotivoExclusion.YaEnviadoHoy, otra.Excluidos.Single().Motivo);
        Assert.Equal(malo, otra.Validos.Single().Candidato.ClienteId);
    }

    /// <summary>Respuestas fijas de la pasarela LabsMobile, para el cliente HTTP del proveedor.</summary>
    sealed class PasarelaFalsa(string respuesta) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Peticiones { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            Peticiones.Add(req);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(respuesta, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task Sms_simulado_envia_y_el_saldo_se_consulta_al_proveedor()
    {
        Entorno.Nuevo();
        // The test expects the provider name to be recognised even with surrounding spaces and
        // capitals.
        var o = new OpcionesSms { proveedor = " Simulado ", remitente = "ACADEMIA" };
        Assert.Null(SmsService.ComprobarConfiguracion(o));
        // The number is given with spaces; the short test message takes one SMS segment and gets a
        // reference starting with SIM-.
        var r = await SmsService.EnviarPruebaAsync(o, "600 11 22 33");
        Assert.True(r.Simulado);
        Assert.StartsWith("SIM-", r.Referencia);
        Assert.Equal(1, r.Segmentos);
        // The simulated provider has no balance and returns null rather than throwing.
        Assert.Null(await SmsService.CrearProveedor(o)!.SaldoAsync());
        // A two-digit number is rejected as a business rule.
        await Assert.ThrowsAsync<ReglaNegocioException>(() => SmsService.EnviarPruebaAsync(o, "12"));
        o.remitente = "Academia Ñandú";
        // A sender with spaces and non-ASCII letters is also rejected before sending.
        await Assert.ThrowsAsync<ReglaNegocioException>(() => SmsService.EnviarPruebaAsync(o, "600 11 22 33"));
        // With a user but no token, the real provider's configuration check returns a message.
        Assert.NotNull(SmsService.ComprobarConfiguracion(new OpcionesSms { proveedor = "labsmobile", usuario = "centro" }));

        // El saldo lo da el proveedor real: LabsMobile, con el token protegido en la configuración.
        var lm = new OpcionesSms { proveedor = "labsmobile", usuario = "centro@academia.es" };
        SmsService.EstablecerToken(lm, "tok-123");
        // The token is stored in a protected form, not as the plain value given.
        Assert.NotEqual("tok-123", lm.token);
        // The gateway answers code 0 with the credits as a string; the provider must turn that
        // into the decimal 123.50.
        var pasarela = new PasarelaFalsa("{\"code\":0,\"credits\":\"123.50\"}");
        var saldo = await SmsService.CrearProveedor(lm, pasarela)!.SaldoAsync();
        Assert.Equal(123.50m, saldo!.Valor);
        var peticion = pasarela.Peticiones.Single();
        Assert.EndsWith("json/balance", peticion.RequestUri!.ToString());
        // The request uses HTTP Basic authentication: Base64 of "user:token" built from the plain
        // token, so the protected value must be turned back before use.
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("centro@academia.es:tok-123")), peticion.Headers.Authorization!.Parameter);
        // A non-zero code in the gateway reply becomes EnvioSmsException.
        await Assert.ThrowsAsync<EnvioSmsException>(() => SmsService.CrearProveedor(lm, new PasarelaFalsa("{\"code\":35,\"message\":\"Sin saldo\"}"))!.SaldoAsync());

        // Lote por SMS con el proveedor simulado, como en Comunicaciones › Envío en lote.
        var cfg = ConfigManager.Cargar();
        cfg.sms = new OpcionesSms { proveedor = "simulado", remitente = "ACADEMIA" };
        ConfigManager.Guardar(cfg);
        int ana = Cliente("Ana", null, null, "600112233");
        // The second client's number starts with 9; the test expects this landline to be the only
        // exclusion, as SoloFijo.
        Cliente("Luis", null, null, "912345678");
        var svc = new EnvioLoteService();
        var vista = svc.VistaPrevia(svc.Candidatos(new CriteriosLote { Filtro = FiltroLote.Activos }), CanalLote.Sms,
            EnvioLoteService.PlantillaPredefinida(PlantillaMensaje.Bienvenida, CanalLote.Sms));
        Assert.True(vista.Simulado);
        Assert.Equal(MotivoExclusion.SoloFijo, vista.Excluidos.Single().Motivo);
        var lote = EnvioLoteService.CrearLote(vista);
        var resumen = await svc.EnviarAsync(lote, porSegundo: 10);
        // The simulated message is counted both as simulated and as sent, and the landline as
        // skipped.
        Assert.Equal((1, 1, 1), (resumen.Simulados, resumen.Enviados, resumen.Omitidos));
        Assert.Equal("simulado", new ComunicacionesService().Listar(ana).Single().Resultado);
        // The report carries a note that flags the simulated sends.
        Assert.Contains(EnvioLoteService.InformeResultado(lote).Notas, n => n.Contains("simulados"));
        // Asking the simulated provider for a balance returns neither a value nor an error.
        var (sinSaldo, error) = await svc.ConsultarSaldoAsync();   // el simulado no tiene saldo que consultar
        Assert.Null(sinSaldo);
        Assert.Null(error);
    }

    /// <summary>Factura emitida de 121,00 a un cliente con NIF y ese email, como la deja frmEditarFactura.</summary>
    static Factura FacturaEmitida(string? email)
    {
        int cli = new ClientesService().Crear(new Cliente
        {
            Nombre = "Ana", Apellidos = "López", Nif = "12345678Z", Direccion = "C/ Mayor 1", Cp = "29001",
            Poblacion = "Málaga", Provincia = "Málaga", Pais = "España", Email = email, Activo = true, FechaAlta = DateTime.Today,
        });
        // A draft in series "FA" with one line of 100 at 21% VAT, issued to give a total of 121.
        var f = ServiciosApp.Facturacion.NuevoBorrador(cli, "FA");
        f.Lineas.Add(new FacturaLinea { Concepto = "Clase particular", Cantidad = 1, PrecioUnitario = 100m, TipoIva = 21m });
        return ServiciosApp.Facturacion.Emitir(f);
    }

    [Fact]
    public void Factura_emitida_se_envia_con_su_pdf_y_queda_registrado_el_envio()
    {
        Entorno.Nuevo();
        using var sumidero = new SumideroSmtp();
        Smtp(sumidero.Puerto);
        var f = FacturaEmitida("ana@correo.es");

        // Como EnvioFacturasUi.EnviarUna: sin envío anterior, al email del cliente.
        var svc = new FacturaEmailService();
        // An invoice never sent has an empty history, which is the case where the send step goes
        // straight to the client's email.
        Assert.Empty(svc.Historial(f.Id));
        string destino = svc.DestinatarioPorDefecto(f)!;
        var registro = svc.Enviar(f.Id, destino);
        Assert.True(registro.Correcto);

        var (para, m) = sumidero.Recibidos.Single();
        Assert.Equal(new[] { "ana@correo.es" }, para);
        Assert.Equal($"Factura {f.NumeroCompleto} · Academia Sol", m.Subject);
        var pdf = (MimePart)m.Attachments.Single();
        // The attachment name comes from the same NombreAdjunto helper the service uses.
        Assert.Equal(FacturaEmailService.NombreAdjunto(f), pdf.FileName);
        Assert.Equal("application/pdf", pdf.ContentType.MimeType);
        // Decodes the MIME content and checks the PDF signature in the first four bytes.
        using (var ms = new MemoryStream()) { pdf.Content.DecodeTo(ms); Assert.Equal("%PDF", Encoding.ASCII.GetString(ms.ToArray(), 0, 4)); }
        var anterior = svc.Historial(f.Id).Single(e => e.Correcto);   // lo que lee EnviarUna para preguntar si reenviar
        Assert.Equal("ana@correo.es", anterior.Destinatario);
        // A successful send also makes the invoice appear in FacturasYaEnviadas.
        Assert.Contains(f.Id, svc.FacturasYaEnviadas());

        // Sin email en la ficha no hay destinatario por defecto y el envío se rechaza sin registrar nada.
        var sinEmail = FacturaEmitida(null);
        Assert.Null(svc.DestinatarioPorDefecto(sinEmail));
        // An empty destination with no client email fails with this exact message, before anything
        // is sent or logged.
        var ex = Assert.Throws<ReglaNegocioException>(() => svc.Enviar(sinEmail.Id, ""));
        Assert.Equal("El cliente no tiene email. Indique la dirección de destino o complete la ficha del cliente.", ex.Message);
        Assert.Empty(svc.Historial(sinEmail.Id));
        Assert.Single(sumidero.Recibidos);
    }

    [Fact]
    public async Task Mensaje_a_un_cliente_por_email_y_sms_con_plantilla_queda_en_su_historial()
    {
        Entorno.Nuevo();
        using var sumidero = new SumideroSmtp();
        var cfg = Smtp(sumidero.Puerto);
        cfg.sms = new OpcionesSms { proveedor = "simulado", remitente = "ACADEMIA" };
        ConfigManager.Guardar(cfg);
        int ana = Cliente("Ana", "ana@correo.es", null, "600112233");

        // Como ucComunicacionCliente: la plantilla rellena el asunto y el texto con los datos reales.
        var svc = new ComunicacionesService();
        // Null means the saved SMTP configuration is complete.
        Assert.Null(svc.Email.ComprobarConfiguracion());
        var m = svc.Generar(PlantillaMensaje.Bienvenida, ana);
        Assert.Equal("Bienvenido/a a Academia Sol", m.Asunto);
        Assert.StartsWith("Hola Ana:", m.Cuerpo);
        Assert.Contains("Le damos la bienvenida a Academia Sol.", m.Cuerpo);
        // The welcome template is not commercial, so there is no consent warning even though
        // consent was never recorded.
        Assert.Null(svc.AvisoConsentimiento(ana, m.Comercial));
        var email = svc.EnviarEmail(ana, "ana@correo.es", m.Asunto, m.Cuerpo, m.Plantilla, m.Comercial);
        Assert.Equal("enviado", email.Resultado);
        var (para, recibido) = sumidero.Recibidos.Single();
        Assert.Equal(new[] { "ana@correo.es" }, para);
        Assert.Equal("Bienvenido/a a Academia Sol", recibido.Subject);
        Assert.StartsWith("Hola Ana:", recibido.TextBody);

        Assert.Null(svc.ComprobarConfiguracionSms());
        var corto = svc.Generar(PlantillaMensaje.Bienvenida, ana, corto: true);
        // The short form of the template is sent with comercial false; the number with spaces is
        // expected to be stored as 34600112233.
        var sms = await svc.EnviarSmsAsync(ana, "600 11 22 33", corto.Cuerpo, corto.Plantilla, false, corto.Asunto);
        Assert.Equal(("simulado", "34600112233", "simulado"), (sms.Resultado, sms.Destino, sms.Proveedor));

        // Un mensaje comercial sin consentimiento se para con el aviso del RGPD (la ventana pregunta y por defecto no envía).
        Assert.StartsWith("No consta que este cliente haya aceptado", svc.AvisoConsentimiento(ana, comercial: true));
        svc.EstablecerConsentimiento(ana, false);
        Assert.StartsWith("Este cliente NO acepta comunicaciones comerciales", svc.AvisoConsentimiento(ana, comercial: true));

        var historial = svc.Listar(ana);
        // History lists the newest entry first, so the SMS comes before the email, and both record
        // the template as bienvenida.
        Assert.Equal(new[] { "sms", "email" }, historial.Select(c => c.Canal));
        Assert.All(historial, c => Assert.Equal("bienvenida", c.Plantilla));
        Assert.Equal("Bienvenido/a a Academia Sol", historial[1].Asunto);
        Assert.Equal(corto.Cuerpo, historial[0].Mensaje);
    }

    [Fact]
    public async Task Recordatorio_de_las_citas_de_manana_por_email_omite_las_canceladas()
    {
        Entorno.Nuevo();
        using var sumidero = new SumideroSmtp();
        Smtp(sumidero.Puerto);
        // A bookable activity with a 18:00–19:00 slot on tomorrow's weekday, so both reservations
        // fall tomorrow.
        var yoga = new Actividad { Nombre = "Yoga", Precio = 30, Tax = 21, Activo = true, Reservable = true, ReservasPorHora = 10 };
        ActividadesRepository.Insert(yoga);
        DateTime manana = DateTime.Today.AddDays(1);
        int franja = new HorariosService().Guardar(new Horario { ActividadId = yoga.Id, DiaSemana = Semana.DiaDe(manana), HoraInicio = "18:00", HoraFin = "19:00" });
        int ana = Cliente("Ana", "ana@correo.es", null), luis = Cliente("Luis", "luis@correo.es", null);
        var reservas = new ReservasService();
        reservas.Reservar(franja, manana, ana);
        // The second reservation is cancelled at once, so only one appointment remains for
        // tomorrow.
        reservas.Cancelar(reservas.Reservar(franja, manana, luis));

        // Como DialogoRecordatorios: las citas de mañana, preparadas por el canal y enviadas en lote.
        var svc = new RecordatorioCitasService();
        var citas = svc.CitasDeManana();
        Assert.Equal(ana, citas.Single().ClienteId);
        Assert.Null(svc.ComprobarConfiguracion(CanalLote.Email));
        var r = svc.Preparar(citas, CanalLote.Email).Single();
        // The expected text uses the Spanish weekday, day number, "de" and month name, matching
        // what the service writes.
        string dia = manana.ToString("dddd d 'de' MMMM", System.Globalization.CultureInfo.GetCultureInfo("es-ES"));
        Assert.True(r.Valido);
        Assert.Equal("ana@correo.es", r.Destino);
        Assert.Equal($"Recordatorio de su cita: Yoga, {dia}", r.Asunto);
        Assert.Contains($"Le recordamos su cita de Yoga el {dia} a las 18:00.", r.Texto);

        // Sending the reminders as a batch goes through the same SMTP path as the other batches.
        var (lote, resumen) = await svc.EnviarLoteAsync(citas, CanalLote.Email);
        Assert.Equal((1, 0), (resumen.Enviados, resumen.Fallidos));
        var (para, m) = sumidero.Recibidos.Single();
        Assert.Equal(new[] { "ana@correo.es" }, para);
        Assert.Equal(r.Asunto, m.Subject);
        Assert.StartsWith("Hola Ana:", m.TextBody);
        Assert.Contains("a las 18:00", m.TextBody);
        // The reminder is logged with template "cita"; the client whose booking was cancelled has
        // no entry.
        Assert.Equal("cita", new ComunicacionesService().Listar(ana).Single().Plantilla);
        Assert.Empty(new ComunicacionesService().Listar(luis));
    }
}
