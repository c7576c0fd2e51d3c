/*
 * An IProveedorSms that delivers nothing. Each send is copied into an in-memory list under a lock
 * and answered at once with a simulated result. The reply carries a random reference and the
 * segment count from ContadorSms. Balance returns null and credentials always validate, so the
 * send flow can be exercised without credentials or cost.
 */
namespace Zalvolin.Services.Sms;

/// <summary>
/// Proveedor que no envía nada: registra los mensajes en memoria y responde como si todo hubiera ido bien.
/// </summary>
/// <remarks>
/// <para>Sirve para probar sin coste: el contador de caracteres y la ventana entera se pueden comprobar sin
/// mandar nada al abonado.</para>
/// <para>Las pruebas también lo usan para comprobar lo que saldría en cada envío.</para>
/// </remarks>
public sealed class ProveedorSmsSimulado : IProveedorSms
{
    public const string CodigoProveedor = "simulado";

    /// <summary>
    /// The list is shared across calls and only touched inside _cerrojo, so concurrent sends are
    /// recorded without being lost.
    /// </summary>
    private readonly List<MensajeSms> _enviados = [];
    private readonly object _cerrojo = new();

    public string Codigo => CodigoProveedor;
    public string Nombre => "Simulado (no envía nada)";
    public bool Simulado => true;
    public bool TieneSaldo => false;

    /// <summary>Mensajes «enviados» en esta sesión, por orden de envío. Solo para comprobar lo que saldría.</summary>
    public IReadOnlyList<MensajeSms> Enviados
    {
        // Returns a snapshot array, so callers can enumerate it while other sends keep being
        // recorded.
        get { lock (_cerrojo) return _enviados.ToArray(); }
    }

    public Task<ResultadoEnvioSms> EnviarAsync(MensajeSms mensaje, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mensaje);
        // A cancelled token stops the send before anything is recorded.
        ct.ThrowIfCancellationRequested();

        // The copy keeps later changes to the caller's MensajeSms out of the record.
        var copia = new MensajeSms { Destino = mensaje.Destino, Texto = mensaje.Texto, Remitente = mensaje.Remitente };
        lock (_cerrojo) _enviados.Add(copia);

        // The reference is "SIM-" plus the first 10 hex digits of a new GUID without dashes, so
        // each send gets a different one.
        return Task.FromResult(new ResultadoEnvioSms
        {
            Simulado = true,
            Referencia = "SIM-" + Guid.NewGuid().ToString("N")[..10],
            Segmentos = ContadorSms.Contar(mensaje.Texto).Segmentos,
            Coste = null,
            Mensaje = "Simulado: no se ha enviado.",
        });
    }

    /// <summary>
    /// A null result means no balance query exists, as the interface allows.
    /// </summary>
    public Task<SaldoSms?> SaldoAsync(CancellationToken ct = default) => Task.FromResult<SaldoSms?>(null);

    /// <summary>
    /// A null result means success; this provider has no credentials to check.
    /// </summary>
    public Task<string?> ValidarCredencialesAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
