/*
 * Plans and then applies how each teacher is reflected on Moodle: an account, an enrolment in each
 * course taught, and a role there. PrepararAsync reads the local state and searches Moodle for
 * teachers who have no linked account, first by email and then by username. Optionally it also
 * fetches the roles each course already has assigned. All of this goes to Planificar, which builds
 * an ordered list of operations, problems and warnings without making any network call.
 * EjecutarAsync walks that list in order, calling the client and recording each outcome in the
 * repository and the log. A teacher's account creation must come before that teacher's course
 * operations, because later lines take the new user id from a map filled during the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Repositories;

namespace Zalvolin.Services.Moodle
{
    /// <summary>
    /// Planifica y ejecuta la sincronización de los profesores con la plataforma Moodle: crea sus
    /// usuarios (busca antes el email y el username por si ya existen), los matricula en su curso y
    /// les da el rol.
    /// </summary>
    /// <remarks>
    /// La pasada recorre el cruce profesor × curso de lo que cada profesor imparte: debe estar
    /// matriculado y con su rol. Lo que Zalvolin gestionó antes y ya no corresponde se desmatricula
    /// si lo matriculó Zalvolin y no es socio de ese curso; si no, se le quita el rol cuando se lo
    /// dio Zalvolin, y en otro caso solo se deja de tener en cuenta.
    /// </remarks>
    public sealed class SincronizacionProfesoresMoodle
    {
        /// <summary>
        /// Network client; every remote read or change goes through it.
        /// </summary>
        private readonly IClienteMoodle _moodle;
        private readonly ReglasProfesoresMoodle _reglas;
        /// <summary>
        /// Stores each teacher's account link and the managed teacher × course rows that Planificar
        /// compares against.
        /// </summary>
        private readonly MoodleProfesoresRepository _repo;
        /// <summary>
        /// Audit log, written once per executed operation, on success or on failure.
        /// </summary>
        private readonly MoodleRepository _log;
        /// <summary>
        /// Clock used for the state date and for every timestamp, so tests can fix time.
        /// </summary>
        private readonly Func<DateTime> _ahora;

        /// <summary>
        /// Only the client is required; rules, repositories and clock fall back to defaults when
        /// omitted.
        /// </summary>
        public SincronizacionProfesoresMoodle(IClienteMoodle moodle, ReglasProfesoresMoodle reglas,
            MoodleProfesoresRepository repo = null, MoodleRepository log = null, Func<DateTime> ahora = null)
        {
            // Fails at construction rather than at the first remote call.
            _moodle = moodle ?? throw new ArgumentNullException(nameof(moodle));
            _reglas = reglas ?? new ReglasProfesoresMoodle();
            _repo = repo ?? new MoodleProfesoresRepository();
            _log = log ?? new MoodleRepository();
            // Local time, not UTC: stored timestamps and the state date follow the machine's
            // clock.
            _ahora = ahora ?? (() => DateTime.Now);
        }

        /// <summary>Los mismos ajustes de cuotas, con su propio formato de usuario y su propio rol.</summary>
        public static SincronizacionProfesoresMoodle DeConfiguracion(OpcionesMoodle o = null)
        {
            // Without explicit options it reads the configured ones, and builds the client and the
            // rules from the same object.
            o ??= MoodleService.Opciones();
            return new SincronizacionProfesoresMoodle(MoodleService.CrearCliente(o), ReglasProfesoresMoodle.De(o));
        }

        /// <summary>
        /// Localised text by key, with the Spanish default used when the key has no translation.
        /// </summary>
        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        // ─────────────────────────── Planificación ───────────────────────────

        /// <summary>
        /// El plan de altas, desmatriculaciones y cambios de rol entre Zalvolin y Moodle, sin llamar
        /// a la red: se puede mostrar antes de tocar nada. <paramref name="existentes"/> son los
        /// usuarios de Moodle de los profesores sin enlace y <paramref name="rolesReales"/> los roles
        /// que cada curso tiene ya asignados; ambos los rellena <see cref="PrepararAsync"/>.
        /// </summary>
        public static PlanProfesoresMoodle Planificar(EstadoProfesoresMoodle estado,
            ReglasProfesoresMoodle reglas,
            IReadOnlyDictionary<int, UsuarioMoodle> existentes = null,
            IReadOnlyDictionary<int, string> ambiguos = null,
            IReadOnlyDictionary<int, Dictionary<int, HashSet<int>>> rolesReales = null)
        {
            // Planificar can be called without rules, for example from a preview.
            reglas ??= new ReglasProfesoresMoodle();
            var plan = new PlanProfesoresMoodle();

            // Throws if a teacher id appears twice. Later lookups by profesores[key] are valid
            // because the desired rows are first filtered to teachers present here.
            var profesores = estado.Profesores.ToDictionary(p => p.ProfesorId);
            // El deseado son profesor+curso: varias actividades en el mismo curso no son dos filas
            // deseadas, las reúne en una sola asignación con el rol del profesor.
            var deseadas = estado.Deseadas
                .Where(d => profesores.TryGetValue(d.ProfesorId, out var p) && p.Activo)
                .GroupBy(d => (d.ProfesorId, d.CursoId))
                .Select(g => new AsignacionDeseadaProfesor
                {
                    ProfesorId = g.Key.ProfesorId,
                    CursoId = g.Key.CursoId,
                    // El nombre del curso viene de la propia fila; las actividades se juntan todas.
                    Curso = g.Select(x => x.Curso).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)),
                    Actividad = string.Join(", ", g.Select(x => x.Actividad)
                                                   .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                })
                .ToList();
            // Lo que ya se gestionó, para lo que sobra y para saber si Zalvolin metió al profesor en
            // ese curso o lo encontró ya matriculado.
            var gestionadas = estado.Gestionadas.ToDictionary(g => (g.ProfesorId, g.CursoId));

            // Course name fallback: the row's own name, then the state's name table, then a
            // generic label such as "curso 12" for course 12.
            string UnCurso(AsignacionDeseadaProfesor d)
            {
                if (!string.IsNullOrWhiteSpace(d.Curso)) return d.Curso;
                return estado.NombresCurso.TryGetValue(d.CursoId, out string n) && !string.IsNullOrWhiteSpace(n)
                    ? n
                    : string.Format(T("Moodle_CursoN", "curso {0}"), d.CursoId);
            }

            // 1) Lo que el profesor debe impartir en cada curso.
            foreach (var del in deseadas.GroupBy(d => d.ProfesorId).OrderBy(g => profesores[g.Key].NombreCompleto,
                         StringComparer.CurrentCultureIgnoreCase))
            {
                // Ids of zero or below count as not linked, so planning goes through the lookup
                // results.
                var profe = profesores[del.Key];
                int? uid = profe.MoodleUsuarioId > 0 ? profe.MoodleUsuarioId : null;
                string username = profe.MoodleUsername;

                if (uid is null)
                {
                    // An ambiguous lookup stops the teacher entirely: none of their courses are
                    // planned until only one account has that email.
                    if (ambiguos != null && ambiguos.TryGetValue(profe.ProfesorId, out var amb))
                    { plan.Problemas.Add(new ProblemaProfesorMoodle { ProfesorId = profe.ProfesorId, Profesor = profe.NombreCompleto, Motivo = amb }); continue; }

                    // A null name means the configured format cannot build a username for this
                    // person; motivo then says why.
                    var (nombre, motivo) = MoodleService.NombreUsuario(profe.ComoPersona(), reglas.Formato);
                    // A found account takes precedence, so a teacher with no valid email or no
                    // buildable username can still be linked.
                    if (existentes != null && existentes.TryGetValue(profe.ProfesorId, out var ya) && ya.Id > 0)
                    {
                        // Ya existía en Moodle: se enlaza y se le pone el curso, y su rol si no lo tiene.
                        uid = ya.Id;
                        // Keeps Moodle's real username when it has one, because the generated one
                        // may differ from it.
                        username = !string.IsNullOrEmpty(ya.Username) ? ya.Username : nombre;
                        plan.Operaciones.Add(new OperacionProfesorMoodle
                        {
                            Accion = AccionMoodle.VincularUsuario, ProfesorId = profe.ProfesorId,
                            Profesor = profe.NombreCompleto, Usuario = username, MoodleUsuarioId = ya.Id,
                            Motivo = T("Moodle_MotivoYaExiste", "ya existe en Moodle")
                        });
                    }
                    else if (nombre == null)
                    { plan.Problemas.Add(new ProblemaProfesorMoodle { ProfesorId = profe.ProfesorId, Profesor = profe.NombreCompleto, Motivo = motivo }); continue; }
                    else if (!MoodleService.EmailValido(profe.Email))
                    {
                        // Moodle manda la contraseña por correo al crear el usuario: sin un email
                        // válido se avisa y no se crea.
                        plan.Problemas.Add(new ProblemaProfesorMoodle
                        {
                            ProfesorId = profe.ProfesorId, Profesor = profe.NombreCompleto,
                            Motivo = T("Moodle_MotivoSinEmail", "Moodle exige un email válido para crear el usuario y enviarle la contraseña")
                        });
                        continue;
                    }
                    else
                    {
                        // Later course operations carry this username, while MoodleUsuarioId stays
                        // null until EjecutarAsync creates the account.
                        username = nombre;
                        plan.Operaciones.Add(new OperacionProfesorMoodle
                        {
                            Accion = AccionMoodle.CrearUsuario, ProfesorId = profe.ProfesorId,
                            Profesor = profe.NombreCompleto, Usuario = nombre
                        });
                    }
                }

                // One role per teacher, used for every course they teach.
                int rolId = reglas.RolId(profe.MoodleRol);
                // Ordering by course id keeps the plan stable between runs.
                foreach (var d in del.OrderBy(x => x.CursoId))
                {
                    // A null g means this teacher × course pair has never been managed.
                    gestionadas.TryGetValue((profe.ProfesorId, d.CursoId), out var g);
                    // La matrícula y el rol reales en Moodle, si se han podido mirar: no se reusa lo
                    // que anota Zalvolin, porque en Moodle pueden haberlo cambiado.
                    bool? matriculadoEnMoodle = null, tieneRol = null;
                    // The real state stays unknown (null) when the account is still to be created
                    // or the course's roles could not be read.
                    if (uid != null && rolesReales != null && rolesReales.ContainsKey(d.CursoId))
                    {
                        // A missing entry means not enrolled. Example: user 42 in course 7 holds
                        // roles {3, 5} and rolId is 3, so enrolled = true and tieneRol = true.
                        rolesReales[d.CursoId].TryGetValue(uid.Value, out var roles);
                        matriculadoEnMoodle = roles != null;
                        tieneRol = roles != null && roles.Contains(rolId);
                    }
                    // Lo de la cuota solo se consulta si hay ese usuario: sin uno no hay nada que mirar.
                    bool esSocio = uid is int sid && estado.SociosEnCurso.Contains((sid, d.CursoId));

                    // Accion is set in the branches below; the final continue drops pairs that
                    // need nothing.
                    var op = new OperacionProfesorMoodle
                    {
                        ProfesorId = profe.ProfesorId, Profesor = profe.NombreCompleto,
                        Usuario = username, MoodleUsuarioId = uid,
                        CursoId = d.CursoId, Curso = UnCurso(d),
                        RolId = rolId, Rol = reglas.NombreRol(rolId)
                    };
                    // Only a fresh enrolment shows the activities as its reason; the other
                    // branches replace it.
                    string actividad = string.IsNullOrEmpty(d.Actividad)
                        ? null : string.Format(T("Moodle_MotivoImparte", "imparte {0}"), d.Actividad);

                    // Pairs never managed: the real state decides whether to record, grant only
                    // the role, or enrol. A teacher still to be created has unknown state and no
                    // membership, so the pair is enrolled.
                    if (g is null)
                    {
                        // Recorded with Matriculado and RolPropio false, so a later cleanup can
                        // only forget this row, never remove anything.
                        if (tieneRol == true)
                        {
                            // Lo tenía antes de que Zalvolin se metiera: no se toca ni se adopta.
                            op.Accion = AccionMoodle.Anotar; op.Matriculado = false; op.RolPropio = false;
                            op.Motivo = T("Moodle_MotivoYaTieneRol", "ya tiene ese rol en el curso: no se toca");
                        }
                        else if (matriculadoEnMoodle == true || (matriculadoEnMoodle == null && esSocio))
                        {
                            // Ya estaba metido en el curso: solo falta el rol, y la matrícula no
                            // queda como gestionada por Zalvolin.
                            op.Accion = AccionMoodle.AsignarRol; op.Matriculado = false;
                            // With unknown real state, being a paying member of the course is
                            // taken as proof of enrolment, so only the role is granted.
                            op.Motivo = matriculadoEnMoodle == true ? T("Moodle_MotivoYaMatriculado", "ya está matriculado en el curso: solo se le da el rol")
                                                                    : T("Moodle_MotivoEsSocio", "es también socio del curso: solo se le da el rol");
                        }
                        else
                        { op.Accion = AccionMoodle.Matricular; op.Matriculado = true; op.Motivo = actividad; }
                    }
                    else if (matriculadoEnMoodle == false)
                    {
                        // Se le ha desmatriculado desde fuera: vuelve.
                        op.Accion = AccionMoodle.Matricular; op.Matriculado = true;
                        // Only when Moodle was actually read: unknown state never triggers a
                        // re-enrolment.
                        op.Motivo = T("Moodle_MotivoNoFigura", "no figura matriculado en Moodle");
                    }
                    else if (g.RolId != rolId)
                    {
                        // Keeps whether the stored enrolment was made here, so a later cleanup
                        // still knows whether it may unenrol.
                        op.Accion = AccionMoodle.CambiarRol; op.Matriculado = g.Matriculado;
                        // If the teacher already holds the new role by other means, it is not
                        // counted as granted here. The old role is removed only if it was granted
                        // here.
                        op.RolPropio = tieneRol != true; op.RolAnteriorId = g.RolId; op.RolAnteriorPropio = g.RolPropio;
                        op.Motivo = string.Format(T("Moodle_MotivoRolAnterior", "antes: {0}"), reglas.NombreRol(g.RolId));
                    }
                    else if (tieneRol == false && g.RolPropio)
                    { op.Accion = AccionMoodle.AsignarRol; op.Matriculado = g.Matriculado; op.Motivo = T("Moodle_MotivoSinRol", "no tiene el rol en Moodle"); }
                    else continue;
                    plan.Operaciones.Add(op);
                }
            }

            // 2) Lo que sobra: profesores que ya no lo son, o que han dejado de impartir en ese curso.
            var claves = new HashSet<(int, int)>(deseadas.Select(d => (d.ProfesorId, d.CursoId)));
            // Managed rows with no desired counterpart: inactive or removed teachers, or courses
            // they no longer teach.
            foreach (var g in gestionadas.Values.Where(x => !claves.Contains((x.ProfesorId, x.CursoId)))
                                          .OrderBy(x => x.ProfesorId).ThenBy(x => x.CursoId))
            {
                // The teacher may have vanished from the state, so profe can be null and the
                // display falls back to "#id".
                profesores.TryGetValue(g.ProfesorId, out var profe);
                // Membership is checked with the stored account id, because the teacher record may
                // no longer be available.
                bool tieneSocio = estado.SociosEnCurso.Contains((g.MoodleUsuarioId, g.CursoId));
                var op = new OperacionProfesorMoodle
                {
                    ProfesorId = g.ProfesorId, Profesor = profe?.NombreCompleto ?? ("#" + g.ProfesorId.ToString(CultureInfo.InvariantCulture)),
                    Usuario = profe?.MoodleUsername, MoodleUsuarioId = g.MoodleUsuarioId,
                    CursoId = g.CursoId, Curso = UnCurso(new AsignacionDeseadaProfesor { CursoId = g.CursoId }),
                    RolId = g.RolId, Rol = reglas.NombreRol(g.RolId),
                    Motivo = profe == null || !profe.Activo
                        ? T("Moodle_MotivoProfesorBaja", "el profesor está de baja")
                        : T("Moodle_MotivoYaNoImparte", "ya no imparte ninguna actividad del curso")
                };
                // Unenrol only what was enrolled here for someone who is not a member. Otherwise
                // remove a role granted here, or else just drop the row. Example: enrolled here
                // but a member, with the role granted here, becomes QuitarRol.
                if (g.Matriculado && !tieneSocio) op.Accion = AccionMoodle.Desmatricular;
                else if (g.RolPropio) op.Accion = AccionMoodle.QuitarRol;
                else
                {
                    op.Accion = AccionMoodle.Olvidar;
                    // The reason explains why nothing is changed on Moodle.
                    op.Motivo += " · " + T("Moodle_MotivoNoLoAsigno", "el rol no lo asignó Zalvolin: no se toca");
                }
                // Removals are always appended after all additions, so a teacher moving between
                // courses gains the new one first.
                plan.Operaciones.Add(op);
            }

            return plan;
        }

        /// <summary>
        /// Lee lo necesario (profesores con su enlace, lo que deben impartir y lo ya gestionado),
        /// busca en Moodle los usuarios de los profesores sin enlace y, con
        /// <paramref name="comprobarRoles"/>, los roles que cada curso tiene ya asignados.
        /// </summary>
        public async Task<PlanProfesoresMoodle> PrepararAsync(int? profesorId = null,
            bool comprobarRoles = true, CancellationToken ct = default)
        {
            // State for today's date, restricted to one teacher when profesorId is given.
            var estado = _repo.LeerEstado(_ahora().Date, profesorId);
            var avisos = new List<string>();
            var existentes = new Dictionary<int, UsuarioMoodle>();
            var ambiguos = new Dictionary<int, string>();

            // The lookups cover exactly the teachers Planificar would try to link or create:
            // active, unlinked, and with something to teach. They run one after another, one
            // request per teacher.
            foreach (var p in estado.Profesores.Where(p => p.Activo && p.MoodleUsuarioId <= 0
                                                        && estado.Deseadas.Any(d => d.ProfesorId == p.ProfesorId)))
            {
                var (encontrado, amb) = await BuscarUsuarioAsync(p, ct).ConfigureAwait(false);
                // When neither a user nor an ambiguity comes back, the teacher will be planned for
                // creation.
                if (encontrado != null) existentes[p.ProfesorId] = encontrado;
                else if (amb != null) ambiguos[p.ProfesorId] = amb;
            }

            // A null map makes Planificar treat every real enrolment and role as unknown.
            Dictionary<int, Dictionary<int, HashSet<int>>> reales = null;
            if (comprobarRoles)
            {
                reales = new Dictionary<int, Dictionary<int, HashSet<int>>>();
                // Both desired and managed courses are read, so leftovers can also be judged
                // against Moodle. Each course is read only once.
                foreach (int curso in estado.Deseadas.Select(d => d.CursoId)
                                        .Concat(estado.Gestionadas.Select(g => g.CursoId)).Distinct())
                {
                    // A failed course is left out of the map, so its pairs are planned as unknown
                    // and a warning explains why. Exceptions of other types still end the
                    // preparation.
                    try { reales[curso] = await _moodle.RolesEnCursoAsync(curso, ct).ConfigureAwait(false); }
                    catch (ReglaNegocioException ex)
                    {
                        avisos.Add(string.Format(T("Moodle_AvisoSinRoles", "No se pudo comprobar los roles del curso {0}: {1}"),
                                   estado.NombresCurso.TryGetValue(curso, out string n) ? n : curso.ToString(CultureInfo.InvariantCulture), ex.Message));
                    }
                }
            }

            var plan = Planificar(estado, _reglas, existentes, ambiguos, reales);
            // The warnings are added after planning because Planificar builds a fresh plan.
            plan.Avisos.AddRange(avisos);
            return plan;
        }

        /// <summary>
        /// El usuario de Moodle de un profesor: por el email — el dato común más fiable — y, si no,
        /// por el usuario que le tocaría. Devuelve también el motivo cuando hay más de uno.
        /// </summary>
        private async Task<(UsuarioMoodle, string)> BuscarUsuarioAsync(ProfesorParaMoodle p, CancellationToken ct)
        {
            // May be null when the format cannot build a username; the email search then cannot
            // break a tie.
            string nombre = MoodleService.NombreUsuario(p.ComoPersona(), _reglas.Formato).Item1;
            // A null email becomes empty and is trimmed before validation and search.
            string email = (p.Email ?? "").Trim();

            if (MoodleService.EmailValido(email))
            {
                // Results with no positive id are discarded before counting.
                var casos = (await _moodle.BuscarUsuariosAsync("email", new[] { email }, ct).ConfigureAwait(false))
                    .Where(u => u.Id > 0).ToList();
                // Exactly one account with the email is taken as the teacher's, whatever its
                // username.
                if (casos.Count == 1) return (casos[0], null);
                // For several accounts, the tie is broken by a case-insensitive match with the
                // generated username; with no match the teacher is reported as ambiguous.
                if (casos.Count > 1)
                {
                    var igual = casos.FirstOrDefault(u => nombre != null
                        && string.Equals(u.Username, nombre, StringComparison.OrdinalIgnoreCase));
                    return igual != null ? (igual, null)
                        : (null, string.Format(T("Moodle_MotivoVariosEmail", "hay {0} usuarios de Moodle con el email {1}: deje uno solo con ese email"), casos.Count, email));
                }
            }

            // Reached when the email is invalid or matched nobody. The username the format would
            // generate is tried next.
            if (nombre != null)
            {
                var porNombre = await _moodle.BuscarUsuariosAsync("username", new[] { nombre }, ct).ConfigureAwait(false);
                // Only the first result is used; an empty username is replaced by the generated
                // one.
                if (porNombre.Count > 0 && porNombre[0].Id > 0)
                    return (new UsuarioMoodle { Id = porNombre[0].Id,
                        Username = string.IsNullOrEmpty(porNombre[0].Username) ? nombre : porNombre[0].Username,
                        Email = porNombre[0].Email }, null);
            }

            // Neither found nor ambiguous: the caller plans a new account.
            return (null, null);
        }

        // ───────────────────────────── Ejecución ─────────────────────────────

        /// <summary>Aplica el plan. Los errores de una línea no tiran de las demás.</summary>
        public async Task<ResultadoSincronizacionMoodle> EjecutarAsync(PlanProfesoresMoodle plan,
            IProgress<int> progreso = null, CancellationToken ct = default)
        {
            // Throws before any change when writes are not licensed.
            LicenciaService.ExigirEscritura("sincronizar con Moodle");
            var res = new ResultadoSincronizacionMoodle();
            var usuarios = new Dictionary<int, int>();       // profesorId → usuario de Moodle, del alta en curso
            var fallidos = new HashSet<int>();               // usuarios cuya alta falló: sus operaciones se omiten
            int hechas = 0;

            foreach (var op in plan.Operaciones)
            {
                // Cancellation is checked between operations; those already applied stay applied
                // and recorded.
                ct.ThrowIfCancellationRequested();
                // Course operations of a teacher created earlier in this run carry no id in the
                // plan, so it is taken from the map. That is why creation must come before them.
                int? uid = op.MoodleUsuarioId ?? (usuarios.TryGetValue(op.ProfesorId, out int b) ? b : (int?)null);
                // Desmatricular, quitar el rol o soltar la fila se hacen aunque haya fallado el alta
                // del profesor.
                bool sueltaDatos = op.Accion == AccionMoodle.Desmatricular || op.Accion == AccionMoodle.QuitarRol || op.Accion == AccionMoodle.Olvidar;

                // Course operations with no usable account, or whose teacher failed creation in
                // this run, are counted as skipped, not as errors. Release operations still run.
                if ((op.Accion != AccionMoodle.CrearUsuario && uid == null) || (fallidos.Contains(op.ProfesorId) && !sueltaDatos))
                {
                    res.Omitidas++;
                    progreso?.Report(++hechas);
                    continue;
                }

                // Built before execution so success and error log entries share the same text.
                string detalle = Detalle(op);
                try
                {
                    // User-level operations have no course and use 0, which they never read.
                    int curso = op.CursoId.GetValueOrDefault();
                    switch (op.Accion)
                    {
                        case AccionMoodle.CrearUsuario:
                            // May return an existing account when the username is taken; either
                            // way it is stored as the link.
                            int nuevo = await CrearOVincularAsync(op.ProfesorId, op.Usuario, ct).ConfigureAwait(false);
                            uid = nuevo;
                            // Later lines for this teacher read the id from here.
                            usuarios[op.ProfesorId] = nuevo;
                            _repo.EnlazarUsuario(op.ProfesorId, nuevo, op.Usuario);
                            break;
                        case AccionMoodle.VincularUsuario:
                            // The id comes from the plan; it is stored both for later lines and in
                            // the repository.
                            usuarios[op.ProfesorId] = uid.Value;
                            _repo.EnlazarUsuario(op.ProfesorId, uid.Value, op.Usuario);
                            break;
                        case AccionMoodle.Matricular:
                            // Enrolment carries the role, so the row is stored as enrolled here
                            // and role granted here.
                            await _moodle.MatricularAsync(new MatriculaMoodle { UsuarioId = uid!.Value, CursoId = curso, RolId = op.RolId }, ct).ConfigureAwait(false);
                            _repo.GuardarAsignacion(op.ProfesorId, curso, uid.Value, op.RolId, true, true, _ahora());
                            break;
                        case AccionMoodle.AsignarRol:
                            await _moodle.AsignarRolAsync(uid!.Value, op.RolId, curso, ct).ConfigureAwait(false);
                            // The enrolment flag from the plan is kept: a role granted here does
                            // not make an outside enrolment count as ours.
                            _repo.GuardarAsignacion(op.ProfesorId, curso, uid.Value, op.RolId, op.Matriculado, true, _ahora());
                            break;
                        case AccionMoodle.Anotar:
                            // Ya lo tenía: se apunta sin matrícula ni rol propios, para no volver a
                            // proponerlo.
                            _repo.GuardarAsignacion(op.ProfesorId, curso, uid!.Value, op.RolId, false, false, _ahora());
                            break;
                        case AccionMoodle.CambiarRol:
                            // Primero el rol nuevo y después se quita el anterior: así el profesor
                            // nunca queda sin rol aunque falle a mitad.
                            if (op.RolPropio)
                                await _moodle.AsignarRolAsync(uid!.Value, op.RolId, curso, ct).ConfigureAwait(false);
                            // The old role is removed only if it was granted here and differs from
                            // the new one.
                            if (op.RolAnteriorPropio && op.RolAnteriorId != null && op.RolAnteriorId != op.RolId)
                                await _moodle.QuitarRolAsync(uid!.Value, op.RolAnteriorId.Value, curso, ct).ConfigureAwait(false);
                            // The row is saved with the new role, even when the new role was
                            // already held from outside.
                            _repo.GuardarAsignacion(op.ProfesorId, curso, uid.Value, op.RolId, op.Matriculado, op.RolPropio, _ahora());
                            break;
                        case AccionMoodle.Desmatricular:
                            await _moodle.DesmatricularAsync(uid!.Value, curso, ct).ConfigureAwait(false);
                            // The row is deleted only after the remote call succeeds; if it
                            // throws, the row remains and the next pass plans the removal again.
                            _repo.BorrarAsignacion(op.ProfesorId, curso);
                            break;
                        case AccionMoodle.QuitarRol:
                            // Removes the stored role; the teacher stays enrolled, because that
                            // enrolment was not made here or they are a member.
                            await _moodle.QuitarRolAsync(uid!.Value, op.RolId, curso, ct).ConfigureAwait(false);
                            _repo.BorrarAsignacion(op.ProfesorId, curso);
                            break;
                        case AccionMoodle.Olvidar:
                            // El rol no lo asignó Zalvolin y no se toca: solo se deja de tenerlo en
                            // cuenta, y la próxima pasada no lo vuelve a proponer.
                            _repo.BorrarAsignacion(op.ProfesorId, curso);
                            break;
                        default:
                            // Plan actions that do not apply to teachers end up as a logged error
                            // for this line only.
                            throw new ReglaNegocioException("Operación no válida para un profesor: " + op.Accion);
                    }
                    // uid holds the new id after a creation, so the log entry names the account.
                    _log.Registrar(_ahora(), op.CodigoAccion, profesorId: op.ProfesorId, moodleUsuarioId: uid,
                        moodleCursoId: op.CursoId, detalle: detalle);
                    res.Correctas++;
                }
                catch (ReglaNegocioException ex)
                {
                    // Only a failed creation blocks the teacher's later lines; a failed enrolment
                    // does not.
                    if (op.Accion == AccionMoodle.CrearUsuario) fallidos.Add(op.ProfesorId);
                    // Moodle errors with a code are logged as "[code] message · debug", with the
                    // debug part omitted when empty; other errors use their message.
                    string error = ex is MoodleException me && !string.IsNullOrEmpty(me.Codigo)
                        ? $"[{me.Codigo}] {me.MensajeMoodle}{(string.IsNullOrEmpty(me.Depuracion) ? "" : " · " + me.Depuracion)}" : ex.Message;
                    _log.Registrar(_ahora(), op.CodigoAccion, profesorId: op.ProfesorId, moodleUsuarioId: uid,
                        moodleCursoId: op.CursoId, detalle: detalle, error: error);
                    res.Errores++;
                    // The user-facing message adds the operation, the teacher and, when present,
                    // the course.
                    res.MensajesError.Add($"{op.Descripcion} · {op.Profesor}{(op.Curso != null ? " · " + op.Curso : "")}: {ex.Message}");
                }
                // Progress advances for every line, whether skipped, failed or done, so it ends at
                // the operation count.
                progreso?.Report(++hechas);
            }
            return res;
        }

        private async Task<int> CrearOVincularAsync(int profesorId, string usuario, CancellationToken ct)
        {
            // Reads the current record so the new account uses up-to-date personal data.
            var p = _repo.Profesor(profesorId) ?? throw new ReglaNegocioException("El profesor no existe.");
            try
            {
                return await _moodle.CrearUsuarioAsync(MoodleService.NuevoUsuario(p.ComoPersona(), usuario), ct).ConfigureAwait(false);
            }
            catch (MoodleException ex) when (ex.Codigo == "invalidparameter")
            {
                // El usuario ya existe con ese nombre: se usa el que hay.
                var porNombre = await _moodle.BuscarUsuariosAsync("username", new[] { usuario }, ct).ConfigureAwait(false);
                // Moodle rejected the parameters; if an account already has that username, its id
                // is used, otherwise the original error is thrown again.
                if (porNombre.Count > 0 && porNombre[0].Id > 0) return porNombre[0].Id;
                throw;
            }
        }

        // ──────────────────────────────────────────────────────────────────

        private static string Detalle(OperacionProfesorMoodle op)
        {
            // Parts joined with " · ", for example "Profesor · user · course · role · reason". The
            // role appears only for course operations.
            var partes = new List<string> { T("Moodle_Profesor", "Profesor") };
            if (!string.IsNullOrEmpty(op.Usuario)) partes.Add(op.Usuario);
            if (!string.IsNullOrEmpty(op.Curso)) partes.Add(op.Curso);
            if (op.CursoId != null && !string.IsNullOrEmpty(op.Rol)) partes.Add(op.Rol);
            if (!string.IsNullOrEmpty(op.Motivo)) partes.Add(op.Motivo);
            return string.Join(" · ", partes);
        }

        // ─────────── Sincronización de un solo profesor ───────────

        /// <summary>
        /// Sincroniza en el acto solo lo de <paramref name="profesorId"/>: prepara su plan
        /// comprobando los roles reales y lo aplica si no está vacío.
        /// </summary>
        public async Task<(PlanProfesoresMoodle Plan, ResultadoSincronizacionMoodle Resultado)> SincronizarProfesorAsync(
            int profesorId, CancellationToken ct = default)
        {
            // Always reads the real roles, so a single-teacher sync never re-enrols on guesswork.
            var plan = await PrepararAsync(profesorId, comprobarRoles: true, ct).ConfigureAwait(false);
            // An empty plan skips execution and returns zero counts.
            var res = plan.Vacio ? new ResultadoSincronizacionMoodle() : await EjecutarAsync(plan, null, ct).ConfigureAwait(false);
            return (plan, res);
        }

        /// <summary>
        /// Da de alta en Moodle el usuario de un profesor que no lo tenía, o lo enlaza con el que ya
        /// existe.
        /// <para>
        /// Solo crea el usuario y el registro del enlace, sin dar cursos ni roles. Si no se puede
        /// (sin email, varios usuarios con ese email…) lo dice con una excepción.
        /// </para>
        /// </summary>
        /// <returns>El usuario de Moodle del profesor y si se ha creado o ya existía.</returns>
        public async Task<(int MoodleUsuarioId, string Usuario, bool Creado)> EnlazarProfesorAsync(int profesorId,
            CancellationToken ct = default)
        {
            // Checked up front, so an early return for an already linked teacher is also refused
            // without write rights.
            LicenciaService.ExigirEscritura("enlazar profesores con Moodle");

            var p = _repo.Profesor(profesorId) ?? throw new ReglaNegocioException("El profesor no existe.");
            // An already linked teacher returns without any network call, with Creado false.
            if (p.MoodleUsuarioId > 0) return (p.MoodleUsuarioId, p.MoodleUsername, false);

            var (encontrado, ambiguo) = await BuscarUsuarioAsync(p, ct).ConfigureAwait(false);
            // The ambiguity text is capitalised and ended with a period to read as a message.
            if (ambiguo != null)
                throw new ReglaNegocioException(char.ToUpper(ambiguo[0], CultureInfo.CurrentCulture) + ambiguo.Substring(1) + ".");

            var op = new OperacionProfesorMoodle { ProfesorId = p.ProfesorId, Profesor = p.NombreCompleto };
            if (encontrado != null)
            {
                op.Accion = AccionMoodle.VincularUsuario;
                op.Usuario = !string.IsNullOrEmpty(encontrado.Username)
                    ? encontrado.Username : MoodleService.NombreUsuario(p.ComoPersona(), _reglas.Formato).Item1;
                op.MoodleUsuarioId = encontrado.Id;
                op.Motivo = T("Moodle_MotivoYaExiste", "ya existe en Moodle");
            }
            else
            {
                var (nombre, motivo) = MoodleService.NombreUsuario(p.ComoPersona(), _reglas.Formato);
                // Same two checks Planificar uses, but raised as exceptions because the caller
                // asked for this specific teacher.
                if (nombre == null) throw new ReglaNegocioException(
                       string.Format(T("Moodle_NoSeCreaProfesor", "No se puede crear su usuario de Moodle: {0}."), motivo));
                if (!MoodleService.EmailValido(p.Email))
                    throw new ReglaNegocioException(T("Moodle_MotivoSinEmail", "Moodle exige un email válido para crear el usuario y enviarle la contraseña") + ".");
                op.Accion = AccionMoodle.CrearUsuario;
                op.Usuario = nombre;
            }

            // A one-line plan goes through EjecutarAsync, so the link is stored and logged exactly
            // as in a full run.
            var plan = new PlanProfesoresMoodle();
            plan.Operaciones.Add(op);
            var res = await EjecutarAsync(plan, null, ct).ConfigureAwait(false);
            // Execution does not throw per line, so a failed line is turned into an exception
            // here.
            if (res.Errores > 0)
                throw new ReglaNegocioException(res.MensajesError.FirstOrDefault() ?? "No se pudo enlazar el usuario de Moodle.");

            // Read back from the repository, so the returned id and username are the stored ones.
            var hecho = _repo.Profesor(profesorId);
            return (hecho.MoodleUsuarioId, hecho.MoodleUsername, op.Accion == AccionMoodle.CrearUsuario);
        }
    }
}
