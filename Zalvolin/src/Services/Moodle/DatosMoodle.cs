/*
 * Plain data types exchanged with the Moodle client: site information, courses, users and the data
 * for a new user. They hold values and carry no behaviour beyond the course display text.
 */
namespace Zalvolin.Services.Moodle;

/// <summary>
/// Datos del sitio Moodle y del usuario al que pertenece el token.
/// </summary>
public sealed class InfoSitioMoodle
{
    /// <summary>Nombre que tiene el sitio, tal como lo devuelve Moodle; puede estar vacío.</summary>
    public string Sitio { get; set; }

    /// <summary>Dirección del sitio, sin barra final, con la que se ha llegado.</summary>
    public string Url { get; set; }

    /// <summary>Nombre de usuario al que pertenece el token (<c>username</c> de <c>core_webservice_get_site_info</c>).</summary>
    public string Usuario { get; set; }

    /// <summary>Nombre completo del mismo usuario.</summary>
    public string NombreCompleto { get; set; }

    /// <summary>Id del usuario en Moodle.</summary>
    public int UsuarioId { get; set; }

    /// <summary>Versión legible de Moodle, si el sitio la expone.</summary>
    public string Release { get; set; }

    /// <summary>Versión interna, tal como la manda el sitio.</summary>
    public string Version { get; set; }

    /// <summary>
    /// El usuario del token es administrador del sitio.
    /// </summary>
    public bool EsAdministrador { get; set; }

    /// <summary>Nombres de las funciones (servicios) disponibles para este token, en el orden en que las da Moodle.</summary>
    public List<string> Funciones { get; set; } = [];
}

/// <summary>Un curso, tal como lo da Moodle.</summary>
public sealed class CursoMoodle
{
    /// <summary>Id del curso en Moodle.</summary>
    public int Id { get; set; }

    /// <summary>Nombre corto: único en el sitio.</summary>
    public string NombreCorto { get; set; }

    /// <summary>Nombre completo del curso.</summary>
    public string Nombre { get; set; }

    /// <summary>Categoría del curso; puede estar vacía.</summary>
    public string Categoria { get; set; }

    /// <summary>Visibilidad del curso en Moodle.</summary>
    public bool Visible { get; set; } = true;

    /// <summary>Lo que se muestra en el diálogo de alta.</summary>
    public string Descripcion => !string.IsNullOrWhiteSpace(NombreCorto) && NombreCorto != Nombre
        ? Nombre + " (" + NombreCorto + ")"
        : Nombre;

    /// <summary>
    /// Returns Descripcion, so controls that show objects through ToString list courses by that
    /// text. Example: name "Inglés B1" with short name "ING-B1" shows as "Inglés B1 (ING-B1)". A
    /// blank short name, or one equal to the name, shows only the name.
    /// </summary>
    public override string ToString() => Descripcion;
}

/// <summary>Un usuario de Moodle.</summary>
public sealed class UsuarioMoodle
{
    /// <summary>
    /// The Moodle user id.
    /// </summary>
    public int Id { get; set; }
    public string Username { get; set; }
    public string NombreCompleto { get; set; }
    public string Email { get; set; }
    /// <summary>Suspendido: existe, pero no puede entrar.</summary>
    public bool Suspendido { get; set; }
}

/// <summary>
/// Datos para dar de alta un usuario en Moodle.
/// </summary>
public sealed class NuevoUsuarioMoodle
{
    /// <summary>Usuario de acceso; en minúsculas.</summary>
    public string Username { get; set; }

    /// <summary>
    /// First name and surname are kept separate.
    /// </summary>
    public string Nombre { get; set; }
    public string Apellidos { get; set; }

    /// <summary>Correo ya normalizado (en minúsculas, sin blancos).</summary>
    public string Email { get; set; }

    /// <summary>DNI/NIE <b>normalizado</b> (mayúsculas, sin guiones), como se guarda en Zalvolin.</summary>
    public string IdNumber { get; set; }
}
