/*
 * Exercises Moodle configuration, course linking, student and teacher sync, the action log and
 * GDPR anonymization against SustitutoMoodle, a simulated Moodle whose courses, users, enrolments,
 * roles and received calls the asserts read back. The constructor starts a fresh environment and
 * forces the licence module on, and Dispose turns it off again and disposes the simulator, so each
 * test starts contracted. Configurar saves the address and token through the same normalize and
 * validate steps as the options screen and returns the options read back from the configuration.
 * The sync tests build a plan with PrepararAsync, apply it with EjecutarAsync and count successes
 * and errors; a second plan that comes back empty shows the state is up to date.
 */
using System.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Moodle;

namespace Zalvolin.Tests;

/// <summary>
/// Moodle contra un Moodle simulado en 127.0.0.1: conexión, enlace de actividades, sincronización de
/// alumnos y profesores, registro, anonimización RGPD y el módulo de la licencia.
/// </summary>
public class MoodleTests : IDisposable
{
    /// <summary>
    /// A separate simulator per test keeps the courses, users and call lists of tests apart.
    /// </summary>
    readonly SustitutoMoodle _sim;

    public MoodleTests()
    {
        // The environment is created before the simulator and before anything reads the
        // configuration.
        Entorno.Nuevo();
        _sim = new SustitutoMoodle();
        // Moodle es un módulo de la licencia y la demo no lo trae: la prueba usa la llave del propio programa.
        MoodleService.ForzarContratadoParaPruebas(true);
    }

    public void Dispose()
    {
        // Null lets the real licence decide again once the test is over.
        MoodleService.ForzarContratadoParaPruebas(null);
        _sim.Dispose();
    }

    /// <summary>Lo que guarda la sección Moodle de Opciones: dirección y token, en la configuración.</summary>
    OpcionesMoodle Configurar(string direccion, string token, Action<OpcionesMoodle>? ajustar = null)
    {
        // The whole configuration is loaded, only its moodle section is changed, and it is saved
        // again.
        var cfg = ConfigManager.Cargar();
        var m = cfg.moodle;
        m.url = MoodleService.NormalizarUrl(direccion);
        MoodleService.EstablecerToken(m, token);
        ajustar?.Invoke(m);
        // Validation must pass here, so an invalid setup fails at this point and not inside the
        // Moodle calls.
        Assert.Null(MoodleService.ValidarOpciones(m));
        ConfigManager.Guardar(cfg);
        // Returning the saved options shows their normalized form, e.g. the URL without its
        // trailing slash.
        return MoodleService.Opciones();
    }

    /// <summary>
    /// The default passes the web-service endpoint, which normalization reduces to the site
    /// address.
    /// </summary>
    OpcionesMoodle Configurar(Action<OpcionesMoodle>? ajustar = null)
        => Configurar(_sim.Url + "webservice/rest/server.php", SustitutoMoodle.TokenValido, ajustar);

    static int Actividad(string nombre)
    {
        // Insert fills in the Id that is returned.
        var a = new Actividad { Nombre = nombre, Precio = 30, Tax = 21, Activo = true };
        ActividadesRepository.Insert(a);
        return a.Id;
    }

    /// <summary>
    /// Every client has the surname Prueba, which the log shows as "Prueba, Ana".
    /// </summary>
    static int Cliente(string nombre, string email) => new ClientesService().Crear(new Cliente
        { Nombre = nombre, Apellidos = "Prueba", Nif = "12345678Z", Email = email, Activo = true, FechaAlta = DateTime.Today });

    /// <summary>
    /// Only the new enrolment's id is kept.
    /// </summary>
    static int Matricular(int cliente, int actividad) => new MatriculasService().Matricular(
        new AltaMatricula { ClienteId = cliente, ActividadId = actividad, Precio = 30m, Desde = DateTime.Today }, false).MatriculaId;

    /// <summary>Un curso en Moodle y una actividad enlazada con él.</summary>
    (int Curso, int Actividad) ActividadConCurso(string nombre)
    {
        // The course is named "<nombre> online" with the upper-cased name as short name, e.g.
        // "Inglés online" and "INGLÉS".
        int curso = _sim.NuevoCurso(nombre + " online", nombre.ToUpperInvariant());
        int act = Actividad(nombre);
        // The link uses a CursoMoodle built here rather than one fetched from the simulator.
        MoodleService.EnlazarCurso(act, new CursoMoodle { Id = curso, Nombre = nombre + " online", NombreCorto = nombre.ToUpperInvariant() });
        return (curso, act);
    }

