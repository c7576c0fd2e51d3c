namespace Zalvolin.Services.Moodle;

/// <summary>
/// Acceso a la API REST de Moodle. Separado en una interfaz para poder sustituirlo por
/// una imitación en las pruebas (sin red) y para no acoplar el resto del programa a HTTP.
/// </summary>
public interface IClienteMoodle
{
    /// <summary>Datos del sitio y del usuario del token (<c>core_webservice_get_site_info</c>).</summary>
    Task<InfoSitioMoodle> InfoSitioAsync(CancellationToken ct = default);

    /// <summary>Lista los cursos del sitio (<c>core_course_get_courses_by_field</c>).</summary>
    Task<List<CursoMoodle>> CursosAsync(CancellationToken ct = default);

    /// <summary>
    /// Busca usuarios por un campo (<c>id</c>, <c>username</c> o <c>email</c>) mediante
    /// <c>core_user_get_users_by_field</c>. Devuelve los que existen en Moodle.
    /// </summary>
    Task<List<UsuarioMoodle>> BuscarUsuariosAsync(string campo, IEnumerable<string> valores,
                                                  CancellationToken ct = default);

    /// <summary>Crea el usuario alumno en Moodle (auth manual, sin contraseña) y devuelve su id.</summary>
    Task<int> CrearUsuarioAsync(NuevoUsuarioMoodle usuario, CancellationToken ct = default);

    /// <summary>Matricula (enrol manual) un usuario en un curso.</summary>
    Task MatricularAsync(MatriculaMoodle matricula, CancellationToken ct = default);

    /// <summary>Cancela la matrícula de un usuario en un curso.</summary>
    Task DesmatricularAsync(int usuarioId, int cursoId, CancellationToken ct = default);

    /// <summary>
    /// Actualiza los datos del usuario en Moodle. <b>Solo modifica los campos con valor</b>.
    /// </summary>
    Task ActualizarUsuarioAsync(int usuarioId, CambiosUsuarioMoodle cambios, CancellationToken ct = default);

    /// <summary>Cursos en los que el usuario ya está matriculado (<c>core_enrol_get_users_courses</c>).</summary>
    Task<List<CursoMoodle>> CursosDeUsuarioAsync(int usuarioId, CancellationToken ct = default);

    /// <summary>Ids únicos de los usuarios con acceso a un curso (<c>core_enrol_get_enrolled_users</c>).</summary>
    Task<HashSet<int>> UsuariosMatriculadosAsync(int cursoId, CancellationToken ct = default);

    /// <summary>Ids de los roles de cada usuario en un curso (campos <c>id</c> y <c>roles</c>).</summary>
    Task<Dictionary<int, HashSet<int>>> RolesEnCursoAsync(int cursoId, CancellationToken ct = default);

    /// <summary>
    /// Reparte un rol a un usuario en el contexto de un curso sin matricularlo
    /// (<c>core_role_assign_roles</c>).
    /// </summary>
    Task AsignarRolAsync(int usuarioId, int rolId, int cursoId, CancellationToken ct = default);

    /// <summary>Quita un rol a un usuario en el contexto de un curso (<c>core_role_unassign_roles</c>).</summary>
    Task QuitarRolAsync(int usuarioId, int rolId, int cursoId, CancellationToken ct = default);
}
