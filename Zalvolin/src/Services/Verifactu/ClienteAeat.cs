/*
 * Sends SOAP requests to the tax office with a client certificate on TLS. The constructor loads
 * and checks that certificate through CargarCertificado and attaches it to the handler of a single
 * HttpClient. LlamarAsync refuses any URL outside the active environment, wraps the body in the
 * envelope from SoapAeat.Sobre, posts it and returns status and body. Network failures come back
 * as RespuestaHttpAeat.Red values rather than exceptions. The instance owns both client and
 * certificate and releases them in Dispose.
 */
using System;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Services.Verifactu;

namespace Zalvolin.Services.Verifactu
{
    /// <summary>
    /// Transporte del servicio SOAP de la AEAT para el registro de facturación.
    /// El remitente se identifica con el certificado cliente en el TLS (1.2 o 1.3).
    /// </summary>
    public sealed class ClienteAeat : IClienteAeat, IDisposable
    {
        /// <summary>
        /// Used as the HttpClient timeout; when it runs out the request ends in a
        /// TaskCanceledException, reported with this number of seconds.
        /// </summary>
        public static readonly TimeSpan TiempoEspera = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Fixed at construction; LlamarAsync uses it to accept only the two service URLs of this
        /// environment.
        /// </summary>
        private readonly bool _pruebas;
        private readonly X509Certificate2 _certificado;
        private readonly HttpClient _http;

        public ClienteAeat(string rutaPfx, string password, bool pruebas)
        {
            _pruebas = pruebas;
            _certificado = CargarCertificado(rutaPfx, password);

            // El transporte ofrece solo el certificado cargado arriba; el protocolo (TLS 1.2 o 1.3)
            // lo elige el sistema.
            _http = new HttpClient(new TransporteConCertificado(_certificado), disposeHandler: true) { Timeout = TiempoEspera };
        }

        /// <summary>
        /// Carga el .pfx/.p12 comprobando que tiene clave privada (sin ella no
        /// puede autenticarse en el TLS) y que no ha caducado.
        /// </summary>
        public static X509Certificate2 CargarCertificado(string ruta, string password)
        {
            if (string.IsNullOrWhiteSpace(ruta))
                throw new ReglaNegocioException("No hay certificado configurado (Opciones › VERI*FACTU).");
            if (!System.IO.File.Exists(ruta))
                throw new ReglaNegocioException("No existe el archivo del certificado: " + ruta);

            X509Certificate2 cert;
            try
            {
                // UserKeySet imports the private key under the current user's profile rather than
                // the machine's.
                cert = new X509Certificate2(System.IO.File.ReadAllBytes(ruta), password ?? "",
                    X509KeyStorageFlags.UserKeySet);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                throw new ReglaNegocioException("No se ha podido abrir el certificado (¿contraseña?): " + ex.Message);
            }
            if (!cert.HasPrivateKey)
            {
                // The rejected certificate is disposed before throwing, so the caller owns a
                // certificate only when one is returned.
                cert.Dispose();
                throw new ReglaNegocioException("El certificado no tiene clave privada: no sirve para enviar.");
            }
            if (DateTime.Now > cert.NotAfter)
            {
                var caducidad = cert.NotAfter;
                cert.Dispose();
                throw new ReglaNegocioException($"El certificado caducó el {caducidad:d}.");
            }
            return cert;
        }

        // -----------------------------------------------------------------
        // Transporte
        // -----------------------------------------------------------------

