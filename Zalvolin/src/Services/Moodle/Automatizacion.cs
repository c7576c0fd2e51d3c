/*
 * Decides when the periodic Moodle sync is due, runs at most one full pass at a time and records
 * the result. ComprobarAsync reads the options and checks TocaSincronizar. It then takes a
 * process-wide guard and runs the pass (EjecutarCompletaAsync by default). It turns the counts
 * into text with Resumir or ResumirFallo, and stores the date, the success flag and that text
 * through the save delegate. Ultima parses the stored date back, and that date drives the next due
 * check. The caller then uses DebeAvisar to compare the new result with the previous success flag.
 */
using System.Linq;
using System.Globalization;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Moodle;

/// <summary>Lo que hizo una pasada de sincronización periódica.</summary>
public sealed class ResumenSincronizacionPeriodica
{
    public int Correctas { get; set; }
    /// <summary>
    /// Holds failed operations from the socios and profesores runs plus failed anonymisation
    /// retries; every one of these makes the pass not correct.
    /// </summary>
    public int Errores { get; set; }
    /// <summary>
    /// Counts warnings from the plans. Even with no errors, one warning makes Correcta false, so
    /// DebeAvisar can fire.
    /// </summary>
    public int Avisos { get; set; }
    // Los que el plan dejó fuera por problemas (faltan datos): se cuentan
    // aparte para que el resumen los mencione.
    public int SinPoderSincronizar { get; set; } = 0;
    public int AnonimizacionesHechas { get; set; } = 0;
    /// <summary>
    /// Rows left out of the plans (SinPoderSincronizar) do not count here, so a pass can be correct
    /// while some members stayed unsynced.
    /// </summary>
    public bool Correcta => Errores == 0 && Avisos == 0;
    public List<string> Mensajes { get; } = new();
}

/// <summary>Qué pasó al consultar si había que sincronizar.</summary>
public sealed class ResultadoCicloMoodle
{
    public bool Ejecutada { get; set; }
    /// <summary>
    /// Set only when the pass was skipped; in that case Ejecutada stays false and the other fields
    /// keep their defaults.
    /// </summary>
    public string MotivoOmitida { get; set; }
    public DateTime Fecha { get; set; }
    public bool Correcta { get; set; }
    /// <summary>
    /// True only when the pass threw; reported errors and warnings leave it false and only clear
    /// Correcta.
    /// </summary>
    public bool Fallo { get; set; }
    public string Resumen { get; set; }
    public ResumenSincronizacionPeriodica Detalle { get; set; }
}

/// <summary>
/// Sincronización periódica de Moodle: cada N
/// horas —por defecto 6— se repite el ciclo manual completo: socios,
/// profesores y anonimizaciones que hubiesen quedado pendientes.
///
/// Quien la use llama a <see cref="ComprobarAsync"/> de vez en cuando; solo
/// se ejecuta si toca.
///
/// Lo que tiene guardado para que no se repita:
/// - <c>ultima_sincronizacion</c>: cuándo se hizo la última vez;
/// - el resumen y si fue correcta, para dar el aviso o no:
///   un fallo se avisa la primera vez que ocurre y no se repite mientras siga;
/// - una guarda en memoria con la que solo se ejecuta un ciclo a la vez.
/// </summary>
public sealed class SincronizacionPeriodica
{
    /// <summary>Cada cuántas horas se repite si no se ha cambiado.</summary>
    public const int IntervaloPorDefecto = 6;
    public const int IntervaloMinimo = 1;
    public const int IntervaloMaximo = 168; // una semana: más de eso no tiene sentido

    private const string FormatoFecha = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// Static, so the one-at-a-time guard is shared by every instance in the process, not just this
    /// one.
    /// </summary>
    private static int _enCurso;
    private readonly Func<OpcionesMoodle> _opciones;
    private readonly Func<DateTime> _ahora;
    private readonly Func<bool> _licencia;
    private readonly Func<OpcionesMoodle, CancellationToken, Task<ResumenSincronizacionPeriodica>> _ejecutar;
    private readonly Action<DateTime, bool, string> _guardar;
    private readonly Action<string> _log;

