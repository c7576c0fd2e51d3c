/*
 * Fixed web addresses for the site, contact, help, service sign-up pages, the cloud-backup API and
 * updates.
 */
namespace Zalvolin.Infrastructure;

public static class EnlacesWeb
{
    public const string UrlWeb = "https://portal-socios.example/";
    public const string UrlContacto = "https://portal-socios.example/contacto";
    public const string UrlAyuda = "https://portal-socios.example/ayuda";
    public const string ContratarCopiaNube = "https://portal-socios.example/copia-en-la-nube/";
    public const string ContratarKitRgpd = "https://portal-socios.example/kit-rgpd/";
    public const string ApiCopiasNube = "https://portal-socios.example/api/copias/";
    public const string UrlActualizaciones = "https://portal-socios.example/actualizaciones/";
    /// <summary>
    /// This is built by appending the installer file name to UrlActualizaciones, so changing that
    /// base also changes the installer address.
    /// </summary>
    public const string UrlInstalador = UrlActualizaciones + "Zalvolin-win-Setup.exe";
}
