/*
 * Sends SMS and reads the balance through the LabsMobile JSON API over HTTP with Basic
 * authentication. Every public operation first checks the credentials and then builds a request.
 * It passes the request to Ejecutar, which turns transport failures, timeouts and non-JSON replies
 * into EnvioSmsException and otherwise returns the status with a JSON object. The caller then
 * reads the gateway's code field, where "0" means accepted. Any other value goes to MensajeError,
 * which first maps the HTTP status, then the gateway code, and falls back to the gateway's own
 * message.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Zalvolin.Services.Sms;

/// <summary>
/// LabsMobile: pasarela de SMS bajo contrato.
/// </summary>
/// <remarks>
/// <para><b>API JSON:</b> una petición POST por envío y una GET para el saldo, las dos con autorización básica
/// con el usuario de la cuenta y el token de su API.</para>
/// <para><b>Remitente:</b> si se indica, va como <i>tpoa</i>; si no, se usa el de la cuenta.</para>
/// </remarks>
public sealed class ProveedorSmsLabsMobile : IProveedorSms
{
    /// <summary>Código estable, el que se guarda en las opciones.</summary>
    public const string CodigoProveedor = "labsmobile";

    /// <summary>
    /// The trailing slash is required, because endpoint paths are appended by plain string
    /// concatenation.
    /// </summary>
    public const string UrlBase = "https://api.labsmobile.com/";

    /// <summary>
    /// Credentials are trimmed and null becomes empty. The constructor never rejects them;
    /// ExigirCredenciales checks them when a request is about to be made.
    /// </summary>
    private readonly string _usuario;
    private readonly string _token;
    /// <summary>
    /// Test mode adds test to every send body and makes Simulado true.
    /// </summary>
    private readonly bool _modoPrueba;
    private readonly HttpClient _http;

    /// <summary>
    /// El manejador se puede sustituir en las pruebas, para no llegar a la pasarela real.
    /// </summary>
    public ProveedorSmsLabsMobile(string usuario, string token, bool modoPrueba = false, HttpMessageHandler? handler = null)
    {
        _usuario = (usuario ?? "").Trim();
        _token = (token ?? "").Trim();
        _modoPrueba = modoPrueba;

        // An injected handler gets a client of its own that does not dispose the handler, so the
        // caller keeps ownership. Without one, all instances share the lazily created client, and
        // connections are reused. Both clients time out after 30 seconds.
        _http = handler is not null
            ? new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) }
            : Compartido.Value;
    }

    public string Codigo => CodigoProveedor;
    public string Nombre => "LabsMobile" + (_modoPrueba ? " (modo de prueba)" : "");
    public bool Simulado => _modoPrueba;
    public bool TieneSaldo => true;

    /// <summary>
    /// The exceptions thrown here are ReglaNegocioException, so ValidarCredencialesAsync returns
    /// their text instead of letting them escape.
    /// </summary>
    private void ExigirCredenciales()
    {
        if (_usuario.Length == 0) throw new ReglaNegocioException("Falta el usuario de LabsMobile (Opciones › SMS).");
        if (_token.Length == 0) throw new ReglaNegocioException("Falta el token de la API de LabsMobile (Opciones › SMS).");
    }

    /// <summary>
    /// Builds the Basic credential as Base64 of the UTF‑8 bytes of user, colon and token. A new
    /// header is built for every request.
    /// </summary>
    private AuthenticationHeaderValue Autorizacion()
        => new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_usuario + ":" + _token)));

    /// <summary>
    /// Construye el cuerpo del envío. Marca <c>ucs2</c> cuando el mensaje no cabe en GSM‑7 y <c>long</c>
    /// cuando se va a partir en varios segmentos.
    /// </summary>
    public string CuerpoEnvio(MensajeSms m)
    {
        // The body is counted from the same normalized text it sends, so the ucs2 and long flags
        // always match the message actually transmitted.
        string texto = ContadorSms.Normalizar(m.Texto);
        var recuento = ContadorSms.Contar(texto);

        // recipient is an array of objects even for a single destination, which is the shape the
        // send endpoint is given here.
        var cuerpo = new Dictionary<string, object?>
        {
            ["message"] = texto,
            ["recipient"] = new[] { new Dictionary<string, string?> { ["msisdn"] = m.Destino } },
            ["label"] = "Zalvolin",
        };

        if (!string.IsNullOrWhiteSpace(m.Remitente)) cuerpo["tpoa"] = m.Remitente.Trim();
        if (recuento.EsUnicode) cuerpo["ucs2"] = "1";
        // Example: 161 GSM‑7 characters count as 2 segments, so long is set to 1.
        if (recuento.Segmentos > 1) cuerpo["long"] = "1";
        if (_modoPrueba) cuerpo["test"] = "1";

        return JsonSerializer.Serialize(cuerpo);
    }

    public async Task<ResultadoEnvioSms> EnviarAsync(MensajeSms mensaje, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mensaje);
        ExigirCredenciales();

        // The using statement disposes the request together with its content once the response has
        // been read.
        using var req = new HttpRequestMessage(HttpMethod.Post, UrlBase + "json/send")
        {
            Headers = { Authorization = Autorizacion() },
            Content = new StringContent(CuerpoEnvio(mensaje), Encoding.UTF8, "application/json"),
        };

        // Ejecutar only returns when the body is a JSON object. A non-success HTTP status can
        // still arrive here; it is judged by the code field.
        var (estado, json) = await Ejecutar(req, ct).ConfigureAwait(false);
        // Texto returns a numeric code as its raw text, so a numeric 0 and the string "0" both
        // count as accepted.
        string? code = Texto(json, "code");

        // La pasarela responde con el código «0» cuando acepta el envío.
        if (code != "0") throw new EnvioSmsException(MensajeError(estado, code, Texto(json, "message")));

        // Segments are recomputed locally with ContadorSms and not read from the reply. Coste is
        // left unset.
        return new ResultadoEnvioSms
        {
            Simulado = _modoPrueba,
            Referencia = Texto(json, "subid"),
            // Los segmentos se cuentan con la misma regla que la pasarela.
            Segmentos = ContadorSms.Contar(mensaje.Texto).Segmentos,
            Mensaje = Texto(json, "message"),
        };
    }

    public async Task<SaldoSms?> SaldoAsync(CancellationToken ct = default)
    {
        ExigirCredenciales();

        using var req = new HttpRequestMessage(HttpMethod.Get, UrlBase + "json/balance")
        {
            Headers = { Authorization = Autorizacion() },
        };

        var (estado, json) = await Ejecutar(req, ct).ConfigureAwait(false);
        string? code = Texto(json, "code");
        string? credits = Texto(json, "credits");

        // A success code without credits is also treated as a failure, because there would be
        // nothing to show.
        if (code != "0" || credits is null)
            throw new EnvioSmsException(MensajeError(estado, code, Texto(json, "message")));

        // Parsed with the invariant culture and float style, so "12.5" reads as 12.5 whatever the
        // UI culture. A reply with a comma decimal such as "12,5" fails to parse and raises the
        // unreadable-balance error.
        if (!decimal.TryParse(credits, NumberStyles.Float, CultureInfo.InvariantCulture, out var valor))
            throw new EnvioSmsException("LabsMobile ha devuelto un saldo que no se entiende: " + credits);

        return new SaldoSms { Valor = valor, Unidad = "créditos" };
    }

    /// <summary>
    /// Credentials are validated with a balance request, so nothing is sent and nothing is billed.
    /// Every ReglaNegocioException becomes the returned text, including missing credentials and
    /// gateway refusals; cancellation and other exceptions still propagate.
    /// </summary>
    public async Task<string?> ValidarCredencialesAsync(CancellationToken ct = default)
    {
        try
        {
            await SaldoAsync(ct).ConfigureAwait(false);
            return null;
        }
        catch (ReglaNegocioException ex)
        {
            return ex.Message;
        }
    }

    // ------------------------------------------------------------------
    // Peticiones
    // ------------------------------------------------------------------

    /// <summary>
    /// Manda la petición y devuelve el código de estado junto con el JSON de la respuesta. La API contesta
    /// con un objeto en JSON incluso en los errores, así que se lee siempre antes de dar el error.
    /// </summary>
    private async Task<(HttpStatusCode Estado, JsonElement Json)> Ejecutar(HttpRequestMessage req, CancellationToken ct)
    {
        // Only transport errors are translated here. The body is read and judged afterwards.
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new EnvioSmsException("No se pudo conectar con LabsMobile: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates the client's own 30‑second timeout from cancellation by the
            // caller. A cancelled ct rethrows unchanged.
            throw new EnvioSmsException("LabsMobile no ha respondido a tiempo. Inténtelo de nuevo.");
        }

        using (resp)
        {
            // An absent content object is treated like an empty body.
            string cuerpo = resp.Content is null ? "" : await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The default JsonElement has ValueKind Undefined, so an empty body or a parse failure
            // lands in the non-object branch below.
            JsonElement json = default;
            try
            {
                // Clone copies the root, so the returned element does not depend on the parsed
                // document.
                if (!string.IsNullOrWhiteSpace(cuerpo)) { using var doc = JsonDocument.Parse(cuerpo); json = doc.RootElement.Clone(); }
            }
            catch (JsonException) { /* se trata abajo como cualquier otra respuesta rara */ }

            // Arrays and scalars are rejected here too. Example: a 503 with an HTML body gives the
            // service-unavailable message; a 200 with such a body gives the unreadable-reply
            // message.
            if (json.ValueKind != JsonValueKind.Object)
            {
                // Sin JSON, un estado de error se explica por el código HTTP; uno correcto es una respuesta rara.
                if (!resp.IsSuccessStatusCode) throw new EnvioSmsException(MensajeError(resp.StatusCode, null, null));
                throw new EnvioSmsException("LabsMobile ha devuelto una respuesta que no se entiende.");
            }

            return (resp.StatusCode, json);
        }
    }

    /// <summary>
    /// Returns null when json is not an object or lacks the property. Strings come back unquoted
    /// and numbers as their raw text. Booleans, objects and arrays come back as raw JSON text.
    /// </summary>
    private static string? Texto(JsonElement json, string propiedad)
    {
        if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty(propiedad, out var valor)) return null;

        return valor.ValueKind switch
        {
            JsonValueKind.String => valor.GetString(),
            JsonValueKind.Number => valor.GetRawText(),
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => valor.GetRawText(),
        };
    }

    // ------------------------------------------------------------------
    // Mensajes de error
    // ------------------------------------------------------------------

    /// <summary>
    /// Explica el fallo en castellano llano a partir del estado HTTP y del código que devuelve la pasarela.
    /// </summary>
    public static string MensajeError(HttpStatusCode estado, string? codigo, string? mensaje)
    {
        // The HTTP status is mapped before the gateway code. Example: a 401 carrying code "35"
        // still yields the credentials message and not the balance one.
        switch ((int)estado)
        {
            case 401:
                return "LabsMobile no acepta el usuario o el token de la API. Revíselos en Opciones › SMS "
                     + "(el token se genera en la web de LabsMobile, en «Configuración de API»).";
            case 402:
                return "La cuenta de LabsMobile no tiene saldo suficiente para este envío.";
            case 403:
                return "LabsMobile ha bloqueado la petición: revise el filtro de IP de la cuenta o las "
                     + "condiciones de uso.";
            case 500: case 502: case 503: case 504:
                return "El servicio de LabsMobile no está disponible en este momento. Inténtelo más tarde.";
        }

        // A gateway code is used only when the status did not match. Code "35" and status 402 lead
        // to the same insufficient-balance text.
        switch (codigo)
        {
            case "20": case "21":
                return "El mensaje está vacío.";
            case "23":
                return "Falta el teléfono del destinatario.";
            case "27":
                return "El mensaje tiene caracteres que LabsMobile no admite.";
            case "30":
                return "LabsMobile no ha podido enviar el mensaje" + (string.IsNullOrWhiteSpace(mensaje) ? "." : ": " + mensaje);
            case "35":
                return "La cuenta de LabsMobile no tiene saldo suficiente para este envío.";
        }

        // The fallback detail is the gateway code, or the numeric status when there is no code,
        // and the gateway's message replaces it when present. Example: status 400, code "99", no
        // message gives the rejected-request text followed by "error 99 (código 99)".
        string detalle = "error " + (codigo ?? ((int)estado).ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(mensaje)) detalle = mensaje.Trim();

        return "LabsMobile ha rechazado la petición: " + detalle + (codigo is null ? "" : " (código " + codigo + ")");
    }

    /// <summary>
    /// Lazy&lt;T&gt; with its default mode builds the shared client at most once, on the first
    /// construction without a handler, even with concurrent callers.
    /// </summary>
    private static readonly Lazy<HttpClient> Compartido = new(
        () => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
}
