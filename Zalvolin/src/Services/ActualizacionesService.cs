/*
 * Wraps Velopack's UpdateManager behind static calls that check the web feed, download the release
 * found, and arrange for it to be applied and the app restarted once the process exits. It also
 * provides pure helpers that build the status-bar, up-to-date and new-version texts. One manager
 * is created lazily under a lock and shared by every call. The expected order is ComprobarAsync to
 * get an ActualizacionDisponible, then DescargarAsync to fetch it, then PrepararYCerrarParaAplicar
 * followed by closing the main window. Pendiente reports an already downloaded release without
 * using the network, and everything except the text helpers first checks EstaInstalada.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Zalvolin.Helpers;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Zalvolin.Services;

/// <summary>
/// Qué se ofrece al pulsar «Buscar actualizaciones» o «Instalar y reiniciar», ya comparado con la versión instalada.
/// Por debajo lleva la <see cref="UpdateInfo"/> de Velopack para poder descargarla y aplicarla sin volver a comprobar.
/// </summary>
public sealed class ActualizacionDisponible
{
    /// <summary>
    /// Info is null when the instance comes from Pendiente, so such an instance can only be
    /// applied, never downloaded.
    /// </summary>
    internal ActualizacionDisponible(UpdateInfo? info, VelopackAsset? destino, bool descargada)
    { Info = info; Destino = destino; Descargada = descargada; }

    internal UpdateInfo? Info { get; }
    /// <summary>La versión completa que se instalará (la de <see cref="UpdateInfo.TargetFullRelease"/>).</summary>
    internal VelopackAsset? Destino { get; }

    /// <summary>Versión de la publicación, p. ej. «26.2.5».</summary>
    public string? Version => Destino?.Version?.ToString();
    /// <summary>Notas de la publicación en Markdown; puede ser null.</summary>
    public string? NotasMarkdown => Destino?.NotesMarkdown;
    /// <summary>Tamaño del paquete que se descargará, en bytes; 0 si se desconoce.</summary>
    public long Tamano => Destino?.Size ?? 0;
    /// <summary>True si ya está bajada y lista para aplicar al cerrar (o para reiniciar).</summary>
    public bool Descargada { get; internal set; }
}

/// <summary>
/// Actualizaciones automáticas de Zalvolin con Velopack, desde el feed web de actualizaciones.
/// </summary>
/// <remarks>
/// <para>Solo funciona en la versión <b>instalada</b>; en una copia suelta, sin instalar, no hay «sitio» donde
/// reemplazar el ejecutable y <see cref="EstaInstalada"/> es false — en ese caso se explica en vez de fallar.</para>
/// <para>El <c>UpdateManager</c> se crea la primera vez que hace falta y se reutiliza: comprueba el feed,
/// descarga los paquetes y los aplica al cerrar la app.</para>
/// </remarks>
public static class ActualizacionesService
{
    /// <summary>
    /// Guards only the lazy creation of _gestor; calls on the manager itself are not serialized by
    /// it.
    /// </summary>
    private static readonly object _cerrojo = new();
    private static UpdateManager? _gestor;

    public static string? VersionRecienInstalada { get; set; }

    /// <summary>El <see cref="UpdateManager"/> de Velopack, creado la primera vez que hace falta (no hace nada más
    /// hasta que se le pida comprobar o descargar), con el feed web de actualizaciones como fuente.</summary>
    private static UpdateManager Gestor
    {
        get
        {
            // Assigning with ??= inside the lock means two threads asking at the same moment still
            // get the same manager.
            lock (_cerrojo)
                return _gestor ??= new UpdateManager(new SimpleWebSource("https://updates.example/actualizaciones/"));
        }
    }

    /// <summary>True si la app está en su versión instalada (la que permite gestionar actualizaciones): el socio
    /// puede comprobar y aplicar actualizaciones desde el botón «Buscar actualizaciones».</summary>
    public static bool EstaInstalada
    {
        get
        {
            // Any exception from creating or querying the manager is logged and read as not
            // installed, so callers get false instead of an error.
            try { return Gestor.IsInstalled; }
            catch (Exception ex) { Logger.Escribir("Actualizaciones: " + ex.Message); return false; }
        }
    }

    /// <summary>Versión en ejecución, abreviada. En la copia instalada, la que conoce Velopack; si no, la del
    /// ensamblado de entrada o, en su defecto, la de este ensamblado.</summary>
    public static string? VersionActual
    {
        get
        {
            // If CurrentVersion is null or the manager throws, control falls through to the
            // assembly version below.
            try { if (Gestor.IsInstalled && Gestor.CurrentVersion is not null) return Gestor.CurrentVersion.ToString(); }
            catch { /* sin paquete: abajo la del ensamblado */ }
            var informational = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion; // p. ej. «26.2.1+abc1234»
            return VersionCorta(informational ?? typeof(ActualizacionesService).Assembly.GetName().Version?.ToString(3));
        }
    }

    /// <summary>La actualización que ya espera aplicarse al cerrar (descargada, todavía sin reiniciar), o null si no la hay
    /// (o todavía no se ha comprobado). Comprueba en local (no
    /// hay red).</summary>
    public static ActualizacionDisponible? Pendiente()
    {
        // Returns null instead of throwing on an uninstalled copy, so callers need no error
        // handling here.
        if (!EstaInstalada) return null;
        var paquete = Gestor.UpdatePendingRestart;
        // Built without UpdateInfo and already marked downloaded, so DescargarAsync returns at
        // once and only applying remains.
        return paquete is null ? null : new ActualizacionDisponible(null, paquete, true);
    }

    /// <summary>Consulta el feed y devuelve la actualización disponible, o null si está al día. Lanza
    /// <see cref="ReglaNegocioException"/> si la app no está instalada (así la pantalla del ajuste puede
    /// explicárselo) y deja pasar el resto de errores (red, feed inválido) al llamador.</summary>
    public static async Task<ActualizacionDisponible?> ComprobarAsync()
    {
        if (!EstaInstalada) throw new ReglaNegocioException(MensajeNoInstalada);
        UpdateInfo? info = await Gestor.CheckForUpdatesAsync().ConfigureAwait(false);
        // A null result, or one without a full release, means nothing newer is offered and is
        // returned as null.
        if (info?.TargetFullRelease is null) return null;
        var pendiente = Gestor.UpdatePendingRestart;
        // If the exact version on the feed is already waiting to be applied, the result starts as
        // downloaded and DescargarAsync skips it. A different pending version (pending 26.2.4,
        // feed 26.2.5) leaves it false, so a new download is needed.
        var ya = pendiente is not null && pendiente.Version == info.TargetFullRelease.Version;
        return new ActualizacionDisponible(info, info.TargetFullRelease, ya);
    }

    /// <summary>Descarga la actualización en segundo plano (silenciosa: los paquetes no se aplican hasta cerrar).
    /// <paramref name="progreso"/> recibe 0–100; <paramref name="cancelar"/> permite interrumpirla.</summary>
    public static async Task DescargarAsync(ActualizacionDisponible a, Action<int>? progreso, CancellationToken cancelar)
    {
        if (a is null) throw new ArgumentNullException(nameof(a));
        // Reports 100 before returning so a progress display fed by progreso still reaches the
        // end.
        if (a.Descargada) { progreso?.Invoke(100); return; } // ya estaba bajada: nada que hacer
        // Only reachable for an undownloaded instance built without UpdateInfo; ComprobarAsync
        // always supplies one.
        if (a.Info is null) throw new InvalidOperationException("No hay datos de la actualización que descargar.");
        // Cancellation or a failed download throws before the next line, so Descargada stays false
        // and the download can be tried again.
        await Gestor.DownloadUpdatesAsync(a.Info, progreso, cancelar).ConfigureAwait(false);
        a.Descargada = true;
    }

    /// <summary>Prepara el cierre-para-aplicar: copia de seguridad previa y deja <c>WaitExitThenApplyUpdates</c> para que,
    /// cuando el proceso termine, Velopack coloque los archivos nuevos y reinicie la app con ellos.
    /// Devuelve la ruta de la copia previa (para avisar en el estado), o null si no había base de datos todavía.
    /// Hay que llamarlo y, después, cerrar la ventana principal.</summary>
    public static string? PrepararYCerrarParaAplicar(ActualizacionDisponible a)
    {
        // Rejects null and undownloaded releases before any backup is made.
        if (a is null || !a.Descargada) throw new InvalidOperationException("La actualización no está descargada.");
        string? previa = null;
        // With no database path there is nothing to back up, so previa stays null and the update
        // still proceeds.
        if (Zalvolin.Infrastructure.Db.RutaBaseDatos is not null)
        {
            // The backup comes first; if BackupService.Crear throws, the method exits before
            // Velopack is told to apply anything.
            previa = BackupService.Crear(Zalvolin.Services.Copias.TipoCopia.Previa).Ruta;
            Logger.Escribir($"Actualización a v{a.Version}: copia de seguridad previa en {previa}");
        }
        // silent: false lets Velopack show its own interface while it replaces the files, and
        // restart: true relaunches the app afterwards.
        Gestor.WaitExitThenApplyUpdates(a.Destino!, silent: false, restart: true);
        return previa;
    }

    // ---------- helpers puros (probables sin red ni Velopack) ----------

    /// <summary>Versión a mostrar: lo que hay antes del <c>+</c> del informational (la del commit queda dentro).
    /// «26.2.15+d87d5be» → «26.2.15». null si no vino nada.</summary>
    public static string? VersionCorta(string? version)
    {
        // Whitespace-only input also gives null, and the notice texts then show a bare 'v'.
        if (string.IsNullOrWhiteSpace(version)) return null;
        int mas = version.IndexOf('+');
        // Drops everything from the first '+' and trims spaces, so ' 26.2.15+d87d5be' gives
        // '26.2.15' and '26.2.15' comes back unchanged.
        return (mas >= 0 ? version[..mas] : version).Trim();
    }

    /// <summary>Aviso de la barra de estado cuando hay una actualización: «Hay una actualización» o
    /// «Actualización descargada» según esté bajada ya. Pura.</summary>
    public static string TextoAvisoBarra(ActualizacionDisponible? a) => TextoAvisoBarra(a?.Version, a?.Descargada == true);

    /// <summary>Versión pura (sin tocar Velopack) del aviso de la barra de estado, a partir de la versión y de si
    /// está descargada. Mismo mensaje que la sobrecarga con <see cref="ActualizacionDisponible"/>.</summary>
    public static string TextoAvisoBarra(string? version, bool descargada) => descargada
        ? $"Actualización descargada (v{VersionCorta(version)}): pulse para instalar"
        : $"Hay una actualización (v{VersionCorta(version)}): pulse para instalar";

    /// <summary>Mensaje del botón «Comprobar ahora» cuando no hay nada nuevo: «Está al día (v26.2.5).».</summary>
    public static string TextoAlDia(string versionActual) => $"Está al día (v{VersionCorta(versionActual)}).";

    /// <summary>Tamaño legible: «5,4 MB», «840 KB». null si se desconoce (0 o menos).</summary>
    public static string? TamanoLegible(long bytes)
    {
        if (bytes <= 0) return null;
        // Below 1048576 bytes the size is shown in whole kilobytes, using integer division with a
        // floor of 1: 500 gives '1 KB' and 860160 gives '840 KB'. From there up it is megabytes
        // with one decimal: 5662310 gives '5.4 MB', with the decimal separator taken from the
        // current culture.
        return bytes < 1024L * 1024 ? $"{Math.Max(1L, bytes / 1024)} KB" : $"{bytes / 1024.0 / 1024.0:0.0} MB";
    }

    /// <summary>Notas de versión (Markdown del feed) convertidas a texto plano para el cuadro de mensaje: quita
    /// almohadillas de título, guiones de elenco (•), corchetes-paréntesis de enlaces y corta a
    /// <paramref name="maximo"/> caracteres (las notas pueden ser largas). null si no hay notas.</summary>
    public static string? NotasEnTextoPlano(string? markdown, int maximo = 1200)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return null;
        var sb = new System.Text.StringBuilder();
        // Records whether the last written line was blank, so a run of blank lines collapses into
        // one.
        bool vacioPrevio = false;
        // Converting CRLF first means splitting on '\n' leaves no stray '\r' at line ends.
        foreach (string linea in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            string l = linea.TrimEnd();
            // Up to three spaces of indent are allowed before the hashes; a '#' line indented
            // further is kept as it is.
            l = Regex.Replace(l, @"^\s{0,3}#{1,6}\s*", "");              // ## Novedades → Novedades
            // $1 keeps the original indent, so nested list items stay nested under their bullet.
            l = Regex.Replace(l, @"^(\s*)[-*+]\s+", "$1• ");       // - elemento → • elemento
            l = Regex.Replace(l, @"\[([^\]]+)\]\([^)]+\)", "$1");  // [texto](url) → texto
            // These markers are removed anywhere in the line, including inside words.
            l = l.Replace("**", "").Replace("__", "").Replace("`", ""); // negrita/código en línea
            // A blank line is written only after some text and never twice in a row, so leading
            // blanks vanish and three blank lines become one.
            if (l.Trim().Length == 0) { if (!vacioPrevio && sb.Length > 0) sb.Append('\n'); vacioPrevio = true; }
            else { vacioPrevio = false; sb.Append(l).Append('\n'); }
        }
        // Trim removes the newline appended after the last line.
        string plano = sb.ToString().Trim();
        // Keeps maximo-1 characters, trims them and adds '…', so the default 1200 yields at most
        // 1200 characters; a maximo of 0 or less yields just '…'.
        if (plano.Length > maximo) plano = plano[..Math.Max(0, maximo - 1)].TrimEnd() + "…";
        // Markdown made only of markers, such as '##', ends up empty and gives null.
        return plano.Length == 0 ? null : plano;
    }

    /// <summary>Texto del aviso de «hay versión nueva» (confirmación) desde una <see cref="ActualizacionDisponible"/>.</summary>
    public static string TextoHayVersion(string versionActual, ActualizacionDisponible? a)
        => TextoHayVersion(versionActual, a?.Version, a?.NotasMarkdown, a?.Tamano ?? 0);

    /// <summary>Texto del aviso de versión nueva, con las novedades y el tamaño de la descarga.</summary>
    public static string TextoHayVersion(string versionActual, string? versionNueva, string? notasMarkdown, long tamano)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"Hay una versión nueva de Zalvolin: v{VersionCorta(versionNueva)} (tiene la v{VersionCorta(versionActual)}).");
        string? notas = NotasEnTextoPlano(notasMarkdown);
        // The Novedades block is left out entirely when there are no notes.
        if (notas is not null) sb.Append("\n\nNovedades:\n").Append(notas);
        string? tam = TamanoLegible(tamano);
        // The size in brackets appears only when TamanoLegible can state it, that is, when tamano
        // is above 0.
        sb.Append("\n\n¿Descargarla ahora").Append(tam is null ? "" : $" ({tam})")
          .Append("? Cuando termine se le pedirá confirmación para instalarla.");
        return sb.ToString();
    }

    /// <summary>Texto con el que se rechaza la comprobación desde la app sin instalar (constante para poder probarla).</summary>
    public const string MensajeNoInstalada =
        "Las actualizaciones automáticas solo funcionan en la versión instalada de Zalvolin (con el instalador " +
        "Zalvolin-win-Setup.exe). Esta copia se está ejecutando sin instalar (por ejemplo, desde la carpeta de compilación).";
}
