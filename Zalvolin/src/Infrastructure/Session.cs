/*
 * The user logged in to this copy of the program. The login screen fills it in; services read it
 * to stamp who did what (UserId, Username) and to decide permissions (Rol). UserId 0 means nobody
 * is logged in, and an empty Rol means roles are not in use.
 */
namespace Zalvolin.Infrastructure
{
    /// <summary>Sesión del usuario que está usando el programa.</summary>
    public static class Session
    {
        /// <summary>Id del usuario (tabla Usuarios); 0 si no hay sesión.</summary>
        public static int UserId { get; set; }

        public static string Username { get; set; }

        /// <summary>"Admin", "Gestor" o "Usuario"; vacío si no hay roles.</summary>
        public static string Rol { get; set; }

        /// <summary>Solo el rol "Admin" (ni Gestor ni Usuario, ni una sesión sin rol).</summary>
        public static bool EsAdmin => Rol == "Admin";

        /// <summary>Archivo de idioma escogido al entrar (sin extensión, en la carpeta Lang).</summary>
        public static string NombreArchivoIdioma { get; set; }
    }
}
