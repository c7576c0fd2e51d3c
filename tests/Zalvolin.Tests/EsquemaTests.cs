/*
 * Checks that the schema built by Db.Inicializar matches the SQL used by the repositories. On a
 * fresh database each repository writes a minimal record and reads it back, so a missing column or
 * table shows up as a failed query or a wrong value. The first two tests walk clients, rooms,
 * timetables, bookings, access, Moodle, billing, VERI*FACTU, products, session passes, expenses
 * and teacher settlements in dependency order, with each step reusing ids from earlier ones. The
 * third runs the initialisation a second time and checks that neither schema nor seeded rows
 * change. It then follows the seeded admin user through its first login.
 */
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;

namespace Zalvolin.Tests;

/// <summary>
/// El esquema que montan los scripts de Migrations responde a la SQL de cada repositorio: sobre
/// una base nueva de Db.Inicializar, cada uno graba un registro mínimo y lo vuelve a leer.
/// </summary>
public class EsquemaTests
{
    /// <summary>
    /// Read once, so the dates written and the dates queried in a test are the same day.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;

    /// <summary>
    /// Codigo takes six hex characters of a new Guid, so two clients created in the same test get
    /// different codes.
    /// </summary>
    private static int NuevoCliente(string nombre = "Ana", string apellidos = "García López") =>
        new ClientesService().Crear(new Cliente
        {
            Codigo = "C" + Guid.NewGuid().ToString("N").Substring(0, 6), Nif = "12345678Z", Nombre = nombre, Apellidos = apellidos,
            Email = "ana@example.com", FechaAlta = Hoy, FormaPago = "efectivo"
        });

    private static Actividad NuevaActividad(bool reservable = false)
    {
        var a = new Actividad { Nombre = "Pilates", Precio = 30, Tax = 21, Reservable = reservable, ReservasPorHora = 8, Activo = true };
        // Insert fills a.Id, which callers read from the returned object.
        ActividadesRepository.Insert(a);
        return a;
    }

