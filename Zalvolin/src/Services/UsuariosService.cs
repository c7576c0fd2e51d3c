/*
 * Handles user management for administrators. Each public operation first checks the general
 * management permission, then the admin-role rules, then the input, and only then calls
 * UsuariosRepository. The permission and the current user arrive as delegates: the default
 * constructor reads them from the permission service and the session, while other callers can pass
 * their own. Every lookup reloads the full user list from the repository. Before any change that
 * would remove an active admin, the repository's count of active admins is checked.
 */
using Zalvolin.Helpers;
using Zalvolin.Repositories;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Session = Zalvolin.Infrastructure.Session;

namespace Zalvolin.Services;

/// <summary>
/// Gestión de usuarios para administradores (la UI delega aquí el control de acceso y las
/// invariantes; el repositorio se queda con persistencia, contraseña y sesiones de BD).
/// </summary>
public class UsuariosService
{
    /// <summary>
    /// These are the valid roles, compared case-sensitively by ValidarRol; Admin is the role the
    /// admin rules protect.
    /// </summary>
    public static readonly string[] Roles = { "Admin", "Gestor", "Usuario" };

    private const string AlfabetoTemporal = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

    /// <summary>
    /// A username must be 3 to 32 letters, digits, dots, underscores, at signs or hyphens, checked
    /// after trimming.
    /// </summary>
    private static readonly Regex NombreValido = new("^[A-Za-z0-9._@-]{3,32}$", RegexOptions.Compiled);

    private readonly Func<bool> _esAdmin;
    private readonly Func<int> _usuarioActual;

    /// <summary>La gestión la lleva quien tenga el permiso «usuarios.gestionar».</summary>
    public UsuariosService()
        : this(() => PermisosService.Puede("usuarios.gestionar"), () => Session.UserId) { }

    /// <summary>
    /// Both delegates are evaluated on every call, so a change in permission or session applies to
    /// the next operation.
    /// </summary>
    public UsuariosService(Func<bool> esAdmin, Func<int> usuarioActual)
    {
        _esAdmin = esAdmin;
        _usuarioActual = usuarioActual;
    }

    public List<UsuarioInfo> Listar()
    {
        ExigirAdmin();
        return UsuariosRepository.Listar();
    }

