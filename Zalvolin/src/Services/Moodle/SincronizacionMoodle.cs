/*
 * Works out the operations that bring students' Moodle course enrolments in line with the local
 * records, then carries them out. PrepararAsync reads the local state from the repository and
 * looks up in Moodle the usernames of clients with no linked user. It can also fetch who is really
 * enrolled in each course, and passes everything to the static Planificar, which only builds lists
 * of operations, problems and warnings. EjecutarAsync then runs the operations in plan order,
 * remembering the user id produced by a create or link step so later steps for that client can use
 * it. It logs every success and failure through the repository. SincronizarClienteAsync chains
 * both for one client.
 */
using System.Globalization;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Repositories;
namespace Zalvolin.Services.Moodle;
/// <summary>
/// Calcula y ejecuta la sincronización de alumnos con Moodle.
///
/// <para>El cálculo (<see cref="Planificar"/>) es puro: a partir del estado local y el de Moodle
/// produce una lista de operaciones, sin tocar nada, para poder mostrársela al usuario y dejarle
/// revisarla antes de aplicarla.</para>
///
/// <para>Las matrículas que Zalvolin <b>no</b> gestiona (por ejemplo la del profesor) se respetan
/// y no figuran como operación alguna.</para></summary>
public sealed class SincronizacionMoodle
{
    /// <summary>
    /// Remote client used for every call to Moodle; it is the only constructor argument that cannot
    /// be left out.
    /// </summary>
    private readonly IClienteMoodle _moodle;
    private readonly ReglasSincronizacionMoodle _reglas;
    private readonly MoodleRepository _repo;
    /// <summary>
    /// Clock behind the date used to read local state, the start cutoff in MarcaUnix and the
    /// timestamps of saved enrolments and log entries.
    /// </summary>
    private readonly Func<DateTime> _ahora;
    public SincronizacionMoodle(IClienteMoodle moodle, ReglasSincronizacionMoodle reglas,
        MoodleRepository? repo = null, Func<DateTime>? ahora = null)
    {
        // Only the Moodle client is mandatory; rules, repository and clock fall back to defaults.
        _moodle = moodle ?? throw new ArgumentNullException(nameof(moodle));
        _reglas = reglas ?? new ReglasSincronizacionMoodle();
        _repo = repo ?? new MoodleRepository();
        _ahora = ahora ?? (() => DateTime.Now);
    }
    /// <summary>
    /// When no options are passed, the current ones from MoodleService are used; the repository and
    /// clock always take their defaults here.
    /// </summary>
    public static SincronizacionMoodle DeConfiguracion(Infrastructure.OpcionesMoodle? o = null)
    {
        o ??= MoodleService.Opciones();
        return new SincronizacionMoodle(MoodleService.CrearCliente(o), ReglasSincronizacionMoodle.De(o));
    }
    /// <summary>
    /// Gives the fixed code stored in the log for each action; the default arm covers Desmatricular
    /// and any value not listed, and TextoCodigo relies on these codes being distinct.
    /// </summary>
    public static string Codigo(AccionMoodle a) => a switch
    {
        AccionMoodle.CrearUsuario => "crear_usuario",
        AccionMoodle.VincularUsuario => "vincular_usuario",
        AccionMoodle.Matricular => "matricular",
        AccionMoodle.Reactivar => "reactivar",
        AccionMoodle.Suspender => "suspender",
        AccionMoodle.AsignarRol => "asignar_rol",
        AccionMoodle.CambiarRol => "cambiar_rol",
        AccionMoodle.QuitarRol => "quitar_rol",
        AccionMoodle.Anotar => "anotar",
        AccionMoodle.Olvidar => "olvidar",
        _ => "desmatricular",
    };

