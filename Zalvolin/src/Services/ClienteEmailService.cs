/*
 * Validates an e-mail to a client and sends it through an injected IEnvioCorreo, with SMTP
 * settings taken from a configuration supplier. Enviar checks, in this order, the SMTP settings,
 * the subject, the body and the recipients. At the first failure it throws ReglaNegocioException
 * with a message for the user. Otherwise it appends the centre's data-protection footer and hands
 * the message to the sender.
 */
using System.Net.Mail;

using Zalvolin.Infrastructure;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Envío por correo a un cliente. Sin GUI: la ventana llama; el envío real lo hace el <see cref="IEnvioCorreo"/>, que en
/// la app es MailKit (<see cref="EnvioCorreoMailKit"/>) y en las pruebas un simulado. El servidor SMTP sale de la
/// configuración de la app.
/// </summary>
public class ClienteEmailService
{
    private readonly IEnvioCorreo _correo;
    /// <summary>
    /// Called anew on each use rather than read once, so every check and send works from whatever
    /// the supplier returns at that moment.
    /// </summary>
    private readonly Func<ConfiguracionApp> _config;

    public ClienteEmailService()
        : this(new EnvioCorreoMailKit(), ConfigManager.Cargar) { }

    public ClienteEmailService(IEnvioCorreo correo, Func<ConfiguracionApp> config)
    {
        _correo = correo;
        _config = config;
    }

    /// <summary>
    /// Destinatario por defecto: el correo de la ficha del cliente, o nada si no lo tiene (el usuario lo escribe).
    /// </summary>
    public string? DestinatarioPorDefecto(int clienteId)
    {
        // A missing client and a blank address both give null.
        var email = ClienteRepository.GetById(clienteId)?.Email;
        return string.IsNullOrWhiteSpace(email) ? null : email.Trim();
    }

    /// <summary>null si la configuración tiene todo lo que el SMTP necesita; si no, el porqué.</summary>
    public string? ComprobarConfiguracion() => ConfigSmtp.Desde(_config()).Validar();

    /// <summary>
    /// Envía el mensaje: recibe los destinatarios en el campo tal como los teclea el usuario y añade un pie con los
    /// datos del centro. Lanza <see cref="ReglaNegocioException"/> con un mensaje para el usuario si falta algo.
    /// </summary>
    public void Enviar(string? destinatarios, string? asunto, string? cuerpo)
    {
        var smtp = ConfigSmtp.Desde(_config());
        var falta = smtp.Validar();
        if (falta != null) throw new ReglaNegocioException(falta);

        if (string.IsNullOrWhiteSpace(asunto))
            throw new ReglaNegocioException("Escriba el asunto del mensaje.");
        if (string.IsNullOrWhiteSpace(cuerpo))
            throw new ReglaNegocioException("Escriba el texto del mensaje.");

        // Invalid addresses are reported before the empty check, so a field holding only bad
        // addresses names them instead of asking for a recipient.
        var (direcciones, invalidas) = ConfigSmtp.ParsearDestinatarios(destinatarios);
        if (invalidas.Count > 0)
            throw new ReglaNegocioException("Dirección(es) no válida(s): " + string.Join(", ", invalidas));
        if (direcciones.Count == 0)
            throw new ReglaNegocioException("Indique al menos un destinatario.");

        // RGPD: el pie con los datos del centro va siempre al final del mensaje.
        var mensaje = new MensajeCorreo { Asunto = asunto.Trim(), Cuerpo = RgpdService.AnadirPieEmail(cuerpo, _config()?.datosCentro) };
        mensaje.Para.AddRange(direcciones);

        _correo.Enviar(smtp, mensaje);
    }
}
