/*
 * Actions the sync can take on the learning platform, and the client contract for its web
 * services. The contract covers site info, courses, searching users, creating and updating users,
 * enrolling and unenrolling, and reading or changing roles in a course.
 */
namespace Zalvolin.Services.Moodle;

public enum AccionMoodle
{
    CrearUsuario,
    VincularUsuario,
    Matricular,
    Reactivar,
    Suspender,
    Desmatricular,
    AsignarRol,
    CambiarRol,
    QuitarRol,
    Anotar,
    Olvidar,
    Ninguna
}

public interface IClienteMoodle
{
    Task<InfoSitioMoodle> InfoSitioAsync(CancellationToken ct = default);
    Task<List<CursoMoodle>> CursosAsync(CancellationToken ct = default);
    /// <summary>
    /// A single call matches many values of the same field, given as a sequence.
    /// </summary>
    Task<List<UsuarioMoodle>> BuscarUsuariosAsync(string campo, IEnumerable<string> valores, CancellationToken ct = default);
    Task<int> CrearUsuarioAsync(NuevoUsuarioMoodle usuario, CancellationToken ct = default);
    Task MatricularAsync(MatriculaMoodle matricula, CancellationToken ct = default);
    Task DesmatricularAsync(int usuarioId, int cursoId, CancellationToken ct = default);
    Task ActualizarUsuarioAsync(int usuarioId, CambiosUsuarioMoodle cambios, CancellationToken ct = default);
    Task<List<CursoMoodle>> CursosDeUsuarioAsync(int usuarioId, CancellationToken ct = default);
    /// <summary>Ids de los usuarios matriculados en el curso.</summary>
    Task<HashSet<int>> UsuariosMatriculadosAsync(int cursoId, CancellationToken ct = default);
    /// <summary>
    /// Returns a set of ints for each int key. AsignarRolAsync and QuitarRolAsync change roles in
    /// the same course, one user and role at a time.
    /// </summary>
    Task<Dictionary<int, HashSet<int>>> RolesEnCursoAsync(int cursoId, CancellationToken ct = default);
    Task AsignarRolAsync(int usuarioId, int rolId, int cursoId, CancellationToken ct = default);
    Task QuitarRolAsync(int usuarioId, int rolId, int cursoId, CancellationToken ct = default);
}