    [Fact]
    public void Clientes_centro_y_agenda_graban_y_leen_en_una_base_nueva()
    {
        // Fresh database and configuration; every later step relies only on rows created in this
        // test.
        Entorno.Nuevo();
        // Clientes, cuentas y tarjetas.
        int cli = NuevoCliente();
        Assert.Equal("Ana", ClienteRepository.GetById(cli).Nombre);
        // A lower-case search finds "García López", and Single proves the one client comes back
        // exactly once.
        Assert.Single(ClienteRepository.Filtrar("garcía", null, true));
        int cta = ClienteCuentaBancariaRepository.Insert(cli, "ES9121000418450200051332", "Ana García", "12345678Z", "Principal", true, true);
        Assert.Equal(cta, ClienteCuentaBancariaRepository.GetByCliente(cli).Single().Id);
        var tarjetas = new TarjetasAccesoRepository();
        tarjetas.Insertar(cli, "A1B2C3", "Llavero", Hoy);
        // Looking up the active card by its code must lead back to the client.
        Assert.Equal(cli, tarjetas.ObtenerActiva("A1B2C3")!.ClienteId);

        // Aulas, profesores, actividades y franjas.
        var aulas = new AulasRepository();
        int aula = aulas.Guardar(new Aula { Nombre = "Sala 1", Aforo = 12 });
        // Found with a different letter case from the one it was stored with.
        Assert.Equal(aula, aulas.BuscarPorNombre("sala 1"));
        var act = NuevaActividad(reservable: true);
        var profesores = new ProfesoresRepository();
        // ActividadIds is filled by a collection initializer, and Listar must then report the
        // linked activity by its name.
        int prof = profesores.Guardar(new Profesor { Nombre = "Luis", Apellidos = "Pérez", TipoTarifa = TipoTarifa.Hora, Tarifa = 20m, ActividadIds = { act.Id } });
        Assert.Equal("Pilates", profesores.Listar().Single().Actividades);
        // Links teacher and room to the activity; GetAll must then return the teacher id.
        ActividadesRepository.AsignarProfesorYAula(act.Id, prof, aula);
        Assert.Equal(prof, ActividadesRepository.GetAll().Single().ProfesorId);
        var horarios = new HorariosRepository();
        var manana = Hoy.AddDays(1);
        // The slot falls on tomorrow's weekday and uses the room, so the booking below is valid,
        // and Listar must return the room's name "Sala 1" rather than its id.
        int hor = horarios.Guardar(new Horario { ActividadId = act.Id, DiaSemana = Domain.Semana.DiaDe(manana), HoraInicio = "10:00", HoraFin = "11:00", AulaId = aula, Capacidad = 8 });
        Assert.Equal("Sala 1", horarios.Listar(act.Id).Single().Aula);
        Assert.Single(horarios.ListarPlan());
        // Exactly one slot uses the room.
        Assert.Equal(1, aulas.ContarFranjas(aula));

        // Matrícula, reserva y acceso.
        var matriculas = new MatriculasRepository();
        // Inserted directly with state "activa", which IdsConMatriculaActiva must then recognise.
        int mat = matriculas.Insert(new Matricula { ClienteId = cli, ActividadId = act.Id, Precio = 30, Tax = 21, Total = 30, FechaDesde = Hoy, Frecuencia = 1, Estado = "activa" });
        Assert.Equal(mat, matriculas.GetByCliente(cli).Single().Id);
        Assert.Contains(cli, ClienteRepository.IdsConMatriculaActiva(act.Id));
        int reserva = new ReservasService().Reservar(hor, manana, cli);
        var reservas = new ReservasRepository();
        Assert.Equal(reserva, reservas.ObtenerReservas(manana, manana).Single().Id);
        // One booking leaves the slot with one place taken.
        Assert.Equal(1, reservas.ObtenerHueco(hor, manana)!.Ocupadas);
        Assert.Single(profesores.SesionesAgenda(manana, manana));
        var accesos = new AccesosRepository();
        accesos.Insertar(new RegistroAcceso { ClienteId = cli, ActividadId = act.Id, FechaHora = DateTime.Now, Tipo = "entrada", Dispositivo = "Recepción" });
        // Buscar finds the client by the card code stored earlier.
        Assert.Equal(cli, accesos.Buscar("A1B2C3").Single().Id);
        Assert.Single(accesos.Listar(Hoy, Hoy, cli));
        Assert.Single(accesos.MatriculasVigentes(cli, Hoy));
        Assert.NotNull(accesos.FichasSocios(Hoy, false, cli).Single().UltimaEntrada);
        // PorMes is indexed from zero, so the current month sits at Month − 1; for March that is
        // index 2.
        Assert.Equal(1, accesos.PorMes(Hoy.Year, cli)[Hoy.Month - 1].Entradas);

        // Moodle: alumnos y profesores.
        var moodle = new MoodleRepository();
        // Course 7 is linked to the activity; the enrolment and log entry below reuse the same
        // course number.
        Assert.True(moodle.EnlazarCurso(act.Id, 7, "Pilates online"));
        moodle.GuardarMatricula(cli, 7, 55, MoodleRepository.EstadoActiva, DateTime.Now);
        moodle.Registrar(DateTime.Now, "matricular", cli, 55, 7);
        var estado = moodle.LeerEstado(Hoy);
        // One desired and one managed enrolment must come back for today.
        Assert.Single(estado.Deseadas);
        Assert.Single(estado.Gestionadas);
        Assert.Single(moodle.Registro(cli));
        var moodleProf = new MoodleProfesoresRepository();
        // Teacher assignment on the same course, read back through the teacher repository.
        moodleProf.GuardarAsignacion(prof, 7, 56, 3, true, false, DateTime.Now);
        Assert.Single(moodleProf.Gestionadas(prof));
        Assert.True(moodleProf.ProfesorImplicado(prof, Hoy));
        Assert.NotNull(moodleProf.LeerEstado(Hoy, prof));
    }

