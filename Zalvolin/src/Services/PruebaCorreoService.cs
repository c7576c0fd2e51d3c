/*
 * Sends a single test message with SMTP settings built from the configuration passed in, after
 * checking those settings and the recipient address. The sending goes through the injected
 * IEnvioCorreo, which is the MailKit sender by default.
 */
using Zalvolin.Infrastructure;

namespace Zalvolin.Services
{
    /// <summary>
    /// Envía un correo de control con la configuración SMTP indicada.
    /// Recibe la configuración por parámetro en lugar de leerla del
    /// singleton, para poder comprobar los datos todavía sin guardar.
    /// </summary>
    public class PruebaCorreoService
    {
        private readonly IEnvioCorreo _correo;

        public PruebaCorreoService() : this(new EnvioCorreoMailKit()) { }

        public PruebaCorreoService(IEnvioCorreo correo)
        {
            _correo = correo;
        }

        public void EnviarPrueba(ConfiguracionApp cfg, string destino)
        {
            var smtp = ConfigSmtp.Desde(cfg);
            var problema = smtp.Validar();
            // Validar returns a problem text or null; any text becomes a business-rule error, so
            // nothing is sent with settings it rejects.
            if (problema != null) throw new ReglaNegocioException(problema);
            if (!ConfigSmtp.TryParseDireccion(destino, out var direccion))
                throw new ReglaNegocioException("La dirección de destino no es válida.");

            var mensaje = new MensajeCorreo
            {
                Asunto = "Prueba de correo de Zalvolin",
                Cuerpo = "Este mensaje confirma que Zalvolin puede enviar correos con la configuración SMTP indicada." +
                         System.Environment.NewLine +
                         $"Enviado el {System.DateTime.Now:g}." + System.Environment.NewLine,
            };
            mensaje.Para.Add(direccion);
            _correo.Enviar(smtp, mensaje);
        }
    }
}
