using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalvolin.Tests;

/// <summary>
/// Un Moodle de pruebas en 127.0.0.1: atiende <c>webservice/rest/server.php</c> con las funciones que
/// llama ClienteMoodle, sobre usuarios, cursos, matrículas y roles en memoria, de modo que lo que
/// cambia una llamada lo ve la siguiente. Con un token distinto responde el error de Moodle.
/// </summary>
public sealed class MoodleSimulado : IDisposable
{
    public const string TokenValido = "token-de-pruebas";

    public sealed class Usuario
    {
        public int Id; public string Username = "", Nombre = "", Apellidos = "", Email = "", IdNumber = "";
        public bool Suspendido;
    }
    public sealed class Curso { public int Id; public string Corto = "", Nombre = ""; }
    public sealed class Matricula { public int UsuarioId, CursoId; public bool Suspendida; public long Desde, Hasta; }

    public readonly Dictionary<int, Usuario> Usuarios = new();
    public readonly Dictionary<int, Curso> Cursos = new();
    public readonly List<Matricula> Matriculas = new();
    /// <summary>Roles repartidos en el contexto de cada curso: (usuario, curso, rol).</summary>
    public readonly HashSet<(int Usuario, int Curso, int Rol)> Roles = new();
    /// <summary>Funciones llamadas, en orden.</summary>
    public readonly List<string> Llamadas = new();

    public string Url { get; }
    private readonly HttpListener _http = new();
    private readonly object _cerrojo = new();
    private int _siguiente = 10;

    public MoodleSimulado()
    {
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        Url = $"http://127.0.0.1:{puerto}/";
        _http.Prefixes.Add(Url);
        _http.Start();
        Cursos[1] = new Curso { Id = 1, Corto = "aula", Nombre = "Aula virtual" };   // curso de portada
        // Hilo propio, sin el pool: otras pruebas del mismo proceso lo dejan ocupado y las peticiones se quedaban sin atender.
        new Thread(Atender) { IsBackground = true, Name = "Moodle simulado" }.Start();
    }

    public int NuevoCurso(string nombre, string corto)
    {
        lock (_cerrojo) { int id = ++_siguiente; Cursos[id] = new Curso { Id = id, Corto = corto, Nombre = nombre }; return id; }
    }

    public int NuevoUsuario(string username, string email, string nombre = "Usuario", string apellidos = "Moodle")
    {
        lock (_cerrojo)
        {
            int id = ++_siguiente;
            Usuarios[id] = new Usuario { Id = id, Username = username, Email = email, Nombre = nombre, Apellidos = apellidos };
            return id;
        }
    }

    public void Matricular(int usuario, int curso, int rol)
    {
        lock (_cerrojo) { Matriculas.Add(new Matricula { UsuarioId = usuario, CursoId = curso }); Roles.Add((usuario, curso, rol)); }
    }

    public Matricula? MatriculaDe(int usuario, int curso)
    {
        lock (_cerrojo) return Matriculas.FirstOrDefault(m => m.UsuarioId == usuario && m.CursoId == curso);
    }

    public Usuario? UsuarioPorEmail(string email)
    {
        lock (_cerrojo) return Usuarios.Values.FirstOrDefault(u => u.Email == email);
    }