    [Fact]
    public void Facturacion_bonos_productos_gastos_y_verifactu_graban_y_leen_en_una_base_nueva()
    {
        Entorno.Nuevo();
        int cli = NuevoCliente();
        var act = NuevaActividad();
        // The enrolment at 30 is what GenerarCuotas later turns into fees.
        new MatriculasService().Matricular(new AltaMatricula { ClienteId = cli, ActividadId = act.Id, Precio = 30m, Desde = Hoy }, false);

        // Series.
        var series = new SeriesRepository();
        // The FA series is seeded by the initialisation, so it exists before any series is added.
        Assert.Contains(series.ObtenerTodas(), s => s.Codigo == "FA");
        int serie = series.Insertar(new Serie { Codigo = "T", Tipo = "ordinaria", Formato = "{serie}{ejercicio}-{numero:00000}", Activa = true });
        // A new series has issued no numbers in the current year.
        Assert.Equal(0, series.UltimoNumero(serie, Hoy.Year));

        // Cuotas → borrador → emisión → cobro.
        var cuotas = new CuotasRepository();
        var fact = new FacturacionService();
        // At least one fee is generated, and the pending fees are grouped into exactly one draft.
        Assert.True(fact.GenerarCuotas(Hoy, cli) > 0);
        Assert.NotEmpty(cuotas.Pendientes(cli));
        int borrador = fact.FacturarCuotasPendientes(Hoy).Single();
        // Invoicing links the fee to the draft before the draft is emitted.
        Assert.NotNull(cuotas.DeClienteConFactura(cli).First().FacturaId);
        var facturas = new FacturasRepository();
        var emitida = fact.Emitir(facturas.Obtener(borrador)!, Hoy);
        // Emission takes number 1 in the invoice's own series for the year, and the full number
        // becomes findable.
        Assert.Equal(1, series.UltimoNumero(emitida.SerieId, Hoy.Year));
        Assert.True(series.ExisteNumeroCompleto(emitida.NumeroCompleto!));
        Assert.Equal(EstadoCuota.Facturada, cuotas.DeCliente(cli).First().Estado);
        Assert.Equal(EstadoCobro.Pendiente, facturas.Obtener(emitida.Id)!.EstadoCobro);
        // Before payment the client shows outstanding debt; paying the full total then marks the
        // invoice as collected.
        Assert.True(new AccesosRepository().DeudaPendiente(cli, Hoy, false) > 0);
        fact.RegistrarCobro(emitida.Id, emitida.Total, FormaPago.Efectivo);
        Assert.Equal(EstadoCobro.Cobrada, facturas.Obtener(emitida.Id)!.EstadoCobro);
        Assert.Single(facturas.Buscar(new FiltroFacturas { ClienteId = cli }));

        // VERI*FACTU: registro de alta, envío y control.
        Assert.NotNull(VerifactuService.RegistrarAlta(emitida, "B12345678"));
        var vf = new RegistrosVerifactuRepository();
        Assert.Single(vf.Listar());
        Assert.Equal(1, vf.Contar("B12345678").Pendientes);
        int envio = vf.RegistrarEnvio(DateTime.Now, "pruebas", 1, "Correcto", "CSV1", 60, 1, 0, 0, null);
        // The record is marked Correcto against the send id just returned, which lets EntornoUsado
        // report "pruebas".
        vf.ActualizarRegistro(vf.Listar().Single().Id, EstadoEnvioRegistro.Correcto, "Correcto", null, null, "CSV1", DateTime.Now, "pruebas", envio);
        Assert.Equal("pruebas", vf.EntornoUsado("B12345678"));
        Assert.Single(vf.UltimosEnvios());
        // The control row must round-trip through save and read.
        vf.GuardarControl(new ControlEnvioVerifactu { FallosSeguidos = 2, TamanoLote = 500 });
        Assert.Equal(2, vf.LeerControl().FallosSeguidos);

        // Envíos por correo.
        var envios = new EnviosFacturaRepository();
        envios.Registrar(new EnvioFactura { FacturaId = emitida.Id, FechaHora = DateTime.Now, Destinatario = "ana@example.com", Correcto = true });
        Assert.Single(envios.Listar(emitida.Id));
        Assert.Contains(emitida.Id, envios.FacturasEnviadas());

        // Productos, bonos y consumos.
        var productos = new ProductosRepository();
        int prod = productos.Guardar(new Producto { Nombre = "Toalla", Precio = 5m, Stock = 3 });
        // AjustarStock subtracts: a stock of 3 adjusted by 1 reads back as 2.
        productos.AjustarStock(prod, 1);
        Assert.Equal(2, productos.Obtener(prod).Stock);
        var bonos = new BonosRepository();
        int tipo = bonos.GuardarTipo(new TipoBono { Nombre = "Bono 10", Sesiones = 10, Precio = 90m, ActividadId = act.Id });
        // The pass type reports its activity by name.
        Assert.Equal("Pilates", bonos.ListarTipos().Single().Actividad);
        var venta = new BonosService().Vender(cli, tipo, Hoy, emitir: true);
        // Selling with emitir: true issues an invoice, and the pass stores that invoice's number.
        Assert.Equal(venta.Factura.NumeroCompleto, bonos.Obtener(venta.Bono.Id).FacturaNumero);
        new BonosService().Consumir(venta.Bono.Id, DateTime.Now, actividadId: act.Id);
        // One consumption makes the listed pass show one session used.
        Assert.Equal(1, bonos.Listar(cli).Single().Consumidas);
        Assert.Single(bonos.ListarConsumos(venta.Bono.Id));

        // Gastos y liquidación de profesor (enlazada al gasto).
        var gastos = new GastosRepository();
        int gasto = gastos.Guardar(new Gasto { Concepto = "Luz", Proveedor = "Eléctrica", Base = 100m });
        // No TipoIva is set, yet the listed total is 121, which is 100 plus 21 %.
        Assert.Equal(121m, gastos.Listar(Hoy.Year).Single().Total);
        var profesores = new ProfesoresRepository();
        int prof = profesores.Guardar(new Profesor { Nombre = "Luis" });
        // InsertarLiquidacion runs inside the caller's connection and transaction; disposing an
        // uncommitted SQLite transaction rolls it back, so Commit is what keeps the row.
        using (var cn = Db.Abrir())
        using (var tx = cn.BeginTransaction())
        {
            // Settlement over the last 30 days, linked to the expense saved above.
            profesores.InsertarLiquidacion(cn, tx, prof, Hoy.AddDays(-30), Hoy, 4, 240, 80m, gasto, Session.UserId);
            tx.Commit();
        }
        // The period ending today overlaps a query for today.
        Assert.Single(profesores.LiquidacionesSolapadas(prof, Hoy, Hoy));
    }

