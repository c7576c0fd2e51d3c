/*
 * Adapts the shared desktop card reader to the access device interface. The reader hub hands each
 * read to Recibir, which remembers which reader produced it before raising IdentificadorLeido. The
 * decision comes back through Notificar, which works the door, signals that same reader and then
 * raises ResultadoLeido. The signal therefore goes to the reader of the most recent read.
 */
using Zalvolin.Infrastructure.Pcsc;

namespace Zalvolin.Services;

/// <summary>
/// Un lector de tarjetas RFID del escritorio (PC/SC, <see cref="LectorTarjetasAcceso"/>) como
/// dispositivo de control de acceso. Reenvía los identificadores leídos por
/// <see cref="IdentificadorLeido"/> y, tras la decisión, acciona la puerta y la señal del lector.
/// </summary>
public sealed class PuntoAccesoDispositivo : IDispositivoAcceso
{
    private readonly LectorTarjetasAcceso _hub;
    private readonly ControlPuerta _puerta;
    /// <summary>
    /// Null until the first read, and Senalar ignores a null reader, so a decision before any read
    /// drives only the door.
    /// </summary>
    private string? _ultimoLector;

    public PuntoAccesoDispositivo(LectorTarjetasAcceso hub, string nombre, ControlPuerta? puerta)
    {
        _hub = hub;
        Nombre = nombre;
        // Without a door controller a ControlPuerta built with null is used, so Notificar never
        // has to check for one.
        _puerta = puerta ?? new ControlPuerta((IApertura?)null);
    }

    /// <summary>Nombre del punto de acceso.</summary>
    public string Nombre { get; }

    public event Action<string>? IdentificadorLeido;
    public event Action<ResultadoAcceso>? ResultadoLeido;

    /// <summary>No hay nada que arrancar: la lectura la lleva el hub.</summary>
    public void Iniciar() { }

    public void Detener() { }

    /// <summary>Recibe un identificador del hub y lo entrega a quien escuche.</summary>
    public void Recibir(string? lector, string uid)
    {
        _ultimoLector = lector;
        IdentificadorLeido?.Invoke(uid);
    }

    /// <summary>Recibe la decisión sobre el último identificador: acciona la puerta, da la señal en el lector y avisa a quien escuche.</summary>
    public void Notificar(ResultadoAcceso resultado)
    {
        if (resultado is null) return;
        _puerta.Atender(resultado);
        var senal = ControlPuerta.SenalDe(resultado);
        // Denegado and Aviso map directly; any other signal lights the reader as Permitido.
        _hub.Senalar(_ultimoLector, senal switch
        {
            SenalAcceso.Denegado => PcscLector.SenalLector.Denegado,
            SenalAcceso.Aviso => PcscLector.SenalLector.Aviso,
            _ => PcscLector.SenalLector.Permitido
        });
        // A listener's exception is only logged, because the door and the reader have already
        // acted on the decision.
        try { ResultadoLeido?.Invoke(resultado); } catch (Exception ex) { Helpers.Logger.Escribir("Aviso de acceso: " + ex.Message); }
    }
}
