/*
 * SMTP encryption modes, and the contract for sending one message with a given configuration.
 */
namespace Zalvolin.Services;

public enum SmtpSeguridad { Oportunista, SslImplicito, StartTlsObligatorio }

public interface IEnvioCorreo
{
    void Enviar(ConfigSmtp config, MensajeCorreo mensaje);
}
