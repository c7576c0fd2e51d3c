/*
 * The contract every SMS provider meets: its identity, whether it only simulates sends, balance
 * support, sending, balance queries and credential validation.
 */
namespace Zalvolin.Services.Sms;

public interface IProveedorSms
{
    string Codigo { get; }
    string Nombre { get; }
    bool Simulado { get; }
    bool TieneSaldo { get; }
    Task<ResultadoEnvioSms> EnviarAsync(MensajeSms mensaje, CancellationToken ct = default);
    Task<SaldoSms> SaldoAsync(CancellationToken ct = default);
    Task<string?> ValidarCredencialesAsync(CancellationToken ct = default);
}
