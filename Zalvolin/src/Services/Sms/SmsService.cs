/*
 * Reads the stored SMS options, validates them, and builds the matching IProveedorSms. It also
 * validates the sender and normalizes destinations. Proveedor reduces any stored code to one of
 * the known entries, and every other method relies on that single answer. EnviarPruebaAsync shows
 * the required order: check the configuration, normalize the phone, create the provider, then
 * send.
 */
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;

namespace Zalvolin.Services.Sms;

/// <summary>
/// Servicio de envío de SMS, con proveedor intercambiable.
/// </summary>
/// <remarks>
/// El proveedor real es <see cref="ProveedorSmsLabsMobile"/> (API JSON sencilla); para probar sin coste está
/// <see cref="ProveedorSmsSimulado"/>.
/// </remarks>
public static class SmsService
{
    /// <summary>Código del proveedor cuando no hay ninguno elegido.</summary>
    public const string SinProveedor = "";

    /// <summary>Tope de caracteres del remitente alfanumérico.</summary>
    public const int MaxRemitente = 11;

    /// <summary>Proveedores que se ofrecen, en el orden en que se muestran.</summary>
    public static readonly (string Codigo, string Nombre)[] Proveedores =
    [
        (SinProveedor, "Sin configurar"),
        (ProveedorSmsSimulado.CodigoProveedor, "Simulado (pruebas: no envía nada)"),
        (ProveedorSmsLabsMobile.CodigoProveedor, "LabsMobile"),
    ];

    /// <summary>
    /// Devuelve el proveedor guardado si es uno de los conocidos y <see cref="SinProveedor"/> en cualquier
    /// otro caso: una opción que apunte a algo desaparecido no debe dejar el menú colgado con un valor que
    /// nadie ofrece.
    /// </summary>
    public static string Proveedor(OpcionesSms? o)
    {
        // The code is trimmed and lowercased before matching. Example: " LabsMobile " becomes
        // "labsmobile", while an unknown code or null options give SinProveedor, which is the
        // empty first entry.
        string codigo = (o?.proveedor ?? "").Trim().ToLowerInvariant();
        return Proveedores.Any(x => x.Codigo == codigo) ? codigo : SinProveedor;
    }

    /// <summary>¿Hay un proveedor elegido?</summary>
    public static bool Configurado(OpcionesSms? o) => Proveedor(o) != SinProveedor;

    /// <summary>¿Hay una API key guardada? No la revela: la guardada viaja protegida.</summary>
    public static bool TieneToken(OpcionesSms? o) => !string.IsNullOrEmpty(o?.token);

    /// <summary>
    /// Deja la API key en su sitio: protegida si se pasa alguna, vacía si se indica <c>null</c> o blanco
    /// (así es como se borra). El llamante decide cuándo guardar, para no grabar por efecto secundario de leer.
    /// </summary>
    public static void EstablecerToken(OpcionesSms o, string? tokenClaro)
        => o.token = string.IsNullOrWhiteSpace(tokenClaro) ? null : SecretoProtegido.Proteger(tokenClaro!.Trim());

    /// <summary>
    /// Valida un remitente: numérico de hasta 16 cifras o alfanumérico de hasta <see cref="MaxRemitente"/>
    /// caracteres, sin tildes. Devuelve el motivo del rechazo o <c>null</c>.
    /// </summary>
    public static string? ValidarRemitente(string? remitente)
    {
        // The sender is optional, and a blank or null value passes.
        string n = (remitente ?? "").Trim();
        if (n.Length == 0) return null; // opcional: sin él se usa el de la cuenta.

        // Numérico puro: el proveedor acepta hasta 16 cifras, y el límite del alfanumérico no aplica.
        if (n.All(char.IsAsciiDigit))
        {
            // An all-digit sender is limited to 16 digits and skips the 11-character alphanumeric
            // limit. Example: 17 digits are rejected; 12 digits pass.
            if (n.Length > 16) return "Un remitente numérico admite como máximo 16 cifras.";
            return null;
        }

        // The length limit is checked before the character check, so an over-long name with an ñ
        // reports the length first.
        if (n.Length > MaxRemitente)
            return $"El remitente admite como máximo {MaxRemitente} caracteres (tiene {n.Length}).";

        // Only ASCII letters, digits and spaces are accepted, so accented letters and ñ fail here.
        if (!n.All(c => char.IsAsciiLetterOrDigit(c) || c == ' '))
            return "El remitente solo puede llevar letras sin tildes ni «ñ», cifras y espacios.";

        return null;
    }

