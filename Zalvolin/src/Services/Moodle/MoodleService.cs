/*
 * Gathers everything on the settings side of the Moodle link. It reads the stored options and
 * turns loose values into effective ones: the username format, the leave action and the role ids
 * fall back to defaults when unset or out of range. It validates those options and only then
 * builds the web-service client from the normalized base address and the unprotected token. A
 * connection test asks that client for site info, compares the functions it exposes with the fixed
 * Funciones table and reads courses separately, and Informe turns the result into text. It also
 * derives each member's username, the student limit from the licence, and activity–course links
 * through the repository, while two static test overrides replace licence checks as long as they
 * are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Repositories;

namespace Zalvolin.Services.Moodle
{
    /// <summary>
    /// El enlace con Moodle: las opciones, el cliente del servicio web, la prueba de conexión,
    /// el nombre de usuario de cada socio y el curso enlazado con cada actividad.
    /// </summary>
    public static class MoodleService
    {
        /// <summary>Cómo se busca o se crea el nombre de usuario de un socio.</summary>
        public const string FormatoEmail = "email";

        /// <summary>
        /// Formato reads any stored value other than this one as the email format, so email is the
        /// fallback.
        /// </summary>
        public const string FormatoNif = "nif";

        /// <summary>Qué se hace con el socio al darlo de baja en la asociación.</summary>
        public const string BajaDesmatricular = "desmatricular";

        /// <summary>
        /// AccionBaja reads any stored value other than BajaDesmatricular as suspend, so suspend is
        /// the fallback.
        /// </summary>
        public const string BajaSuspender = "suspender";

        /// <summary>El id del rol «Estudiante» de Moodle, el de serie; se puede cambiar (Opciones › Moodle).</summary>
        public const int RolEstudiante = 5;

        /// <summary>Los roles de profesor de Moodle, de serie con los ids 3 y 4.</summary>
        public const string RolProfesorEditor = "editingteacher";
        /// <summary>
        /// Only these two codes survive NormalizarRolProfesor; any other code gives null, and
        /// RolProfesor then falls back to the editing role.
        /// </summary>
        public const string RolProfesorSinEdicion = "teacher";

        /// <summary>
        /// These are the defaults used by RolProfesorEditorDe and RolProfesorSinEdicionDe when the
        /// stored id is zero or negative.
        /// </summary>
        public const int RolProfesorEditorId = 3;
        public const int RolProfesorSinEdicionId = 4;

        /// <summary>Solo para pruebas automáticas: fuerza la contratación sin tocar el archivo de licencia.</summary>
        private static bool? _contratadoForzado;

        /// <summary>Los alumnos activos del aula virtual que incluye el servicio de serie.</summary>
        public const int AlumnosIncluidos = 100;

        public const int AlumnosMaximo = 300;

        /// <summary>
        /// The configuration is loaded on every call; a missing moodle section gives fresh default
        /// options, never null, so callers can read fields directly.
        /// </summary>
        public static OpcionesMoodle Opciones() => ConfigManager.Cargar().moodle ?? new OpcionesMoodle();

        /// <summary>
        /// This only checks that something is stored; whether the protected value can be read on
        /// this machine is checked by ComprobarConfiguracion.
        /// </summary>
        public static bool TieneToken(OpcionesMoodle o) => !string.IsNullOrEmpty(o?.token);

        /// <summary>
        /// Blank or whitespace input clears the token to null; otherwise only the protected form of
        /// the trimmed text is stored, so o.token never holds the plain value.
        /// </summary>
        public static void EstablecerToken(OpcionesMoodle o, string tokenClaro)
            => o.token = string.IsNullOrWhiteSpace(tokenClaro) ? null : SecretoProtegido.Proteger(tokenClaro.Trim());

        /// <summary>Si hay dirección y token: el mínimo para hablar con Moodle.</summary>
        public static bool Configurado(OpcionesMoodle o) => !string.IsNullOrWhiteSpace(o?.url) && TieneToken(o);

        /// <summary>Si la licencia incluye el servicio de Moodle (o lo que hayan forzado las pruebas).</summary>
        public static bool Contratado
            => _contratadoForzado ?? LicenciaService.PermiteServicio("moodle");

        /// <summary>Solo para pruebas: decide si se considera contratado; nunca se guarda en ningún sitio.</summary>
        public static void ForzarContratadoParaPruebas(bool? valor) => _contratadoForzado = valor;

        /// <summary>
        /// Cuántos alumnos tiene esta asociación en el aula virtual: 100 de serie, o los que diga la licencia
        /// si se han ampliado (<see cref="Licencia.MoodleAlumnos"/>, el total).
        /// </summary>
        public static int LimiteAlumnosDe(Licencia licencia)
        {
            // A null licence, no value, zero or a negative number all give the included 100; a
            // positive value such as 250 replaces it as the total and is not added to the 100.
            return licencia?.MoodleAlumnos is { } ampliados && ampliados > 0 ? ampliados : AlumnosIncluidos;
        }

        /// <summary>El límite de esta asociación (la licencia que esté usando ahora).</summary>
        public static int LimiteAlumnos => _limiteForzado ?? LimiteAlumnosDe(LicenciaService.Actual);

        /// <summary>Solo para pruebas automáticas: fuerza el límite de alumnos sin tocar el archivo de licencia.</summary>
        private static int? _limiteForzado;

        /// <summary>Solo para pruebas: fija el límite de alumnos; nunca se guarda en ningún sitio.</summary>
        public static void ForzarLimiteAlumnosParaPruebas(int? valor) => _limiteForzado = valor;

        /// <summary>
        /// GetTexto gets the key and the default text; {0} takes the active count and {1} the
        /// limit, so (37, 100) fills in 37 and 100.
        /// </summary>
        public static string TextoAlumnosActivos(int activos, int limite)
            => string.Format(IdiomaManager.GetTexto("Moodle_AlumnosActivos", "Alumnos activos: {0} de {1}"), activos, limite);

        /// <summary>
        /// The single placeholder takes the limit; the sentence tells the user that members over
        /// the limit are not enrolled but everything else keeps syncing.
        /// </summary>
        public static string MotivoLimiteAlumnos(int limite)
            => string.Format(IdiomaManager.GetTexto("Moodle_MotivoLimiteAlumnos",
                "se alcanzó el límite de {0} alumnos activos del aula virtual; amplíe el servicio para matricular a más (el resto sigue sincronizándose)"), limite);

        /// <summary>Si está contratado y configurado.</summary>
        public static bool Activo(OpcionesMoodle o = null) => Contratado && Configurado(o ?? Opciones());

        public static string Formato(OpcionesMoodle o) => o?.formato_usuario == FormatoNif ? FormatoNif : FormatoEmail;

        public static string AccionBaja(OpcionesMoodle o) => o?.al_dar_de_baja == BajaDesmatricular ? BajaDesmatricular : BajaSuspender;

        /// <summary>
        /// Missing options or an id of zero or less give the standard student role 5; any positive
        /// id is used as stored.
        /// </summary>
        public static int Rol(OpcionesMoodle o) => o == null || o.rol_id <= 0 ? RolEstudiante : o.rol_id;

        /// <summary>
        /// An unknown, empty or null stored code falls back to the editing teacher.
        /// </summary>
        public static string RolProfesor(OpcionesMoodle o) => NormalizarRolProfesor(o?.rol_profesor) ?? RolProfesorEditor;

        public static string NormalizarRolProfesor(string codigo)
            => codigo == RolProfesorEditor || codigo == RolProfesorSinEdicion ? codigo : null;

        public static int RolProfesorEditorDe(OpcionesMoodle o)
            => o == null || o.rol_profesor_id <= 0 ? RolProfesorEditorId : o.rol_profesor_id;

        public static int RolProfesorSinEdicionDe(OpcionesMoodle o)
            => o == null || o.rol_profesor_sin_edicion_id <= 0 ? RolProfesorSinEdicionId : o.rol_profesor_sin_edicion_id;

        /// <summary>
        /// Any code other than the non-editing one, null included, is labelled as plain teacher.
        /// </summary>
        public static string NombreRolProfesor(string codigo)
            => codigo == RolProfesorSinEdicion
                ? IdiomaManager.GetTexto("Moodle_RolSinEdicion", "Profesor sin edición")
                : IdiomaManager.GetTexto("Moodle_RolProfesor", "Profesor");

        /// <summary>Si se sincronizan los profesores y Moodle está activo.</summary>
        public static bool ProfesoresActivo(OpcionesMoodle o = null)
        {
            // Options are loaded only when none are given, then passed to Activo so both checks
            // read the same object.
            o = o ?? Opciones();
            return o.sincronizar_profesores && Activo(o);
        }

        /// <summary>
        /// La dirección base del Moodle: con https:// si no trae esquema y sin la ruta del servicio web ni de la
        /// página de entrada. <i>null</i> si no es una dirección http(s) válida.
        /// </summary>
        public static string NormalizarUrl(string url)
        {
            string u = (url ?? "").Trim();
            if (u.Length == 0)
                return null;
            // Only the presence of :// is tested, so a bare host gets https, while a value with
            // some other scheme is rejected just below.
            if (!u.Contains("://"))
                u = "https://" + u;
            // The address must be absolute, http or https, and have a host; anything else makes
            // the method return null.
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                || string.IsNullOrEmpty(uri.Host))
                return null;

            // GetLeftPart(Path) drops the query and fragment, and the trailing slash is trimmed so
            // the suffix tests can match the end.
            string baseUrl = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            foreach (string sufijo in new[] { "/webservice/rest/server.php", "/webservice/rest", "/login/index.php", "/index.php" })
            {
                if (baseUrl.EndsWith(sufijo, StringComparison.OrdinalIgnoreCase))
                    baseUrl = baseUrl.Substring(0, baseUrl.Length - sufijo.Length);
            }
            // A cut can end on a slash, so it is trimmed again to return a base without one.
            return baseUrl.TrimEnd('/');
        }

        /// <summary>El primer problema de la configuración, o <i>null</i> si está completa.</summary>
        public static string ComprobarConfiguracion(OpcionesMoodle o)
        {
            // Checks run in a fixed order and only the first failure is returned, so an invalid
            // address hides a missing token.
            if (string.IsNullOrWhiteSpace(o?.url))
                return "Falta la dirección del Moodle (Opciones › Moodle).";
            if (NormalizarUrl(o.url) == null)
                return "La dirección del Moodle no es válida: debe ser como https://aula.ejemplo.es/moodle.";
            if (!TieneToken(o))
                return "Falta el token del servicio web de Moodle (Opciones › Moodle).";
            // The stored token is unprotected here, and an empty result is reported as a token
            // saved on another machine or Windows account.
            if (SecretoProtegido.Desproteger(o.token).Length == 0)
                return "El token de Moodle se guardó en otro equipo o con otro usuario de Windows y no se puede leer aquí: vuelva a escribirlo en Opciones › Moodle.";
            // Only negatives are rejected; zero passes because Rol maps it to the default student
            // role.
            if (o.rol_id < 0)
                return "El rol de Moodle no es válido.";
            // The interval is checked only when periodic sync is on.
            if (o.sincronizacion_periodica && o.intervalo_horas < 1)
                return "El intervalo de la sincronización automática debe ser de al menos 1 hora.";
            if (o.sincronizar_profesores)
            {
                // Teacher role ids are validated only when teacher sync is on: they must be
                // positive, differ from each other, and differ from the effective student role
                // from Rol, so a stored 0 is compared as 5.
                if (o.rol_profesor_id <= 0 || o.rol_profesor_sin_edicion_id <= 0)
                    return "Los ids de los roles de profesor de Moodle no son válidos.";
                if (o.rol_profesor_id == o.rol_profesor_sin_edicion_id)
                    return "«Profesor» y «Profesor sin edición» deben ser roles distintos de Moodle.";
                if (o.rol_profesor_id == Rol(o) || o.rol_profesor_sin_edicion_id == Rol(o))
                    return "El rol de los profesores no puede ser el mismo que el de los socios.";
            }
            return null;
        }

        /// <summary>Como <see cref="ComprobarConfiguracion"/>, pero sin quejarse si no se ha rellenado nada.</summary>
        public static string ValidarOpciones(OpcionesMoodle o)
        {
            // With neither address nor token filled in, nothing is reported, so an untouched form
            // passes; once either one is set, the full check applies.
            if (string.IsNullOrWhiteSpace(o?.url) && !TieneToken(o))
                return null;
            return ComprobarConfiguracion(o);
        }

        /// <summary>El cliente del servicio web, si la licencia lo incluye y la configuración está completa.</summary>
        public static IClienteMoodle CrearCliente(OpcionesMoodle o, HttpMessageHandler handler = null)
        {
            // The licence is checked before the configuration, so an unlicensed install gets the
            // licence message even when its settings are also wrong.
            if (!Contratado)
                throw new ReglaNegocioException("El módulo «Moodle» no está incluido en su licencia actual ("
                    + LicenciaService.Descripcion() + ").");
            string error = ComprobarConfiguracion(o);
            if (error != null)
                throw new ReglaNegocioException(error);
            // The client receives the normalized base and the plain token; a handler, when given,
            // is passed on to it.
            return new ClienteMoodle(NormalizarUrl(o.url), SecretoProtegido.Desproteger(o.token), handler);
        }

        public static string UrlPerfil(OpcionesMoodle o, int usuarioId)
        {
            string baseUrl = NormalizarUrl(o?.url);
            // Returns null for an unusable address or a non-positive id; the id is written with
            // invariant culture.
            if (baseUrl == null || usuarioId <= 0)
                return null;
            return baseUrl + "/user/profile.php?id=" + usuarioId.ToString(CultureInfo.InvariantCulture);
        }

        public static string UrlCurso(OpcionesMoodle o, int cursoId)
        {
            string baseUrl = NormalizarUrl(o?.url);
            // Follows the same rules as UrlPerfil but points at the course page.
            if (baseUrl == null || cursoId <= 0)
                return null;
            return baseUrl + "/course/view.php?id=" + cursoId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Las funciones de <see cref="Funciones"/> que no están disponibles, ni ellas ni su alternativa.</summary>
        public static List<FuncionMoodle> FuncionesQueFaltan(IEnumerable<string> disponibles)
        {
            // Names are compared case-sensitively; a null list counts as empty, so every function
            // is then reported missing.
            var d = new HashSet<string>(disponibles ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // A function counts as missing only when neither its name nor its alternative is
            // present, so course listing is covered by core_course_get_courses alone; optional
            // functions are listed too and Informe marks them.
            return Funciones
                .Where(f => !d.Contains(f.Nombre) && (f.Alternativa == null || !d.Contains(f.Alternativa)))
                .ToList();
        }

        /// <summary>Comprueba el token contra Moodle y lista las funciones que faltan en su servicio externo.</summary>
        public static async Task<ResultadoPruebaMoodle> ProbarConexionAsync(IClienteMoodle cliente, CancellationToken ct = default)
        {
            // Site info is required: an exception from it propagates and ends the test, unlike the
            // course read below.
            var r = new ResultadoPruebaMoodle { Info = await cliente.InfoSitioAsync(ct).ConfigureAwait(false) };
            // The function names the site reports are the input for the missing list.
            r.Faltan = FuncionesQueFaltan(r.Info.Funciones);

            // Los cursos son una prueba aparte: ver los del sitio puede estar restringido aunque el resto responda,
            // y no debe tumbar la prueba entera por eso.
            try { r.Cursos = (await cliente.CursosAsync(ct).ConfigureAwait(false)).Count; }
            catch (ReglaNegocioException e) { r.ErrorCursos = e.Message; }
            return r;
        }

        /// <summary>El resultado de la prueba, en texto para mostrarlo.</summary>
        public static string Informe(ResultadoPruebaMoodle r)
        {
            var s = new StringBuilder();
            s.AppendLine($"Sitio: {r.Info.Sitio} ({r.Info.Url})");
            s.AppendLine($"Versión de Moodle: {r.Info.Release} [{r.Info.Version}]");
            s.AppendLine($"Usuario del servicio: {r.Info.Usuario} ({r.Info.NombreCompleto})"
                + (r.Info.EsAdministrador ? " · administrador del sitio" : ""));
            s.AppendLine($"Funciones disponibles: {r.Info.Funciones.Count}");
            // After ProbarConexionAsync only one of these is set: the count when the course read
            // worked, the message when it threw ReglaNegocioException.
            if (r.Cursos != null)
                s.AppendLine($"Cursos visibles: {r.Cursos}");
            if (r.ErrorCursos != null)
                s.AppendLine("No se pudieron leer los cursos: " + r.ErrorCursos);
            s.AppendLine();

            if (r.Faltan.Count == 0)
            {
                s.AppendLine("Están todas las funciones que usa Zalvolin.");
            }
            else
            {
                s.AppendLine("Faltan estas funciones en el servicio externo (añádalas en Administración del sitio › Servidor › "
                    + "Servicios web › Servicios externos › Funciones):");
                // Each line shows the name, the purpose, (opcional) for optional functions and the
                // alternative that would also do.
                foreach (var f in r.Faltan)
                    s.AppendLine("  • " + f.Nombre + " — para " + f.ParaQue + (f.Obligatoria ? "" : " (opcional)")
                        + (f.Alternativa != null ? " (o " + f.Alternativa + ")" : ""));
            }

            s.AppendLine();
            // The capability reminder is always added, because finding a function in the list does
            // not show the service user is allowed to use it.
            s.Append("Recuerde que el usuario del servicio necesita además, en el contexto del sistema, un rol con permiso para "
                + "crear usuarios (moodle/user:create), ver cursos y participantes (moodle/course:view, moodle/course:viewparticipants) "
                + "y matricular (enrol/manual:enrol, enrol/manual:unenrol, enrol/manual:manage) con el rol de estudiante"
                + " y, si sincroniza profesores, asignar los roles de profesor (moodle/role:assign, con «Profesor» y «Profesor sin edición» "
                + "en «Permitir asignaciones de rol»).");
            return s.ToString();
        }

        /// <summary>
        /// El nombre de usuario de un socio según el formato elegido, en minúsculas, o el motivo por el que no puede tenerlo.
        /// </summary>
        public static (string usuario, string motivo) NombreUsuario(ClienteParaMoodle c, string formato)
        {
            if (formato == FormatoNif)
            {
                // Sin espacios, guiones ni puntos y en minúsculas; solo se admiten letras y dígitos ASCII.
                string nif = new string((c?.Nif ?? "")
                    .Where(ch => !char.IsWhiteSpace(ch) && ch != '-' && ch != '.').ToArray()).ToLowerInvariant();
                // An ID made only of spaces, dashes or dots ends up empty here and counts as no
                // ID.
                if (nif.Length == 0)
                    return (null, "no tiene NIF (el formato de usuario elegido es el NIF)");
                // After cleaning, only ASCII letters and digits pass: " 12.345-678 A " becomes
                // 12345678a, while an accented letter or a slash is rejected and the original text
                // is quoted.
                if (!nif.All(char.IsAsciiLetterOrDigit))
                    return (null, $"el NIF «{c.Nif}» tiene caracteres que Moodle no admite en un usuario");
                return (nif, null);
            }

            // Any format other than the NIF one uses email; the address is trimmed and lowercased
            // before it is checked, so the username is always lowercase.
            string email = (c?.Email ?? "").Trim().ToLowerInvariant();
            if (email.Length == 0)
                return (null, "no tiene email (el formato de usuario elegido es el email)");
            if (!EmailValido(email))
                return (null, $"el email «{c.Email}» no es válido");
            return (email, null);
        }

        /// <summary>
        /// Un email con pinta de serlo: una sola arroba, un punto en el dominio, nada de espacios
        /// y solo letras, dígitos y unos pocos signos ASCII.
        /// </summary>
        public static bool EmailValido(string email)
        {
            string e = (email ?? "").Trim();
            int arroba = e.IndexOf('@');
            // There must be exactly one @, neither first nor last, so @x.es, a@ and a@@x.es all
            // fail.
            if (arroba <= 0 || arroba != e.LastIndexOf('@') || arroba == e.Length - 1)
                return false;
            string dominio = e[(arroba + 1)..];
            // The domain needs an inner dot, so a@b, a@.b and a@b. fail.
            if (!dominio.Contains('.') || dominio.StartsWith(".") || dominio.EndsWith("."))
                return false;
            if (e.Any(char.IsWhiteSpace))
                return false;
            // Only ASCII letters, digits and the signs @ . - _ + ' are accepted, so an accented
            // local part fails even when the shape is right.
            return e.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || "@.-_+'".IndexOf(ch) >= 0));
        }

        /// <summary>
        /// Los datos de un usuario que se piden a Moodle. El apellido puede ir en blanco y Moodle no lo admite:
        /// entonces se pone «-».
        /// </summary>
        public static NuevoUsuarioMoodle NuevoUsuario(ClienteParaMoodle c, string username)
        {
            // A missing first name falls back to the surnames, and when both are empty the
            // username is used, so Moodle never gets an empty first name.
            string nombre = string.IsNullOrWhiteSpace(c.Nombre) ? (c.Apellidos ?? "").Trim() : c.Nombre.Trim();
            string apellidos = string.IsNullOrWhiteSpace(c.Apellidos) ? "-" : c.Apellidos.Trim();
            return new NuevoUsuarioMoodle
            {
                Username = username,
                Nombre = nombre.Length == 0 ? username : nombre,
                Apellidos = apellidos,
                Email = (c.Email ?? "").Trim(),
                // El código del cliente o, si no tiene, su id en Zalvolin.
                IdNumber = string.IsNullOrWhiteSpace(c.Codigo) ? "CG" + c.ClienteId.ToString(CultureInfo.InvariantCulture) : c.Codigo.Trim()
            };
        }

        /// <summary>Enlaza una actividad con un curso de Moodle; se guardan el id y la descripción del curso.</summary>
        public static void EnlazarCurso(int actividadId, CursoMoodle curso)
        {
            // The licence must allow writing before the repository is touched.
            LicenciaService.ExigirEscritura("enlazar actividades con Moodle");
            var repo = new MoodleRepository();
            // A null course passes null id and description to the repository; a false result is
            // reported as a missing activity.
            if (!repo.EnlazarCurso(actividadId, curso?.Id, curso?.Descripcion))
                throw new ReglaNegocioException("La actividad no existe.");
        }

        /// <summary>Las funciones que usa Zalvolin y para qué; de las opcionales solo se avisa cuando faltan.</summary>
        public static readonly IReadOnlyList<FuncionMoodle> Funciones = new[]
        {
            new FuncionMoodle { Nombre = "core_webservice_get_site_info", ParaQue = "probar la conexión", Obligatoria = true },
            new FuncionMoodle { Nombre = "core_course_get_courses_by_field", ParaQue = "elegir el curso de cada actividad",
                Obligatoria = true, Alternativa = "core_course_get_courses" },
            new FuncionMoodle { Nombre = "core_user_get_users_by_field", ParaQue = "buscar si el socio ya tiene usuario", Obligatoria = true },
            new FuncionMoodle { Nombre = "core_user_create_users", ParaQue = "crear el usuario del socio", Obligatoria = true },
            new FuncionMoodle { Nombre = "enrol_manual_enrol_users", ParaQue = "matricular, suspender y reactivar", Obligatoria = true },
            new FuncionMoodle { Nombre = "enrol_manual_unenrol_users", ParaQue = "desmatricular", Obligatoria = true },
            new FuncionMoodle { Nombre = "core_user_update_users", ParaQue = "suspender y anonimizar el usuario al anonimizar un cliente (Kit RGPD)", Obligatoria = false },
            new FuncionMoodle { Nombre = "core_enrol_get_users_courses", ParaQue = "ver los cursos del socio en su ficha", Obligatoria = false },
            new FuncionMoodle { Nombre = "core_enrol_get_enrolled_users", ParaQue = "comprobar quién está matriculado de verdad al sincronizar y con qué rol", Obligatoria = false },
            new FuncionMoodle { Nombre = "core_role_assign_roles", ParaQue = "dar el rol de profesor a quien ya está matriculado en el curso (sincronización de profesores)", Obligatoria = false },
            new FuncionMoodle { Nombre = "core_role_unassign_roles", ParaQue = "quitar el rol de profesor al dejar de impartir la actividad (sincronización de profesores)", Obligatoria = false },
        };

        /// <summary>Los formatos en los que se busca a un socio en Moodle, con el texto del combo.</summary>
        public static readonly (string codigo, string texto)[] Formatos = new[]
        {
            (FormatoEmail, "Email del cliente"),
            (FormatoNif, "NIF del cliente"),
        };

        /// <summary>
        /// Suspend is listed first, matching the fallback AccionBaja uses.
        /// </summary>
        public static readonly (string codigo, string texto)[] AccionesBaja = new[]
        {
            (BajaSuspender, "Suspender su matrícula en el curso (conserva notas y progreso)"),
            (BajaDesmatricular, "Desmatricularlo del curso"),
        };

        /// <summary>Los roles de profesor que se pueden elegir.</summary>
        public static readonly (string codigo, string texto)[] RolesProfesor = new[]
        {
            (RolProfesorEditor, "Profesor"),
            (RolProfesorSinEdicion, "Profesor sin edición"),
        };
    }
}