    [Fact]
    public async Task Conexion_se_configura_y_se_prueba_con_el_token()
    {
        _sim.NuevoCurso("Inglés B1", "ING-B1");
        // Se pega la dirección del servicio web: queda la del sitio.
        var o = Configurar();
        // The pasted endpoint has been reduced to the site URL with no trailing slash.
        Assert.Equal(_sim.Url.TrimEnd('/'), o.url);
        Assert.True(MoodleService.Activo(o));

        var r = await MoodleService.ProbarConexionAsync(MoodleService.CrearCliente(o));
        Assert.Equal("Aula de pruebas", r.Info.Sitio);
        Assert.Equal(1, r.Cursos);              // la portada del sitio no cuenta
        Assert.Empty(r.Faltan);
        Assert.Contains("Están todas las funciones que usa Zalvolin.", MoodleService.Informe(r));

        // Un token equivocado: Moodle lo rechaza y el mensaje dice dónde mirar.
        o = Configurar(_sim.Url, "token-equivocado");
        // A rejected token arrives as MoodleException carrying Moodle's own code.
        var ex = await Assert.ThrowsAsync<MoodleException>(() => MoodleService.ProbarConexionAsync(MoodleService.CrearCliente(o)));
        Assert.Equal("invalidtoken", ex.Codigo);
        Assert.StartsWith("Moodle no reconoce el token.", ex.Message);
    }

    [Fact]
    public async Task Opciones_incompletas_o_una_direccion_que_no_es_Moodle_se_rechazan_con_claridad()
    {
        var o = new OpcionesMoodle();
        Assert.Null(MoodleService.ValidarOpciones(o));   // sin rellenar, no se queja
        o.url = "aula.ejemplo.es";
        // An address without a token is refused with the message naming where to fill it in.
        Assert.Equal("Falta el token del servicio web de Moodle (Opciones › Moodle).", MoodleService.ValidarOpciones(o));
        o.url = "ftp://aula.ejemplo.es";
        MoodleService.EstablecerToken(o, "t");
        // An ftp scheme is refused even though a token is now set.
        Assert.StartsWith("La dirección del Moodle no es válida", MoodleService.ValidarOpciones(o));
        o.url = "https://aula.ejemplo.es";
        o.sincronizar_profesores = true;
        o.rol_profesor_id = 5;
        // With teacher sync on, role id 5 is refused with the message about matching the members'
        // role.
        Assert.Equal("El rol de los profesores no puede ser el mismo que el de los socios.", MoodleService.ValidarOpciones(o));

        // Una dirección que responde, pero no es el Moodle: error HTTP con la pista de la dirección.
        o = Configurar(_sim.Url + "otra", SustitutoMoodle.TokenValido);
        var ex = await Assert.ThrowsAsync<ReglaNegocioException>(() => MoodleService.ProbarConexionAsync(MoodleService.CrearCliente(o)));
        Assert.Contains("error HTTP 404", ex.Message);
    }

    [Fact]
    public async Task Sin_el_modulo_en_la_licencia_no_se_habla_con_Moodle()
    {
        // Periodic sync is switched on, so only the licence can stop it.
        var o = Configurar(m => m.sincronizacion_periodica = true);
        // La licencia de verdad: la demo no incluye el aula virtual.
        MoodleService.ForzarContratadoParaPruebas(null);
        Assert.False(MoodleService.Activo(o));

        var ex = Assert.Throws<ReglaNegocioException>(() => MoodleService.CrearCliente(o));
        Assert.StartsWith("El módulo «Moodle» no está incluido en su licencia actual", ex.Message);
        // Each sync and anonymization entry point refuses at construction.
        Assert.Throws<ReglaNegocioException>(() => SincronizacionMoodle.DeConfiguracion(o));
        Assert.Throws<ReglaNegocioException>(() => SincronizacionProfesoresMoodle.DeConfiguracion(o));
        Assert.Throws<ReglaNegocioException>(() => AnonimizacionMoodle.DeConfiguracion(o));
        // The periodic check skips with "no toca" instead of throwing.
        Assert.Equal("no toca", (await new SincronizacionPeriodica().ComprobarAsync()).MotivoOmitida);
        // No request of any kind reached the simulator.
        Assert.Empty(_sim.Llamadas);
    }