        public async Task<RespuestaHttpAeat> LlamarAsync(string url, XElement cuerpo,
            CancellationToken ct = default)
        {
            // Defensa en profundidad: el cliente no envía nunca un sobre a una
            // dirección que no sea la del entorno activo (ni a ninguna otra).
            if (!VerifactuOpciones.EsUrlDelEntorno(url, _pruebas))
                return RespuestaHttpAeat.Red("Dirección no permitida para el entorno "
                    + (_pruebas ? "de pruebas" : "de producción") + ": " + url);

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                // UTF8Encoding(false) writes no byte-order mark, matching the charset declared in
                // the header.
                var contenido = new ByteArrayContent(new UTF8Encoding(false).GetBytes(SoapAeat.Sobre(cuerpo)));
                contenido.Headers.TryAddWithoutValidation("Content-Type", "text/xml; charset=utf-8");
                req.Content = contenido;
                // The SOAPAction header goes out as an empty quoted string.
                req.Headers.TryAddWithoutValidation("SOAPAction", "\"\"");
                // SendAsync does not throw on error status codes, so a SOAP fault with status 500
                // still comes back with its body for the caller to read.
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                string texto = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return new RespuestaHttpAeat
                {
                    CodigoHttp = (int)resp.StatusCode,
                    Cuerpo = texto
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // cancelación del llamador: no es un fallo de red
            }
            catch (TaskCanceledException)
            {
                // Reached only when the caller did not cancel, which leaves the timeout as the
                // cause.
                return RespuestaHttpAeat.Red(
                    $"La AEAT no respondió en {TiempoEspera.TotalSeconds:0} s.");
            }
            catch (HttpRequestException ex)
            {
                return RespuestaHttpAeat.Red(Describir(ex));
            }
            catch (Exception ex) when (ex is System.IO.IOException
                                    || ex is AuthenticationException
                                    || ex is System.Security.Cryptography.CryptographicException)
            {
                return RespuestaHttpAeat.Red(Describir(ex));
            }
        }

        /// <summary>
        /// Mensaje completo de una excepción de red, con su cadena de causas, para
        /// que el operador vea el motivo real y no solo el mensaje genérico.
        /// </summary>
        private static string Describir(Exception ex)
        {
            // Example: an outer «An error occurred while sending the request.» with an inner «The
            // remote certificate is invalid» gives both joined by «→»; an inner message already
            // present in the text is skipped.
            var sb = new StringBuilder(ex.Message);
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                if (!string.IsNullOrWhiteSpace(inner.Message) && !sb.ToString().Contains(inner.Message))
                    sb.Append(" → ").Append(inner.Message);
            return sb.ToString();
        }

        public void Dispose()
        {
            // Both the HttpClient, which disposes its handler, and the certificate belong to this
            // instance.
            _http.Dispose();
            _certificado.Dispose();
        }

        /// <summary>
        /// Lleva la petición por HttpWebRequest con el certificado cliente, como HttpClientHandler en
        /// .NET Framework. En Mono, HttpClientHandler no presenta el certificado cliente en el TLS
        /// y HttpWebRequest sí.
        /// </summary>
        private sealed class TransporteConCertificado(X509Certificate2 certificado) : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage peticion, CancellationToken ct)
            {
                var wr = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(peticion.RequestUri);
                wr.Method = peticion.Method.Method;
                wr.ClientCertificates.Add(certificado);
                foreach (var h in peticion.Headers) wr.Headers.Add(h.Key, string.Join(",", h.Value));
                using var cancelar = ct.Register(wr.Abort);
                try
                {
                    if (peticion.Content != null)
                    {
                        byte[] cuerpo = await peticion.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        wr.ContentType = peticion.Content.Headers.ContentType?.ToString();
                        wr.ContentLength = cuerpo.Length;
                        using var salida = await wr.GetRequestStreamAsync().ConfigureAwait(false);
                        await salida.WriteAsync(cuerpo, 0, cuerpo.Length, ct).ConfigureAwait(false);
                    }
                    System.Net.HttpWebResponse resp;
                    // Un 4xx o 5xx llega como WebException con la respuesta: se devuelve con su cuerpo.
                    try { resp = (System.Net.HttpWebResponse)await wr.GetResponseAsync().ConfigureAwait(false); }
                    catch (System.Net.WebException ex) when (ex.Response is System.Net.HttpWebResponse r) { resp = r; }
                    using (resp)
                    using (var datos = new System.IO.MemoryStream())
                    {
                        using (var entrada = resp.GetResponseStream()) await entrada.CopyToAsync(datos).ConfigureAwait(false);
                        var respuesta = new HttpResponseMessage(resp.StatusCode) { RequestMessage = peticion, Content = new ByteArrayContent(datos.ToArray()) };
                        if (!string.IsNullOrEmpty(resp.ContentType)) respuesta.Content.Headers.TryAddWithoutValidation("Content-Type", resp.ContentType);
                        return respuesta;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    // Abortada por cancelación o por el tiempo de espera del HttpClient.
                    if (ct.IsCancellationRequested) throw new TaskCanceledException(ex.Message, ex);
                    throw new HttpRequestException(ex.Message, ex);
                }
            }
        }
    }
}
