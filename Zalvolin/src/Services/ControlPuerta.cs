/*
 * Turns an access decision computed elsewhere into a signal and, when entry is allowed, a door
 * opening of bounded length. The IApertura is looked up again on every decision. AperturaNula is
 * the do-nothing door used whenever none is supplied, and door errors are logged without reaching
 * the caller.
 */
using Zalvolin.Helpers;

namespace Zalvolin.Services;

/// <summary>La puerta que no abre nada y no señala nada: para las pruebas y para cuando no hay cerradura conectada.</summary>
public sealed class AperturaNula : IApertura
{
    /// <summary>Instancia única y compartida (no tiene nada dentro, no guarda estado).</summary>
    public static readonly AperturaNula Instancia = new();

    public string Nombre => "Sin puerta";

    /// <summary>
    /// Both actions are empty, so Atender can run its full path with nothing connected.
    /// </summary>
    public void Abrir(TimeSpan duracion) { }

    public void Senalar(SenalAcceso senal) { }
}

/// <summary>
/// Toma la decisión del motor (<see cref="ResultadoAcceso"/>, ya calculada) y la traduce en algo que se mueva:
/// siempre la señal que le corresponde y, solo si <see cref="ResultadoAcceso.Permitido"/>, la apertura de la puerta.
/// </summary>
public sealed class ControlPuerta
{
    /// <summary>Lo más breve que se admite.</summary>
    public static readonly TimeSpan DuracionMinima = TimeSpan.FromMilliseconds(100);

    /// <summary>Lo más largo que se admite.</summary>
    public static readonly TimeSpan DuracionMaxima = TimeSpan.FromSeconds(10);

    /// <summary>Tres segundos por defecto.</summary>
    public static readonly TimeSpan DuracionPorDefecto = TimeSpan.FromSeconds(3);

    /// <summary>
    /// La puerta, resuelta cada vez que se atiende una decisión, así puede cambiar sin recrear este control.
    /// Pasarle la puerta de una vez (una prueba): la usa siempre.
    /// </summary>
    private readonly Func<IApertura> _apertura;

    /// <summary>
    /// A null door becomes AperturaNula inside the lambda, so the door chosen here is fixed for the
    /// life of this control.
    /// </summary>
    public ControlPuerta(IApertura apertura = null, TimeSpan? duracion = null) : this(() => apertura ?? AperturaNula.Instancia, duracion)
    { }

    /// <summary>Con una cerradura que puede cambiar: la mira cada vez.</summary>
    public ControlPuerta(Func<IApertura> apertura, TimeSpan? duracion = null)
    {
        // A null factory also falls back to the do-nothing door.
        _apertura = apertura ?? (() => AperturaNula.Instancia);
        // Clamped once, at construction: 50 ms becomes 100 ms, 30 s becomes 10 s, and no value at
        // all gives 3 s.
        Duracion = Acotar(duracion ?? DuracionPorDefecto);
    }

    /// <summary>El tiempo que la cerradura se queda abierta, acotado a una medida con sentido.</summary>
    public TimeSpan Duracion { get; }

    /// <summary>Se queda dentro de <see cref="DuracionMinima"/>–<see cref="DuracionMaxima"/>.</summary>
    public static TimeSpan Acotar(TimeSpan d) => d < DuracionMinima ? DuracionMinima : d > DuracionMaxima ? DuracionMaxima : d;

    /// <summary>La señal que corresponde a una decisión del motor: denegado, aviso (forzado, con avisos o con deuda) o permitido.</summary>
    public static SenalAcceso SenalDe(ResultadoAcceso r)
        => !r.Permitido ? SenalAcceso.Denegado :
           (r.Forzado || r.Avisos.Count > 0 || (r.Deuda ?? 0m) > 0m) ? SenalAcceso.Aviso :
           SenalAcceso.Permitido;

    /// <summary>Señala la decisión y, si permite entrar, abre; un fallo de la puerta solo queda en el registro.</summary>
    public void Atender(ResultadoAcceso resultado)
    {
        // A null decision is ignored, with no signal at all.
        if (resultado is null) return;
        // The factory is called once per decision, so a door swapped in between is picked up by
        // the next decision.
        var apertura = _apertura();
        try
        {
            // Every decision gets a signal: denied if not allowed, a warning if allowed but
            // forced, carrying notices or owing a debt above 0 (a null debt counts as 0), and
            // allowed otherwise. Signalling happens before opening, so an exception from Senalar
            // also skips the opening.
            apertura.Senalar(SenalDe(resultado));
            if (resultado.Permitido) apertura.Abrir(Duracion);
        }
        catch (Exception ex)
        {
            // apertura?. keeps the log line from failing if the factory returned null.
            Logger.Escribir($"Puerta «{apertura?.Nombre}»: {ex.Message}");
        }
    }
}
