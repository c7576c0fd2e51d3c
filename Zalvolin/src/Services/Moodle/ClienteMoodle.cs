/*
 * Calls the Moodle REST web service with form-encoded POSTs and turns the JSON replies into the
 * small data classes declared here, translating Moodle error codes into Spanish messages for
 * staff. Every network method goes through LlamarAsync. LlamarAsync checks the address and token,
 * posts the body built by Cuerpo, and hands the reply text to ParsearRespuesta, or on a
 * non-success status to TryParsear and Validar. These raise MoodleException when the JSON carries
 * exception or errorcode. The static Leer* and Parametros* methods build requests and read replies
 * without network, so each async wrapper only joins one of them to a call. Reading is lenient
 * through Cadena, Entero and Booleano, which return null, 0 or a default for absent or odd-typed
 * fields.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Zalvolin.Services;

namespace Zalvolin.Services.Moodle;

/// <summary>Cambios aplicables a un usuario ya existente en Moodle. Solo se modifica lo que no es nulo.</summary>
public sealed class CambiosUsuarioMoodle
{
    /// <summary>
    /// Null means leave unchanged: ParametrosActualizarUsuario sends suspended only when this has a
    /// value, as 1 for true or 0 for false.
    /// </summary>
    public bool?   Suspendido { get; set; }
    public string? Username   { get; set; }
    public string? Nombre     { get; set; }
    public string? Apellidos  { get; set; }
    public string? Email      { get; set; }
    /// <summary>
    /// Only null is skipped on update, so an empty string here is still sent, whereas creation
    /// drops a blank IdNumber.
    /// </summary>
    public string? IdNumber   { get; set; }
}

/// <summary>Matrícula manual de un usuario en un curso.</summary>
public sealed class MatriculaMoodle
{
    /// <summary>Rol por defecto en Moodle: 5 = alumno ("student").</summary>
    public int  RolId      { get; set; } = MoodleService.RolEstudiante;
    public int  UsuarioId  { get; set; }
    public int  CursoId    { get; set; }
    /// <summary>
    /// Sent as suspend 1 or 0 by ParametrosMatricular.
    /// </summary>
    public bool Suspendida { get; set; }
    /// <summary>Inicio de la matrícula (epoch, 0 = ilimitada).</summary>
    public long Desde      { get; set; }
    /// <summary>Fin de la matrícula (epoch, 0 = ilimitada).</summary>
    public long Hasta      { get; set; }
}

/// <summary>
/// Error devuelto por Moodle o detectado en la integración. Lleva el texto ya traducido a
/// español, claro y accionable (dirección, token, permisos, plugin...).
/// </summary>
public sealed class MoodleException : ReglaNegocioException
{
    /// <summary>Código de error de Moodle (p. ej. <c>invalidtoken</c>, <c>accessexception</c>).</summary>
    public string? Codigo      { get; }
    /// <summary>Nombre de la excepción PHP en Moodle (p. ej. <c>moodle_exception</c>).</summary>
    public string? Excepcion   { get; }
    /// <summary>Mensaje original de Moodle, sin traducir.</summary>
    public string? MensajeMoodle { get; }
    /// <summary>Información de depuración que envía Moodle cuando está activada.</summary>
    public string? Depuracion  { get; }

    /// <summary>
    /// The Spanish explanation is built by Explicar from the raw code, message and debug text and
    /// passed to the base constructor, while the raw pieces are kept untouched in the properties
    /// below.
    /// </summary>
    public MoodleException(string? codigo, string? mensajeMoodle, string? excepcion = null,
                           string? depuracion = null)
        : base(Explicar(codigo, mensajeMoodle, depuracion))
    {
        Codigo       = codigo;
        MensajeMoodle = mensajeMoodle;
        Excepcion    = excepcion;
        Depuracion   = depuracion;
    }

    /// <summary>Es un fallo del acceso (permisos/token/servicio) y no de los datos enviados.</summary>
    public bool EsFaltaDeAcceso =>
        Codigo is "accessexception" or "servicenotavailable" or "invalidtoken";

    /// <summary>Traduce un código de error de Moodle al español, dándole pasos claros al usuario.</summary>
    public static string Explicar(string? codigo, string? mensaje, string? depuracion = null)
    {
        // Falls back to the raw code when Moodle sent no message, so the quoted part is blank only
        // if both are missing; e.g. message "  acceso denegado " gives "acceso denegado".
        var original = string.IsNullOrWhiteSpace(mensaje) ? codigo : mensaje!.Trim();
        // Wraps the debug text in parentheses with a leading space, e.g. debuginfo "campo email"
        // yields " (campo email)"; an absent or blank debuginfo yields an empty string.
        var extra    = string.IsNullOrWhiteSpace(depuracion) ? "" : $" ({depuracion!.Trim()})";

        // Matches exact, case-sensitive codes only; a null or unrecognised code goes to default,
        // which still quotes Moodle's own text and the debug text.
        switch (codigo)
        {
            // For a bad token the raw message is not quoted; the text only points to where tokens
            // are managed in Moodle.
            case "invalidtoken":
                return "Moodle no reconoce el token. Compruebe que lo ha copiado entero " +
                       "(Administración del sitio › Servidor › Servicios web › Gestionar tokens).";
            case "accessexception":
                return "El token no puede usar esta función de Moodle: añádala al servicio externo " +
                       "o revise las restricciones del token (IP, fecha de validez). " +
                       $"Moodle dice: {original}";
            case "servicenotavailable":
                return "El servicio externo del token no está activo en Moodle. " +
                       $"Moodle dice: {original}";
            case "enablewsdescription":
            case "webservicesdisabled":
                return "Los servicios web están desactivados en Moodle (Administración del sitio › " +
                       "Funcionalidades avanzadas › Habilitar servicios web, y activar el protocolo REST).";
            case "nopermissions":
            case "requireloginerror":
                return "Al usuario del servicio le falta un permiso en Moodle. " +
                       $"Moodle dice: {original}";
            case "errorcoursecontextnotvalid":
                return "El usuario del servicio no puede acceder al curso: asígnele en el contexto del " +
                       "sistema un rol con «moodle/course:view» (y las capacidades de matriculación). " +
                       $"Moodle dice: {original}";
            // Among the named cases, only invalidparameter and the record-not-found cases append
            // the debug text.
            case "invalidparameter":
                return "Moodle rechaza los datos enviados" + extra + ". " +
                       $"Moodle dice: {original}";
            case "invalidrecord":
            case "invalidrecordunknown":
                return "Moodle no encuentra el registro pedido (usuario o curso inexistente)" + extra + ".";
            case "wsnoinstance":
            case "wsenrolnotenrolled":
                return "El curso no tiene activada la matriculación manual en Moodle. " +
                       $"Moodle dice: {original}";
            default:
                return $"Moodle devolvió un error: {original}{extra}";
        }
    }
}

/// <summary>
/// Cliente de la API REST de Moodle (<c>webservice/rest/server.php</c>) mediante HttpClient +
/// System.Text.Json. Solo lee/escribe en Moodle cuando se llama a un método explícitamente.
/// El token nunca se escribe en los registros.
/// </summary>
public sealed class ClienteMoodle : IClienteMoodle
{
    /// <summary>Ruta de la API REST de Moodle, desde la raíz del sitio.</summary>
    public const string RutaRest = "webservice/rest/server.php";

    /// <summary>
    /// One HttpClient with a 60-second timeout is created on first use and shared by every instance
    /// built without a handler; LlamarAsync turns that timeout into a Spanish message.
    /// </summary>
    private static readonly Lazy<HttpClient> Compartido =
        new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(60) });

    private readonly string _url;
    /// <summary>
    /// Only trimmed here; an empty value is rejected when LlamarAsync runs, not at construction.
    /// </summary>
    private readonly string _token;
    private readonly HttpClient _http;

    /// <param name="urlSitio">Dirección del Moodle (la página principal, sin barra final).</param>
    /// <param name="token">Token del servicio web.</param>
    /// <param name="handler">
    /// Controlador HTTP alternativo (pruebas sin red). Si es <c>null</c> se usa un cliente
    /// compartido; un handler propio <b>no se cierra</b> con el cliente.
    /// </param>
    public ClienteMoodle(string? urlSitio, string? token, HttpMessageHandler? handler = null)
    {
        _url   = (urlSitio ?? "").Trim().TrimEnd('/');
        _token = (token    ?? "").Trim();
        // This class does not dispose either client: the shared one lives for the process, and the
        // per-instance one over a custom handler leaves that handler open.
        _http  = handler is null ? Compartido.Value : new HttpClient(handler, disposeHandler: false)
                                                      { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>URL completa del servicio REST (solo lectura, para mostrarla en el diálogo).</summary>
    public string UrlServicio => _url + "/" + RutaRest;

    /// <summary>
    /// Cuerpo del POST: token del servicio + función + parámetros aplanados por
    /// <see cref="ParametrosMoodle"/>. Expuesto para poder verificar que el token viaja en el
    /// cuerpo (codificado) y no en la URL.
    /// </summary>
    public List<KeyValuePair<string, string>> Cuerpo(string funcion, ParametrosMoodle? parametros)
    {
        // The three fixed pairs come first and the caller's pairs are appended after them;
        // moodlewsrestformat json is what ParsearRespuesta expects to read.
        var cuerpo = new List<KeyValuePair<string, string>>
        {
            new("wstoken",            _token),
            new("wsfunction",         funcion),
            new("moodlewsrestformat", "json"),
        };
        // With null parameters the body holds just the three fixed pairs, as sent by
        // InfoSitioAsync and CursosAsync.
        if (parametros is not null)
            cuerpo.AddRange(parametros);
        return cuerpo;
    }

    /// <summary>
    /// Llama a una función del servicio web y devuelve la respuesta ya analizada. Lanza
    /// <see cref="ReglaNegocioException"/> (o su subclase <see cref="MoodleException"/>)
    /// con el error ya explicado en español. No registra nada.
    /// </summary>
    public async Task<JsonElement> LlamarAsync(string funcion, ParametrosMoodle? parametros = null,
                                               CancellationToken ct = default)
    {
        // Both checks run before any request, so missing settings fail with an explanatory message
        // instead of a network error.
        if (_url.Length == 0)
            throw new ReglaNegocioException("Falta la dirección del Moodle (Opciones › Moodle).");
        if (_token.Length == 0)
            throw new ReglaNegocioException(
                "Falta el token del servicio web de Moodle (Opciones › Moodle).");

        // El token viaja en el cuerpo del POST (token de servicio + id de función +
        // parámetros aplanados).
        HttpResponseMessage resp;
        string texto;
        try
        {
            // The form content is disposed when the try block ends, after the reply body has
            // already been read.
            using var contenido = new FormUrlEncodedContent(Cuerpo(funcion, parametros));
            // Reading the body inside the same try means a timeout or dropped connection during
            // the read is also caught below.
            resp  = await _http.PostAsync(UrlServicio, contenido, ct).ConfigureAwait(false);
            texto = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation not requested through ct is taken as the HttpClient timeout; a
            // cancellation from the caller fails the filter and propagates unchanged.
            throw new ReglaNegocioException(
                "Moodle no ha respondido a tiempo. Compruebe la dirección y la conexión a Internet.");
        }
        catch (HttpRequestException ex)
        {
            // The message names the site address but never the token, which travels only in the
            // POST body.
            throw new ReglaNegocioException($"No se pudo conectar con Moodle ({_url}): {ex.Message}");
        }

        // The response is disposed on every way out of this block, including the throw and both
        // returns.
        using (resp)
        {
            // A non-success status is not an immediate failure. If the body parses as JSON,
            // Validar raises the Moodle error it contains or returns the JSON unchanged, and an
            // empty body comes back as JSON null. Only a non-JSON body, such as an HTML error page
            // from a wrong address, produces the HTTP message.
            if (!resp.IsSuccessStatusCode)
            {
                // Moodle suele devolver el error en JSON aunque el código HTTP no sea 200.
                if (TryParsear(texto, out var enError))
                    return Validar(enError);   // si no era un error de Moodle, se devuelve tal cual

                throw new ReglaNegocioException(
                    $"Moodle respondió con un error HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}). " +
                    "Compruebe la dirección: debe ser la página principal del Moodle.");
            }
            // Successful status: a non-JSON body is still rejected and a JSON error object still
            // throws.
            return ParsearRespuesta(texto);
        }
    }

    /// <summary>
    /// Analiza una respuesta cruda y lanza <see cref="MoodleException"/> si Moodle la marcó como error.
    /// Separado de la red para poder comprobarlo sin conexión.
    /// </summary>
    public static JsonElement ParsearRespuesta(string? texto)
    {
        // Only text that fails JSON parsing is rejected here; empty or whitespace text becomes
        // JSON null and passes on to Validar.
        if (!TryParsear(texto, out var json))
            throw new ReglaNegocioException(
                "La respuesta no es la de un Moodle (no es JSON). Compruebe la dirección " +
                "(debe ser la página principal, p. ej. https://aula.ejemplo.es/moodle) y que el protocolo REST está activado.");
        return Validar(json);
    }

    /// <summary>
    /// Returns false only for malformed JSON; null or blank text succeeds with a JSON null element,
    /// so functions that return nothing do not count as failures.
    /// </summary>
    private static bool TryParsear(string? texto, out JsonElement json)
    {
        json = default;
        if (string.IsNullOrWhiteSpace(texto))
        {
            // Moodle suele responder con cuerpo vacío (o con "null") cuando la función no devuelve nada.
            json = JsonDocument.Parse("null").RootElement.Clone();
            return true;
        }
        try
        {
            using var doc = JsonDocument.Parse(texto);
            json = doc.RootElement.Clone();   // clonar: el documento se libera al salir
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Error detection goes by shape alone: an object with either exception or errorcode is an
    /// error. Arrays, scalars, null and other objects are returned as they are.
    /// </summary>
    private static JsonElement Validar(JsonElement json)
    {
        if (json.ValueKind == JsonValueKind.Object &&
            (json.TryGetProperty("exception", out _) || json.TryGetProperty("errorcode", out _)))
        {
            // message is preferred, then error, as the text handed to Explicar; a missing
            // errorcode sends Explicar to its default case.
            throw new MoodleException(
                codigo:       Cadena(json, "errorcode"),
                mensajeMoodle: Cadena(json, "message") ?? Cadena(json, "error"),
                excepcion:    Cadena(json, "exception"),
                depuracion:   Cadena(json, "debuginfo"));
        }
        return json;
    }

    // --- Lectura tolerante de JSON (Moodle mezcla números y cadenas, y omite campos) ---

    internal static string? Cadena(JsonElement e, string propiedad)
    {
        // Returns null for non-objects and absent keys, so callers can look up fields on any
        // element, including array items and JSON null.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(propiedad, out var v))
            return null;
        // Numbers come back as their raw JSON text and booleans as "1" or "0", so Entero and
        // Booleano accept either style; e.g. {"id":42} gives "42", {"visible":true} gives "1", and
        // an array or null value gives null.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True   => "1",
            JsonValueKind.False  => "0",
            _                    => null,
        };
    }

    /// <summary>
    /// Anything that is not an invariant-culture integer returns 0: "12" gives 12, while "1.5", a
    /// missing key or a value beyond int range give 0. Callers treat 0 and below as absent.
    /// </summary>
    internal static int Entero(JsonElement e, string propiedad)
        => int.TryParse(Cadena(e, propiedad), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n : 0;

    /// <summary>Booleano al estilo Moodle: <c>1</c>/<c>0</c> o <c>true</c>/<c>false</c>.</summary>
    internal static bool Booleano(JsonElement e, string propiedad, bool porDefecto = false)
    {
        // Only "1" or "true" in any case count as true, and any other present value such as "0" or
        // "yes" is false. The default applies only when the field is missing or is not a string,
        // number or boolean.
        var v = Cadena(e, propiedad);
        return v is null ? porDefecto
                         : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Non-arrays, including the JSON null from an empty body, yield an empty sequence, so the
    /// reading methods return empty results instead of throwing.
    /// </summary>
    private static IEnumerable<JsonElement> Elementos(JsonElement e)
        => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : Enumerable.Empty<JsonElement>();

    // ----------------------------- Métodos de lectura -----------------------------

    /// <summary>Datos del sitio, del usuario del token y qué funciones permite el servicio.</summary>
    public async Task<InfoSitioMoodle> InfoSitioAsync(CancellationToken ct = default)
        => LeerInfoSitio(await LlamarAsync("core_webservice_get_site_info", null, ct).ConfigureAwait(false));

    /// <summary>Analiza la respuesta de <c>core_webservice_get_site_info</c> (sin red).</summary>
    public static InfoSitioMoodle LeerInfoSitio(JsonElement j)
    {
        // Each field is read leniently, so a partial reply fills what it has and leaves the rest
        // null, 0 or false.
        var info = new InfoSitioMoodle
        {
            Sitio          = Cadena(j, "sitename"),
            Url            = Cadena(j, "siteurl"),
            Usuario        = Cadena(j, "username"),
            NombreCompleto = Cadena(j, "fullname"),
            UsuarioId      = Entero(j, "userid"),
            Release        = Cadena(j, "release"),
            Version        = Cadena(j, "version"),
            EsAdministrador = Booleano(j, "userissiteadmin"),
        };
        // Funciones stays empty when the reply has no functions list, and entries without a name
        // are skipped.
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("functions", out var fns))
        {
            foreach (var f in Elementos(fns))
            {
                var nombre = Cadena(f, "name");
                if (nombre is not null)
                    info.Funciones.Add(nombre);
            }
        }
        // Ordinal sort gives a culture-independent order for the function names.
        info.Funciones.Sort(StringComparer.Ordinal);
        return info;
    }

    /// <summary>
    /// Lista los cursos del sitio. Intenta antes <c>core_course_get_courses_by_field</c> (varios
    /// datos por curso) y, con cuentas muy limitadas, recae en <c>core_course_get_courses</c>.
    /// </summary>
    public async Task<List<CursoMoodle>> CursosAsync(CancellationToken ct = default)
    {
        JsonElement j;
        try
        {
            // Only accessexception triggers the second call; any other Moodle error, or an access
            // error on the fallback call, propagates to the caller.
            j = await LlamarAsync("core_course_get_courses_by_field", null, ct).ConfigureAwait(false);
        }
        catch (MoodleException ex) when (ex.Codigo == "accessexception")
        {
            j = await LlamarAsync("core_course_get_courses", null, ct).ConfigureAwait(false);
        }
        return LeerCursos(j);
    }

    /// <summary>Analiza cursos de Moodle (sin red). Omite el curso de cabecera y sus categorías.</summary>
    public static List<CursoMoodle> LeerCursos(JsonElement j)
    {
        // core_course_get_courses_by_field envuelve la lista en {"courses":[...]}; core_course_get_courses no.
        JsonElement lista = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("courses", out var cs) ? cs : j;
        var cursos = new List<CursoMoodle>();
        foreach (var c in Elementos(lista))
        {
            // The front-page course comes back with format site and is skipped.
            if (Cadena(c, "format") == "site")                 // curso de cabecera del sitio
                continue;
            // The key-presence check matters: a course without categoryid would otherwise read as
            // 0 through Entero and be dropped.
            if (c.TryGetProperty("categoryid", out _) && Entero(c, "categoryid") == 0)   // categoría
                continue;
            // Id reads as 0 if missing, and Nombre falls back to displayname when fullname is
            // absent.
            cursos.Add(new CursoMoodle
            {
                Id          = Entero(c, "id"),
                NombreCorto = Cadena(c, "shortname"),
                Nombre      = Cadena(c, "fullname") ?? Cadena(c, "displayname"),
                Categoria   = Cadena(c, "categoryname"),
                Visible     = Booleano(c, "visible", true),
            });
        }
        // Sorted by name in the current culture ignoring case, with null names placed first.
        return cursos.OrderBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Busca usuarios por un campo: <c>id</c>, <c>username</c> o <c>email</c>.
    /// Devuelve solo los que existen en Moodle.
    /// </summary>
    public async Task<List<UsuarioMoodle>> BuscarUsuariosAsync(string campo, IEnumerable<string> valores,
                                                               CancellationToken ct = default)
    {
        // Null input becomes empty, blanks are dropped and exact duplicates removed, so "ana",
        // "ana", " " sends just "ana"; "Ana" and "ana" would both be kept.
        var unicos = (valores ?? Enumerable.Empty<string>())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct()
            .ToList();
        // Returns before LlamarAsync, so an empty search makes no request and never raises the
        // missing-settings errors.
        if (unicos.Count == 0)
            return new List<UsuarioMoodle>();

        // campo is passed through unchecked; which values are accepted for field is decided by
        // Moodle.
        var p = new ParametrosMoodle()
                .Agregar("field", campo)
                .Agregar("values", unicos);
        return LeerUsuarios(await LlamarAsync("core_user_get_users_by_field", p, ct).ConfigureAwait(false));
    }

    /// <summary>Analiza la respuesta de <c>core_user_get_users_by_field</c> (sin red).</summary>
    public static List<UsuarioMoodle> LeerUsuarios(JsonElement j)
        => Elementos(j).Select(u => new UsuarioMoodle
        {
            Id             = Entero(u, "id"),
            Username       = Cadena(u, "username"),
            NombreCompleto = Cadena(u, "fullname"),
            Email          = Cadena(u, "email"),
            Suspendido     = Booleano(u, "suspended"),
        }).ToList();

    // ---------------------------- Métodos de escritura ----------------------------

    /// <summary>
    /// Parámetros de <c>core_user_create_users</c> para crear un alumno con auth <c>manual</c>
    /// y sin contraseña (Moodle la genera y envía el correo de definición, <c>createpassword</c>).
    /// </summary>
    public static ParametrosMoodle ParametrosCrearUsuario(NuevoUsuarioMoodle u)
    {
        // The single record is wrapped in a one-element array under users, because the Moodle
        // function takes a list even for one user.
        var registro = new Dictionary<string, object?>
        {
            ["username"]       = u.Username,
            ["firstname"]      = u.Nombre,
            ["lastname"]       = u.Apellidos,
            ["email"]          = u.Email,
            ["auth"]           = "manual",
            ["createpassword"] = 1,
        };
        // A blank IdNumber is left out entirely rather than sent as an empty idnumber.
        if (!string.IsNullOrWhiteSpace(u.IdNumber))
            registro["idnumber"] = u.IdNumber;
        return new ParametrosMoodle().Agregar("users", new[] { registro });
    }

    /// <summary>Crea el usuario en Moodle y devuelve su id (alumno en auth manual, sin contraseña).</summary>
    public async Task<int> CrearUsuarioAsync(NuevoUsuarioMoodle usuario, CancellationToken ct = default)
    {
        var j = await LlamarAsync("core_user_create_users", ParametrosCrearUsuario(usuario), ct).ConfigureAwait(false);
        // Takes the id of the first returned entry; an empty array, a non-array reply or a missing
        // id all read as 0.
        var id = Elementos(j).Select(e => Entero(e, "id")).FirstOrDefault();
        // An id of 0 or below counts as no user created and becomes a business error instead of
        // returning an unusable id.
        if (id <= 0)
            throw new ReglaNegocioException("Moodle no devolvió el usuario creado.");
        return id;
    }

    /// <summary>Parámetros de <c>enrol_manual_enrol_users</c> para una matrícula.</summary>
    public static ParametrosMoodle ParametrosMatricular(MatriculaMoodle m)
    {
        // Desde and Hasta are sent exactly as given, 0 meaning unlimited, and RolId is sent as 5
        // unless the caller changes it.
        var matricula = new Dictionary<string, object?>
        {
            ["roleid"]    = m.RolId,
            ["userid"]    = m.UsuarioId,
            ["courseid"]  = m.CursoId,
            ["timestart"] = m.Desde,
            ["timeend"]   = m.Hasta,
            ["suspend"]   = m.Suspendida ? 1 : 0,
        };
        return new ParametrosMoodle().Agregar("enrolments", new[] { matricula });
    }

    /// <summary>Matricula (enrol manual) al usuario en el curso.</summary>
    public async Task MatricularAsync(MatriculaMoodle matricula, CancellationToken ct = default)
        => await LlamarAsync("enrol_manual_enrol_users", ParametrosMatricular(matricula), ct).ConfigureAwait(false);

    /// <summary>Cancela la matrícula del usuario en ese curso.</summary>
    public async Task DesmatricularAsync(int usuarioId, int cursoId, CancellationToken ct = default)
    {
        // The unenrol entry carries only user and course, with no role or dates, again inside a
        // one-element enrolments array.
        var p = new ParametrosMoodle().Agregar("enrolments",
            new[] { new Dictionary<string, object?> { ["userid"] = usuarioId, ["courseid"] = cursoId } });
        await LlamarAsync("enrol_manual_unenrol_users", p, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Parámetros de <c>core_user_update_users</c>. <b>Solo se envía lo que no es nulo</b>:
    /// nunca se toca <c>password</c>, <c>auth</c> ni campos no informados.
    /// </summary>
    public static ParametrosMoodle ParametrosActualizarUsuario(int usuarioId, CambiosUsuarioMoodle c)
    {
        // id is always sent. Every other key is added only for a non-null change, so an empty
        // CambiosUsuarioMoodle sends just the id.
        var u = new Dictionary<string, object?> { ["id"] = usuarioId };
        if (c.Suspendido is bool suspendido)
            u["suspended"] = suspendido ? 1 : 0;
        if (c.Username is not null)  u["username"]  = c.Username;
        if (c.Nombre   is not null)  u["firstname"] = c.Nombre;
        if (c.Apellidos is not null) u["lastname"]  = c.Apellidos;
        if (c.Email    is not null)  u["email"]     = c.Email;
        if (c.IdNumber is not null)  u["idnumber"]  = c.IdNumber;
        return new ParametrosMoodle().Agregar("users", new[] { u });
    }

    /// <summary>
    /// Actualiza el usuario en Moodle. No devuelve nada (la función de Moodle no envía datos).
    /// </summary>
    public async Task ActualizarUsuarioAsync(int usuarioId, CambiosUsuarioMoodle cambios,
                                             CancellationToken ct = default)
        => await LlamarAsync("core_user_update_users",
                             ParametrosActualizarUsuario(usuarioId, cambios ?? new CambiosUsuarioMoodle()), ct)
               .ConfigureAwait(false);

    /// <summary>
    /// Cursos en los que el usuario ya está matriculado (según Moodle). Devuelve solo los
    /// datos que necesita la interfaz.
    /// </summary>
    public async Task<List<CursoMoodle>> CursosDeUsuarioAsync(int usuarioId, CancellationToken ct = default)
    {
        // The reply is a plain array of courses, read through the same lenient helpers as
        // LeerCursos.
        var j = await LlamarAsync("core_enrol_get_users_courses",
            new ParametrosMoodle().Agregar("userid", usuarioId), ct).ConfigureAwait(false);
        // Unlike LeerCursos, no category is read, no site or category filter is applied and no
        // sort is done, so the list keeps Moodle's order.
        return Elementos(j).Select(c => new CursoMoodle
        {
            Id          = Entero(c, "id"),
            NombreCorto = Cadena(c, "shortname"),
            Nombre      = Cadena(c, "fullname") ?? Cadena(c, "displayname"),
            Visible     = Booleano(c, "visible", true),
        }).ToList();
    }

    /// <summary>
    /// Ids únicos de los usuarios con acceso a un curso. Usa
    /// <c>core_enrol_get_enrolled_users</c> pidiendo solo el campo <c>id</c>.
    /// </summary>
    public async Task<HashSet<int>> UsuariosMatriculadosAsync(int cursoId, CancellationToken ct = default)
    {
        // The userfields option asks Moodle to return only the id of each enrolled user.
        var p = new ParametrosMoodle()
            .Agregar("courseid", cursoId)
            .Agregar("options", new[] { new Dictionary<string, object?> { ["name"] = "userfields", ["value"] = "id" } });
        var j = await LlamarAsync("core_enrol_get_enrolled_users", p, ct).ConfigureAwait(false);
        // Ids of 0 or less, such as entries without an id, are dropped, and duplicates collapse in
        // the set.
        return Elementos(j).Select(u => Entero(u, "id")).Where(id => id > 0).ToHashSet();
    }

    /// <summary>
    /// Ids de los roles de cada usuario en un curso. Usa <c>core_enrol_get_enrolled_users</c>
    /// con los campos <c>id</c> y <c>roles</c> (<c>roles[].roleid</c>).
    /// </summary>
    public async Task<Dictionary<int, HashSet<int>>> RolesEnCursoAsync(int cursoId,
                                                                       CancellationToken ct = default)
    {
        // Asks for id and roles per user so LeerRolesEnCurso can map each user to the roles held
        // in the course.
        var p = new ParametrosMoodle()
            .Agregar("courseid", cursoId)
            .Agregar("options", new[]
                { new Dictionary<string, object?>
                    { ["name"] = "userfields", ["value"] = "id,roles" } });
        var j = await LlamarAsync("core_enrol_get_enrolled_users", p, ct).ConfigureAwait(false);
        return LeerRolesEnCurso(j);
    }

    /// <summary>Analiza los roles de los usuarios de un curso (sin red).</summary>
    public static Dictionary<int, HashSet<int>> LeerRolesEnCurso(JsonElement j)
    {
        var resultado = new Dictionary<int, HashSet<int>>();
        foreach (var u in Elementos(j))
        {
            // Users without a positive id are skipped; a later entry with the same id replaces the
            // earlier one's set.
            var id = Entero(u, "id");
            if (id <= 0)
                continue;
            // A user with no roles array still gets an entry with an empty set, so enrolled users
            // without a role stay in the result.
            var roles = new HashSet<int>();
            if (u.ValueKind == JsonValueKind.Object && u.TryGetProperty("roles", out var rs))
                foreach (var r in Elementos(rs))
                {
                    // Non-positive role ids are ignored; e.g. roles [{"roleid":5},{"roleid":0}]
                    // yields {5}.
                    var rolId = Entero(r, "roleid");
                    if (rolId > 0)
                        roles.Add(rolId);
                }
            resultado[id] = roles;
        }
        return resultado;
    }

    /// <summary>
    /// Parámetros de un reparto de rol (<c>core_role_assign_roles</c> /
    /// <c>core_role_unassign_roles</c>) en el contexto de un curso.
    /// </summary>
    public static ParametrosMoodle ParametrosRol(int usuarioId, int rolId, int cursoId, bool asignar)
        => new ParametrosMoodle().Agregar(asignar ? "assignments" : "unassignments",
            new[] { new Dictionary<string, object?>
                { ["roleid"] = rolId, ["userid"] = usuarioId,
                  ["contextlevel"] = "course", ["instanceid"] = cursoId } });

    /// <summary>
    /// Reparte al usuario el rol en el curso mediante <c>core_role_assign_roles</c>,
    /// sin matricularlo.
    /// </summary>
    public async Task AsignarRolAsync(int usuarioId, int rolId, int cursoId,
                                      CancellationToken ct = default)
        => await LlamarAsync("core_role_assign_roles", ParametrosRol(usuarioId, rolId, cursoId, true), ct)
               .ConfigureAwait(false);

    /// <summary>Quita al usuario el rol en el curso mediante <c>core_role_unassign_roles</c>.</summary>
    public async Task QuitarRolAsync(int usuarioId, int rolId, int cursoId,
                                     CancellationToken ct = default)
        => await LlamarAsync("core_role_unassign_roles", ParametrosRol(usuarioId, rolId, cursoId, false), ct)
               .ConfigureAwait(false);
}
