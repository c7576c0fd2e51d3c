/*
 * Runs the unattended backup tasks and computes the staleness warning. EjecutarDiariaAsync loads
 * fresh options and makes the local daily copy on a worker thread. If the cloud is ready and
 * nothing has been uploaded today, it uploads either that copy or the newest correct copy not yet
 * uploaded, then saves the upload mark back to the configuration. AlCerrar makes the on-exit copy,
 * and DiasDesdeUltimaCopia feeds TextoAviso for the on-screen warning.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Copias;

/// <summary>Lo que hizo la copia diaria de esta vuelta.</summary>
public sealed class ResumenCopiaDiaria
{
    /// <summary>null: no había nada que hacer en local hoy (ya se hizo, o no tocaba).</summary>
    public ResultadoCopia? Local { get; set; }

    /// <summary>Nombre con el que quedó la copia en la nube; null si no se subió.</summary>
    public string? SubidaNube { get; set; }

    /// <summary>Error de la subida a la nube. Lo local está bien aunque esto no haya salido.</summary>
    public string? ErrorNube { get; set; }
}

/// <summary>
/// Los disparos automáticos de las copias: la copia diaria (con su
/// subida a la nube si toca), la del cierre y el aviso de la última copia.
/// </summary>
public static class CopiasAutomaticas
{
    /// <summary>
    /// Motor de la copia diaria: la local y, si la nube está lista y toca, la subida a ella.
    /// Cada una es independiente: si la local va bien pero la nube no, se devuelve igual
    /// el resultado y el aviso de la nube, sin perder lo local.
    /// </summary>
    public static async Task<ResumenCopiaDiaria> EjecutarDiariaAsync(
        Func<OpcionesCopias, IDestinoCopiaNube>? crearDestino = null,
        CancellationToken ct = default)
    {
        var resumen = new ResumenCopiaDiaria();
        // Options are loaded fresh on every run, with a default instance used when there is no
        // configuration or no copias section.
        var opciones = Infrastructure.ConfigManager.Cargar()?.copias ?? new OpcionesCopias();

        // La copia local pesa: fuera del hilo de la interfaz.
        resumen.Local = await Task.Run(() => BackupService.CopiaDiariaSiToca(opciones), ct).ConfigureAwait(false);

        // La nube: si no está lista o no toca hoy, no es error, sin más.
        if (!CopiaNubeService.Lista(opciones) || !CopiaNubeService.TocaSubir(opciones, DateTime.Now))
            return resumen;

        // Everything from here on is caught, so a cloud failure never hides the local result
        // already stored in resumen. An exception from the local copy above is not caught here and
        // reaches the caller.
        try
        {
            // La copia local recién hecha; si no se hizo ahora, la última correcta aún sin subir.
            var ruta = resumen.Local?.Ruta ?? UltimaParaSubir(opciones);
            // There is nothing to upload when no local copy was made now and the newest correct
            // copy is already covered by the upload mark.
            if (ruta == null) return resumen;

            // A caller-supplied factory replaces the standard destination built from the license
            // and the stored token.
            IDestinoCopiaNube destino = crearDestino != null
                ? crearDestino(opciones)
                : CopiaNubeService.CrearDestino(opciones);
            try
            {
                // The same options object is passed in, so SubirAsync writes the new mark into it.
                resumen.SubidaNube = await new CopiaNubeService(destino).SubirAsync(ruta, opciones, ct: ct).ConfigureAwait(false);
            }
            finally { (destino as IDisposable)?.Dispose(); }

            // Reached only after a successful upload. AnotarSubida reloads the configuration and
            // sets just this field, so other settings saved in the meantime are kept.
            AnotarSubida(opciones.nube_ultima_subida);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            resumen.ErrorNube = ex.Message;
            Helpers.Logger.Escribir("Copia en la nube automática fallida: " + ex.Message);
        }

        return resumen;
    }

    /// <summary>
    /// Copia de cierre, si las opciones la piden y hay base de datos abierta.
    /// Nunca lanza: un fallo solo queda en el registro.
    /// </summary>
    public static ResultadoCopia? AlCerrar()
    {
        try
        {
            var o = Infrastructure.ConfigManager.Cargar()?.copias;
            // No copy is made when there are no options, the option is off or no database is open;
            // null tells the caller nothing was made.
            if (o == null || !o.al_cerrar || Db.RutaBaseDatos == null) return null;
            // The closing copy is made locally only; nothing here uploads it.
            return BackupService.Crear(TipoCopia.Cierre, o, null);
        }
        catch (Exception ex)
        {
            // Cerrando: el usuario no espera nada, pero sí quedará testimonio de que la copia no se hizo.
            Helpers.Logger.Escribir("Copia de seguridad al cerrar fallida: " + ex.Message);
            // Any failure, including a failure while loading the configuration, ends as null after
            // logging.
            return null;
        }
    }

    // -------------------------------------------------------------------
    // Aviso en la interfaz
    // -------------------------------------------------------------------

    /// <summary>
    /// Días desde la <b>última copia correcta</b>. Null si no hay ninguna válida.
    /// </summary>
    public static int? DiasDesdeUltimaCopia(DateTime ahora, OpcionesCopias? opciones = null)
    {
        var ultima = BackupService.UltimaCopiaCorrecta(opciones);
        // Counts calendar days: a last copy at 23:50 and now at 00:05 the next day gives 1. A last
        // copy dated after today is clamped to 0.
        return ultima.HasValue ? Math.Max(0, (int)(ahora.Date - ultima.Value.Date).TotalDays) : (int?)null;
    }

    /// <summary>
    /// El aviso de la pantalla (null = nada que avisar): si no hay ninguna copia, o si la última
    /// tiene más de <c>aviso_dias</c> días. Con <paramref name="avisoDias"/> a 0 no se avisa.
    /// </summary>
    public static string? TextoAviso(int? diasDesdeUltima, int avisoDias)
    {
        // Example with avisoDias 7: 7 days gives no warning and 8 gives the «hace 8 días» text.
        // With no copy at all, the warning shows whenever the threshold is positive.
        if (avisoDias <= 0) return null;
        return !diasDesdeUltima.HasValue
            ? "⚠ No hay ninguna copia de seguridad"
            : diasDesdeUltima.Value > avisoDias
                ? $"⚠ Última copia de seguridad hace {diasDesdeUltima.Value} días"
                : null;
    }

    /// <summary>Lo que se subiría: la última copia correcta que aún no se ha subido (null si no hay nada nuevo).</summary>
    private static string? UltimaParaSubir(OpcionesCopias o)
    {
        // Takes the first entry Listar returns that is correct and not a Previa copy, so which
        // copy it picks depends on the order Listar uses.
        var ultima = BackupService.Listar(BackupService.CarpetaDe(o))
            .FirstOrDefault(c => c.Estado == EstadoCopia.Verificada && c.Tipo != TipoCopia.Previa);
        // No correct copy means nothing to upload. Otherwise the mark is compared with the copy's
        // time: a mark of 18:00 and a copy at 17:45 gives null, while a copy at 19:10, or a
        // missing or unreadable mark, gives the copy's path.
        if (ultima == null) return null;

        // Ya se ha subido esta copia si la marca es más nueva (o igual) que el fichero en el equipo.
        return DateTime.TryParseExact(o.nube_ultima_subida, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var subida) && subida >= ultima.Fecha
            ? null
            : ultima.Ruta;
    }

    private static void AnotarSubida(string? cuando)
    {
        try
        {
            // Reloads the configuration rather than saving this run's copy, so only the upload
            // mark changes. A missing configuration makes this throw, and the catch below logs it.
            var cfg = Infrastructure.ConfigManager.Cargar()!;
            cfg.copias.nube_ultima_subida = cuando;
            Infrastructure.ConfigManager.Guardar(cfg);    // la marca de la subida se guarda en la configuración
        }
        catch (Exception ex)
        {
            // La marca se pierde y la próxima vuelta lo sube de más: inocuo, pero queda testimonio.
            Helpers.Logger.Escribir("No se pudo anotar la subida a la nube: " + ex.Message);
        }
    }
}