    [Fact]
    public async Task Actividad_se_enlaza_con_un_curso_de_Moodle()
    {
        int ingles = _sim.NuevoCurso("Inglés B1", "ING-B1");
        int act = Actividad("Inglés");
        // The only course returned is Inglés B1, since the site front page is left out.
        var cursos = await MoodleService.CrearCliente(Configurar()).CursosAsync();
        var curso = Assert.Single(cursos);
        MoodleService.EnlazarCurso(act, curso);

        var repo = new MoodleRepository();
        var fila = repo.Actividades(DateTime.Today).Single(a => a.ActividadId == act);
        Assert.Equal(ingles, fila.CursoId);
        // The linked course is shown as "Name (SHORT)".
        Assert.Equal("Inglés B1 (ING-B1)", fila.Curso);
        Assert.True(repo.HayActividadesEnlazadas());

        // Linking to null removes the link and the repository no longer reports linked activities.
        MoodleService.EnlazarCurso(act, null);
        Assert.Null(repo.Actividades(DateTime.Today).Single(a => a.ActividadId == act).CursoId);
        Assert.False(repo.HayActividadesEnlazadas());
        // An activity id that does not exist is refused.
        Assert.Throws<ReglaNegocioException>(() => MoodleService.EnlazarCurso(act + 100, curso));
    }

    [Fact]
    public async Task Sincronizacion_de_alumnos_crea_y_matricula_y_la_baja_suspende_o_desmatricula_segun_la_opcion()
    {
        Configurar();
        var (curso, act) = ActividadConCurso("Inglés");
        int ana = Cliente("Ana", "ana@ejemplo.es"), luis = Cliente("Luis", "luis@ejemplo.es");
        int matAna = Matricular(ana, act), matLuis = Matricular(luis, act);

        // The parameterless DeConfiguracion works from the saved configuration.
        var sync = SincronizacionMoodle.DeConfiguracion();
        var plan = await sync.PrepararAsync();
        Assert.Equal(2, plan.Cuantas(AccionMoodle.CrearUsuario));
        Assert.Equal(2, plan.Cuantas(AccionMoodle.Matricular));
        var res = await sync.EjecutarAsync(plan);
        // Two user creations plus two enrolments make 4 successful operations.
        Assert.Equal((4, 0), (res.Correctas, res.Errores));

        var repo = new MoodleRepository();
        var uAna = _sim.UsuarioPorEmail("ana@ejemplo.es")!;
        var uLuis = _sim.UsuarioPorEmail("luis@ejemplo.es")!;
        // The Moodle username is the client's email.
        Assert.Equal("ana@ejemplo.es", uAna.Username);
        Assert.Equal(uAna.Id, repo.Cliente(ana).MoodleUsuarioId);
        Assert.False(_sim.MatriculaDe(uAna.Id, curso)!.Suspendida);
        Assert.Contains((uLuis.Id, curso, MoodleService.RolEstudiante), _sim.Roles);
        Assert.Equal(2, repo.ContarAlumnosActivos());
        Assert.True((await sync.PrepararAsync()).Vacio);     // ya está al día

        // Baja de Ana con la opción de serie: se suspende su matrícula (conserva notas y progreso).
        new MatriculasService().DarDeBaja(matAna, DateTime.Today);
        plan = await sync.PrepararAsync();
        // The default option produces a single Suspender for Ana.
        Assert.Equal(AccionMoodle.Suspender, Assert.Single(plan.Operaciones).Accion);
        await sync.EjecutarAsync(plan);
        Assert.True(_sim.MatriculaDe(uAna.Id, curso)!.Suspendida);
        Assert.Equal(1, repo.ContarAlumnosActivos());

        // Con «desmatricular», la baja quita del curso (también a la que estaba suspendida).
        Configurar(m => m.al_dar_de_baja = MoodleService.BajaDesmatricular);
        new MatriculasService().DarDeBaja(matLuis, DateTime.Today);
        // DeConfiguracion is called again after the change, so the sync works with the saved
        // «desmatricular» option.
        sync = SincronizacionMoodle.DeConfiguracion();
        plan = await sync.PrepararAsync();
        // Two unenrolments: Luis, and Ana, who had only been suspended.
        Assert.Equal(2, plan.Cuantas(AccionMoodle.Desmatricular));
        await sync.EjecutarAsync(plan);
        Assert.Null(_sim.MatriculaDe(uLuis.Id, curso));
        Assert.Null(_sim.MatriculaDe(uAna.Id, curso));
        // After both unenrolments, no client and course pair is left as managed.
        Assert.Empty(repo.Gestionadas());
    }

