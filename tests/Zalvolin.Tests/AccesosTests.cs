/*
 * Exercises access control end to end: desk identification and its entry rules, forced entries,
 * access cards, the history window, a card passing a reader with a relay, ESC/POS sale tickets
 * sent raw to a print queue, and ECDSA checks of card marks and licences. Each test starts from
 * Entorno.Nuevo() and changes access options through the same load, apply and save round trip as
 * the options screen. Simuladores maps the native reader, relay and spooler imports to simulated
 * libraries once, when the assembly loads; tests then present cards by appending UIDs to a file
 * and read the relay and reader-signal logs it points to. LlaveroMifare answers card commands from
 * memory, and ClaveDePrueba makes a key pair foreign to the program.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Infrastructure.Llaveros;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin.Tests;

/// <summary>
/// Control de accesos: el mostrador (código, NIF, número o nombre) y sus reglas, forzar, tarjetas,
/// el histórico, el paso por tarjeta en un punto con relé (lector PC/SC y relé USB simulados en C,
/// stubs/), el ticket ESC/POS de una venta y las firmas ECDSA de marcas y licencias.
/// </summary>
public class AccesosTests
{
    /// <summary>
    /// Read once when the class is initialised; every timestamp in the tests is an offset from this
    /// midnight, so a run that crosses midnight compares against the earlier day.
    /// </summary>
    static readonly DateTime Hoy = DateTime.Today;

    /// <summary>
    /// Creates the client through the service rather than the repository, so whatever the service
    /// checks on creation also runs, and returns the new id; the sign-up date is always today.
    /// </summary>
    static int Cliente(string nombre, string apellidos, string? nif = null, string? codigo = null, bool activo = true, double? deudaMaxima = null)
        => new ClientesService().Crear(new Cliente
        {
            Nombre = nombre, Apellidos = apellidos, Nif = nif, Codigo = codigo, Activo = activo, DeudaMaxima = deudaMaxima, FechaAlta = Hoy
        });

    /// <summary>
    /// Inserts straight through the repository with price 30 and tax 21, then returns the Id the
    /// insert leaves on the same object.
    /// </summary>
    static int Actividad(string nombre)
    {
        var a = new Actividad { Nombre = nombre, Precio = 30, Tax = 21, Activo = true };
        ActividadesRepository.Insert(a);
        return a.Id;
    }

    /// <summary>Cambia las opciones de acceso como la pantalla de opciones: cargar, aplicar y guardar.</summary>
    static void Opciones(Action<OpcionesAcceso> cambiar)
    {
        // Load, apply and save must run in this order: the change only reaches AccesosService
        // through the saved configuration, not through the OpcionesAcceso object.
        var cfg = ConfigManager.Cargar();
        var o = OpcionesAcceso.Desde(cfg);
        cambiar(o);
        o.AplicarA(cfg);
        ConfigManager.Guardar(cfg);
    }

    /// <summary>
    /// Switches off the enrolment and timetable checks so clients with no enrolment can still get
    /// in; the debt check is left as configured.
    /// </summary>
    static void SinMatriculaNiHorario() => Opciones(o => { o.ExigirMatricula = false; o.ExigirHorario = false; });

    /// <summary>
    /// The same client is found by code (case ignored), NIF without dots, dash or letter case,
    /// numeric id and surname plus name in any order and without accents, and each accepted read
    /// alternates entry and exit.
    /// </summary>
    [Fact]
    public void Mostrador_identifica_por_codigo_nif_numero_y_nombre_y_alterna_entrada_y_salida()
    {
        Entorno.Nuevo();
        SinMatriculaNiHorario();
        int ana = Cliente("Ana", "García López", "12.345.678-Z", "S-7");
        Cliente("Anabel", "García Ruiz");
        var svc = new AccesosService();
        var t = Hoy.AddHours(9);

        // A null second argument lets the service choose entry or exit; the first accepted read of
        // the day is an entry.
        var r = svc.ValidarYRegistrar("s-7", null, "manual", t);
        Assert.True(r.Permitido && r.Registrado);
        Assert.Equal(("entrada", (int?)ana), (r.Tipo, r.ClienteId));
        // La misma lectura a los 5 s no cuenta ni se anota.
        Assert.Equal(MotivoAcceso.LecturaRepetida, svc.ValidarYRegistrar("12345678z", null, "manual", t.AddSeconds(5)).Motivo);
        // One minute after the first read counts as a new read, so it is accepted and, following
        // the entry, becomes an exit.
        Assert.Equal("salida", svc.ValidarYRegistrar("12345678Z", null, "manual", t.AddMinutes(1)).Tipo);
        Assert.Equal("entrada", svc.ValidarYRegistrar(ana.ToString(), null, "manual", t.AddMinutes(2)).Tipo);
        Assert.Equal("salida", svc.ValidarYRegistrar("lopez ana", null, "manual", t.AddMinutes(3)).Tipo);

        // "garcia" matches both García clients, so the read is refused with both listed as
        // candidates instead of picking one.
        var amb = svc.ValidarYRegistrar("garcia", null, "manual", t.AddMinutes(4));
        Assert.Equal(MotivoAcceso.IdentificacionAmbigua, amb.Motivo);
        Assert.Equal(2, amb.Candidatos.Count);
        var nadie = svc.ValidarYRegistrar("zzz", null, "manual", t.AddMinutes(5));
        Assert.Equal(MotivoAcceso.ClienteNoEncontrado, nadie.Motivo);
        Assert.False(nadie.Permitido);

        // DelDia lists newest first: the two refusals (unknown, ambiguous) are logged as denied,
        // the ignored repeat is not, and the four accepted reads alternate back to the first
        // entry.
        Assert.Equal(new[] { "denegado", "denegado", "salida", "entrada", "salida", "entrada" }, svc.DelDia(Hoy).Select(a => a.Tipo));
        // The last accepted read was an exit, so nobody is left inside.
        Assert.Empty(svc.Presentes(Hoy));
    }

    /// <summary>
    /// Only the one-entry-a-day rule is switched on; enrolment, timetable (15 minutes early) and
    /// overdue debt stay at their default values.
    /// </summary>
    [Fact]
    public void Reglas_de_entrada_baja_matricula_horario_una_al_dia_y_deuda()
    {
        Entorno.Nuevo();
        // Opciones replaces nothing else, so the timetable window of 18:00–19:00 below opens at
        // 17:45.
        Opciones(o => o.UnaEntradaAlDia = true);   // el resto, de fábrica: matrícula, horario (15 min antes) y deuda vencida
        var svc = new AccesosService();
        var matriculas = new MatriculasService();
        int yoga = Actividad("Yoga"), sala = Actividad("Sala");
        new HorariosService().Guardar(new Horario { ActividadId = yoga, DiaSemana = Semana.DiaDe(Hoy), HoraInicio = "18:00", HoraFin = "19:00" });

        // An inactive client is refused and the refusal cannot be forced, unlike the
        // missing-enrolment case just after it.
        var baja = svc.ValidarYRegistrar(Cliente("Berta", "Baja", activo: false), null, "manual", Hoy.AddHours(18));
        Assert.Equal(MotivoAcceso.ClienteDeBaja, baja.Motivo);
        Assert.False(baja.PuedeForzarse);
        var sin = svc.ValidarYRegistrar(Cliente("Eva", "Sin Matrícula"), null, "manual", Hoy.AddHours(18));
        Assert.Equal(MotivoAcceso.SinMatriculaActiva, sin.Motivo);
        Assert.True(sin.PuedeForzarse);

        int luz = Cliente("Luz", "Yoga");
        matriculas.Matricular(new AltaMatricula { ClienteId = luz, ActividadId = yoga, Precio = 30m, Desde = Hoy }, false);
        // 17:44 is one minute before 18:00 minus 15 minutes, so it is outside the window; 17:45 is
        // the first minute allowed.
        var pronto = svc.ValidarYRegistrar(luz, null, "manual", Hoy.AddHours(17).AddMinutes(44));
        Assert.Equal(MotivoAcceso.FueraDeHorario, pronto.Motivo);
        Assert.Equal("Fuera de horario: Yoga (hoy 18:00–19:00).", pronto.Mensaje);
        var entra = svc.ValidarYRegistrar(luz, null, "manual", Hoy.AddHours(17).AddMinutes(45));
        Assert.True(entra.Permitido);
        Assert.Equal("Yoga", entra.Actividad);
        // Leaving at 19:00 is still accepted; the next read a minute later would be a second entry
        // on the same day and is refused.
        Assert.Equal("salida", svc.ValidarYRegistrar(luz, null, "manual", Hoy.AddHours(19)).Tipo);
        Assert.Equal(MotivoAcceso.YaEntroHoy, svc.ValidarYRegistrar(luz, null, "manual", Hoy.AddHours(19).AddMinutes(1)).Motivo);

        // Deuda: 36,30 € con vencimiento hoy; el máximo es 20 € y solo cuenta lo vencido.
        int dora = Cliente("Dora", "Deudora", "12345678Z", deudaMaxima: 20);
        // The enrolment is only there so the enrolment rule does not refuse Dora before the debt
        // rule is reached.
        matriculas.Matricular(new AltaMatricula { ClienteId = dora, ActividadId = sala, Precio = 30m, Desde = Hoy }, false);
        var fact = new FacturacionService();
        var f = fact.NuevoBorrador(dora);
        f.FechaVencimiento = Hoy;
        f.Lineas.Add(new FacturaLinea { Concepto = "Cuota", Cantidad = 1, PrecioUnitario = 30m, TipoIva = 21m });
        // 1 × 30 € plus 21 % VAT gives 36,30 €, above the 20 € limit, with the invoice falling due
        // today.
        fact.Emitir(f, Hoy);
        // On the due day itself the invoice does not yet count as overdue, so entry is allowed.
        Assert.True(svc.ValidarYRegistrar(dora, null, "manual", Hoy.AddHours(10)).Permitido);
        // A day later the 36,30 € is overdue and exceeds 20 €; the explicit "entrada" asks for an
        // entry, since the previous read already entered.
        var deuda = svc.ValidarYRegistrar(dora, "entrada", "manual", Hoy.AddDays(1).AddHours(10));
        Assert.Equal(MotivoAcceso.DeudaExcedida, deuda.Motivo);
        Assert.Equal(36.30m, deuda.Deuda);
        Assert.True(deuda.PuedeForzarse);
    }

    /// <summary>
    /// Forcing needs a role that is allowed to force and a reason; an inactive client can never be
    /// forced.
    /// </summary>
    [Fact]
    public void Forzar_exige_permiso_y_motivo_y_queda_anotado()
    {
        Entorno.Nuevo();
        int eva = Cliente("Eva", "Sin Matrícula"), baja = Cliente("Berta", "Baja", activo: false);
        var svc = new AccesosService();
        var t = Hoy.AddHours(10);
        Assert.Equal(MotivoAcceso.SinMatriculaActiva, svc.ValidarYRegistrar("Eva", null, "manual", t).Motivo);

        // With the default role a blank-padded " ok " reason is still refused, so the refusal here
        // comes from the reason.
        Assert.Throws<ReglaNegocioException>(() => svc.Forzar(eva, " ok ", ahora: t));
        // With role "Usuario" the same client is refused again (and logged as denied), now marked
        // as not forceable, and forcing fails even with a proper reason.
        Session.Rol = "Usuario";   // de fábrica, un usuario no fuerza accesos
        Assert.False(svc.ValidarYRegistrar(eva, null, "manual", t).PuedeForzarse);
        Assert.Throws<ReglaNegocioException>(() => svc.Forzar(eva, "Paga mañana", ahora: t));
        Session.Rol = "Admin";

        // The forced entry is logged as an entry with concept "Acceso forzado" and the reason and
        // authorising user appended to its description.
        var forzada = svc.Forzar(eva, "Paga mañana", "manual", t.AddMinutes(1));
        Assert.True(forzada.Permitido && forzada.Forzado && forzada.Registrado);
        var apunte = svc.DelDia(Hoy).First();
        Assert.Equal(("entrada", "Acceso forzado"), (apunte.Tipo, apunte.Concepto));
        Assert.EndsWith("Motivo: Paga mañana · Autoriza: admin", apunte.Descripcion);
        Assert.Throws<ReglaNegocioException>(() => svc.Forzar(baja, "Lo conozco", ahora: t));   // un cliente de baja nunca
        // Three records: the denied read at t, the denied read as "Usuario", and the forced entry;
        // neither failed Forzar call left a record.
        Assert.Equal(3, svc.DelDia(Hoy).Count);
    }

    /// <summary>
    /// Cards are assigned only when their mark is original, so the fresh simulated card is refused
    /// and a card is then inserted through the repository to test labels, deactivation and
    /// reactivation.
    /// </summary>
    [Fact]
    public void Tarjetas_asignar_etiquetar_dar_de_baja_y_reactivar()
    {
        Entorno.Nuevo();
        SinMatriculaNiHorario();
        int ana = Cliente("Ana", "García"), bea = Cliente("Bea", "Ruiz");
        var svc = new TarjetasAccesoService();

        // Como DialogoTarjeta: la tarjeta acercada al lector se lee y se comprueba su marca; la
        // simulada es virgen, así que no es original y no se puede asignar.
        Simuladores.Cargar();
        // The reader calls back on another thread, so a BlockingCollection lets the test wait up
        // to 10 s for the UID.
        var leidas = new BlockingCollection<string>();
        try
        {
            GestorAcceso.SolicitarTarjeta(leidas.Add);
            Simuladores.Acercar("04:C0:FF:EE");
            Assert.True(leidas.TryTake(out var uid, 10000), "El lector simulado no entregó la tarjeta.");
            // Acercar strips the colons, and the reader hands back the UID as eight hex digits.
            Assert.Equal("04C0FFEE", uid);
            Assert.Equal(EstadoMarca.SinMarca, MarcasVerificadas.Estado(uid));
            var ex = Assert.Throws<ReglaNegocioException>(() => svc.Asignar(ana, uid, "Llavero azul"));
            Assert.Equal(MarcasVerificadas.TextoNoValida(EstadoMarca.SinMarca), ex.Message);
        }
        finally { GestorAcceso.Detener(); }
        // A UID with a character that is not hex is refused before any mark check.
        Assert.Throws<ReglaNegocioException>(() => svc.Asignar(ana, "04#A1"));

        // La marca sigue exigida: la tarjeta entra por el repositorio y el resto pasa por el servicio.
        int id = svc.Repositorio.Insertar(ana, "04A1B2C3", null, Hoy);
        svc.CambiarEtiqueta(id, "Llavero azul");
        // Buscar finds the card written with colons and lower case, and with spaces, so UIDs are
        // normalised before lookup.
        Assert.Equal(("Llavero azul", ana), (svc.Buscar("04:a1:b2:c3")!.Etiqueta, svc.Buscar("04 A1 B2 C3")!.ClienteId));

        var accesos = new AccesosService();
        Assert.Equal(ana, accesos.ValidarYRegistrar("04:A1:B2:C3", null, "Lector RFID", Hoy.AddHours(9)).ClienteId);
        svc.DarDeBaja(id, "Perdida");
        Assert.Throws<ReglaNegocioException>(() => svc.DarDeBaja(id, "Otra vez"));
        // A deactivated card still resolves to its owner, but the read is refused with
        // TarjetaDeBaja.
        var perdida = accesos.ValidarYRegistrar("04A1B2C3", null, "Lector RFID", Hoy.AddHours(10));
        Assert.Equal(MotivoAcceso.TarjetaDeBaja, perdida.Motivo);
        Assert.Equal(ana, perdida.ClienteId);
        // Both records, accepted and refused, carry the normalised UID of the card.
        Assert.All(accesos.DelDia(Hoy), a => Assert.Equal("04A1B2C3", a.Tarjeta));

        Assert.True(svc.Reactivar(id).Activa);
        Assert.Throws<ReglaNegocioException>(() => svc.Reactivar(id));
        svc.DarDeBaja(id, "Devuelta");
        // Once deactivated, the same UID is given to Bea, so reactivating Ana's card is refused
        // with a message naming the current holder.
        svc.Repositorio.Insertar(bea, "04A1B2C3", null, Hoy);
        Assert.Contains("Ruiz", Assert.Throws<ReglaNegocioException>(() => svc.Reactivar(id)).Message);
        // Listing Ana's cards includes deactivated ones by default; with incluirBajas false she
        // has none.
        Assert.Equal(new[] { "De baja" }, svc.Listar(ana).Select(x => x.Estado));
        Assert.Empty(svc.Listar(ana, incluirBajas: false));
    }

    /// <summary>
    /// The history window opens filtered to one client, can switch to all clients, and shows
    /// refusals only when asked.
    /// </summary>
    [Fact]
    public void Historial_de_accesos_filtra_por_cliente_y_muestra_los_denegados_a_peticion()
    {
        Entorno.Nuevo();
        SinMatriculaNiHorario();
        int ana = Cliente("Ana", "García");
        var svc = new AccesosService();
        svc.ValidarYRegistrar(ana, null, "manual", Hoy.AddHours(9));
        svc.ValidarYRegistrar(ana, null, "manual", Hoy.AddHours(10));
        // Berta is inactive, so this read is refused and only shows up once "Ver denegados" is
        // ticked.
        svc.ValidarYRegistrar(Cliente("Berta", "Baja", activo: false), null, "manual", Hoy.AddHours(11));

        using var f = new frmHistorialAccesos(ana);
        var rejilla = Entorno.Controles<DataGridView>(f).Single();
        // Reads the grid's data source each time, because changing the combo or the check box
        // rebinds it to a new list.
        List<RegistroAcceso> Filas() => (List<RegistroAcceso>)rejilla.DataSource;
        Assert.Equal(new[] { "salida", "entrada" }, Filas().Select(a => a.Tipo));
        // Ana has two records, one entry and one exit, on a single day.
        Assert.StartsWith("2 apunte(s) · 1 entrada(s) en 1 día(s)", Entorno.Controles<Label>(f).Single(l => l.Text.Contains("apunte(s)")).Text);

        // Index 0 selects all clients; the refused read is still hidden until "Ver denegados" is
        // ticked.
        Entorno.Controles<ComboBox>(f).Single().SelectedIndex = 0;   // todos los clientes
        Assert.Equal(2, Filas().Count);
        Entorno.Controles<CheckBox>(f).Single(c => c.Text == "Ver denegados").Checked = true;
        Assert.Equal(new[] { "denegado", "salida", "entrada" }, Filas().Select(a => a.Tipo));
        Assert.Equal("Baja, Berta", Filas()[0].Cliente);
    }

    /// <summary>
    /// A card presented at a point configured with the simulated reader and relay is validated,
    /// logged against that point and opens the relay for at least 300 ms.
    /// </summary>
    [Fact]
    public void Tarjeta_en_el_torno_registra_la_entrada_y_da_el_pulso_al_rele()
    {
        Entorno.Nuevo();
        SinMatriculaNiHorario();
        var (rele, senales) = Simuladores.Cargar();
        var cfg = ConfigManager.Cargar();
        // One access point named "Torno" pairs the simulated reader with relay serial ZLV01,
        // channel 1, 300 ms.
        cfg.config.acceso_puntos = new List<PuntoAcceso>
        {
            new() { nombre = "Torno", lector = Simuladores.Lector, rele_serie = "ZLV01", rele_canal = 1, rele_ms = 300 }
        };
        ConfigManager.Guardar(cfg);
        int ana = Cliente("Ana", "García");
        new TarjetasAccesoRepository().Insertar(ana, "04A1B2C3", null, Hoy);

        var resultados = new BlockingCollection<ResultadoAcceso>();
        Action<ResultadoAcceso> alLeer = resultados.Add;
        // Subscribed before Iniciar so no result is missed; the finally block unsubscribes so
        // later tests do not keep filling this collection.
        GestorAcceso.ResultadoLeido += alLeer;
        try
        {
            GestorAcceso.Iniciar();
            Simuladores.Acercar("04A1B2C3");
            Assert.True(resultados.TryTake(out var r, 10000), "No llegó el resultado de la tarjeta.");
            Assert.True(r.Permitido, r.Mensaje);
            Assert.Equal(("entrada", "Torno", (int?)ana), (r.Tipo, r.Dispositivo, r.ClienteId));
            // The relay log holds one line per pulse: serial, channel and milliseconds the relay
            // stayed on.
            var pulso = Simuladores.Lineas(rele, 1).Single().Split(' ');
            Assert.Equal(("ZLV01", "1"), (pulso[0], pulso[1]));
            // Up to 2000 ms is allowed because the measured time can exceed the configured 300 ms.
            Assert.InRange(int.Parse(pulso[2]), 300, 2000);

            Simuladores.Acercar("0BADCAFE");
            Assert.True(resultados.TryTake(out var no, 10000), "No llegó el resultado de la tarjeta desconocida.");
            Assert.Equal(MotivoAcceso.ClienteNoEncontrado, no.Motivo);
            // The reader-signal log gets one line per card, starting with the outcome, for both
            // accepted and refused.
            Assert.Equal(new[] { "permitido", "denegado" }, Simuladores.Lineas(senales, 2).Select(l => l.Split(' ')[0]));
            Assert.Single(File.ReadAllLines(rele));   // denegado: la puerta no se abre
        }
        finally
        {
            GestorAcceso.ResultadoLeido -= alLeer;
            GestorAcceso.Detener();
        }
        // The entry was logged with the point's name as device and the card UID.
        var entrada = new AccesosService().DelDia(Hoy).Single(a => a.Tipo == "entrada");
        Assert.Equal(("Torno", "04A1B2C3"), (entrada.Dispositivo, entrada.Tarjeta));
    }

    /// <summary>
    /// A cash sale of 2 × 1,50 € at 21 % VAT gives 3,00 € + 0,63 € = 3,63 €, printed as "3,63".
    /// </summary>
    [Fact]
    public void Ticket_de_venta_en_efectivo_lleva_inicio_negrita_cajon_y_corte_en_escpos()
    {
        Entorno.Nuevo();
        var venta = new VentaDirectaService().Cobrar(
            new List<FacturaLinea> { new() { Concepto = "Agua", Cantidad = 2, PrecioUnitario = 1.50m, TipoIva = 21m } }, FormaPago.Efectivo);
        var op = new OpcionesTicket { impresora = "TicketSimulada" };   // 80 mm, PC858, cajón con efectivo
        var centro = new DatosCentro { nombre_comercial = "Gimnasio Prueba", nif = "B12345678" };

        // Same decision as the till: the drawer opens only when the printer is configured and the
        // payment is cash.
        bool cajon = TicketEscPos.Configurada(op) && TicketEscPos.DebeAbrirCajon(op, FormaPago.Efectivo);
        byte[] b = TicketEscPos.Generar(venta, centro, op, null, 5m, cajon);
        // The first ten bytes include the drawer-opening sequence because cajon is true.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 19, 0x1B, 0x70, 0, 25, 250 }, b.Take(10));
        Assert.Equal(new byte[] { 0x1B, 0x64, 3, 0x1D, 0x56, 0x42, 3 }, b.Skip(b.Length - 7));
        // The centre name is printed in bold and double size; TOTAL uses bold with a different
        // size byte.
        Assert.True(Contiene(b, new byte[] { 0x1B, 0x45, 1, 0x1D, 0x21, 0x11 }.Concat(Encoding.ASCII.GetBytes("Gimnasio Prueba"))));
        Assert.True(Contiene(b, new byte[] { 0x1B, 0x45, 1, 0x1D, 0x21, 0x01 }.Concat(Encoding.ASCII.GetBytes("TOTAL"))));
        Assert.True(Contiene(b, Encoding.ASCII.GetBytes("3,63")));
        Assert.Contains((byte)0xD5, b);   // el euro en PC858

        // Con tarjeta no se abre el cajón; el perfil básico corta con GS V 1 y sin tamaños dobles.
        Assert.False(TicketEscPos.DebeAbrirCajon(op, FormaPago.Tarjeta));
        // The basic profile is set after the first ticket, so only the second ticket uses it.
        op.perfil = "escpos_basico";
        byte[] basico = TicketEscPos.Generar(venta, centro, op);
        // The basic ticket has no drawer sequence because Generar is called without the drawer
        // flag.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 19, 0x1B, 0x61 }, basico.Take(7));
        Assert.Equal(new byte[] { 0x0D, 0x0A, 0x0D, 0x0A, 0x1D, 0x56, 1 }, basico.Skip(basico.Length - 7));   // con CR LF
        // No bytes from the size command appear anywhere in the basic ticket.
        Assert.False(Contiene(basico, new byte[] { 0x1D, 0x21 }));
    }

    /// <summary>
    /// The ticket goes through the system print queue to a local CUPS server whose raw queue writes
    /// each job to a file.
    /// </summary>
    [Fact]
    public void Ticket_de_venta_llega_en_bruto_a_la_cola_de_impresion_que_lista_el_equipo()
    {
        Entorno.Nuevo();
        var cfg = ConfigManager.Cargar();
        cfg.ticket = new OpcionesTicket { impresora = "TicketSimulada" };
        cfg.datosCentro = new DatosCentro { nombre_comercial = "Gimnasio Prueba", nif = "B12345678" };
        ConfigManager.Guardar(cfg);
        var venta = new VentaDirectaService().Cobrar(
            new List<FacturaLinea> { new() { Concepto = "Agua", Cantidad = 2, PrecioUnitario = 1.50m, TipoIva = 21m } }, FormaPago.Efectivo);
        // The output file lives in the CUPS folder whose socket path was set in CUPS_SERVER when
        // the module loaded.
        string archivo = Path.Combine(Simuladores.Cups, "ticket.bin");
        int cupsd = Simuladores.ArrancarCups(archivo);
        try
        {
            // The queue must appear among the printers the program lists before printing to it.
            Assert.Contains("TicketSimulada", ImpresoraTickets.Instaladas());
            // Como la caja (ImpresionTicketUi con la impresora configurada), pero un fallo lanza en vez de abrir un diálogo.
            var op = ImpresoraTickets.Opciones();
            // Options are read back from the saved configuration, so the printer name and centre
            // data come from the cfg saved above.
            ImpresoraTickets.ImprimirTicket(venta, op, 5m, TicketEscPos.Configurada(op) && TicketEscPos.DebeAbrirCajon(op, FormaPago.Efectivo));
            // The job reaches the file asynchronously, so the test waits for the four trailing
            // bytes that end a ticket.
            byte[] corte = { 0x1D, 0x56, 0x42, 3 }, b = Array.Empty<byte>();
            // Polls every 50 ms for up to 10 s, rereading the file until it ends with the cut
            // sequence.
            for (var reloj = Stopwatch.StartNew(); !b.Skip(b.Length - 4).SequenceEqual(corte) && reloj.ElapsedMilliseconds < 10000; Thread.Sleep(50))
                b = File.Exists(archivo) ? File.ReadAllBytes(archivo) : b;
            // The saved options have no custom profile, so the ticket starts exactly like the
            // first ticket test, including the drawer.
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 19, 0x1B, 0x70, 0, 25, 250 }, b.Take(10));   // inicio y cajón
            Assert.Equal(corte, b.Skip(b.Length - 4));
            Assert.True(Contiene(b, Encoding.ASCII.GetBytes("Gimnasio Prueba")) && Contiene(b, Encoding.ASCII.GetBytes("3,63")));
            // Una cola que no existe: el error 1801 de la cola llega con su explicación.
            Assert.Contains("No existe en este equipo", Assert.Throws<ReglaNegocioException>(() => ImpresoraTickets.EnviarRaw("NoExiste", b)).Message);
        }
        finally { Process.GetProcessById(cupsd).Kill(); }
    }

    /// <summary>
    /// Marks and licences signed with a key other than the program's are refused, and the same mark
    /// verifies with the matching public key.
    /// </summary>
    [Fact]
    public void Firmas_ECDSA_se_comprueban_de_verdad_marca_y_licencia_de_otra_clave_no_valen()
    {
        Entorno.Nuevo();
        var llavero = new LlaveroMifare();
        // A fresh card has blank blocks, so there is no mark at all.
        using (var publica = MarcaLlavero.ClavePublica())
            Assert.Equal(EstadoMarca.SinMarca, MarcaLlavero.Comprobar(llavero, publica));

        // Una marca bien formada pero firmada con otra clave (generada aquí): no es original.
        using var ajena = ClaveDePrueba();
        var datos = MarcaLlavero.NuevosDatos();
        var firma = MarcaLlavero.Firmar(ajena, llavero.Uid, datos);
        // The mark is well formed, so writing succeeds; only the signature check can tell it
        // apart.
        Assert.True(MarcaLlavero.Escribir(llavero, datos, firma, out var error), error);
        using (var publica = MarcaLlavero.ClavePublica())
            Assert.Equal(EstadoMarca.FirmaInvalida, MarcaLlavero.Comprobar(llavero, publica));

        // La comprobación es real: con la pública de esa misma clave la marca pasa, y copiada a otro UID no.
        using var suPublica = CompatNet48.NuevoEcdsa();
        suPublica.ImportParameters(ajena.ExportParameters(false));
        Assert.Equal(EstadoMarca.Original, MarcaLlavero.Comprobar(llavero, suPublica));
        // The signature covers the UID: the same data and signature with a different four-byte UID
        // fail.
        Assert.False(MarcaLlavero.Verificar(suPublica, new byte[] { 1, 2, 3, 4 }, datos, firma));

        // Una licencia con una firma que no es del proveedor es inválida (antes: NotImplementedException).
        string B64(byte[] x) => Convert.ToBase64String(x).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Payload is a minimal JSON object; the signature is the mark signature, so it is not
        // valid for the licence.
        string token = LicenciaFormato.Prefijo + B64(Encoding.UTF8.GetBytes("{\"FormatoVersion\":2}")) + "." + B64(firma);
        // An invalid licence gives no licence object.
        Assert.Equal(EstadoLicencia.Invalida, LicenciaService.Evaluar(token, Hoy, 1, 1, "B12345678", out var licencia));
        Assert.Null(licencia);
    }

    // ─────── Apoyo ───────

    static bool Contiene(byte[] datos, IEnumerable<byte> trozo)
    {
        // Materialises the pattern once so it is not enumerated again at every offset.
        var t = trozo.ToArray();
        // Tries each start offset from 0 to datos.Length − t.Length; an empty pattern matches at
        // offset 0.
        return Enumerable.Range(0, datos.Length - t.Length + 1).Any(i => datos.Skip(i).Take(t.Length).SequenceEqual(t));
    }

    /// <summary>Un par de claves P-256 nuevo, cargado en el ECDsa del programa (en Mono, el de BouncyCastle).</summary>
    static ECDsa ClaveDePrueba()
    {
        // Generated with BouncyCastle on the secp256r1 curve, the same curve as NIST P-256 used on
        // import.
        var generador = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();
        generador.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(
            Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, new Org.BouncyCastle.Security.SecureRandom()));
        var par = generador.GenerateKeyPair();
        // Normalize puts the point in affine form so its X and Y coordinates can be read.
        var q = ((Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters)par.Public).Q.Normalize();
        var d = ((Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)par.Private).D;
        var clave = CompatNet48.NuevoEcdsa();
        clave.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = q.AffineXCoord.GetEncoded(), Y = q.AffineYCoord.GetEncoded() },
            D = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, d)
        });
        return clave;
    }

    /// <summary>Un llavero MIFARE Classic 1K en memoria (clave de fábrica FF…FF), para MarcaLlavero.</summary>
    sealed class LlaveroMifare : ISesionTarjeta
    {
        /// <summary>
        /// Same UID as the card used in the card tests, 04A1B2C3.
        /// </summary>
        public readonly byte[] Uid = { 0x04, 0xA1, 0xB2, 0xC3 };
        /// <summary>
        /// 64 blocks of 16 bytes, all zero at first, so a new card has no mark.
        /// </summary>
        private readonly byte[][] _bloques = Enumerable.Range(0, 64).Select(_ => new byte[16]).ToArray();
        /// <summary>
        /// Set by the key-loading command: true only when bytes 5 to 10 of that command are all
        /// 0xFF.
        /// </summary>
        private bool _claveFabrica;
        /// <summary>
        /// Sector currently authenticated; −1 means none, so reads and writes fail until
        /// authentication.
        /// </summary>
        private int _sector = -1;

        /// <summary>
        /// The command byte a[1] picks the reply; success appends 90 00, failure returns 69 82, and
        /// unknown commands return 6D 00.
        /// </summary>
        public byte[] Enviar(byte[] a)
        {
            byte[] Bien(params byte[] d) => d.Concat(new byte[] { 0x90, 0x00 }).ToArray();
            byte[] Mal = { 0x69, 0x82 };
            switch (a[1])
            {
                case 0xCA: return Bien(Uid);
                case 0x82: _claveFabrica = a.Skip(5).Take(6).All(x => x == 0xFF); return Bien();
                // Authentication needs the all-0xFF key loaded first and opens the sector of block
                // a[7]; block 7 gives sector 1.
                case 0x86: if (!_claveFabrica) return Mal; _sector = a[7] / 4; return Bien();
                // Reads succeed only inside the authenticated sector: after authenticating block
                // 7, blocks 4–7 can be read.
                case 0xB0: return _sector == a[3] / 4 ? Bien(_bloques[a[3]]) : Mal;
                // A write stores the 16 bytes after the five-byte header into block a[3].
                case 0xD6: if (_sector != a[3] / 4) return Mal; _bloques[a[3]] = a.Skip(5).Take(16).ToArray(); return Bien();
                default: return new byte[] { 0x6D, 0x00 };
            }
        }
    }

    /// <summary>
    /// Los sustitutos en C del lector PC/SC (stubs/Pcsc), del relé USB HID (stubs/ReleUsbHid) y de winspool.drv (stubs/Winspool), enlazados
    /// en este proceso con el dllmap de Mono (lo que haría un dllmap en Zalvolin.exe.config). Mono
    /// resuelve cada DllImport una sola vez por proceso, también cuando falla, así que se enlazan al
    /// cargar el ensamblado de pruebas, antes de que otra prueba (la ventana principal arranca el
    /// lector) llame a winscard.dll. Se toman compilados de $ZALVOLIN_SIMULADORES o se compilan con gcc.
    /// </summary>
    internal static class Simuladores
    {
        /// <summary>
        /// Reader name the simulated PC/SC library reports.
        /// </summary>
        public const string Lector = "Lector simulado 00";
        /// <summary>
        /// A new GUID folder per process keeps parallel or repeated runs from sharing card or log
        /// files.
        /// </summary>
        private static readonly string Carpeta = Path.Combine(Path.GetTempPath(), "zalvolin-pruebas", "simuladores-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The simulated reader takes each line appended here as a card being presented.
        /// </summary>
        private static readonly string Toques = Path.Combine(Carpeta, "toques");
        /// <summary>Carpeta del CUPS de pruebas; libcups toma CUPS_SERVER una vez por hilo, así que se fija al enlazar.</summary>
        public static readonly string Cups = Path.Combine(Carpeta, "cups");
        /// <summary>
        /// Holds a failure from Enlazar so it is reported by the first test that needs the
        /// simulated libraries instead of breaking the assembly load.
        /// </summary>
        private static Exception? _fallo;

        /// <summary>
        /// Mono runtime function; "__Internal" resolves it from the running process.
        /// </summary>
        [DllImport("__Internal")]
        private static extern void mono_dllmap_insert(IntPtr imagen, string dll, string? funcion, string destino, string? funcionDestino);

        /// <summary>
        /// Runs when the test assembly loads, before any test can trigger the real native imports.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Enlazar()
        {
            try
            {
                Directory.CreateDirectory(Carpeta);
                string? hechos = Environment.GetEnvironmentVariable("ZALVOLIN_SIMULADORES");
                // If ZALVOLIN_SIMULADORES is empty or unset, the three libraries are compiled into
                // this run's folder.
                string dir = string.IsNullOrEmpty(hechos) ? Compilar() : hechos!;
                // Emptied before the reader starts, so lines written later are the only cards it
                // sees.
                File.WriteAllText(Toques, "");   // el lector simulado da por leído lo que ya hay al empezar
                Environment.SetEnvironmentVariable("ZALVOLIN_PCSC_TARJETAS", Toques);
                // A zero image pointer makes the mapping global rather than for one assembly.
                mono_dllmap_insert(IntPtr.Zero, "winscard.dll", null, Path.Combine(dir, "libwinscard.so"), null);
                // Calls the program makes to "libc" go to the simulated relay library.
                mono_dllmap_insert(IntPtr.Zero, "libc", null, Path.Combine(dir, "librele_usb_simulado.so"), null);
                mono_dllmap_insert(IntPtr.Zero, "winspool.drv", null, Path.Combine(dir, "libwinspool.so"), null);
                // Set once here because libcups reads CUPS_SERVER once per thread.
                Environment.SetEnvironmentVariable("CUPS_SERVER", Path.Combine(Cups, "cups.sock"));
            }
            catch (Exception ex) { _fallo = ex; }
        }

        /// <summary>Comprueba que el lector simulado está y da registros nuevos del relé y de las señales del lector.</summary>
        public static (string Rele, string Senales) Cargar()
        {
            // Throws with the saved cause if linking failed.
            Exigir();
            Assert.Contains(Lector, Infrastructure.Pcsc.PcscLector.ListarLectores());
            // La tarjeta de la prueba anterior se queda un segundo en el lector: se espera a que se retire.
            var reloj = Stopwatch.StartNew();
            while (Infrastructure.Pcsc.PcscLector.LeerUid(Lector) != null && reloj.ElapsedMilliseconds < 5000) Thread.Sleep(50);
            // Fresh log files per call, so lines from an earlier test never satisfy a later
            // assertion.
            string id = Guid.NewGuid().ToString("N");
            string rele = Path.Combine(Carpeta, "rele-" + id), senales = Path.Combine(Carpeta, "senales-" + id);
            // The simulated libraries read these variables to know where to write.
            Environment.SetEnvironmentVariable("ZALVOLIN_RELE_REGISTRO", rele);
            Environment.SetEnvironmentVariable("ZALVOLIN_PCSC_SENALES", senales);
            return (rele, senales);
        }

        private static void Exigir()
        {
            // The original exception is kept as the inner exception.
            if (_fallo != null) throw new InvalidOperationException("Sin los sustitutos en C: " + _fallo.Message, _fallo);
        }

        /// <summary>Arranca un CUPS propio con la cola en bruto «TicketSimulada», que deja cada trabajo en el archivo; da el pid de cupsd.</summary>
        public static int ArrancarCups(string archivo)
        {
            Exigir();
            // Runs the setup script with the CUPS folder and the output file; a non-zero exit
            // makes Ejecutar throw.
            try { Ejecutar("sh", $"\"{Entorno.Stubs()}/Winspool/cups_prueba.sh\" \"{Cups}\" \"{archivo}\""); }
            catch (Exception ex)
            {
                // On failure the server's output file, if present, is appended to the error
                // message.
                string salida = Path.Combine(Cups, "log", "salida");
                throw new InvalidOperationException("No arranca el CUPS de pruebas (hacen falta cups-daemon y cups-client). "
                    + ex.Message + (File.Exists(salida) ? File.ReadAllText(salida) : ""), ex);
            }
            // The script leaves the cupsd process id in a file named pid.
            return int.Parse(File.ReadAllText(Path.Combine(Cups, "pid")).Trim());
        }

        /// <summary>Acerca una tarjeta al lector simulado.</summary>
        public static void Acercar(string uid) => File.AppendAllText(Toques, uid.Replace(":", "") + "\n");

        /// <summary>Espera a que un registro tenga al menos <paramref name="n"/> líneas.</summary>
        public static string[] Lineas(string archivo, int n)
        {
            // Gives up after 10 s and returns whatever lines there are, so the caller's assertion
            // reports the shortfall.
            var reloj = Stopwatch.StartNew();
            string[] l = Array.Empty<string>();
            // Keeps the last read lines while the file does not exist yet.
            while ((l = File.Exists(archivo) ? File.ReadAllLines(archivo) : l).Length < n && reloj.ElapsedMilliseconds < 10000)
                Thread.Sleep(50);
            return l;
        }

        private static string Compilar()
        {
            string stubs = Entorno.Stubs();
            // Links libpthread; the soname is set to libwinscard.so.
            Ejecutar("gcc", $"-shared -fPIC -O2 -Wl,-soname,libwinscard.so -o \"{Carpeta}/libwinscard.so\" \"{stubs}/Pcsc/winscard_simulado.c\" -lpthread");
            // Links libdl.
            Ejecutar("gcc", $"-shared -fPIC -O2 -o \"{Carpeta}/librele_usb_simulado.so\" \"{stubs}/ReleUsbHid/rele_usb_simulado.c\" -ldl");
            // Links libcups, so the CUPS development files must be installed.
            Ejecutar("gcc", $"-shared -fPIC -O2 -o \"{Carpeta}/libwinspool.so\" \"{stubs}/Winspool/winspool_simulado.c\" -lcups");
            // The compiled libraries go in the same per-run folder as the card and log files.
            return Carpeta;
        }

        private static void Ejecutar(string programa, string argumentos)
        {
            // Only standard error is redirected, for the exception message; standard output is not
            // captured.
            var psi = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            // Reads standard error to the end before waiting, so a full pipe cannot stall the
            // child.
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Any non-zero exit throws with the command line and its error output.
            if (p.ExitCode != 0) throw new InvalidOperationException(programa + " " + argumentos + ": " + error);
        }
    }
}
