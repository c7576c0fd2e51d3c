using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Zalvolin.Services.Moodle;

namespace Zalvolin.Tests;

/// <summary>
/// El Moodle sustituto (stubs/Moodle/servidor_moodle.py) arrancado para una prueba en un puerto libre de
/// 127.0.0.1, solo con el curso de portada. Lo que la prueba siembra en él o le pregunta pasa por funciones
/// del servicio web de Moodle; las funciones llamadas, por la ayuda de pruebas del sustituto.
/// </summary>
public sealed class SustitutoMoodle : IDisposable
{
    public const string TokenValido = "token-de-pruebas";
    const string Guion = "Moodle/servidor_moodle.py";

    /// <summary>
    /// The fields match the user properties that Buscar reads.
    /// </summary>
    public sealed record Usuario(int Id, string Username, string Nombre, string Apellidos, string Email, string IdNumber, bool Suspendido);
    public sealed record Matricula(bool Suspendida);

    public string Url { get; }
    readonly Process _proceso;
    readonly ClienteMoodle _cliente;
    /// <summary>
    /// The shared HttpClient is used only for the test-help endpoint, which sits outside the
    /// web-service client.
    /// </summary>
    static readonly HttpClient Http = new();

    public SustitutoMoodle()
    {
        (_proceso, var listo) = Entorno.ArrancarGuion(Guion, $"--puerto 0 --vacio --token {TokenValido}");
        if (listo == null)
        {
            // Dispose runs before Assert.Fail so that a failed start leaves no process behind.
            Dispose();
            Assert.Fail("El sustituto " + Guion + " no arranca");
        }
        // The port is the text of the ready line after its first six characters.
        Url = $"http://127.0.0.1:{listo!.Substring(6).Trim()}/";
        _cliente = new ClienteMoodle(Url, TokenValido);
    }

    /// <summary>
    /// Waiting on the task keeps every helper synchronous.
    /// </summary>
    JsonElement Llamar(string funcion, ParametrosMoodle p) => _cliente.LlamarAsync(funcion, p).GetAwaiter().GetResult();

    /// <summary>
    /// The single record is wrapped as a one-element list under the given name, which is the array
    /// form these functions receive.
    /// </summary>
    JsonElement Llamar(string funcion, string lista, Dictionary<string, object> registro)
        => Llamar(funcion, new ParametrosMoodle().Agregar(lista, new[] { registro }));

    /// <summary>
    /// The id returned is that of the first created course. The category id is fixed at 1.
    /// </summary>
    public int NuevoCurso(string nombre, string corto) => Llamar("core_course_create_courses", "courses",
        new() { ["fullname"] = nombre, ["shortname"] = corto, ["categoryid"] = 1 })[0].GetProperty("id").GetInt32();

    public int NuevoUsuario(string username, string email, string nombre = "Usuario", string apellidos = "Moodle")
        => Llamar("core_user_create_users", "users", new()
            { ["username"] = username, ["email"] = email, ["firstname"] = nombre, ["lastname"] = apellidos })[0].GetProperty("id").GetInt32();

    public void Matricular(int usuario, int curso, int rol)
        => Llamar("enrol_manual_enrol_users", "enrolments", new() { ["roleid"] = rol, ["userid"] = usuario, ["courseid"] = curso });

    /// <summary>Ids de los matriculados en el curso; con <paramref name="soloActivas"/>, sin los suspendidos.</summary>
    IEnumerable<JsonElement> Matriculados(int curso, bool soloActivas) => Llamar("core_enrol_get_enrolled_users", new ParametrosMoodle()
        .Agregar("courseid", curso).Agregar("options", new[] { new Dictionary<string, object> { ["name"] = "onlyactive", ["value"] = soloActivas } }))
        .EnumerateArray();

    /// <summary>
    /// This makes two queries. A user enrolled but absent from the active-only list gives
    /// Suspendida true, and a user not enrolled at all gives null.
    /// </summary>
    public Matricula? MatriculaDe(int usuario, int curso)
    {
        bool Esta(bool soloActivas) => Matriculados(curso, soloActivas).Any(u => u.GetProperty("id").GetInt32() == usuario);
        return Esta(false) ? new Matricula(!Esta(true)) : null;
    }

    public Usuario? UsuarioPorEmail(string email) => Buscar("email", email);
    public Usuario? UsuarioPorId(int id) => Buscar("id", id.ToString());

    /// <summary>
    /// The result is the first matching user, or null when the function returns no users.
    /// </summary>
    Usuario? Buscar(string campo, string valor)
    {
        string S(JsonElement u, string k) => u.GetProperty(k).GetString()!;
        return Llamar("core_user_get_users_by_field", new ParametrosMoodle().Agregar("field", campo).Agregar("values", new[] { valor }))
            .EnumerateArray().Select(u => new Usuario(u.GetProperty("id").GetInt32(), S(u, "username"), S(u, "firstname"),
                S(u, "lastname"), S(u, "email"), S(u, "idnumber"), u.GetProperty("suspended").GetBoolean())).FirstOrDefault();
    }

    /// <summary>Roles de los matriculados en el contexto de cada curso: (usuario, curso, rol).</summary>
    public HashSet<(int Usuario, int Curso, int Rol)> Roles => Llamar("core_course_get_courses", new ParametrosMoodle()).EnumerateArray()
        .Select(c => c.GetProperty("id").GetInt32())
        .SelectMany(c => Matriculados(c, false).SelectMany(u => u.GetProperty("roles").EnumerateArray()
            .Select(r => (u.GetProperty("id").GetInt32(), c, r.GetProperty("roleid").GetInt32()))))
        .ToHashSet();

    /// <summary>Funciones llamadas, en orden (ayuda de pruebas del sustituto).</summary>
    public List<string> Llamadas
        => JsonSerializer.Deserialize<List<string>>(Http.GetStringAsync(Url + "pruebas/llamadas").GetAwaiter().GetResult())!;

    /// <summary>
    /// The process is killed only if it is still running, and the wait runs in both cases before
    /// the handle is released.
    /// </summary>
    public void Dispose()
    {
        if (!_proceso.HasExited) _proceso.Kill();
        _proceso.WaitForExit();
        _proceso.Dispose();
    }
}