    [Fact]
    public async Task Registro_anota_cada_paso_y_los_fallos_de_Moodle_con_su_codigo()
    {
        Configurar();
        var (curso, ingles) = ActividadConCurso("Inglés");
        // Un curso que ya no existe en Moodle.
        int frances = Actividad("Francés");
        // Course 999 does not exist in the simulator, so enrolling there has to fail.
        MoodleService.EnlazarCurso(frances, new CursoMoodle { Id = 999, Nombre = "Francés online" });
        int ana = Cliente("Ana", "ana@ejemplo.es");
        Matricular(ana, ingles);
        Matricular(ana, frances);

        var sync = SincronizacionMoodle.DeConfiguracion();
        var plan = await sync.PrepararAsync();
        // The plan already warns about the missing course by name.
        Assert.Contains(plan.Avisos, a => a.Contains("Francés online"));
        var res = await sync.EjecutarAsync(plan);
        // The user creation and the Inglés enrolment succeed, and the Francés enrolment fails.
        Assert.Equal((2, 1), (res.Correctas, res.Errores));
        Assert.Contains("matriculación manual", res.MensajesError.Single());

        var repo = new MoodleRepository();
        var registro = repo.Registro(ana);
        // The log is read newest first, so user creation is last and the failed enrolment is
        // registro[0].
        Assert.Equal(new[] { "matricular", "matricular", "crear_usuario" }, registro.Select(l => l.Accion));
        var fallo = registro[0];
        Assert.False(fallo.Correcto);
        Assert.Equal(999, fallo.CursoId);
        // The error text starts with Moodle's code in brackets.
        Assert.StartsWith("[wsnoinstance] ", fallo.Error);
        Assert.Equal("Prueba, Ana", fallo.Cliente);
        Assert.True(registro[1].Correcto);
        Assert.Equal(curso, registro[1].CursoId);
        Assert.Equal("Matricular", SincronizacionMoodle.TextoCodigo(fallo.Accion));
        // Lo que falló no queda como gestionado: la próxima pasada lo vuelve a intentar.
        Assert.Equal(curso, repo.Gestionadas(ana).Single().CursoId);
        // The next plan contains only the retry for course 999.
        Assert.Equal(999, (await sync.PrepararAsync()).Operaciones.Single().CursoId);
    }