    /// <summary>
    /// The suspendida flag only changes the label of Matricular, so a debtor's enrolment shows as
    /// enrolled-but-suspended.
    /// </summary>
    public static string Texto(AccionMoodle a, bool suspendida = false) => a switch
    {
        AccionMoodle.CrearUsuario => IdiomaManager.GetTexto("Moodle_AccCrear", "Crear usuario"),
        AccionMoodle.VincularUsuario => IdiomaManager.GetTexto("Moodle_AccVincular", "Vincular usuario existente"),
        AccionMoodle.Matricular => suspendida
            ? IdiomaManager.GetTexto("Moodle_AccMatricularSuspendido", "Matricular (suspendido por deuda)")
            : IdiomaManager.GetTexto("Moodle_AccMatricular", "Matricular"),
        AccionMoodle.Reactivar => IdiomaManager.GetTexto("Moodle_AccReactivar", "Reactivar matrícula"),
        AccionMoodle.Suspender => IdiomaManager.GetTexto("Moodle_AccSuspender", "Suspender matrícula"),
        AccionMoodle.AsignarRol => IdiomaManager.GetTexto("Moodle_AccAsignarRol", "Asignar rol"),
        AccionMoodle.CambiarRol => IdiomaManager.GetTexto("Moodle_AccCambiarRol", "Cambiar de rol"),
        AccionMoodle.QuitarRol => IdiomaManager.GetTexto("Moodle_AccQuitarRol", "Quitar rol"),
        AccionMoodle.Anotar => IdiomaManager.GetTexto("Moodle_AccAnotar", "Anotar (ya tenía el rol)"),
        AccionMoodle.Olvidar => IdiomaManager.GetTexto("Moodle_AccOlvidar", "Dejar de gestionar"),
        _ => IdiomaManager.GetTexto("Moodle_AccDesmatricular", "Desmatricular"),
    };

