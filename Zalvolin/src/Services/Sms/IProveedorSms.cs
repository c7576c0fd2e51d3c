/*
 * Defines the contract every SMS gateway implements, with the data types that flow through it. A
 * MensajeSms goes in, and a ResultadoEnvioSms or a SaldoSms comes out. A rejected send surfaces as
 * EnvioSmsException, which is a ReglaNegocioException, so code that catches business-rule errors
 * also catches gateway refusals.
 */
using System.Globalization;

namespace Zalvolin.Services.Sms;

/// <summary>
/// Contrato de un proveedor de SMS (pasarela).
/// </summary>
public interface IProveedorSms
{
    /// <summary>Código estable del proveedor, el que se guarda en las opciones («labsmobile», «simulado»).</summary>
    string Codigo { get; }

    /// <summary>Nombre amable, para mostrar en Opciones y al confirmar un envío.</summary>
    string Nombre { get; }

    /// <summary>
    /// <b>true</b> cuando el envío se valida pero no llega al abonado (modo de prueba del proveedor o
    /// proveedor simulado).
    /// </summary>
    bool Simulado { get; }

    bool TieneSaldo { get; }

    /// <summary>Envía un mensaje. El teléfono ya viene normalizado y el texto sin validar.</summary>
    Task<ResultadoEnvioSms> EnviarAsync(MensajeSms mensaje, CancellationToken ct = default);

    /// <summary>Consulta el saldo disponible. <b>null</b> si el proveedor no expone consulta.</summary>
    Task<SaldoSms?> SaldoAsync(CancellationToken ct = default);

    /// <summary>
    /// Comprueba que las credenciales sirven, sin enviar nada. Devuelve un mensaje corto y entendible, o
    /// <b>null</b> si todo va bien.
    /// </summary>
    Task<string?> ValidarCredencialesAsync(CancellationToken ct = default);
}

/// <summary>Mensaje de SMS listo para enviar. El teléfono ya está normalizado.</summary>
public sealed class MensajeSms
{
    /// <summary>
    /// Expected in international digits only. SmsService.NormalizarDestino produces it, and
    /// LabsMobile sends it as msisdn.
    /// </summary>
    public string Destino { get; set; }
    /// <summary>
    /// The text as the user wrote it. Providers normalize line breaks and count segments
    /// themselves.
    /// </summary>
    public string Texto { get; set; }
    /// <summary>
    /// Optional. When it is blank, LabsMobile leaves tpoa out and the account's default sender is
    /// used.
    /// </summary>
    public string? Remitente { get; set; }
}

/// <summary>Lo que devuelve el proveedor tras aceptar un envío.</summary>
public sealed class ResultadoEnvioSms
{
    /// <summary>true cuando el envío es de prueba y el abonado no lo recibe.</summary>
    public bool Simulado { get; set; }

    /// <summary>Referencia asignada por el proveedor.</summary>
    public string? Referencia { get; set; }

    /// <summary>En cuántas partes se ha dividido el mensaje (más de una si pasa de 160 GSM‑7).</summary>
    public int Segmentos { get; set; }

    /// <summary>Coste del envío, si se conoce.</summary>
    public string? Coste { get; set; }

    /// <summary>Mensaje que acompaña a la respuesta del proveedor.</summary>
    public string? Mensaje { get; set; }
}

/// <summary>Saldo de una cuenta de SMS.</summary>
public sealed class SaldoSms
{
    /// <summary>
    /// Amount as parsed by the provider. LabsMobile parses it with the invariant culture.
    /// </summary>
    public decimal Valor { get; set; }
    /// <summary>
    /// A free-text unit appended after the number. LabsMobile sets it to credits.
    /// </summary>
    public string Unidad { get; set; }

    /// <summary>
    /// The format shows at most two decimals and drops trailing zeros, so 12.50 displays as 12.5.
    /// Group and decimal separators follow the current UI culture.
    /// </summary>
    public override string ToString()
        => Valor.ToString("#,##0.##", CultureInfo.CurrentCulture) + " " + Unidad;
}

/// <summary>Envío que el proveedor no ha aceptado. El mensaje ya sale explicado («token incorrecto»).</summary>
public class EnvioSmsException(string mensaje) : ReglaNegocioException(mensaje) { }