    public SincronizacionPeriodica(
        Func<OpcionesMoodle> opciones = null,
        Func<DateTime> ahora = null,
        Func<bool> licencia = null,
        Func<OpcionesMoodle, CancellationToken, Task<ResumenSincronizacionPeriodica>> ejecutar = null,
        Action<DateTime, bool, string> guardar = null,
        Action<string> log = null)
    {
        // Each dependency can be passed in. A null argument falls back to the live options,
        // license and clock, the full pass, the config writer and the log.
        _opciones = opciones ?? MoodleService.Opciones;
        _ahora = ahora ?? (() => DateTime.Now);
        _licencia = licencia ?? (() => MoodleService.Contratado);
        _ejecutar = ejecutar ?? EjecutarCompletaAsync;
        _guardar = guardar ?? GuardarEnConfiguracion;
        _log = log ?? Logger.Escribir;
    }

    /// <summary>True mientras hay una sincronización automática en marcha.</summary>
    public static bool EnCurso => Volatile.Read(ref _enCurso) != 0;

    /// <summary>Intervalo en horas recortado a su rango útil.</summary>
    public static int IntervaloHoras(OpcionesMoodle o)
        => o == null ? IntervaloPorDefecto : Math.Min(IntervaloMaximo, Math.Max(IntervaloMinimo, o.intervalo_horas));

