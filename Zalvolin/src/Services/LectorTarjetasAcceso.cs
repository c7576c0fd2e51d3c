/*
 * Wraps the PC/SC reader and routes every card read either to a pending one-shot capture or to
 * TarjetaLeida together with the reader name. The capture slot is swapped atomically with
 * Interlocked, so a read on the reader's thread and a request from the interface cannot both take
 * it. Reader signals run on a background task so the caller never waits on the device.
 */
using Zalvolin.Infrastructure.Pcsc;

namespace Zalvolin.Services;

/// <summary>
/// El lector RFID conectado al escritorio (PC/SC), para el control de acceso. Cada tarjeta leída
/// se publica por <see cref="TarjetaLeida"/>, salvo que haya una captura pendiente pedida con
/// <see cref="SolicitarTarjeta"/>.
/// </summary>
public sealed class LectorTarjetasAcceso : IDisposable
{
    public const string NombreDispositivo = "Lector RFID";

    /// <summary>Único consumidor de <see cref="SolicitarTarjeta"/>; <c>null</c> en cuanto lo atiende.</summary>
    private Action<string>? _captura;
    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    private readonly PcscLector _lector = new();

    public LectorTarjetasAcceso()
    {
        // Subscribed once for the instance's lifetime; reader status changes are forwarded
        // unchanged.
        _lector.TarjetaPuesta += AlLeer;
        _lector.EstadoCambiado += e => EstadoCambiado?.Invoke(e);
    }

    /// <summary>Estado del lector.</summary>
    public string Estado => _lector.Estado;

    /// <summary>Lector y identificador de la tarjeta leída.</summary>
    public event Action<string, string>? TarjetaLeida;

    public event Action<string>? EstadoCambiado;

    public void Iniciar() => _lector.Iniciar();
    public void Detener() => _lector.Detener();
    public void Dispose() => _lector.Dispose();

    /// <summary>
    /// Pide <b>una</b> tarjeta: lo siguiente que se lea se le entrega a <paramref name="alLeer"/> y
    /// no llega a <see cref="TarjetaLeida"/>; la siguiente lectura vuelve a la normalidad.
    /// </summary>
    public void SolicitarTarjeta(Action<string> alLeer) => Interlocked.Exchange(ref _captura, alLeer);

    /// <summary>
    /// Da la señal indicada en el lector, en un hilo de fondo. Sin lector no hace nada; si falla,
    /// sólo lo anota en el registro.
    /// </summary>
    public void Senalar(string? lector, PcscLector.SenalLector senal)
    {
        // A null or empty reader name does nothing, so no device call is made without a reader.
        if (string.IsNullOrEmpty(lector)) return;
        // Fire-and-forget: the device call never blocks the caller, and a failure is reported
        // through the out error and logged.
        _ = Task.Run(() =>
        {
            if (!PcscLector.Senalar(lector, senal, out var error))
                Helpers.Logger.Escribir("Señal del lector (" + senal + "): " + error);
        });
    }

    /// <summary>
    /// Una tarjeta puesta en un lector conectado: si hay una captura pendiente, a ella; si no,
    /// se publica por <see cref="TarjetaLeida"/>.
    /// </summary>
    private void AlLeer(string lector, string uid)
    {
        // Taking and clearing the slot in one step means a capture is served exactly once, even if
        // two reads arrive together.
        var captura = Interlocked.Exchange(ref _captura, null);
        if (captura != null)
        {
            // Called only for captured reads, before the capture callback runs.
            MarcasVerificadas.Comprobar(lector, uid);
            // A callback exception is logged and never reaches the reader's event, and the
            // captured card never reaches TarjetaLeida.
            try { captura(uid); } catch (Exception ex) { Helpers.Logger.Escribir("Lectura de tarjeta: " + ex.Message); }
        }
        else TarjetaLeida?.Invoke(lector, uid);
    }
}
