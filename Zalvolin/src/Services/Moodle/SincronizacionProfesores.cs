/*
 * Holds the shapes of a teacher sync plan and the rules that turn a teacher's role into a Moodle
 * role id and name. A plan collects operations, each carrying what is needed to run it and to show
 * it in a preview. Teachers that cannot be handled go to Problemas and non-error notes go to
 * Avisos. ReglasProfesoresMoodle.De reads the format, the default role and both role ids from the
 * options.
 */
using System.Linq;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Moodle;

/// <summary>
/// Una operación concreta sobre un profesor. Lleva el contexto que hace falta
/// para ejecutarla y para mostrarla en la vista previa.
/// </summary>
public sealed class OperacionProfesorMoodle
{
    public AccionMoodle Accion { get; set; }
    public int ProfesorId { get; set; }
    public string Profesor { get; set; }
    public string Usuario { get; set; }
    public int? MoodleUsuarioId { get; set; }
    public int? CursoId { get; set; }
    public string Curso { get; set; }
    public int RolId { get; set; }
    public string Rol { get; set; }
    public int? RolAnteriorId { get; set; }
    public bool RolAnteriorPropio { get; set; }
    /// <summary>
    /// Defaults to true, so an operation built without setting it counts the role as the teacher's
    /// own.
    /// </summary>
    public bool RolPropio { get; set; } = true;
    public bool Matriculado { get; set; }
    public string Motivo { get; set; }

    public string CodigoAccion => SincronizacionMoodle.Codigo(Accion);

    /// <summary>
    /// Adds the role name, except when there is none or the action is Ninguna or VincularUsuario.
    /// </summary>
    public string Descripcion
        => SincronizacionMoodle.Texto(Accion) + (string.IsNullOrEmpty(Rol) || Accion == AccionMoodle.Ninguna || Accion == AccionMoodle.VincularUsuario ? "" : " · " + Rol);
}

public sealed class ProblemaProfesorMoodle
{
    public int ProfesorId { get; set; }
    public string Profesor { get; set; }
    public string Motivo { get; set; }
}

public sealed class PlanProfesoresMoodle
{
    public List<OperacionProfesorMoodle> Operaciones { get; } = new();
    public List<ProblemaProfesorMoodle> Problemas { get; } = new();
    // Avisos que no son errores pero que hay que mostrar.
    public List<string> Avisos { get; } = new();
    /// <summary>
    /// Counts only Operaciones, so a plan with problems or warnings but no operations is still
    /// empty and nothing is run.
    /// </summary>
    public bool Vacio => Operaciones.Count == 0;
    public int Cuantas(AccionMoodle a) => Operaciones.Count(o => o.Accion == a);
}

/// <summary>
/// Reglas con las que la app traduce a Moodle el rol de cada profesor:
/// - si el profesor tiene un rol propio, se usa ese;
/// - si no, el rol por defecto de la configuración;
/// - y si tampoco, Profesor (editingteacher).
/// El rol "teacher" va con el id sin edición; cualquier otro, con el de editor.
/// </summary>
public sealed class ReglasProfesoresMoodle
{
    public string Formato { get; set; } = "email";
    public string RolPorDefecto { get; set; } = "editingteacher";
    public int RolEditorId { get; set; } = MoodleService.RolProfesorEditorId;
    public int RolSinEdicionId { get; set; } = MoodleService.RolProfesorSinEdicionId;

    public static ReglasProfesoresMoodle De(OpcionesMoodle o) => new()
    {
        Formato = MoodleService.Formato(o),
        RolPorDefecto = MoodleService.RolProfesor(o),
        RolEditorId = MoodleService.RolProfesorEditorDe(o),
        RolSinEdicionId = MoodleService.RolProfesorSinEdicionDe(o)
    };

    /// <summary>
    /// Tries the teacher's role, then the configured default, then "editingteacher", moving on
    /// whenever normalising gives null.
    /// </summary>
    public string CodigoRol(string rolPropio)
        => MoodleService.NormalizarRolProfesor(rolPropio)
           ?? MoodleService.NormalizarRolProfesor(RolPorDefecto)
           ?? "editingteacher";

    /// <summary>
    /// Only the code "teacher" maps to RolSinEdicionId; every other code, including the fallback,
    /// maps to RolEditorId.
    /// </summary>
    public int RolId(string rolPropio)
        => CodigoRol(rolPropio) == "teacher" ? RolSinEdicionId : RolEditorId;

    /// <summary>
    /// If both ids are equal, the editor name wins. Any other id shows as a generic "rol N" text.
    /// </summary>
    public string NombreRol(int rolId)
        => rolId == RolEditorId ? MoodleService.NombreRolProfesor("editingteacher")
           : rolId == RolSinEdicionId ? MoodleService.NombreRolProfesor("teacher")
           : string.Format(IdiomaManager.GetTexto("Moodle_RolN", "rol {0}"), rolId);
}