    /// <summary>
    /// Only a value in exactly FormatoFecha with the invariant culture parses. Null, blank or other
    /// text gives null, and TocaSincronizar treats that as never run, so the pass runs at once.
    /// </summary>
    public static DateTime? Ultima(OpcionesMoodle o)
        => DateTime.TryParseExact(o?.ultima_sincronizacion, FormatoFecha,
               CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : null;

    /// <summary>
    /// Null when there is no readable last run. With a last run at 08:00 and a 6-hour interval, the
    /// next run is 14:00.
    /// </summary>
    public static DateTime? Proxima(OpcionesMoodle o)
    {
        var u = Ultima(o);
        return u == null ? null : u.Value.AddHours(IntervaloHoras(o));
    }

    /// <summary>
    /// ¿Toca sincronizar ya? Sí si la licencia lo permite, la opción está
    /// activada, Moodle está configurado y no se ha hecho ninguna vez o ha
    /// pasado al menos el intervalo desde la última.
    /// </summary>
    public static bool TocaSincronizar(OpcionesMoodle o, DateTime ahora, bool licenciaPermite)
    {
        // Options missing, switched off or not configured always mean no run, whatever the date.
        if (!licenciaPermite || o == null || !o.sincronizacion_periodica || !MoodleService.Configurado(o)) return false;
        var ultima = Ultima(o);
        if (ultima == null) return true;
        // Example: with a last run at 08:00 and 6 hours, 13:59 gives false and 14:00 gives true. A
        // stamp later than now also gives true.
        return ahora >= ultima.Value.AddHours(IntervaloHoras(o))
               // La hora del sistema se pudo mover atrás: la marca del futuro no
               // puede dejar la planificación parada para siempre.
               || ultima.Value > ahora;
    }

    /// <summary>
    /// Tras una pasada, ¿hay que avisar? Si no se ejecutó o fue correcta,
    /// nunca (no pasó nada que contar).
    /// </summary>
    public static bool DebeAvisar(ResultadoCicloMoodle r, bool anteriorCorrecta)
        => r != null && r.Ejecutada && !r.Correcta && (!r.Fallo || anteriorCorrecta);

    // --- Texto que se guarda y se muestra -----------------------------------

    public static string Resumir(ResumenSincronizacionPeriodica r)
    {
        // Any error or warning picks the first branch, even when operations were done. Errors and
        // warnings are added together as the failed count. Example: 5 correct, 1 error and 2
        // warnings gives 5 and 3.
        string texto;
        if (r.Errores > 0 || r.Avisos > 0)
        {
            texto = string.Format(IdiomaManager.GetTexto("MoodlePeriodica_ResumenErrores", "{0} operación(es) correcta(s) y {1} con error"),
                r.Correctas, r.Errores + r.Avisos);
            // Only the first message is shown. Plan warnings are added before run errors, so this
            // may be a socios warning rather than an error.
            if (r.Mensajes.Count > 0) texto += ": " + r.Mensajes[0];
        }
        else if (r.Correctas > 0 || r.AnonimizacionesHechas > 0)
            texto = string.Format(IdiomaManager.GetTexto("MoodlePeriodica_ResumenHecho", "{0} operación(es) hechas"),
                r.Correctas + r.AnonimizacionesHechas);
        else
            texto = IdiomaManager.GetTexto("MoodlePeriodica_ResumenAlDia", "Moodle ya estaba al día");

        // Appended in every branch, so even a pass that is up to date reports the members it could
        // not handle.
        if (r.SinPoderSincronizar > 0)
            texto += " · " + string.Format(IdiomaManager.GetTexto("MoodlePeriodica_ResumenSin", "{0} sin poder sincronizar (faltan datos)"), r.SinPoderSincronizar);
        return texto;
    }

    public static string ResumirFallo(string motivo)
        => string.Format(IdiomaManager.GetTexto("MoodlePeriodica_ResumenFallo", "No se pudo sincronizar: {0}"), motivo);

    public static string TextoUltima(OpcionesMoodle o)
    {
        var u = Ultima(o);
        if (u == null) return IdiomaManager.GetTexto("MoodlePeriodica_Nunca", "Aún no se ha sincronizado automáticamente.");
        var resumen = string.IsNullOrWhiteSpace(o.ultima_sincronizacion_resumen)
            ? "-" : o.ultima_sincronizacion_resumen;
        // {0:g} formats with the current culture's short date and time; a blank stored summary
        // shows as "-".
        return string.Format(IdiomaManager.GetTexto("MoodlePeriodica_Ultima", "Última sincronización: {0:g} · {1}"), u.Value, resumen);
    }

    // --- Ciclo ---------------------------------------------------------------

    /// <summary>
    /// Consulta si toca y, si toca, realiza una sincronización completa.
    /// Solo deja pasar la cancelación: los demás fallos quedan anotados
    /// (ultima_sincronizacion y el log).
    /// </summary>
    public async Task<ResultadoCicloMoodle> ComprobarAsync(CancellationToken ct = default)
    {
        var o = _opciones();
        // The due check runs before the guard is taken, so a pass that is not due never touches
        // the flag.
        if (!TocaSincronizar(o, _ahora(), _licencia()))
            return new ResultadoCicloMoodle { MotivoOmitida = "no toca" };

        // Sets the flag to 1 only when it was 0. A second caller arriving during a run gets a
        // skipped result instead of waiting.
        if (Interlocked.CompareExchange(ref _enCurso, 1, 0) != 0)
            return new ResultadoCicloMoodle { MotivoOmitida = "ya hay una sincronización en curso" };

        try
        {
            var r = new ResultadoCicloMoodle { Ejecutada = true };
            try
            {
                // A cancellation thrown here skips the save below, so the last date is unchanged
                // and the next check is still due.
                var res = await _ejecutar(o, ct).ConfigureAwait(false);
                r.Detalle = res;
                r.Correcta = res.Correcta;
                r.Resumen = Resumir(res);
                // Only problem passes are logged; a correct pass leaves no log line.
                if (!res.Correcta) _log("Moodle (sincronización periódica): " + r.Resumen);
            }
            catch (OperationCanceledException) { throw; } // que el llamador lo trate como tal
            catch (Exception ex)
            {
                r.Fallo = true;
                r.Correcta = false;
                // The exception message becomes the stored summary, so Fallo marks a thrown pass
                // apart from one with counted errors.
                r.Resumen = ResumirFallo(ex.Message);
                _log("Moodle (sincronización periódica): " + ex.Message);
            }

            // Taken after the pass ends, so the next interval is measured from when the pass
            // finished, not from when it began.
            r.Fecha = _ahora();
            // If saving fails, the result is still returned, but the old date remains, so the next
            // check runs the pass again.
            try { _guardar(r.Fecha, r.Correcta, r.Resumen); }
            catch (Exception ex) { _log("Moodle: no se pudo guardar el resultado de la sincronización: " + ex.Message); }
            return r;
        }
        finally
        {
            // Released in finally, so a cancellation or exception cannot leave the guard stuck at
            // 1.
            Interlocked.Exchange(ref _enCurso, 0);
        }
    }

    /// <summary>El ciclo completo: socios, profesores y anonimizaciones pendientes.</summary>
    public static async Task<ResumenSincronizacionPeriodica> EjecutarCompletaAsync(OpcionesMoodle o, CancellationToken ct = default)
    {
        var r = new ResumenSincronizacionPeriodica();

        // Socios
        var socios = SincronizacionMoodle.DeConfiguracion(o);
        // Plan warnings and problems are counted before anything runs. The run is skipped when the
        // plan has no operations.
        var planSocios = await socios.PrepararAsync(null, true, ct).ConfigureAwait(false);
        r.Avisos += planSocios.Avisos.Count;
        r.Mensajes.AddRange(planSocios.Avisos);
        r.SinPoderSincronizar += planSocios.Problemas.Count;
        // An exception in any step leaves the rest undone and goes up to ComprobarAsync, which
        // records it as a failure.
        if (!planSocios.Vacio) Sumar(r, await socios.EjecutarAsync(planSocios, null, ct).ConfigureAwait(false));

        // Profesores (si están bajo gestión de Zalvolin)
        if (MoodleService.ProfesoresActivo(o))
        {
            var profesores = SincronizacionProfesoresMoodle.DeConfiguracion(o);
            var planProf = await profesores.PrepararAsync(null, true, ct).ConfigureAwait(false);
            r.Avisos += planProf.Avisos.Count;
            r.Mensajes.AddRange(planProf.Avisos);
            r.SinPoderSincronizar += planProf.Problemas.Count;
            if (!planProf.Vacio) Sumar(r, await profesores.EjecutarAsync(planProf, null, ct).ConfigureAwait(false));
        }

        // Lo que estuviera pendiente (anonimización)
        var res = await AnonimizacionMoodle.DeConfiguracion(o).ReintentarPendientesAsync(ct).ConfigureAwait(false);
        r.AnonimizacionesHechas += res.Correctas;
        r.Errores += res.Errores;
        r.Mensajes.AddRange(res.Mensajes);

        return r;
    }

    private static void Sumar(ResumenSincronizacionPeriodica r, ResultadoSincronizacionMoodle res)
    {
        r.Correctas += res.Correctas;
        r.Errores += res.Errores;
        // Only the first three error messages of each run are kept, while Errores still counts all
        // of them.
        r.Mensajes.AddRange(res.MensajesError.Take(3));
    }

    /// <summary>Anota en la configuración el resultado de la pasada.</summary>
    private static void GuardarEnConfiguracion(DateTime fecha, bool correcta, string resumen)
    {
        // Reloads the configuration before writing, creating the moodle section if it is absent.
        // The date is written in FormatoFecha, the same format Ultima parses.
        var cfg = ConfigManager.Cargar();
        cfg.moodle ??= new OpcionesMoodle();
        cfg.moodle.ultima_sincronizacion = fecha.ToString(FormatoFecha, CultureInfo.InvariantCulture);
        cfg.moodle.ultima_sincronizacion_correcta = correcta;
        cfg.moodle.ultima_sincronizacion_resumen = resumen;
        ConfigManager.Guardar(cfg);
    }
}
