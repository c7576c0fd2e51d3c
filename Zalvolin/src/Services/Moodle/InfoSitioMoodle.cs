/*
 * Holds the site, service-user and allowed-function details filled by ClienteMoodle.LeerInfoSitio.
 * Fields missing from the reply stay null, 0 or false, and Funciones starts empty rather than
 * null.
 */
namespace Zalvolin.Services.Moodle;

/// <summary>
/// Datos del sitio Moodle y del usuario de servicio, tal y como los devuelve
/// <c>core_webservice_get_site_info</c>. Sirve tanto para la pantalla de ajustes
/// como para comprobar de qué funciones está dado de alta el token.
/// </summary>
public sealed class InfoSitioMoodle
{
    public string? Sitio           { get; set; }
    public string? Url             { get; set; }
    public string? Usuario         { get; set; }
    public string? NombreCompleto  { get; set; }
    public int     UsuarioId       { get; set; }
    public string? Release         { get; set; }
    public string? Version         { get; set; }
    public bool    EsAdministrador { get; set; }

    /// <summary>Nombres de las funciones permitidas al servicio (<c>core_user_create_users</c>…).</summary>
    public List<string> Funciones { get; set; } = new();
}