    [Fact]
    public void Migraciones_dos_veces_no_cambian_nada_y_el_admin_sembrado_entra()
    {
        // Entorno.Nuevo has already initialised this folder's database once; the second run below
        // uses the same file.
        string carpeta = Entorno.Nuevo();
        string ruta = Path.Combine(carpeta, "zalvolin.db");
        // Fingerprint of the database: every sqlite_master entry sorted by name with its SQL, plus
        // the user and series counts, so any changed table, index or seeded row alters the string.
        string Esquema()
        {
            using var cn = Db.Abrir();
            using var cmd = new SQLiteCommand("SELECT group_concat(type || ':' || name || ':' || COALESCE(sql,''), char(10)) FROM (SELECT * FROM sqlite_master ORDER BY name)", cn);
            return cmd.ExecuteScalar() + "|" + Convert.ToString(Sql.Escalar(cn, null, "SELECT COUNT(*) FROM Usuarios")) + "|" + Convert.ToString(Sql.Escalar(cn, null, "SELECT COUNT(*) FROM Series"));
        }
        string antes = Esquema();
        var segunda = Db.Inicializar(ruta);
        // Nothing left to apply, no backup copy made and the final version equals the current one.
        Assert.Empty(segunda.Aplicadas);
        Assert.Null(segunda.RutaCopiaSeguridad);
        Assert.Equal(MigradorEsquema.VersionActual, segunda.VersionFinal);
        Assert.Equal(antes, Esquema());

        // admin/admin en claro: el primer acceso lo reconoce, el arranque lo pasa a hash y el login entra.
        Assert.True(UsuariosRepository.EsPrimerAcceso());
        // The first call hashes that one password; the second finds none left, so running it at
        // every start-up changes nothing.
        Assert.Equal(1, UsuariosRepository.HashearPasswordsEnClaro());
        Assert.Equal(0, UsuariosRepository.HashearPasswordsEnClaro());
        var admin = UsuariosRepository.Autenticar("admin", "admin");
        Assert.NotNull(admin);
        Assert.Equal("Admin", admin!.Rol);
        // The seeded admin must change its password, and a wrong password is refused.
        Assert.True(admin.DebeCambiarPassword);
        Assert.Null(UsuariosRepository.Autenticar("admin", "otra"));
        // Logging in does not end first access; only the existence of another user does, as the
        // last assertion shows.
        Assert.True(UsuariosRepository.EsPrimerAcceso());

        // Alta y lectura de otro usuario por el repositorio.
        int id = UsuariosRepository.Crear("recepcion", "Recepcion2024!", "Usuario");
        Assert.Contains(UsuariosRepository.Listar(), u => u.Id == id);
        Assert.NotNull(UsuariosRepository.Autenticar("recepcion", "Recepcion2024!"));
        Assert.False(UsuariosRepository.EsPrimerAcceso());
    }
}