    /// <summary>
    /// Comprueba que las opciones sirven para enviar; devuelve el motivo o <c>null</c>. Es lo primero que
    /// miran el envío y la prueba.
    /// </summary>
    public static string? ComprobarConfiguracion(OpcionesSms? o)
    {
        // The simulated provider needs no credentials and drops straight to the sender check. o!
        // is reached only when Proveedor matched LabsMobile, which requires o to be non-null.
        switch (Proveedor(o))
        {
            case SinProveedor:
                return "El envío de SMS no está configurado. Elija un proveedor en Opciones › SMS (el simulado "
                     + "sirve para probar sin coste).";
            case ProveedorSmsLabsMobile.CodigoProveedor:
                if (string.IsNullOrWhiteSpace(o!.usuario)) return "Falta el usuario de LabsMobile (Opciones › SMS).";
                if (!TieneToken(o)) return "Falta el token de la API de LabsMobile (Opciones › SMS).";
                break;
        }

        // Every configured provider also needs a valid sender, so a bad sender blocks even the
        // simulated provider.
        return ValidarRemitente(o?.remitente);
    }

    /// <summary>Crea el proveedor elegido, o <c>null</c> si no hay ninguno.</summary>
    public static IProveedorSms? CrearProveedor(OpcionesSms o, HttpMessageHandler? handler = null)
        => Proveedor(o) switch
        {
            ProveedorSmsSimulado.CodigoProveedor => new ProveedorSmsSimulado(),
            ProveedorSmsLabsMobile.CodigoProveedor
                => new ProveedorSmsLabsMobile(o.usuario, SecretoProtegido.Desproteger(o.token), o.modo_prueba, handler),
            _ => null,
        };

    /// <summary>
    /// Normaliza el destino a formato internacional: prefijo del país por delante y solo cifras. Lo que mande
    /// LabsMobile tiene que estar normalizado: no acepta huecos, guiones ni el «+» metidos de cualquier manera.
    /// </summary>
    public static string NormalizarDestino(string telefono)
        => ComunicacionesService.NormalizarTelefono(telefono, "34") is { } n
            ? n
            : throw new ReglaNegocioException("Indique un teléfono válido (por ejemplo, 600 11 22 33 o +34 600 11 22 33).");

    /// <summary>
    /// Envía la prueba de la ventana de Opciones con el proveedor y las opciones configurados.
    /// </summary>
    public static async Task<ResultadoEnvioSms> EnviarPruebaAsync(
        OpcionesSms o, string telefono, string? texto = null, CancellationToken ct = default)
    {
        // The configuration check comes first. This guarantees that CrearProveedor below does not
        // return null, which is what the null-forgiving operator relies on.
        string? config = ComprobarConfiguracion(o);
        if (config is not null) throw new ReglaNegocioException(config);

        // Throws ReglaNegocioException when the phone cannot be normalized, so nothing is sent.
        string destino = NormalizarDestino(telefono);
        IProveedorSms proveedor = CrearProveedor(o)!;

        // The sender is trimmed, and a blank text is replaced by the fixed test message.
        return await proveedor.EnviarAsync(new MensajeSms
        {
            Destino = destino,
            Remitente = o.remitente?.Trim(),
            Texto = string.IsNullOrWhiteSpace(texto)
                ? "Mensaje de prueba de Zalvolin. Si lo recibe, el envío de SMS funciona."
                : texto,
        }, ct).ConfigureAwait(false);
    }
}