    [Fact]
    public async Task Sincronizacion_de_profesores_da_el_rol_y_lo_retira_al_dejar_la_actividad()
    {
        Configurar(m => m.sincronizar_profesores = true);
        var (curso, act) = ActividadConCurso("Inglés");
        // Marta ya tiene usuario en Moodle y está en el curso como alumna; Pedro no tiene usuario.
        int uMarta = _sim.NuevoUsuario("marta", "marta@ejemplo.es");
        _sim.Matricular(uMarta, curso, MoodleService.RolEstudiante);
        var profesores = new ProfesoresService();
        var marta = new Profesor { Nombre = "Marta", Apellidos = "Gil", Email = "marta@ejemplo.es", ActividadIds = [act] };
        // Marta has no MoodleRol and Pedro has "teacher"; the asserts below show they get the
        // editing and non-editing teacher roles.
        var pedro = new Profesor { Nombre = "Pedro", Apellidos = "Sanz", Email = "pedro@ejemplo.es", MoodleRol = "teacher", ActividadIds = [act] };
        profesores.Guardar(marta);
        profesores.Guardar(pedro);

        var sync = SincronizacionProfesoresMoodle.DeConfiguracion();
        var plan = await sync.PrepararAsync();
        // Marta, who already exists, is linked and given the role; Pedro is created and enrolled.
        Assert.Equal(new List<AccionMoodle> { AccionMoodle.VincularUsuario, AccionMoodle.AsignarRol, AccionMoodle.CrearUsuario, AccionMoodle.Matricular },
                     plan.Operaciones.Select(op => op.Accion).ToList());
        var res = await sync.EjecutarAsync(plan);
        Assert.Equal((4, 0), (res.Correctas, res.Errores));
        int uPedro = _sim.UsuarioPorEmail("pedro@ejemplo.es")!.Id;
        Assert.Contains((uMarta, curso, MoodleService.RolProfesorEditorId), _sim.Roles);
        Assert.Contains((uPedro, curso, MoodleService.RolProfesorSinEdicionId), _sim.Roles);
        Assert.NotNull(_sim.MatriculaDe(uPedro, curso));
        Assert.True((await sync.PrepararAsync()).Vacio);

        // Dejan la actividad: a Marta solo se le quita el rol que le dio Zalvolin; a Pedro, al que
        // matriculó Zalvolin, se le desmatricula.
        marta.ActividadIds = [];
        pedro.ActividadIds = [];
        profesores.Guardar(marta);
        profesores.Guardar(pedro);
        plan = await sync.PrepararAsync();
        // Leaving the activity only removes what the sync added: Marta's role and Pedro's
        // enrolment.
        Assert.Equal(new List<AccionMoodle> { AccionMoodle.QuitarRol, AccionMoodle.Desmatricular }, plan.Operaciones.Select(op => op.Accion).ToList());
        await sync.EjecutarAsync(plan);
        Assert.DoesNotContain((uMarta, curso, MoodleService.RolProfesorEditorId), _sim.Roles);
        // Marta's earlier student role stays.
        Assert.Contains((uMarta, curso, MoodleService.RolEstudiante), _sim.Roles);
        Assert.Null(_sim.MatriculaDe(uPedro, curso));
        Assert.Empty(new MoodleProfesoresRepository().Gestionadas());
        // Marta's log is newest first: role removed, role assigned, user linked.
        Assert.Equal(new[] { "quitar_rol", "asignar_rol", "vincular_usuario" },
                     new MoodleRepository().Registro(profesorId: marta.Id).Select(l => l.Accion));
    }

    [Fact]
    public async Task Anonimizar_un_cliente_suspende_y_anonimiza_su_usuario_de_Moodle_y_reintenta_si_falla()
    {
        Configurar();
        var (_, act) = ActividadConCurso("Inglés");
        int ana = Cliente("Ana", "ana@ejemplo.es");
        Matricular(ana, act);
        var sync = SincronizacionMoodle.DeConfiguracion();
        await sync.EjecutarAsync(await sync.PrepararAsync());
        var repo = new MoodleRepository();
        // The Moodle user id comes from the repository, filled by the sync run above.
        int uid = repo.Cliente(ana).MoodleUsuarioId;

        // The local anonymization succeeds and leaves the Moodle part pending.
        Assert.True(new RgpdService().Anonimizar(ana).MoodlePendiente);
        Assert.True(AnonimizacionMoodle.Pendiente(ana));

        // Moodle no acepta el token: queda pendiente, sin tocar, y anotado con el paso que falló.
        var fallo = await AnonimizacionMoodle.DeConfiguracion(Configurar(_sim.Url, "caducado")).AnonimizarAsync(ana);
        Assert.False(fallo.Completo);
        Assert.StartsWith("No se pudo suspender al usuario en Moodle: [invalidtoken]", fallo.Error);
        Assert.True(AnonimizacionMoodle.Pendiente(ana));
        Assert.False(_sim.UsuarioPorId(uid)!.Suspendido);

        Configurar();
        // Retrying after a valid token is restored handles the one pending client.
        var reintento = await AnonimizacionMoodle.DeConfiguracion().ReintentarPendientesAsync();
        Assert.Equal((1, 0), (reintento.Correctas, reintento.Errores));
        var u = _sim.UsuarioPorId(uid)!;
        Assert.True(u.Suspendido);
        // Every identifying field is replaced using the Moodle user id, and the ID number is
        // emptied.
        Assert.Equal(("anonimizado" + uid, "Cliente", "anonimizado " + uid, "anonimizado" + uid + "@anonimo.invalid", ""),
                     (u.Username, u.Nombre, u.Apellidos, u.Email, u.IdNumber));
        Assert.False(AnonimizacionMoodle.Pendiente(ana));
        Assert.Empty(repo.Gestionadas(ana));
        // The two newest log entries are the successful "olvidar" and, before it, the failed one.
        var registro = repo.Registro(ana).Take(2).ToList();
        Assert.All(registro, l => Assert.Equal("olvidar", l.Accion));
        Assert.True(registro[0].Correcto);
        Assert.False(registro[1].Correcto);
    }
}
