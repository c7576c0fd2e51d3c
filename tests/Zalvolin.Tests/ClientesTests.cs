/*
 * Tests clients end to end: the client form saving through its private handlers, enrolments and
 * the monthly fees they generate, bank accounts, client deregistration and reactivation, CSV
 * import, the possible-deregistrations list and the demo licence limit. Forms are never shown;
 * their private fields and handlers are reached through reflection via Campo and Llamar. Clients
 * are created through ClientesService so its rules and the licence limit apply. Matricular chains
 * an enrolment with fee generation, the same way the form does. Each test starts from
 * Entorno.Nuevo() and checks the results by reading back through the repositories.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin.Tests;

/// <summary>
/// Clientes: la ficha (alta y edición por su propio guardado), matrículas con sus cuotas, cuentas
/// bancarias, baja y reactivación, importación CSV, posibles bajas y el límite de la licencia demo.
/// </summary>
public class ClientesTests
{
    static readonly DateTime Hoy = DateTime.Today;
    /// <summary>
    /// The first day of the current month, which is where a monthly fee period starts. Tests
    /// compare PeriodoDesde against it.
    /// </summary>
    static readonly DateTime EsteMes = new(Hoy.Year, Hoy.Month, 1);
    /// <summary>
    /// Flags for reflecting on the forms' private instance fields and methods.
    /// </summary>
    const BindingFlags Privado = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Goes through ClientesService and returns the new id. Because of this, the demo limit test
    /// can expect an exception from this very helper.
    /// </summary>
    static int Cliente(string nombre, string? nif = null, bool activo = true) => new ClientesService().Crear(
        new Cliente { Nombre = nombre, Apellidos = "Prueba", Nif = nif, Activo = activo, FechaAlta = Hoy });

    /// <summary>
    /// Inserted straight into the repository with a 21 % tax rate. The expected totals use that
    /// rate: 40 becomes 48.40.
    /// </summary>
    static int Actividad(string nombre = "Pilates", double precio = 40)
    {
        var a = new Actividad { Nombre = nombre, Precio = precio, Tax = 21, Activo = true };
        ActividadesRepository.Insert(a);
        return a.Id;
    }

    /// <summary>Alta de matrícula como la ficha: MatriculasService y luego las cuotas de CuotasAutomaticasService.</summary>
    static (ResultadoAltaMatricula Alta, ResultadoGeneracion Cuotas) Matricular(int cliente, int actividad, DateTime desde)
    {
        // Duplicate enrolments are allowed only if the configuration says so; with no config
        // section this defaults to false.
        var alta = new MatriculasService().Matricular(new AltaMatricula
        {
            ClienteId = cliente, ActividadId = actividad, Precio = 40m, Desde = desde,
        }, ConfigManager.Cargar().config?.matriculas_duplicadas ?? false);
        // Fees are generated as of today, using options read from the saved configuration. Turning
        // generation off in config therefore changes what this returns.
        var cuotas = new CuotasAutomaticasService().AlDarDeAltaMatricula(
            alta.MatriculaId, cliente, Hoy, OpcionesCuotasAuto.Desde(ConfigManager.Cargar()));
        return (alta, cuotas);
    }

    /// <summary>
    /// The cast to T throws if the field has a different type. A misspelt name makes the ! throw.
    /// </summary>
    static T Campo<T>(object o, string nombre) => (T)o.GetType().GetField(nombre, Privado)!.GetValue(o);

    /// <summary>
    /// Invoke needs args that match the private method's parameters in number and type.
    /// </summary>
    static object? Llamar(object o, string metodo, params object[] args) =>
        o.GetType().GetMethod(metodo, Privado)!.Invoke(o, args);

    static List<Cuota> Cuotas(int cliente) => new CuotasRepository().DeCliente(cliente);

    // ------------------------------------------------------------------ trabajos

    [Fact]
    public void Alta_desde_la_ficha_guarda_el_cliente_con_lo_escrito()
    {
        Entorno.Nuevo();
        // Using the constructor with no client opens the form for a new record.
        using var frm = new frmCliente();
        Cliente? guardado = null;
        frm.ClienteGuardado += (s, e) => guardado = e.Cliente;
        // The spaces around the name are trimmed on save; the stored value is "Lucía".
        Campo<TextBox>(frm, "txtNombre").Text = " Lucía ";
        Campo<TextBox>(frm, "txtApellidos").Text = "Martín Gil";
        Campo<TextBox>(frm, "txtNif").Text = "12345678Z";
        Campo<TextBox>(frm, "txtEmail").Text = "lucia@correo.es";
        Llamar(frm, "SeleccionarFormaPago", "domiciliacion");
        // La ficha nueva empieza «Inactivo» (se activa al matricular); un clic en el rótulo lo cambia.
        var lblActivo = Campo<ToolStripStatusLabel>(frm, "lblActivo");
        Assert.Contains("Inactivo", lblActivo.Text);
        // The click handler is called with the form as sender. It flips the label from Inactivo to
        // active, and that is then saved as Activo true.
        Llamar(frm, "lblActivo_Click", frm, EventArgs.Empty);
        Assert.DoesNotContain("Inactivo", lblActivo.Text);
        // El mapeo no debe fallar antes de pulsar Guardar (un fallo ahí abriría un MessageBox).
        Assert.NotNull(Llamar(frm, "MapearFormularioACliente"));

        // The save handler is invoked directly because the form is never shown.
        Llamar(frm, "btnGuardar_Click", frm, EventArgs.Empty);

        Assert.NotNull(guardado);
        // After saving, ClienteActual holds the id assigned by the insert.
        Assert.True(frm.ClienteActual.Id > 0);
        var c = ClienteRepository.GetById(frm.ClienteActual.Id);
        Assert.Equal("Lucía", c.Nombre);
        Assert.Equal("Martín Gil", c.Apellidos);
        Assert.Equal("12345678Z", c.Nif);
        Assert.Equal("domiciliacion", c.FormaPago);
        Assert.True(c.Activo);
        Assert.Null(c.FechaBaja);
        // The window title becomes the name followed by the surnames.
        Assert.Equal("Lucía Martín Gil", frm.Text);
    }

    [Fact]
    public void Edicion_desde_la_ficha_cambia_lo_tocado_y_conserva_lo_demas()
    {
        Entorno.Nuevo();
        int id = new ClientesService().Crear(new Cliente
        {
            Nombre = "Ana", Apellidos = "López", Nif = "11111111H", Telefono1 = "600111222", Sexo = "M",
            FechaNacimiento = new DateTime(1990, 5, 17), FechaAlta = new DateTime(2023, 9, 1), FormaPago = "efectivo",
            Descuento = 10, Activo = true,
        });
        // The form is loaded with the stored client, and only the phone and town are changed.
        using var frm = new frmCliente(ClienteRepository.GetById(id));
        int avisos = 0;
        frm.ClienteGuardado += (s, e) => avisos++;
        Campo<TextBox>(frm, "txtTelefono1").Text = "699000111";
        Campo<TextBox>(frm, "txtPoblacion").Text = "Málaga";

        Llamar(frm, "btnGuardar_Click", frm, EventArgs.Empty);

        // ClienteGuardado fires once for the single save.
        Assert.Equal(1, avisos);
        var c = ClienteRepository.GetById(id);
        Assert.Equal("699000111", c.Telefono1);
        Assert.Equal("Málaga", c.Poblacion);
        Assert.Equal("11111111H", c.Nif);
        Assert.Equal("M", c.Sexo);
        Assert.Equal(new DateTime(1990, 5, 17), c.FechaNacimiento!.Value.Date);
        Assert.Equal(new DateTime(2023, 9, 1), c.FechaAlta!.Value.Date);
        Assert.Equal("efectivo", c.FormaPago);
        Assert.Equal(10d, c.Descuento);
        Assert.True(c.Activo);
        Assert.Null(c.FechaBaja);
        // Editing updates the existing row; no second client is inserted.
        Assert.Single(ClienteRepository.GetAll());
    }

    [Fact]
    public void Matricular_genera_las_cuotas_y_las_deja_en_el_borrador_del_cliente()
    {
        Entorno.Nuevo();
        int cli = Cliente("Marta", "12345678Z"), act = Actividad();

        // Starting last month gives two monthly fees: last month's and this month's.
        var (alta, cuotas) = Matricular(cli, act, EsteMes.AddMonths(-1));

        var m = new MatriculasRepository().GetById(alta.MatriculaId);
        Assert.Equal("activa", m.Estado);
        Assert.Equal(48.4, m.Total, 2);                // 40 + 21 %
        Assert.False(alta.ClienteReactivado);
        Assert.Equal(2, cuotas.CuotasCreadas);          // mes pasado y este
        Assert.Equal(2, cuotas.CuotasEnBorrador);
        Assert.Equal(1, cuotas.BorradoresCreados);
        var borrador = new CuotasAutomaticasService().BorradorDeCuotas(cli)!;
        Assert.Equal(2, borrador.Lineas.Count);
        // Two fees of 48.40 each gives 96.80.
        Assert.Equal(96.80m, borrador.Total);
        // Each fee points to the draft invoice line that carries it.
        Assert.All(Cuotas(cli), q => Assert.NotNull(q.FacturaLineaId));
        Assert.Contains(cli, ClienteRepository.IdsConMatriculaActiva(act));
    }

    [Fact]
    public void Dar_de_baja_una_matricula_anula_las_cuotas_desde_la_fecha_y_deja_inactivo_al_cliente()
    {
        Entorno.Nuevo();
        int cli = Cliente("Marta", "12345678Z"), act = Actividad();
        var (alta, _) = Matricular(cli, act, EsteMes.AddMonths(-1));

        // The end date is the first of this month, so only fees from that period on are affected.
        var r = new MatriculasService().DarDeBaja(alta.MatriculaId, EsteMes);

        // Only this month's fee is cancelled and taken out of the draft; last month's stays as
        // debt.
        Assert.Equal(1, r.Cuotas.CuotasAnuladas);
        Assert.Equal(1, r.Cuotas.LineasQuitadasDeBorradores);
        Assert.Equal(0, r.MatriculasActivasRestantes);
        Assert.True(r.ClienteQuedaInactivo);
        Assert.True(r.ProponerBajaCliente);
        var m = new MatriculasRepository().GetById(alta.MatriculaId);
        Assert.Equal("baja", m.Estado);
        Assert.Equal(EsteMes, m.FechaHasta);
        // La cuota del mes pasado se queda en el borrador como deuda; la de este mes, anulada.
        var q = Cuotas(cli);
        Assert.Equal(EstadoCuota.Anulada, q.Single(x => x.PeriodoDesde == EsteMes).Estado);
        Assert.Equal(EstadoCuota.Pendiente, q.Single(x => x.PeriodoDesde < EsteMes).Estado);
        Assert.Single(new CuotasAutomaticasService().BorradorDeCuotas(cli)!.Lineas);
        var c = ClienteRepository.GetById(cli);
        Assert.False(c.Activo);
        // The client ends up inactive, but FechaBaja stays null because only the enrolment was
        // ended, not the client.
        Assert.Null(c.FechaBaja);

        // La ficha enseña el IVA de la matrícula como porcentaje, en la rejilla de activas y en el historial.
        Matricular(cli, Actividad("Yoga"), EsteMes);
        using var frm = new frmCliente(ClienteRepository.GetById(cli));
        foreach (var rejilla in new[] { "dgMatriculasActivas", "dgMatriculasHistorial" })
            Assert.Equal(21.ToString("N2"), Campo<DataGridView>(frm, rejilla).Rows[0].Cells["Tax"].FormattedValue);
    }

    [Fact]
    public void Cuentas_bancarias_se_guardan_con_una_sola_principal_y_el_IBAN_erroneo_se_marca()
    {
        Entorno.Nuevo();
        int cli = Cliente("Ana", "12345678Z");
        // The last argument marks the main account. The first account is the main one, and its
        // IBAN passes the check.
        int buena = ClienteCuentaBancariaRepository.Insert(cli, "ES91 2100 0418 4502 0005 1332", "Ana Prueba", "12345678Z", "Nómina", true, true);
        // Stored with the main flag off and with an IBAN that fails ValidateIBAN; the form colours
        // that cell red.
        int mala = ClienteCuentaBancariaRepository.Insert(cli, "ES0000491500051234567892", "Ana Prueba", null!, "Antigua", true, false);

        Assert.True(frmCliente.ValidateIBAN("ES91 2100 0418 4502 0005 1332"));
        Assert.False(frmCliente.ValidateIBAN("ES0000491500051234567892"));
        // La ficha pinta de rojo el IBAN que no pasa la comprobación.
        using (var frm = new frmCliente(ClienteRepository.GetById(cli)))
        {
            var filas = Campo<DataGridView>(frm, "dgCuentas").Rows.Cast<DataGridViewRow>().Where(f => !f.IsNewRow).ToList();
            // Each row's Tag holds the account id, and rows appear in insertion order.
            Assert.Equal(new[] { buena, mala }, filas.Select(f => (int)f.Tag));
            Assert.Equal(Color.Green, filas[0].Cells["IBAN"].Style.BackColor);
            Assert.Equal(Color.Red, filas[1].Cells["IBAN"].Style.BackColor);
        }

        // Marcar otra como principal le quita la marca a la anterior.
        ClienteCuentaBancariaRepository.Update(mala, cli, "ES6000491500051234567892", "Ana Prueba", null!, "Nueva", true, true);
        var cuentas = ClienteCuentaBancariaRepository.GetByCliente(cli);
        Assert.Equal(mala, cuentas.Single(c => c.EsPrincipal).Id);
        Assert.Equal(mala, cuentas[0].Id);
        Assert.All(cuentas, c => Assert.True(frmCliente.ValidateIBAN(c.Iban)));
        // Deleting the other account leaves only this one for the client.
        ClienteCuentaBancariaRepository.Delete(buena);
        Assert.Single(ClienteCuentaBancariaRepository.GetByCliente(cli));
    }

    [Fact]
    public void Baja_del_cliente_cierra_matriculas_y_borradores_y_se_puede_reactivar()
    {
        Entorno.Nuevo();
        int cli = Cliente("Marta", "12345678Z");
        var (alta, _) = Matricular(cli, Actividad(), EsteMes.AddMonths(-1));
        var svc = new ClientesService();

        // Lo que enseña DialogoBajaCliente antes de confirmar.
        var prev = svc.Prever(cli);
        Assert.False(prev.YaDeBaja);
        Assert.Equal(1, prev.MatriculasActivas);
        Assert.Equal(2, prev.CuotasEnBorradores);
        Assert.Equal(0m, prev.DeudaPendiente);
        Assert.Null(prev.AvisoMoodle);

        // With eliminarBorradores the draft is deleted and both fees are cancelled. Compare ending
        // only the enrolment, which keeps last month's fee.
        var r = svc.DarDeBaja(cli, EsteMes, eliminarBorradores: true);

        Assert.Equal(1, r.MatriculasDadasDeBaja);
        Assert.Equal(2, r.CuotasAnuladas);
        Assert.Equal(1, r.BorradoresEliminados);
        Assert.Null(new CuotasAutomaticasService().BorradorDeCuotas(cli));
        Assert.All(Cuotas(cli), q => Assert.Equal(EstadoCuota.Anulada, q.Estado));
        var c = ClienteRepository.GetById(cli);
        Assert.False(c.Activo);
        // The given date becomes FechaBaja, and Prever then reports YaDeBaja.
        Assert.Equal(EsteMes, c.FechaBaja);
        Assert.True(svc.Prever(cli).YaDeBaja);

        // Reactivar sets the client active and clears FechaBaja.
        svc.Reactivar(cli);
        c = ClienteRepository.GetById(cli);
        Assert.True(c.Activo);
        Assert.Null(c.FechaBaja);
        // Las matrículas cerradas no se reabren.
        Assert.Equal("baja", new MatriculasRepository().GetById(alta.MatriculaId).Estado);
    }

    [Fact]
    public void Importar_CSV_da_de_alta_los_clientes_y_omite_los_repetidos()
    {
        Entorno.Nuevo();
        Cliente("Ana", "12345678Z");
        // A unique temporary name, so that runs do not share the file.
        string ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(ruta,
            "Nombre;Apellidos;DNI;Teléfono;Correo;Fecha de nacimiento;Peso;Forma de pago\r\n" +
            "Luis;García Pérez;87654321-x;600123456;luis@correo.es;15/03/1990;72,5;Efectivo\r\n" +
            "Ana;Otra;12345678;;;;;\r\n" +                       // DNI sin letra de un cliente que ya existe
            "Eva;\"Ruiz; Sanz\";;;;;;\r\n" +
            "eva;RUIZ SANZ;;;;;;\r\n" +                           // repetida en el propio fichero, sin NIF
            ";;;;;;;\r\n", Encoding.UTF8);

        // A simulation returns the same counts as a real import without writing anything; only the
        // existing client remains.
        var simulado = ImportadorCsvClientes.Importar(ruta, soloSimular: true);
        Assert.Equal(2, simulado.Importados);
        Assert.Equal(2, simulado.Omitidos);
        Assert.Single(ClienteRepository.GetAll());

        var r = ImportadorCsvClientes.Importar(ruta, soloSimular: false);

        Assert.Equal(2, r.Importados);
        Assert.Equal(2, r.Omitidos);
        Assert.Contains(r.Avisos, a => a.StartsWith("Línea 3:") && a.Contains("12345678Z"));
        Assert.Contains(r.Avisos, a => a.StartsWith("Línea 5:"));
        var todos = ClienteRepository.GetAll();
        Assert.Equal(3, todos.Count);
        var luis = ClienteRepository.GetById(todos.Single(c => c.Nombre == "Luis").Id);
        // The hyphen is dropped and the letter upper-cased: "87654321-x" becomes "87654321X".
        Assert.Equal("87654321X", luis.Nif);
        Assert.Equal("600123456", luis.Telefono1);
        Assert.Equal(new DateTime(1990, 3, 15), luis.FechaNacimiento!.Value.Date);
        // The decimal comma is read as a decimal point: "72,5" becomes 72.5.
        Assert.Equal(72.5, luis.Peso);
        Assert.Equal("efectivo", luis.FormaPago);
        Assert.Equal("Ruiz; Sanz", todos.Single(c => c.Nombre == "Eva").Apellidos);
        // Importar otra vez no duplica nada.
        Assert.Equal(0, ImportadorCsvClientes.Importar(ruta, soloSimular: false).Importados);
    }

    [Fact]
    public void Posibles_bajas_lista_a_quien_debe_facturas_vencidas_y_la_ventana_lo_cuenta()
    {
        Entorno.Nuevo();
        int act = Actividad();
        int moroso = Cliente("Moroso", "12345678Z"), alDia = Cliente("AlDia", "11111111H");
        var fact = ServiciosApp.Facturacion;
        foreach (var cli in new[] { moroso, alDia })
            new MatriculasService().Matricular(new AltaMatricula { ClienteId = cli, ActividadId = act, Precio = 40m, Desde = Hoy.AddDays(-100) }, false);
        // The defaulter gets two 40 € + 21 % invoices, due 70 and 40 days ago. That makes 2 ×
        // 48.40 = 96.80 outstanding.
        foreach (var dias in new[] { -70, -40 })
        {
            var f = fact.NuevoBorrador(moroso);
            f.Lineas.Add(new FacturaLinea { Concepto = "Cuota", Cantidad = 1, PrecioUnitario = 40m, TipoIva = 21m });
            f.FechaVencimiento = Hoy.AddDays(dias);
            fact.Emitir(f, Hoy.AddDays(dias));
        }

        // El contador de la barra de estado de la ventana principal.
        var opciones = ConfigManager.Cargar()?.posibles_bajas ?? new OpcionesPosiblesBajas();
        Assert.Equal(1, PosiblesBajasService.Contar(opciones));
        var p = PosiblesBajasService.Buscar(opciones).Single();
        Assert.Equal(moroso, p.ClienteId);
        // The name is shown as surnames, a comma, then the first name.
        Assert.Equal("Prueba, Moroso", p.Nombre);
        Assert.Equal(96.80m, p.Pendiente);
        Assert.Equal("2 facturas vencidas sin cobrar", p.MotivosTexto);

        int? contadas = null;
        Action<int> alContar = n => contadas = n;
        // Recontadas is a static event, so it is removed in finally and does not leak into other
        // tests.
        frmPosiblesBajas.Recontadas += alContar;
        try
        {
            using var frm = new frmPosiblesBajas();
            // The form's constructor does the counting and raises the event with the number found.
            Assert.Equal(1, contadas);
            Assert.Equal(1, Campo<DataGridView>(frm, "dg").Rows.Count);
            // No access has been recorded, so the status bar says attendance is not tracked.
            Assert.StartsWith("1 posible baja · el centro no registra la asistencia", Campo<ToolStripStatusLabel>(frm, "lblEstado").Text);
        }
        finally { frmPosiblesBajas.Recontadas -= alContar; }
    }

    [Fact]
    public void Licencia_demo_admite_diez_clientes_y_rechaza_el_undecimo()
    {
        Entorno.Nuevo();
        // A fresh environment has the demo licence.
        Assert.Equal(EstadoLicencia.Demo, LicenciaService.Refrescar());
        for (int i = 1; i <= 10; i++) Cliente("Socio " + i);

        // The eleventh client is refused with the message about the limit, and the count stays at
        // ten.
        var ex = Assert.Throws<ReglaNegocioException>(() => Cliente("Socio 11"));
        Assert.Contains("no cabe ninguno más", ex.Message);
        Assert.Equal(10, ClienteRepository.GetAll().Count);
        // La importación también: ni al simular.
        string ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(ruta, "Nombre;Apellidos\r\nNuevo;Socio\r\n");
        // The import is refused even as a simulation, because the licence cannot take another
        // client.
        Assert.Throws<ReglaNegocioException>(() => ImportadorCsvClientes.Importar(ruta, soloSimular: true));
        Assert.Throws<ReglaNegocioException>(() => ImportadorCsvClientes.Importar(ruta, soloSimular: false));
        Assert.Equal(10, ClienteRepository.GetAll().Count);
    }

    // ------------------------------------------------------------------ reglas

    [Fact]
    public void Activar_desactivar_dar_de_baja_y_reactivar_rechazan_lo_que_no_toca()
    {
        Entorno.Nuevo();
        var svc = new ClientesService();
        int cli = Cliente("Marta");
        Matricular(cli, Actividad(), EsteMes);

        // A client with an active enrolment cannot be switched to inactive.
        var ex = Assert.Throws<ReglaNegocioException>(() => svc.CambiarActivo(cli, false));
        Assert.Contains("tiene 1 matrícula activa", ex.Message);
        svc.CambiarActivo(cli, true);                                   // ya activo: no hace nada
        // Reactivation is refused for a client who is already active, and a deregistration date in
        // the future is refused too.
        Assert.Throws<ReglaNegocioException>(() => svc.Reactivar(cli));
        Assert.Throws<ReglaNegocioException>(() => svc.DarDeBaja(cli, Hoy.AddDays(1)));
        Assert.True(ClienteRepository.GetById(cli).Activo);

        svc.DarDeBaja(cli, Hoy.AddHours(15));                            // la hora no cuenta
        // The time part is dropped: today plus 15 hours is stored as today.
        Assert.Equal(Hoy, ClienteRepository.GetById(cli).FechaBaja);
        // A second deregistration is refused, as is Prever for an id that does not exist.
        Assert.Throws<ReglaNegocioException>(() => svc.DarDeBaja(cli));
        Assert.Throws<ReglaNegocioException>(() => svc.Prever(9999));

        // Inactivo sin fecha (pasado a inactivo con el interruptor): aún se le puede dar de baja.
        int otro = Cliente("Luis");
        // Switching off with the toggle leaves FechaBaja null. Deregistration is still allowed
        // after that, and it accepts a past date.
        svc.CambiarActivo(otro, false);
        Assert.Null(ClienteRepository.GetById(otro).FechaBaja);
        Assert.Equal(0, svc.DarDeBaja(otro, Hoy.AddDays(-3)).MatriculasDadasDeBaja);
        Assert.Equal(Hoy.AddDays(-3), ClienteRepository.GetById(otro).FechaBaja);

        // El aviso de Moodle del diálogo de baja: el usuario o, sin él, «id N».
        int moodle = new ClientesService().Crear(new Cliente { Nombre = "Eva", MoodleUserId = 42 });
        Assert.Equal("id 42", svc.Prever(moodle).UsuarioMoodle);
        Assert.Contains("NO lo borra", svc.Prever(moodle).AvisoMoodle);
    }

    [Fact]
    public void Baja_con_cuotas_ya_emitidas_no_las_anula_y_avisa_de_la_deuda()
    {
        Entorno.Nuevo();
        int cli = new ClientesService().Crear(new Cliente
        {
            Nombre = "Ana", Apellidos = "López", Nif = "12345678Z", Direccion = "C/ Mayor 1", Cp = "29001",
            Poblacion = "Málaga", Provincia = "Málaga", Pais = "España", FechaAlta = Hoy,
        });
        Matricular(cli, Actividad(), EsteMes.AddMonths(-1));
        var fact = ServiciosApp.Facturacion;
        // The draft with both fees (96.80) is issued; after a 50 € payment, 46.80 remains.
        var emitida = fact.Emitir(new CuotasAutomaticasService().BorradorDeCuotas(cli)!, Hoy);
        fact.RegistrarCobro(emitida.Id, 50m, FormaPago.Efectivo);
        var svc = new ClientesService();

        var prev = svc.Prever(cli);
        Assert.Equal(46.80m, prev.DeudaPendiente);
        // Issuing the draft consumed it, so no fees are left in drafts.
        Assert.Equal(0, prev.CuotasEnBorradores);

        var r = svc.DarDeBaja(cli, EsteMes, eliminarBorradores: true);

        Assert.Equal(1, r.MatriculasDadasDeBaja);
        // Fees already invoiced are not cancelled. They are counted apart, and the invoice keeps
        // its outstanding 46.80.
        Assert.Equal(0, r.CuotasAnuladas);
        Assert.Equal(1, r.CuotasYaFacturadas);
        Assert.All(Cuotas(cli), q => Assert.Equal(EstadoCuota.Facturada, q.Estado));
        Assert.Equal(46.80m, new FacturasRepository().Obtener(emitida.Id)!.Pendiente);
        Assert.False(ClienteRepository.GetById(cli).Activo);
    }

    [Fact]
    public void Matricular_y_dar_de_baja_matriculas_siguen_sus_reglas()
    {
        Entorno.Nuevo();
        var svc = new MatriculasService();
        int cli = Cliente("Marta"), yoga = Actividad("Yoga"), pilates = Actividad("Pilates");
        // Builds enrolments at 30 € with a 10 % discount for the given activity, dates and,
        // optionally, another client.
        AltaMatricula Alta(int act, DateTime desde, DateTime? hasta = null, int? cliente = null) =>
            new() { ClienteId = cliente ?? cli, ActividadId = act, Precio = 30m, DescuentoPct = 10m, Desde = desde, Hasta = hasta };

        int m1 = svc.Matricular(Alta(yoga, EsteMes), false).MatriculaId;
        // The same activity twice is refused unless permitirDuplicada is passed, as in m2.
        Assert.Throws<ReglaNegocioException>(() => svc.Matricular(Alta(yoga, EsteMes), false));
        // An end date before the start date is refused, and so are an unknown activity and an
        // unknown client.
        Assert.Throws<ReglaNegocioException>(() => svc.Matricular(Alta(pilates, Hoy, Hoy.AddDays(-1)), false));
        Assert.Throws<ReglaNegocioException>(() => svc.Matricular(Alta(9999, Hoy), false));
        Assert.Throws<ReglaNegocioException>(() => svc.Matricular(Alta(yoga, Hoy, cliente: 9999), false));
        int m2 = svc.Matricular(Alta(yoga, EsteMes), permitirDuplicada: true).MatriculaId;
        var m = new MatriculasRepository().GetById(m1);
        Assert.Equal(32.67, m.Total, 2);                                // 30 − 10 % = 27 + 21 %

        // Con otra matrícula activa el cliente sigue activo y no se propone la baja.
        var r = svc.DarDeBaja(m1, Hoy);
        Assert.Equal(1, r.MatriculasActivasRestantes);
        Assert.False(r.ClienteQuedaInactivo);
        Assert.False(r.ProponerBajaCliente);
        // Ending an enrolment that has already ended is refused.
        Assert.Throws<ReglaNegocioException>(() => svc.DarDeBaja(m1, Hoy));
        // Ya inactivo (sin fecha de baja): no «queda» inactivo, pero sí se propone la baja.
        ClienteRepository.CambiarEstado(cli, false);
        r = svc.DarDeBaja(m2, Hoy);
        Assert.False(r.ClienteQuedaInactivo);
        Assert.True(r.ProponerBajaCliente);

        // Matricular a un cliente de baja lo reabre.
        new ClientesService().DarDeBaja(cli, Hoy);
        // Enrolling a deregistered client reactivates the client and clears FechaBaja.
        var alta = svc.Matricular(Alta(pilates, Hoy), false);
        Assert.True(alta.ClienteReactivado);
        var c = ClienteRepository.GetById(cli);
        Assert.True(c.Activo);
        Assert.Null(c.FechaBaja);

        // Con la generación automática apagada el alta no crea cuotas.
        var cfg = ConfigManager.Cargar();
        (cfg.config ??= new Config()).generar_borradores_cuotas = false;
        ConfigManager.Guardar(cfg);
        var cuotas = new CuotasAutomaticasService().AlDarDeAltaMatricula(alta.MatriculaId, cli, Hoy, OpcionesCuotasAuto.Desde(ConfigManager.Cargar()));
        Assert.False(cuotas.HuboCambios);
        Assert.Empty(Cuotas(cli));
    }

    [Fact]
    public void Ficha_de_un_cliente_de_baja_conserva_estado_y_fechas_al_guardar()
    {
        Entorno.Nuevo();
        int cli = Cliente("Marta");
        new ClientesService().DarDeBaja(cli, Hoy.AddDays(-10));
        using var frm = new frmCliente(ClienteRepository.GetById(cli));
        // A client with a deregistration date opens as Inactivo.
        Assert.Contains("Inactivo", Campo<ToolStripStatusLabel>(frm, "lblActivo").Text);
        Campo<TextBox>(frm, "txtMemo").Text = "Volverá en septiembre";

        // Saving a note must not reactivate the client or move its date. Fields left empty stay
        // null, and an unset sex is stored as "N".
        Llamar(frm, "btnGuardar_Click", frm, EventArgs.Empty);

        var c = ClienteRepository.GetById(cli);
        Assert.Equal("Volverá en septiembre", c.Memo);
        Assert.False(c.Activo);
        Assert.Equal(Hoy.AddDays(-10), c.FechaBaja!.Value.Date);
        Assert.Null(c.FechaNacimiento);
        Assert.Null(c.Peso);
        Assert.Equal("N", c.Sexo);
    }

    [Fact]
    public void Utilidades_ocupan_su_pestana_y_el_buscador_de_la_lista_tiene_ancho()
    {
        Entorno.Nuevo();
        using (var frm = new frmCliente())
            Assert.Equal(DockStyle.Fill, Campo<TabPage>(frm, "tabUtilidades").Controls[0].Dock);
        using var lista = new frmGestionClientes();
        // The list's search box is at least 100 pixels wide.
        Assert.True(Campo<ToolStripTextBox>(lista, "toolStripTextBoxBuscar").Width >= 100);
    }

    [Fact]
    public void Filtrar_clientes_combina_texto_estado_y_actividad()
    {
        Entorno.Nuevo();
        int yoga = Actividad("Yoga");
        int ana = new ClientesService().Crear(new Cliente { Nombre = "Ana", Apellidos = "García", Email = "ana@Correo.es", Telefono1 = "600111222" });
        int luis = new ClientesService().Crear(new Cliente { Nombre = "Luis", Apellidos = "Garcés" });
        int eva = new ClientesService().Crear(new Cliente { Nombre = "Eva", Apellidos = "Ruiz", Nif = "12345678Z" });
        new MatriculasService().Matricular(new AltaMatricula { ClienteId = ana, ActividadId = yoga, Precio = 30m, Desde = Hoy }, false);
        new ClientesService().DarDeBaja(luis, Hoy);

        // activo null means no state filter. act narrows to clients with an active enrolment in
        // that activity.
        int[] Ids(string texto, int? act, bool? activo) => ClienteRepository.Filtrar(texto, act, activo).Select(c => c.Id).ToArray();
        // Matching ignores case, and results are sorted by surname, so Garcés comes before García.
        Assert.Equal(new[] { luis, ana }, Ids("GAR", null, null));          // por apellidos, ordenado
        Assert.Equal(new[] { ana }, Ids("gar", null, true));
        Assert.Equal(new[] { luis }, Ids("gar", null, false));
        Assert.Equal(new[] { ana }, Ids("correo.ES", null, null));
        // Text also matches part of the email, the phone ("1112" inside 600111222) or the NIF,
        // ignoring case.
        Assert.Equal(new[] { ana }, Ids("1112", null, null));
        Assert.Equal(new[] { eva }, Ids("345678z", null, null));
        // Empty text with an activity returns only Ana, the client enrolled in it. Searching for
        // Eva's surname with that activity returns nothing.
        Assert.Equal(new[] { ana }, Ids("", yoga, null));
        Assert.Empty(Ids("ruiz", yoga, null));
        // Null text and activity 0 apply no filter, so all three clients come back.
        Assert.Equal(3, Ids(null!, 0, null).Length);
    }

    [Fact]
    public void Importar_CSV_lee_comas_comillas_Windows1252_y_avisa_de_lo_que_no_entiende()
    {
        Entorno.Nuevo();
        // A separate folder for this file; the same path is rewritten below.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string ruta = Path.Combine(dir, "socios.csv");
        // Comma-separated, with the surnames split into two columns that get joined. The quoted
        // note contains a line break and doubled quotes. Warnings count records rather than
        // physical lines: José is 2, María 3 and the "9" row 5, even though the note spans two
        // lines.
        File.WriteAllText(ruta,
            "Código,Nombre,Apellido1,Apellido2,NIF,Población,Sexo,Fecha alta,Descuento,Forma de pago,Observaciones\r\n" +
            "7,José,Núñez,Peña,00000000-t,Cádiz,Varón,2024-01-15,150,bizum,\"Línea uno\r\nlínea dos, con \"\"coma\"\"\"\r\n" +
            "8,María,,,12345678A,,mujer,31/02/2024,\"12,5 %\",Tarjeta,\r\n" +
            ",,,,,,,,,,\r\n" +
            "9,,,,,,,,,,\r\n", Encoding.GetEncoding(28591));

        // The file is written in a single-byte code page rather than UTF-8, so accented headers
        // and names must still be read correctly.
        var r = ImportadorCsvClientes.Importar(ruta, soloSimular: false);

        Assert.Equal(2, r.Importados);
        // Only the "9" row, which has no name, counts as omitted; the all-empty row is skipped
        // without being counted.
        Assert.Equal(1, r.Omitidos);
        var todos = ClienteRepository.GetAll();
        var jose = ClienteRepository.GetById(todos.Single(c => c.Nombre == "José").Id);
        Assert.Equal("7", jose.Codigo);
        Assert.Equal("Núñez Peña", jose.Apellidos);
        Assert.Equal("00000000T", jose.Nif);
        Assert.Equal("Cádiz", jose.Poblacion);
        Assert.Equal("H", jose.Sexo);
        Assert.Equal(new DateTime(2024, 1, 15), jose.FechaAlta!.Value.Date);
        // A discount of 150 is dropped with a warning, leaving null; the unknown payment method
        // "bizum" is stored empty.
        Assert.Null(jose.Descuento);
        Assert.Equal("", jose.FormaPago);                                 // NULL en la base de datos
        Assert.Equal("Línea uno\r\nlínea dos, con \"coma\"", jose.Memo);
        var maria = ClienteRepository.GetById(todos.Single(c => c.Nombre == "María").Id);
        // An NIF that fails the check is kept as written and only produces a warning.
        Assert.Equal("12345678A", maria.Nif);
        Assert.Equal("M", maria.Sexo);
        // An impossible date falls back to today, with a warning. "12,5 %" is read as 12.5 and
        // "mujer" as M.
        Assert.Equal(Hoy, maria.FechaAlta!.Value.Date);
        Assert.Equal(12.5, maria.Descuento);
        Assert.Equal("tarjeta", maria.FormaPago);
        Assert.Contains(r.Avisos, a => a.StartsWith("Línea 2:") && a.Contains("descuento"));
        Assert.Contains(r.Avisos, a => a.StartsWith("Línea 2:") && a.Contains("bizum"));
        Assert.Contains(r.Avisos, a => a.StartsWith("Línea 3:") && a.Contains("NIF"));
        Assert.Contains(r.Avisos, a => a.StartsWith("Línea 3:") && a.Contains("31/02/2024"));
        Assert.Contains(r.Avisos, a => a.StartsWith("Línea 5:") && a.Contains("sin nombre"));

        // A file without a name column is refused.
        File.WriteAllText(ruta, "Código;Teléfono\r\n1;600111222\r\n");
        Assert.Throws<ReglaNegocioException>(() => ImportadorCsvClientes.Importar(ruta, soloSimular: true));
        // A file with only blank lines is refused.
        File.WriteAllText(ruta, "\r\n\r\n");
        Assert.Throws<ReglaNegocioException>(() => ImportadorCsvClientes.Importar(ruta, soloSimular: true));
    }

    [Fact]
    public void Posibles_bajas_solo_miran_la_asistencia_si_el_centro_la_registra()
    {
        Entorno.Nuevo();
        int act = Actividad();
        var accesos = new AccesosRepository();
        // Enrols the client diasMatriculado days ago and, if given, records an entry at 18:00 on
        // the day ultimaVisita days ago.
        int Socio(string nombre, int diasMatriculado, int? ultimaVisita)
        {
            int id = Cliente(nombre);
            new MatriculasService().Matricular(new AltaMatricula { ClienteId = id, ActividadId = act, Precio = 30m, Desde = Hoy.AddDays(-diasMatriculado) }, false);
            if (ultimaVisita is int d)
                accesos.Insertar(new RegistroAcceso { ClienteId = id, FechaHora = Hoy.AddDays(-d).AddHours(18), Tipo = "entrada" });
            return id;
        }
        var o = new OpcionesPosiblesBajas { dias_sin_asistir = 30, facturas_impagadas = 2, dias_devoluciones = 90 };

        int bea = Socio("Bea", 100, null);
        Socio("Carla", 10, null);
        // Sin ningún acceso registrado en el centro no se juzga la asistencia.
        Assert.False(PosiblesBajasService.CentroRegistraAsistencia(Hoy));
        // While no access exists at all, attendance is not judged, so even Bea (100 days, never
        // came) is not counted.
        Assert.Equal(0, PosiblesBajasService.Contar(o));

        int ana = Socio("Ana", 100, 40);
        Socio("Dora", 100, 5);
        int ines = Socio("Inés", 100, null);
        // Dora came 5 days ago, within the 30-day threshold, and Inés is inactive; neither appears
        // in the result below.
        ClienteRepository.CambiarEstado(ines, false);
        Assert.True(PosiblesBajasService.CentroRegistraAsistencia(Hoy));

        var lista = PosiblesBajasService.Buscar(o);
        // Ana counts for 40 days without coming, and Bea because she has not come in the 100 days
        // since enrolling. Carla, enrolled 10 days ago, does not count.
        Assert.Equal(new[] { ana, bea }, lista.Select(p => p.ClienteId));
        Assert.Equal("40 días sin venir", lista[0].MotivosTexto);
        Assert.Equal(Hoy.AddDays(-40), lista[0].UltimaAsistencia);
        Assert.Equal("no ha venido desde el alta (100 días)", lista[1].MotivosTexto);
        // Setting dias_sin_asistir to 0 turns the attendance criterion off, so nobody appears.
        Assert.Empty(PosiblesBajasService.Buscar(new OpcionesPosiblesBajas { dias_sin_asistir = 0 }));

        // Umbrales: una factura vencida no llega a dos; una devolución en la ventana sí cuenta; 0 apaga.
        var d = new DatosPosibleBaja { FacturasImpagadas = 1, Devoluciones = 1 };
        // One overdue invoice is below the threshold of 2, while one returned receipt within the
        // 90-day window is enough.
        Assert.Equal(new[] { "1 recibo devuelto" }, PosiblesBajasService.Evaluar(d, o, Hoy, false));
        // With every threshold at zero, no criterion applies and no reason is returned.
        Assert.Empty(PosiblesBajasService.Evaluar(d, new OpcionesPosiblesBajas { dias_sin_asistir = 0, facturas_impagadas = 0, dias_devoluciones = 0 }, Hoy, true));
    }
}
