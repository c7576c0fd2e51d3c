/*
 * Turns the stored application settings into a usable outgoing-mail configuration, and defines the
 * message, attachment and error types that go with it. ConfigSmtp.Desde maps the raw options
 * (security option number, port, timeout, sender) to values with fallbacks. Validar should then
 * run on the result before any send, because it returns the first blocking problem as a message
 * the operator can read. Every address check goes through TryParseDireccion, so the sender test
 * and the recipient parser accept exactly the same strings.
 */
using System.Net.Mail;
using System.Net.Security;
using System.Security.Authentication;
using Zalvolin.Infrastructure;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Zalvolin.Services;

/// <summary>
/// Configuración del servidor de correo saliente, ya mapeada y validada: para el cliente de correo
/// lo que importan son puerto y seguridad, no el número de opción de la base de datos.
/// </summary>
public sealed class ConfigSmtp
{
    public string? Servidor { get; set; }
    public int Puerto { get; set; }
    public string? Usuario { get; set; }
    public string? Password { get; set; }
    public SmtpSeguridad Seguridad { get; set; }
    public int TimeoutSegundos { get; set; } = 30;

    /// <summary>Dirección que figura como remitente: la de SMTP o, si no, la del centro.</summary>
    public string? Remitente { get; set; }
    public string? NombreRemitente { get; set; }

    /// <summary>
    /// Construye la configuración a partir de ConfiguracionApp.
    /// </summary>
    public static ConfigSmtp Desde(ConfiguracionApp? cfg)
    {
        Config c = cfg?.config ?? new Config();
        // A stored number that is not a defined SmtpSeguridad value falls back to Oportunista instead
        // of throwing.
        SmtpSeguridad seguridad = Enum.IsDefined(typeof(SmtpSeguridad), c.smtp_ssl)
            ? (SmtpSeguridad)c.smtp_ssl
            : SmtpSeguridad.Oportunista;

        // A blank username becomes null, so an empty login is never taken as a sender address
        // below.
        string? usuario = string.IsNullOrWhiteSpace(c.smtp_username) ? null : c.smtp_username.Trim();

        // Remitente: prioridad del que configure el operador en Opciones; a falta, la cuenta
        // autenticada si parece un email; y por último el email de los datos del centro.
        string? remitente = string.IsNullOrWhiteSpace(c.smtp_remitente)
            ? (EsEmail(usuario) ? usuario : cfg?.datosCentro?.email?.Trim())
            : c.smtp_remitente.Trim();

        // The display name prefers the trade name and then the fiscal name; if both are blank,
        // NombreRemitente ends up null.
        string? nombre = cfg?.datosCentro?.nombre_comercial;
        if (string.IsNullOrWhiteSpace(nombre))
            nombre = cfg?.datosCentro?.nombre_fiscal;

        // Example: with smtp_port 0 and SslImplicito the port becomes 465, and any other mode gets
        // 587. A non-positive timeout likewise becomes 30 seconds, the same as the property
        // default.
        return new ConfigSmtp
        {
            Servidor = c.smtp_server?.Trim(),
            // Puerto por defecto según el modo: 465 SSL implícito, 587 el resto.
            Puerto = c.smtp_port > 0 ? c.smtp_port : (seguridad == SmtpSeguridad.SslImplicito ? 465 : 587),
            Usuario = usuario,
            Password = c.smtp_password,
            Seguridad = seguridad,
            TimeoutSegundos = c.smtp_connection_timeout > 0 ? c.smtp_connection_timeout : 30,
            Remitente = remitente,
            NombreRemitente = string.IsNullOrWhiteSpace(nombre) ? null : nombre.Trim(),
        };
    }

    /// <summary>Comprueba lo imprescindible; devuelve el mensaje de error o null si está bien.</summary>
    public string? Validar()
    {
        // Checks run in order and only the first failure is reported; null means the configuration
        // can be used.
        if (string.IsNullOrWhiteSpace(Servidor))
            return "Falta el servidor SMTP. Configúrelo en Opciones → Correo (SMTP).";
        if (Puerto < 1 || Puerto > 65535)
            return "El puerto SMTP debe estar entre 1 y 65535.";
        if (!EsEmail(Remitente))
            return "No hay una dirección de remitente válida. Indíquela en Opciones → Correo (SMTP) o en los datos del centro.";
        return null;
    }

    public static bool EsEmail(string? texto) => TryParseDireccion(texto, out _);

    /// <summary>
    /// Acepta solo una dirección pura: local@dominio con dominio de al menos dos etiquetas.
    /// Rechaza «Nombre &lt;a@b&gt;», cabeceras inyectadas y listas.
    /// </summary>
    public static bool TryParseDireccion(string? texto, out string direccion)
    {
        // Every failure path leaves the out value null, so callers must check the return value
        // first.
        direccion = null!;
        if (string.IsNullOrWhiteSpace(texto))
            return false;
        texto = texto.Trim();
        if (!MailAddress.TryCreate(texto, out MailAddress? ma) || ma.Address != texto)
            return false;
        int arroba = ma.Address.LastIndexOf('@');
        // arroba < 1 rejects an empty local part. The host must contain a dot that is not its
        // first character, so ana@localhost and ana@.es both fail.
        if (arroba < 1 || ma.Host.IndexOf('.') < 1)
            return false;
        direccion = ma.Address;
        return true;
    }

    /// <summary>
    /// Separa un texto de destinatarios (separados por coma, punto y coma o espacios) en
    /// direcciones válidas y entradas inválidas.
    /// </summary>
    public static (List<string> Validas, List<string> Invalidas) ParsearDestinatarios(string? texto)
    {
        var validas = new List<string>();
        var invalidas = new List<string>();
        foreach (string trozo in (texto ?? "")
            .Split([';', ',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (TryParseDireccion(trozo, out string dir))
            {
                if (!validas.Contains(dir, StringComparer.OrdinalIgnoreCase))
                    validas.Add(dir);
            }
            else invalidas.Add(trozo);
        }
        return (validas, invalidas);
    }
}

/// <summary>Un fichero ya preparado para adjuntar (el que se ha visto en el visor va en bytes).</summary>
public sealed class AdjuntoCorreo
{
    public string Nombre { get; set; } = null!;
    public byte[] Contenido { get; set; } = null!;
    public string TipoMime { get; set; } = "application/octet-stream";
}

public sealed class MensajeCorreo
{
    public List<string> Para { get; set; } = [];
    public string? Asunto { get; set; }
    public string? Cuerpo { get; set; }
    public List<AdjuntoCorreo> Adjuntos { get; set; } = [];
}

/// <summary>
/// Error de envío con mensaje en español, apto para mostrar directamente.
/// </summary>
public class EnvioCorreoException : ReglaNegocioException
{
    /// <summary>
    /// Derives from ReglaNegocioException so the Spanish message can be shown to the operator as it
    /// is.
    /// </summary>
    public EnvioCorreoException(string mensaje) : base(mensaje) { }
}
