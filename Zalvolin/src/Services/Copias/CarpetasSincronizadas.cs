/*
 * Builds the list of locally synced cloud folders where a backup can be left so the sync client
 * uploads it. Detectar gathers candidate roots from environment variables, from the paths
 * RutasDropbox reads out of the client's JSON settings, from the user profile and from fixed drive
 * roots. It passes each root through one local helper that keeps only existing roots, appends the
 * subfolder and drops repeats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalvolin.Services.Copias;

/// <summary>
/// Carpetas de nube que se sincronizan solas (OneDrive, Dropbox, Google Drive): una copia
/// guardada ahí aparece en la nube sin intervención del usuario.
/// La detección es por las rutas que los propios clientes dejan en el equipo:
/// variables de entorno de OneDrive, el <c>info.json</c> de Dropbox y
/// la carpeta de Google Drive. Si un día cambia el sistema,
/// este es el único sitio a tocar.
/// </summary>
public static class CarpetasSincronizadas
{
    /// <summary>Subcarpeta dentro de la carpeta en la nube.</summary>
    public const string Subcarpeta = "Zalvolin copias";

    /// <summary>
    /// Lo que hay ahora mismo: (servicio, ruta ya con <see cref="Subcarpeta"/>).
    /// Sin duplicados: OneDrive normal y empresarial pueden apuntar a la misma
    /// carpeta. Si el servicio no está o no hay carpeta, no sale.
    /// </summary>
    public static List<(string Servicio, string Ruta)> Detectar()
    {
        var lista = new List<(string Servicio, string Ruta)>();
        // Shared filter for every candidate. A null, blank or missing root is skipped, and a path
        // error on one candidate is swallowed so that the remaining candidates are still tried.
        void Anadir(string servicio, string raiz)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raiz) || !Directory.Exists(raiz)) return;
                var carpeta = Path.Combine(raiz, Subcarpeta);
                // The comparison ignores case, as Windows paths do. When two services resolve to
                // the same folder, only the first entry and its service name are kept, so the
                // business OneDrive label wins over the personal one added next.
                if (lista.Any(x => string.Equals(x.Ruta, carpeta, StringComparison.OrdinalIgnoreCase))) return;
                lista.Add((servicio, carpeta));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }

        // Each variable is null when that client is not set up, and the helper then skips it.
        Anadir("OneDrive (empresa)", Environment.GetEnvironmentVariable("OneDriveCommercial"));
        // The consumer variable is preferred; the generic variable is read only when it is unset.
        Anadir("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer") ?? Environment.GetEnvironmentVariable("OneDrive"));

        foreach (var p in RutasDropbox())
            Anadir("Dropbox", p);

        // Google Drive en escritorio: la carpeta <perfil>\Google Drive.
        var casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Both Google Drive layouts are probed. Each existing folder becomes its own entry under
        // the same service name.
        Anadir("Google Drive", Path.Combine(casa, "Google Drive"));

        // Google Drive para Windows monta una unidad propia con la carpeta «Mi unidad»
        // (en inglés, «My Drive»): se busca en la raíz de cada unidad fija lista.
        try
        {
            // IsReady is tested before the root is touched. An error while enumerating drives ends
            // the whole drive scan but keeps the entries already found.
            foreach (var unidad in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                foreach (var nombre in new[] { "Mi unidad", "My Drive" })
                    Anadir("Google Drive", Path.Combine(unidad.RootDirectory.FullName, nombre));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // The result follows the order of the calls above: business OneDrive, OneDrive, Dropbox,
        // then Google Drive.
        return lista;
    }

    /// <summary>
    /// Rutas candidatas de Dropbox: las «path» de cada cuenta en los <c>info.json</c>
    /// de AppData\Local y AppData\Roaming, más la carpeta por defecto (<c>Dropbox</c> en el perfil);
    /// las que no existan se filtran en <see cref="Detectar"/>.
    /// </summary>
    private static IEnumerable<string> RutasDropbox()
    {
        var lista = new List<string>();
        var bases = new[]{
            Environment.SpecialFolder.LocalApplicationData,     // AppData\Local
            Environment.SpecialFolder.ApplicationData,          // AppData\Roaming
        };
        foreach (var b in bases)
        {
            // Each base folder has its own info.json, so the same account can appear twice;
            // Detectar removes the repeat.
            var info = Path.Combine(Environment.GetFolderPath(b), "Dropbox", "info.json");
            try
            {
                if (!File.Exists(info)) continue;
                // The whole file is read and parsed. A malformed file raises JsonException, which
                // ends only this base folder's attempt.
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(info));
                foreach (var cuenta in doc.RootElement.EnumerateObject())
                {
                    // Un objeto por cuenta, con la ruta en «path».
                    if (cuenta.Value.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    // A «path» that is not a JSON string makes GetString throw
                    // InvalidOperationException, which abandons the rest of that file's accounts.
                    // A JSON null yields null, which the blank check in Detectar discards.
                    if (cuenta.Value.TryGetProperty("path", out var ruta))
                        lista.Add(ruta.GetString()!);
                }
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException or InvalidOperationException) { /* sin info.json o ilegible: se prueba si existe la carpeta por defecto */ }
        }

        // Carpeta por defecto (cuentas sin info.json o sin «path»).
        lista.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox"));
        // The default folder is always appended last, even when an info.json already named it; the
        // duplicate is dropped in Detectar.
        return lista;
    }
}