    /// <summary>
    /// Reverse lookup from a logged code to its label by trying every enum value; an unknown code
    /// such as "borrar" is returned unchanged.
    /// </summary>
    public static string TextoCodigo(string codigo)
    {
        foreach (AccionMoodle a in Enum.GetValues(typeof(AccionMoodle)))
            if (Codigo(a) == codigo) return Texto(a);
        return codigo;
    }
    // ====== Cálculo (puro) ======
    /// <param name="usuariosExistentes">usuario → id en Moodle, de los usuarios que ya existen.</param>
    /// <param name="matriculadosReales">curso → usuarios matriculados según Moodle. Si no se pasa,
    /// no se comprueba si figuran matriculados en Moodle.</param>
    public static PlanSincronizacionMoodle Planificar(
        EstadoLocalMoodle estado, ReglasSincronizacionMoodle reglas,
        IReadOnlyDictionary<string, int>? usuariosExistentes = null,
        IReadOnlyDictionary<int, HashSet<int>>? matriculadosReales = null)
    {
        // A null rule set is replaced by the default one rather than rejected.
        reglas ??= new ReglasSincronizacionMoodle();
        PlanSincronizacionMoodle plan = new();
        // ToDictionary throws on a repeated ClienteId; the map filters desired enrolments below
        // and supplies names, so a client missing from it is never planned.
        Dictionary<int, ClienteParaMoodle> clientes = estado.Clientes.ToDictionary(c => c.ClienteId);
        // --- Qué deberían tener, fusionando las que coinciden en alumno y curso
        string Curso(int curso, string? nombre)
            => string.IsNullOrWhiteSpace(nombre)
                ? (estado.NombresCurso.TryGetValue(curso, out string? n) && !string.IsNullOrWhiteSpace(n) ? n : string.Format(IdiomaManager.GetTexto("Moodle_CursoN", "curso {0}"), curso))
                : nombre;
        // Desired enrolments of unknown clients are dropped and those sharing client and course
        // are merged: first non-blank course name, earliest start, and an open end if any is open,
        // else the latest end. Example: starts 1 Mar and 15 Feb, ends 30 Jun and null give start
        // 15 Feb with no end.
        List<MatriculaDeseadaMoodle> deseadas =
            [.. estado.Deseadas.Where(d => clientes.ContainsKey(d.ClienteId))
                .GroupBy(d => (d.ClienteId, d.CursoId))
                .Select(g => new MatriculaDeseadaMoodle
                {
                    ClienteId = g.Key.ClienteId,
                    CursoId = g.Key.CursoId,
                    Curso = g.Select(x => x.Curso).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)),
                    Desde = g.Min(x => x.Desde),
                    Hasta = g.Any(x => x.Hasta == null) ? null : g.Max(x => x.Hasta),
                })];
        // --- Qué gestiona Zalvolin ahora
        Dictionary<(int, int), MatriculaGestionadaMoodle> gestionadas = estado.Gestionadas
            .ToDictionary(g => (g.ClienteId, g.CursoId));
        // --- Resolver usuario y ver qué añadir / cambiar
        HashSet<int> alumnosActivos = new(estado.AlumnosActivos);
        // Students are handled in case-insensitive name order in the current culture, so when the
        // limit runs out it is the later names that are left out, the same way on every run.
        foreach (IGrouping<int, MatriculaDeseadaMoodle> alumno in deseadas.GroupBy(d => d.ClienteId)
                     .OrderBy(a => clientes[a.Key].NombreCompleto, StringComparer.CurrentCultureIgnoreCase))
        {
            ClienteParaMoodle c = clientes[alumno.Key];
            // Respetar el límite de alumnos (el de la licencia y el del usuario).
            if (reglas.LimiteAlumnos is not null
                && !alumnosActivos.Contains(c.ClienteId)
                && (!reglas.SuspenderConDeuda || !estado.ConDeudaVencida.Contains(c.ClienteId)))
            {
                // Only a student who is not already active and is not going to be suspended for
                // debt counts against the limit. Example: limit 100 with 100 active; a new student
                // without debt becomes a problem, while one with overdue invoices under
                // SuspenderConDeuda passes without being counted.
                if (alumnosActivos.Count >= reglas.LimiteAlumnos.Value)
                {
                    // The whole student is skipped, so none of their courses is planned.
                    plan.Problemas.Add(new ProblemaMoodle
                    {
                        ClienteId = c.ClienteId,
                        Cliente = c.NombreCompleto,
                        Motivo = MoodleService.MotivoLimiteAlumnos(reglas.LimiteAlumnos.Value),
                    });
                    continue;
                }
                // Counting the student at once makes the next new student see the updated total.
                alumnosActivos.Add(c.ClienteId);
            }
            // An id of zero or less means no Moodle user is linked yet.
            int? usuarioId = c.MoodleUsuarioId > 0 ? c.MoodleUsuarioId : null;
            string? usuario = c.MoodleUsername;
            if (usuarioId is null)
            {
                (string? sugerido, string? motivo) = MoodleService.NombreUsuario(c, reglas.Formato);
                // NombreUsuario gives either a suggested username or, when none can be built, the
                // reason that becomes the problem text.
                if (sugerido is null)
                {
                    plan.Problemas.Add(new ProblemaMoodle
                    {
                        ClienteId = c.ClienteId,
                        Cliente = c.NombreCompleto,
                        Motivo = motivo,
                    });
                    continue;
                }
                usuario = sugerido;
                // Only with a lookup map and a positive id is the student linked instead of
                // created; setting usuarioId lets the course checks below test presence and the
                // teacher role.
                if (usuariosExistentes is not null && usuariosExistentes.TryGetValue(sugerido, out int id) && id > 0)
                {
                    usuarioId = id;
                    plan.Operaciones.Add(new OperacionMoodle
                    {
                        Accion = AccionMoodle.VincularUsuario,
                        ClienteId = c.ClienteId,
                        Cliente = c.NombreCompleto,
                        Usuario = sugerido,
                        MoodleUsuarioId = id,
                        Motivo = IdiomaManager.GetTexto("Moodle_MotivoYaExiste", "ya existe en Moodle"),
                    });
                }
                else if (!MoodleService.EmailValido(c.Email)) // Moodle no puede crear el usuario sin correo
                {
                    // The student is skipped entirely, so no course operation is planned without a
                    // user to attach it to.
                    plan.Problemas.Add(new ProblemaMoodle
                    {
                        ClienteId = c.ClienteId,
                        Cliente = c.NombreCompleto,
                        Motivo = IdiomaManager.GetTexto("Moodle_MotivoSinEmail", "Moodle exige un email válido para crear el usuario y enviarle la contraseña"),
                    });
                    continue;
                }
                else
                {
                    // A create step carries no user id; the course steps that follow also carry
                    // none and EjecutarAsync fills it from this step's result, while presence and
                    // teacher checks stay unknown for this run.
                    plan.Operaciones.Add(new OperacionMoodle
                    {
                        Accion = AccionMoodle.CrearUsuario,
                        ClienteId = c.ClienteId,
                        Cliente = c.NombreCompleto,
                        Usuario = sugerido,
                    });
                }
            }
            // Debt is judged per student, so it affects all of that student's courses alike.
            bool deberiaEstarSuspendido = reglas.SuspenderConDeuda && estado.ConDeudaVencida.Contains(c.ClienteId);
            foreach (MatriculaDeseadaMoodle d in
                     alumno.OrderBy(x => x.CursoId))
            {
                gestionadas.TryGetValue((c.ClienteId, d.CursoId), out MatriculaGestionadaMoodle? existente);
                // Three-state presence: null when unknown (no user id, no enrolment data, or no
                // data for this course, e.g. after a failed lookup), otherwise whether Moodle
                // lists the user.
                bool? presente = usuarioId is null || matriculadosReales is null
                    || !matriculadosReales.TryGetValue(d.CursoId, out HashSet<int>? reales)
                    ? (bool?)null
                    : reales.Contains(usuarioId.Value);
                // A quien ya es profesor del curso no se le suspende: se le asigna el rol
                // en vez de matricularlo.
                bool esProfesorEnCurso = usuarioId is not null
                    && estado.ProfesoresEnCurso.Contains((usuarioId.Value, d.CursoId));
                // A teacher of the course is never planned as suspended in it, even with overdue
                // invoices.
                bool suspender = deberiaEstarSuspendido && !esProfesorEnCurso;
                // The course name comes from the desired enrolment, else from NombresCurso, else
                // the localized "curso N" text.
                OperacionMoodle op = new()
                {
                    ClienteId = c.ClienteId,
                    Cliente = c.NombreCompleto,
                    Usuario = usuario,
                    MoodleUsuarioId = usuarioId,
                    CursoId = d.CursoId,
                    Curso = Curso(d.CursoId, d.Curso),
                    Desde = d.Desde,
                    Hasta = d.Hasta,
                    Suspendida = suspender,
                };
                // A teacher of the course gets the role instead of an enrolment, unless Moodle
                // confirms they are absent, and only when the pair is not managed yet or is
                // managed as suspended.
                if (esProfesorEnCurso && presente != false && (existente is null || existente.Suspendida))
                {
                    op.Accion = AccionMoodle.AsignarRol;
                    op.Motivo = IdiomaManager.GetTexto("Moodle_MotivoEsProfesor", "es también profesor del curso");
                }
                else if (existente is null || presente == false)
                {
                    // The Suspendida flag set above travels with the enrolment, so a debtor is
                    // enrolled already suspended rather than enrolled and then suspended.
                    op.Accion = AccionMoodle.Matricular;
                    // The reason explains a re-enrolment when the pair was already managed, debt
                    // for a new suspended enrolment, and nothing otherwise.
                    op.Motivo = existente is not null ? IdiomaManager.GetTexto("Moodle_MotivoNoFigura", "no figura matriculado en Moodle") : suspender ? IdiomaManager.GetTexto("Moodle_MotivoDeuda", "tiene facturas vencidas sin cobrar") : null;
                }
                else if (!existente.Suspendida && suspender)
                {
                    op.Accion = AccionMoodle.Suspender;
                    op.Motivo = IdiomaManager.GetTexto("Moodle_MotivoDeuda", "tiene facturas vencidas sin cobrar");
                }
                else if (existente.Suspendida && !suspender)
                {
                    op.Accion = AccionMoodle.Reactivar;
                    op.Motivo = IdiomaManager.GetTexto("Moodle_MotivoVigente", "su matrícula vuelve a estar vigente");
                }
                else continue;
                // Only pairs that need a change reach the plan.
                plan.Operaciones.Add(op);
            }
        }
        // --- Lo que gestionábamos y ya no se debería gestionar
        HashSet<(int ClienteId, int CursoId)> claveDeseadas = [.. deseadas.Select(d => (d.ClienteId, d.CursoId))];
        // Removals cover managed pairs no longer desired, ordered by client then course; students
        // skipped above for the limit or a problem are still in claveDeseadas, so their managed
        // enrolments are kept.
        foreach (MatriculaGestionadaMoodle g in gestionadas.Values
                     .Where(x => !claveDeseadas.Contains((x.ClienteId, x.CursoId)))
                     .OrderBy(x => x.ClienteId).ThenBy(x => x.CursoId))
        {
            // A un profesor se le quita el rol en vez de desmatricularlo o suspenderlo.
            bool esProfesor = estado.ProfesoresEnCurso.Contains((g.MoodleUsuarioId, g.CursoId));
            // Only the exact value "desmatricular" removes the enrolment; any other setting
            // suspends it.
            bool retirar = reglas.AlDarDeBaja == "desmatricular";
            // A teacher always gets the role removed, even when the record is marked suspended.
            if (!esProfesor && !retirar && g.Suspendida)
                continue; // se decidió deshabilitar y ya lo está
            // The client may no longer be in the local list, in which case the row is labelled "#"
            // plus its id and has no username.
            clientes.TryGetValue(g.ClienteId, out ClienteParaMoodle? c);
            // The user id comes from the managed record, so removal does not depend on the client
            // still having a linked user.
            plan.Operaciones.Add(new OperacionMoodle
            {
                Accion = esProfesor ? AccionMoodle.QuitarRol
                       : retirar ? AccionMoodle.Desmatricular
                       : AccionMoodle.Suspender,
                ClienteId = g.ClienteId,
                Cliente = c?.NombreCompleto ?? "#" + g.ClienteId.ToString(CultureInfo.InvariantCulture),
                Usuario = c?.MoodleUsername,
                MoodleUsuarioId = g.MoodleUsuarioId,
                CursoId = g.CursoId,
                Curso = Curso(g.CursoId, null),
                Motivo = IdiomaManager.GetTexto("Moodle_MotivoSinMatricula", "ya no tiene una matrícula vigente en la actividad"),
            });
        }
        // Nothing has been changed locally or in Moodle at this point.
        return plan;
    }
    // ====== Preparación (lee lo necesario de Moodle) ======
    /// <param name="comprobarMatriculas">Consultar en Moodle quiénes están matriculados en cada
    /// curso, para no intentar matricular ni desmatricular a ciegas. Es una llamada por curso en
    /// juego; la sincronización de un solo cliente lo desactiva.</param>
    public async Task<PlanSincronizacionMoodle> PrepararAsync(int? clienteId = null,
        bool comprobarMatriculas = true, CancellationToken ct = default)
    {
        // Local state for today's date, optionally narrowed to one client.
        EstadoLocalMoodle estado = _repo.LeerEstado(_ahora().Date, clienteId);
        // Warnings gathered here are appended to the plan after it is built, since Planificar
        // creates a new plan.
        List<string> avisos = [];
        // Sólo se le busca usuario a quien todavía no tiene uno enlazado
        List<string> usuarios = [.. estado.Clientes
            .Where(c => c.MoodleUsuarioId <= 0 && estado.Deseadas.Any(d => d.ClienteId == c.ClienteId))
            .Select(c => MoodleService.NombreUsuario(c, _reglas.Formato).Item1!)
            .Where(u => u is not null)
            .Distinct()];
        // Names are looked up only for clients with no linked user and at least one desired
        // enrolment, without blanks or repeats.
        Dictionary<string, int> existentes = await BuscarExistentesAsync(usuarios, ct).ConfigureAwait(false);
        // Quién está matriculado de verdad en cada curso
        Dictionary<int, HashSet<int>>? reales = null;
        // One remote call per distinct course found in desired or managed enrolments.
        if (comprobarMatriculas)
        {
            reales = new Dictionary<int, HashSet<int>>();
            foreach (int curso in estado.Deseadas.Select(d => d.CursoId)
                         .Concat(estado.Gestionadas.Select(g => g.CursoId)).Distinct())
            {
                // A failed lookup becomes a warning and the course is left out of the map, which
                // makes presence unknown for it in Planificar; other exception types stop the
                // preparation.
                try { reales[curso] = await _moodle.UsuariosMatriculadosAsync(curso, ct).ConfigureAwait(false); }
                catch (ReglaNegocioException ex)
                {
                    avisos.Add(string.Format(IdiomaManager.GetTexto("Moodle_AvisoSinComprobar", "No se pudo comprobar quién está matriculado en el curso {0}: {1}"), estado.NombresCurso.TryGetValue(curso, out string? n) ? n : curso.ToString(CultureInfo.InvariantCulture), ex.Message));
                }
            }
        }
        // The lookup map uses a case-insensitive comparer, so Planificar matches suggested
        // usernames regardless of case.
        PlanSincronizacionMoodle plan = Planificar(estado, _reglas, existentes, reales);
        plan.Avisos.AddRange(avisos);
        return plan;
    }
    /// <summary>Busca varios usuarios por nombre de usuario, en lotes pequeños.</summary>
    private async Task<Dictionary<string, int>> BuscarExistentesAsync(List<string> usuarios, CancellationToken ct)
    {
        // Ignoring case here is what makes the lookup in Planificar case-insensitive.
        Dictionary<string, int> mapa = new(StringComparer.OrdinalIgnoreCase);
        // Batches of 50: 120 names give calls of 50, 50 and 20.
        for (int i = 0; i < usuarios.Count; i += 50)
        {
            List<string> lote = [.. usuarios.Skip(i).Take(50)];
            var encontrados = await _moodle.BuscarUsuariosAsync("username", lote, ct).ConfigureAwait(false);
            // When every result has a username, results are mapped by it; an empty result adds
            // nothing.
            if (encontrados.All(u => !string.IsNullOrEmpty(u.Username)))
            {
                foreach (UsuarioMoodle u in encontrados)
                    mapa[u.Username!] = u.Id;
            }
            else if (encontrados.Count > 0)
            {
                // When some results lack a username, each name of the batch is searched alone and
                // mapped to the first result's id under the name as sent.
                foreach (string nombre in lote)
                {
                    var uno = await _moodle.BuscarUsuariosAsync("username", [nombre], ct).ConfigureAwait(false);
                    if (uno.Count > 0)
                        mapa[nombre] = uno[0].Id;
                }
            }
        }
        return mapa;
    }
    // ====== Ejecución ======
    public async Task<ResultadoSincronizacionMoodle> EjecutarAsync(PlanSincronizacionMoodle plan,
        IProgress<int>? progreso = null, CancellationToken ct = default)
    {
        // The write permission is checked before anything is changed.
        LicenciaService.ExigirEscritura("sincronizar con Moodle");
        ResultadoSincronizacionMoodle res = new();
        // Filled by create and link steps so later steps of the same client find the user id.
        Dictionary<int, int> usuarios = [];       // clienteId → usuario de Moodle
        // Clients whose user creation failed in this run.
        HashSet<int> fallidos = [];               // clientes cuyo usuario no se pudo crear
        int hechas = 0;
        foreach (OperacionMoodle op in plan.Operaciones)
        {
            ct.ThrowIfCancellationRequested();
            // El usuario tal como queda tras una operación anterior del plan (crear, vincular)
            int? uid = op.MoodleUsuarioId ?? (usuarios.TryGetValue(op.ClienteId, out int u) ? u : null);
            // Any step other than a create with no user id is counted as omitted, which includes
            // the course steps of a client whose create failed.
            if (op.Accion != AccionMoodle.CrearUsuario && uid is null)
            {   // Sin usuario en Moodle no se puede hacer nada más con él
                res.Omitidas++;
                progreso?.Report(++hechas);
                continue;
            }
            // A client whose create failed is still allowed removals and suspensions that carry
            // their own user id, but nothing that adds access.
            if (fallidos.Contains(op.ClienteId) && op.Accion != AccionMoodle.Desmatricular
                && op.Accion != AccionMoodle.Suspender && op.Accion != AccionMoodle.QuitarRol)
            {
                res.Omitidas++;
                progreso?.Report(++hechas);
                continue;
            }
            // Built before the call so the success and failure log entries share the same detail.
            string detalle = Detalle(op);
            try
            {
                switch (op.Accion)
                {
                    case AccionMoodle.CrearUsuario:
                        // A new or reused user id is remembered for this run and linked locally at
                        // once.
                        int nuevo = await CrearOVincularAsync(op, ct).ConfigureAwait(false);
                        uid = nuevo;
                        usuarios[op.ClienteId] = nuevo;
                        _repo.EnlazarUsuario(op.ClienteId, nuevo, op.Usuario);
                        break;
                    case AccionMoodle.VincularUsuario:
                        // The id was set by the plan, and the null check above guarantees it is
                        // present.
                        usuarios[op.ClienteId] = uid!.Value;
                        _repo.EnlazarUsuario(op.ClienteId, uid.Value, op.Usuario);
                        break;
                    case AccionMoodle.Matricular:
                    case AccionMoodle.Reactivar:
                    case AccionMoodle.Suspender:
                        // Suspender always suspends, Matricular suspends when planned as
                        // suspended, and Reactivar sends the enrolment as active through the same
                        // call.
                        bool suspendida = op.Accion == AccionMoodle.Suspender
                            || (op.Accion == AccionMoodle.Matricular && op.Suspendida);
                        // The start stamp is 0 when the start is today or earlier; the end stamp
                        // covers the whole end day.
                        await _moodle.MatricularAsync(new MatriculaMoodle
                        {
                            UsuarioId = uid!.Value,
                            CursoId = op.CursoId!.Value,
                            RolId = _reglas.RolId,
                            Suspendida = suspendida,
                            Desde = MarcaUnix(op.Desde, inicio: true, hoy: _ahora().Date),
                            Hasta = MarcaUnix(op.Hasta, inicio: false),
                        }, ct).ConfigureAwait(false);
                        // The local record is saved only after Moodle accepted the call, so a
                        // failed call leaves it unchanged.
                        _repo.GuardarMatricula(op.ClienteId, op.CursoId!.Value, uid!.Value,
                            suspendida ? "suspendida" : "activa", _ahora());
                        break;
                    case AccionMoodle.Desmatricular:
                        await _moodle.DesmatricularAsync(uid!.Value, op.CursoId!.Value, ct).ConfigureAwait(false);
                        // The local record is removed after Moodle removed the enrolment.
                        _repo.BorrarMatricula(op.ClienteId, op.CursoId!.Value);
                        break;
                    case AccionMoodle.AsignarRol:
                        await _moodle.AsignarRolAsync(uid!.Value, _reglas.RolId, op.CursoId!.Value, ct).ConfigureAwait(false);
                        // The role is recorded as an active managed enrolment, which is what lets
                        // a later removal find it.
                        _repo.GuardarMatricula(op.ClienteId, op.CursoId!.Value, uid!.Value, "activa", _ahora());
                        break;
                    case AccionMoodle.QuitarRol:
                        // The role id is the one from the rules, the same used when assigning it.
                        await _moodle.QuitarRolAsync(uid!.Value, _reglas.RolId, op.CursoId!.Value, ct).ConfigureAwait(false);
                        _repo.BorrarMatricula(op.ClienteId, op.CursoId!.Value);
                        break;
                }
                // Every successful step is logged with its code, user, course and detail.
                _repo.Registrar(_ahora(), op.CodigoAccion, op.ClienteId, uid, op.CursoId, detalle);
                res.Correctas++;
            }
            catch (ReglaNegocioException ex)
            {
                // Only a failed create blocks the client's later steps.
                if (op.Accion == AccionMoodle.CrearUsuario)
                    fallidos.Add(op.ClienteId);
                // Moodle errors with a code are logged as "[code] message · debug", with the debug
                // part left out when empty; other errors log their plain message.
                string mensaje = ex is MoodleException me && !string.IsNullOrEmpty(me.Codigo)
                    ? $"[{me.Codigo}] {me.MensajeMoodle}{(string.IsNullOrEmpty(me.Depuracion) ? "" : " · " + me.Depuracion)}"
                    : ex.Message;
                _repo.Registrar(_ahora(), op.CodigoAccion, op.ClienteId, uid, op.CursoId, detalle, mensaje);
                res.Errores++;
                // The message shown to the user uses the plain exception text, not the coded form.
                res.MensajesError.Add($"{op.Descripcion} · {op.Cliente}{(op.Curso is not null ? " · " + op.Curso : "")}: {ex.Message}");
            }
            // Progress is reported for every step, omitted ones included, so it ends at the number
            // of operations.
            progreso?.Report(++hechas);
        }
        return res;
    }
    /// <summary>
    /// Creates the user from the client's current data. A missing client raises a
    /// ReglaNegocioException that EjecutarAsync records as a failed create. When Moodle answers
    /// "invalidparameter" the username is looked up, and a positive id is returned. Otherwise the
    /// original error is rethrown.
    /// </summary>
    private async Task<int> CrearOVincularAsync(OperacionMoodle op, CancellationToken ct)
    {
        ClienteParaMoodle c = _repo.Cliente(op.ClienteId) ?? throw new ReglaNegocioException("El cliente no existe.");
        try
        {
            return await _moodle.CrearUsuarioAsync(MoodleService.NuevoUsuario(c, op.Usuario!), ct).ConfigureAwait(false);
        }
        catch (MoodleException ex) when (ex.Codigo == "invalidparameter")
        {
            // El nombre de usuario ya existe en Moodle: se usa el usuario existente
            var uno = await _moodle.BuscarUsuariosAsync("username", [op.Usuario!], ct).ConfigureAwait(false);
            if (uno.Count > 0 && uno[0].Id > 0) return uno[0].Id;
            throw;
        }
    }
    /// <summary>
    /// Joins the non-empty username, course and reason with " · ", e.g. "alumno1 · curso 3 · ya
    /// existe en Moodle".
    /// </summary>
    private static string Detalle(OperacionMoodle op)
    {
        List<string> partes = [];
        if (!string.IsNullOrEmpty(op.Usuario)) partes.Add(op.Usuario);
        if (!string.IsNullOrEmpty(op.Curso)) partes.Add(op.Curso);
        if (!string.IsNullOrEmpty(op.Motivo)) partes.Add(op.Motivo);
        return string.Join(" · ", partes);
    }
    // ====== Atajo: sincronizar un solo cliente ======
    /// <summary>
    /// Calcula y ejecuta la sincronización de un cliente concreto.
    ///
    /// <para>Es lo que se llama cuando ese cliente sufre un cambio (se ha matriculado, le han
    /// vencido las facturas...), para no obligar al usuario a abrir aparte el diálogo de
    /// sincronizar con Moodle. Por eso no consulta a Moodle quién está matriculado en cada
    /// curso; eso se deja para la sincronización manual.</para>
    ///
    /// <para>No crea usuarios duplicados: si el usuario ya existe en Moodle, lo usa en vez de
    /// crear uno nuevo.</para>
    /// </summary>
    /// <returns>El plan y el resultado; el resultado vacío si no había nada que hacer.</returns>
    public async Task<(PlanSincronizacionMoodle Plan, ResultadoSincronizacionMoodle Resultado)>
        SincronizarClienteAsync(int clienteId, CancellationToken ct = default)
    {
        // Enrolments are not checked in Moodle here, so presence stays unknown and only the local
        // records guide the plan.
        PlanSincronizacionMoodle plan = await PrepararAsync(clienteId, comprobarMatriculas: false, ct).ConfigureAwait(false);
        // An empty plan returns an empty result without calling EjecutarAsync, so it never reaches
        // the write-permission check.
        ResultadoSincronizacionMoodle resultado = plan.Vacio ? new() : await EjecutarAsync(plan, null, ct).ConfigureAwait(false);
        return (plan, resultado);
    }
    // ====== Auxiliares ======
    /// <summary>
    /// Fecha → marca unix de Moodle. 0 significa "sin límite" (y un inicio que no sea posterior
    /// a hoy también da 0).
    /// </summary>
    public static long MarcaUnix(DateTime? fecha, bool inicio, DateTime? hoy = null)
    {
        // No date means no limit, sent as 0.
        if (fecha is null) return 0;
        DateTime d = fecha.Value.Date;
        // A start on or before today (today by default) is sent as 0, so the enrolment is active
        // at once.
        if (inicio && d <= (hoy ?? DateTime.Today)) return 0;
        // An end date becomes midnight of the next day, so the whole end day is included: an end
        // on 30 June gives 1 July at 00:00.
        DateTime marca = inicio ? d : d.AddDays(1);
        // Midnight is read as local time, using the local offset in force on that date.
        return new DateTimeOffset(marca, TimeZoneInfo.Local.GetUtcOffset(marca)).ToUnixTimeSeconds();
    }
}