    private void Atender()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _http.GetContext(); }
            catch (Exception) { return; }
            string cuerpo, respuesta;
            int estado = 200;
            using (var lector = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                cuerpo = lector.ReadToEnd();
            if (ctx.Request.Url!.AbsolutePath != "/webservice/rest/server.php")
            { estado = 404; respuesta = "<html><body>Not found</body></html>"; }
            else
                lock (_cerrojo) respuesta = Responder(Formulario(cuerpo));
            var bytes = Encoding.UTF8.GetBytes(respuesta);
            ctx.Response.StatusCode = estado;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    private static Dictionary<string, string> Formulario(string cuerpo)
    {
        string D(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
        var f = new Dictionary<string, string>();
        foreach (var par in cuerpo.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int i = par.IndexOf('=');
            f[D(i < 0 ? par : par.Substring(0, i))] = i < 0 ? "" : D(par.Substring(i + 1));
        }
        return f;
    }

    /// <summary>Los registros de una lista aplanada: users[0][username]=… → [{username: …}].</summary>
    private static List<Dictionary<string, string>> Lista(Dictionary<string, string> f, string nombre)
    {
        var filas = new SortedDictionary<int, Dictionary<string, string>>();
        var re = new Regex("^" + Regex.Escape(nombre) + @"\[(\d+)\]\[(\w+)\]$");
        foreach (var p in f)
        {
            var m = re.Match(p.Key);
            if (!m.Success) continue;
            int i = int.Parse(m.Groups[1].Value);
            if (!filas.TryGetValue(i, out var fila)) filas[i] = fila = new Dictionary<string, string>();
            fila[m.Groups[2].Value] = p.Value;
        }
        return filas.Values.ToList();
    }

    private static string Error(string excepcion, string codigo, string mensaje)
        => JsonSerializer.Serialize(new { exception = excepcion, errorcode = codigo, message = mensaje });

    private static readonly string[] Servidas =
    {
        "core_webservice_get_site_info", "core_course_get_courses_by_field", "core_course_get_courses",
        "core_user_get_users_by_field", "core_user_create_users", "core_user_update_users",
        "enrol_manual_enrol_users", "enrol_manual_unenrol_users", "core_enrol_get_users_courses",
        "core_enrol_get_enrolled_users", "core_role_assign_roles", "core_role_unassign_roles",
    };

    private object CursoJson(Curso c) => new
    {
        id = c.Id, shortname = c.Corto, fullname = c.Nombre, displayname = c.Nombre,
        categoryid = c.Id == 1 ? 0 : 1, categoryname = "Miscelánea", visible = 1, format = c.Id == 1 ? "site" : "topics",
    };

    private object UsuarioJson(Usuario u) => new
    {
        id = u.Id, username = u.Username, firstname = u.Nombre, lastname = u.Apellidos,
        fullname = u.Nombre + " " + u.Apellidos, email = u.Email, idnumber = u.IdNumber, suspended = u.Suspendido,
    };

    private string Responder(Dictionary<string, string> f)
    {
        string funcion = f.TryGetValue("wsfunction", out var fn) ? fn : "";
        Llamadas.Add(funcion);
        if (!f.TryGetValue("wstoken", out var token) || token != TokenValido)
            return Error("moodle_exception", "invalidtoken", "Invalid token - token not found");
        int N(string clave) => f.TryGetValue(clave, out var v) && int.TryParse(v, out int n) ? n : 0;

        switch (funcion)
        {
            case "core_webservice_get_site_info":
                return JsonSerializer.Serialize(new
                {
                    sitename = "Aula de pruebas", siteurl = Url.TrimEnd('/'), username = "zalvolin", fullname = "Servicio Zalvolin",
                    userid = 2, release = "4.3", version = "2023100900", userissiteadmin = false,
                    functions = Servidas.Select(s => new { name = s, version = "4.3" }),
                });
            case "core_course_get_courses_by_field":
                return JsonSerializer.Serialize(new { courses = Cursos.Values.Select(CursoJson), warnings = Array.Empty<object>() });
            case "core_course_get_courses":
                return JsonSerializer.Serialize(Cursos.Values.Select(CursoJson));
            case "core_user_get_users_by_field":
            {
                string campo = f.TryGetValue("field", out var c) ? c : "";
                var valores = f.Where(p => p.Key.StartsWith("values[", StringComparison.Ordinal)).Select(p => p.Value).ToList();
                Func<Usuario, string> leer = campo switch
                {
                    "id" => u => u.Id.ToString(), "username" => u => u.Username, "email" => u => u.Email,
                    "idnumber" => u => u.IdNumber, _ => null!,
                };
                if (leer is null) return Error("invalid_parameter_exception", "invalidparameter", "Invalid parameter value detected");
                return JsonSerializer.Serialize(Usuarios.Values
                    .Where(u => valores.Contains(leer(u), campo == "email" ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal))
                    .Select(UsuarioJson));
            }
            case "core_user_create_users":
            {
                var nuevos = Lista(f, "users");
                foreach (var u in nuevos)
                {
                    string Campo(string k) => u.TryGetValue(k, out var v) ? v : "";
                    if (Campo("username").Length == 0 || Campo("firstname").Length == 0 || Campo("lastname").Length == 0 || Campo("email").Length == 0)
                        return Error("invalid_parameter_exception", "invalidparameter", "Invalid parameter value detected");
                    if (Usuarios.Values.Any(x => x.Username == Campo("username")))
                        return Error("invalid_parameter_exception", "invalidparameter", "Invalid parameter value detected", "Username already exists: " + Campo("username"));
                }
                var creados = nuevos.Select(u =>
                {
                    int id = ++_siguiente;
                    Usuarios[id] = new Usuario
                    {
                        Id = id, Username = u["username"], Nombre = u["firstname"], Apellidos = u["lastname"], Email = u["email"],
                        IdNumber = u.TryGetValue("idnumber", out var idn) ? idn : "",
                    };
                    return new { id, username = u["username"] };
                }).ToList();
                return JsonSerializer.Serialize(creados);
            }
            case "core_user_update_users":
                foreach (var u in Lista(f, "users"))
                {
                    if (!u.TryGetValue("id", out var sid) || !Usuarios.TryGetValue(int.Parse(sid), out var x))
                        return Error("dml_missing_record_exception", "invalidrecord", "Can't find data record in database table user.");
                    if (u.TryGetValue("suspended", out var s)) x.Suspendido = s == "1";
                    if (u.TryGetValue("username", out var un)) x.Username = un;
                    if (u.TryGetValue("firstname", out var fnm)) x.Nombre = fnm;
                    if (u.TryGetValue("lastname", out var ln)) x.Apellidos = ln;
                    if (u.TryGetValue("email", out var em)) x.Email = em;
                    if (u.TryGetValue("idnumber", out var idn)) x.IdNumber = idn;
                }
                return "null";
            case "enrol_manual_enrol_users":
                foreach (var m in Lista(f, "enrolments"))
                {
                    int uid = int.Parse(m["userid"]), cid = int.Parse(m["courseid"]);
                    if (!Cursos.ContainsKey(cid) || cid == 1)
                        return Error("moodle_exception", "wsnoinstance", "Manual enrolment plugin instance doesn't exist or is disabled for the course (id = " + cid + ")");
                    if (!Usuarios.ContainsKey(uid))
                        return Error("dml_missing_record_exception", "invalidrecord", "Can't find data record in database table user.");
                    var mat = Matriculas.FirstOrDefault(x => x.UsuarioId == uid && x.CursoId == cid);
                    if (mat is null) Matriculas.Add(mat = new Matricula { UsuarioId = uid, CursoId = cid });
                    mat.Suspendida = m.TryGetValue("suspend", out var s) && s == "1";
                    mat.Desde = m.TryGetValue("timestart", out var d) ? long.Parse(d) : 0;
                    mat.Hasta = m.TryGetValue("timeend", out var h) ? long.Parse(h) : 0;
                    Roles.Add((uid, cid, m.TryGetValue("roleid", out var r) ? int.Parse(r) : 5));
                }
                return "null";
            case "enrol_manual_unenrol_users":
                foreach (var m in Lista(f, "enrolments"))
                {
                    int uid = int.Parse(m["userid"]), cid = int.Parse(m["courseid"]);
                    Matriculas.RemoveAll(x => x.UsuarioId == uid && x.CursoId == cid);
                    Roles.RemoveWhere(x => x.Usuario == uid && x.Curso == cid);
                }
                return "null";
            case "core_enrol_get_users_courses":
                return JsonSerializer.Serialize(Matriculas.Where(m => m.UsuarioId == N("userid"))
                    .Select(m => CursoJson(Cursos[m.CursoId])));
            case "core_enrol_get_enrolled_users":
            {
                int cid = N("courseid");
                if (!Cursos.ContainsKey(cid))
                    return Error("dml_missing_record_exception", "invalidrecord", "Can't find data record in database table course.");
                return JsonSerializer.Serialize(Matriculas.Where(m => m.CursoId == cid).Select(m => new
                {
                    id = m.UsuarioId,
                    roles = Roles.Where(r => r.Usuario == m.UsuarioId && r.Curso == cid).Select(r => new { roleid = r.Rol }),
                }));
            }
            case "core_role_assign_roles":
            case "core_role_unassign_roles":
            {
                bool asignar = funcion == "core_role_assign_roles";
                foreach (var a in Lista(f, asignar ? "assignments" : "unassignments"))
                {
                    if (a["contextlevel"] != "course" || !Cursos.ContainsKey(int.Parse(a["instanceid"])))
                        return Error("invalid_parameter_exception", "invalidparameter", "Invalid parameter value detected");
                    var clave = (int.Parse(a["userid"]), int.Parse(a["instanceid"]), int.Parse(a["roleid"]));
                    if (asignar) Roles.Add(clave); else Roles.Remove(clave);
                }
                return "null";
            }
            default:
                return Error("webservice_access_exception", "accessexception", "Access control exception");
        }
    }

    private static string Error(string excepcion, string codigo, string mensaje, string depuracion)
        => JsonSerializer.Serialize(new { exception = excepcion, errorcode = codigo, message = mensaje, debuginfo = depuracion });

    public void Dispose()
    {
        try { _http.Stop(); _http.Close(); } catch (ObjectDisposedException) { }
    }
}