    /// <summary>Alta de un usuario</summary>
    public UsuarioInfo Crear(string username, string password, string rol)
    {
        ExigirAdmin();
        // Creating an Admin also needs an Admin session role, on top of the general permission.
        ExigirAdministradorSi(rol == "Admin");

        username = (username ?? "").Trim();
        if (!NombreValido.IsMatch(username))
            throw new ReglaNegocioException(
                $"El nombre de usuario debe tener de 3 a 32 caracteres: letras, cifras y . _ @ -");
        ValidarRol(rol);

        // la política de contraseñas es la misma que la del cambio voluntario propio
        if (UsuariosRepository.ValidarNuevaPassword(username, password) is { } error)
            throw new ReglaNegocioException(error);

        // Duplicates are matched case-insensitively, so Ana and ana collide.
        if (UsuariosRepository.Listar().Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
            throw new ReglaNegocioException($"Ya existe un usuario «{username}».");

        int id = UsuariosRepository.Crear(username, password, rol);
        // The new user is reloaded from the list, so the result reflects what was stored.
        return Obtener(id);
    }

    /// <summary>Cambia el rol; ni el último administrador activo se puede rebajar</summary>
    public void CambiarRol(int id, string rol)
    {
        ExigirAdmin();
        ValidarRol(rol);
        var u = Obtener(id);
        // An unchanged role returns at once and skips the admin checks below.
        if (u.Rol == rol) return;
        // administradores entre sí: subir o bajar el rol de un admin necesita ser admin
        ExigirAdministradorSi(rol == "Admin" || u.Rol == "Admin");
        // Demoting an active admin needs at least two active admins, counted before the change.
        if (u.Rol == "Admin" && u.Activo)
            ExigirOtroAdminActivo("No se puede quitar el rol Admin al último administrador activo.");
        UsuariosRepository.ActualizarRol(id, rol);
    }

    /// <summary>Desactiva un usuario; no se puede tocar usted mismo ni al último administrador</summary>
    public void Desactivar(int id)
    {
        ExigirAdmin();
        var u = Obtener(id);
        // Self-deactivation is refused before the active check, so even an own account that is
        // already inactive throws.
        if (id == _usuarioActual())
            throw new ReglaNegocioException("No puede desactivar su propio usuario.");
        if (!u.Activo)
            return;

        ExigirAdministradorSi(u.Rol == "Admin");
        if (u.Rol == "Admin")
            ExigirOtroAdminActivo("No se puede desactivar al último administrador activo.");
        UsuariosRepository.ActualizarActivo(id, false);
    }

    public void Activar(int id)
    {
        ExigirAdmin();
        // This only checks that the user exists; reactivation has no admin-role rule.
        Obtener(id);
        UsuariosRepository.ActualizarActivo(id, true);
    }

    /// <summary>
    /// Restablece la contraseña y fuerza el cambio en el siguiente inicio de sesión.
    /// Devuelve la contraseña temporal generada — la única vez que existe en claro — para
    /// que la UI la muestre al administrador y este se la comunique al usuario.
    /// </summary>
    public string RestablecerPassword(int id, string? temporal = null)
    {
        ExigirAdmin();
        var u = Obtener(id);
        ExigirAdministradorSi(u.Rol == "Admin");
        if (string.IsNullOrEmpty(temporal))
            temporal = GenerarPasswordTemporal();
        // A password passed in by the caller goes through the same policy check as a generated
        // one.
        if (UsuariosRepository.ValidarNuevaPassword(u.Username, temporal) is { } error)
            throw new ReglaNegocioException(error);
        UsuariosRepository.RestablecerPassword(id, temporal);
        return temporal;
    }

    /// <summary>Contraseña temporal legible y difícil (sin caracteres ambiguos como 0/O o l/I)</summary>
    public static string GenerarPasswordTemporal(int longitud = 12)
    {
        // Lengths below 8 are raised to 8; for example, a request for 4 gives 8 characters.
        var chars = new char[Math.Max(longitud, 8)];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = AlfabetoTemporal[RandomNumberGenerator.GetInt32(AlfabetoTemporal.Length)];
        return new string(chars);
    }

    private void ExigirAdmin()
    {
        if (!_esAdmin())
            throw new ReglaNegocioException("No tiene permiso para gestionar usuarios (solo los administradores, salvo que se conceda).");
    }

    /// <summary>
    /// Alta/baja de administradores y cambios de rol que lo afectan: solo siendo administrador.
    /// Sin rol en la sesión (<see cref="Session.Rol"/> vacío) no se restringe.
    /// </summary>
    private static void ExigirAdministradorSi(bool afectaAdministrador)
    {
        // This blocks only when the session has a role and that role is not Admin.
        if (afectaAdministrador && !string.IsNullOrEmpty(Session.Rol) && Session.Rol != "Admin")
            throw new ReglaNegocioException("Solo un administrador puede crear administradores o modificar a un administrador.");
    }

    private static void ValidarRol(string rol)
    {
        if (!Roles.Contains(rol))
            throw new ReglaNegocioException("El rol debe ser Admin, Gestor o Usuario.");
    }

    private static UsuarioInfo Obtener(int id)
        => UsuariosRepository.Listar().FirstOrDefault(x => x.Id == id) ?? throw new ReglaNegocioException("El usuario no existe.");

    private static void ExigirOtroAdminActivo(string mensaje)
    {
        // A count of 1 or less means the user being changed is the only active admin.
        if (UsuariosRepository.ContarAdminsActivos() <= 1)
            throw new ReglaNegocioException(mensaje);
    }
}
