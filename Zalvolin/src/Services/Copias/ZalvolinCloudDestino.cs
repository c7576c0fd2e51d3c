/*
 * Sends database copies to a cloud service over HTTP and lists, downloads and deletes them there.
 * An upload hashes the whole file and posts its name, size, hash and chunk size to the iniciar
 * action. The reply gives an upload id, the chunk size to use and the chunks the server already
 * holds, so an interrupted upload resumes by skipping those. Each remaining chunk is posted with
 * its own SHA-256 header, and then completar closes the upload. Requests get their address from
 * Url and go through Enviar from a factory. All of them share one HttpClient whose default headers
 * carry the token and the licence.
 */
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvolin.Services.Copias;

/// <summary>
/// Destino de copia en la nube de Zalvolin.
///
/// Va siempre por HTTPS y se autentica con el token del servicio. La identidad de la licencia se manda
/// además en <c>X-Zalvolin-Licencia</c>.
/// </summary>
public sealed partial class ZalvolinCloudDestino : IDestinoCopiaNube, IDisposable
{
    /// <summary>Tamaño del trozo por defecto (4 MiB).</summary>
    public const int TamanoTrozoPorDefecto = 4_194_304;
    private const int Reintentos = 3;

    public string Nombre => "Zalvolin Cloud";

    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly int _tamanoTrozo;
    private readonly Func<int, TimeSpan> _espera;

    /// <summary>
    /// <paramref name="manejador"/> y <paramref name="espera"/> permiten sustituir el transporte HTTP y la
    /// espera entre reintentos.
    /// </summary>
    public ZalvolinCloudDestino(string licenciaId, string token, HttpMessageHandler? manejador = null,
        string? urlBase = null, int tamanoTrozo = TamanoTrozoPorDefecto, Func<int, TimeSpan>? espera = null)
    {
        // Both checks run before any HttpClient is created, so a missing licence or token fails
        // with a message the user can act on.
        if (string.IsNullOrWhiteSpace(licenciaId))
            throw new ReglaNegocioException("La copia en la nube necesita una licencia instalada.");
        if (string.IsNullOrWhiteSpace(token))
            throw new ReglaNegocioException(
                "Falta el token del servicio de copia en la nube (Opciones › Copia en la nube).");

        // Url replaces only the query of this address, so its path is kept for every action. The
        // HTTPS rule is skipped when a handler is passed in, which lets a substitute transport use
        // any scheme.
        _base = new Uri(urlBase ?? "https://zalvolin.example/api/copias/");
        if (_base.Scheme != Uri.UriSchemeHttps && manejador is null)
            throw new ReglaNegocioException("La dirección del servicio de copias debe ser HTTPS.");
        _tamanoTrozo = tamanoTrozo;
        // The default wait for index i is 2^i seconds: 0 gives 1 second, 1 gives 2 and 2 gives 4.
        _espera = espera ?? (i => TimeSpan.FromSeconds(Math.Pow(2, i)));

        // A supplied handler is not disposed with the client, so the caller keeps owning it;
        // Dispose releases only the client.
        _http = manejador is null ? new HttpClient() : new HttpClient(manejador, disposeHandler: false);
        _http.Timeout = TimeSpan.FromMinutes(5);
        // Token and licence are trimmed so stray spaces in the options do not break
        // authentication. They are set once here and go with every request.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        _http.DefaultRequestHeaders.Add("X-Zalvolin-Licencia", licenciaId.Trim());
        // A missing assembly version is sent as 0 in the user agent.
        var version = typeof(ZalvolinCloudDestino).Assembly.GetName().Version?.ToString() ?? "0";
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Zalvolin", version));
    }

    public void Dispose() => _http.Dispose();

    public async Task SubirAsync(string nombreRemoto, string rutaLocal, IProgress<long>? progreso = null,
        CancellationToken ct = default)
    {
        // The name is checked before any hashing or network call, because it ends up in query
        // strings.
        NombresCopiaNube.Exigir(nombreRemoto);
        // The size and the whole-file hash sent to iniciar describe the file as it is now, so the
        // file must not change during the upload.
        var tamano = new FileInfo(rutaLocal).Length;
        var sha = await Sha256Hex(rutaLocal, ct).ConfigureAwait(false);

        var json = new { nombre = nombreRemoto, tamano, sha256 = sha, trozo = _tamanoTrozo };

        var inicio = await EnviarJson<RespuestaInicio>(HttpMethod.Post,
            Url("iniciar"), json, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(inicio?.Subida))
            throw new ReglaNegocioException("El servicio de copias no ha devuelto un identificador de subida.");

        // The server may set its own chunk size, and zero or a missing value falls back to the
        // size asked for. Indices in recibidos refer to chunks of the resulting size.
        var trozo = inicio.Trozo > 0 ? inicio.Trozo : _tamanoTrozo;
        var recibidos = new HashSet<int>(inicio.Recibidos ?? new List<int>());
        // Ceiling division: a 10,485,760-byte file with 4,194,304-byte chunks gives (10,485,760 +
        // 4,194,303) / 4,194,304 = 3 chunks, and the last one holds 2,097,152 bytes. An empty file
        // still counts as one chunk, sent with no bytes.
        var totalTrozos = (int)Math.Max(1, (tamano + trozo - 1) / trozo);
        // One buffer is reused for every chunk; each request is sent and awaited before the next
        // read overwrites it.
        var buffer = new byte[trozo];
        long enviados = 0;

        using (var archivo = new FileStream(rutaLocal, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            for (var i = 0; i < totalTrozos; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Long multiplication keeps offsets past 2 GiB from overflowing int.
                var desplazamiento = (long)i * trozo;
                var obtener = (int)Math.Min(trozo, tamano - desplazamiento);

                // El servidor ya lo tiene (una subida anterior se interrumpió): no se vuelve a enviar.
                if (recibidos.Contains(i))
                {
                    // Skipped chunks still count toward progress, so the reported total ends at
                    // the file size whether or not the upload resumed.
                    enviados += obtener;
                    progreso?.Report(enviados);
                    continue;
                }

                // Seeking is needed because skipped chunks leave the stream position behind the
                // next chunk to read.
                archivo.Position = desplazamiento;
                var leidos = 0;
                // ReadAsync may return fewer bytes than asked, so the loop runs until the chunk is
                // full. A zero read means the file ended early, and the chunk is then sent short.
                while (leidos < obtener)
                {
                    var n = await archivo.ReadAsync(buffer, leidos, obtener - leidos, ct).ConfigureAwait(false);
                    if (n == 0) break;
                    leidos += n;
                }
                // The chunk hash covers only the bytes actually read, not the stale tail of the
                // buffer.
                var shaTrozo = Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0, leidos))).ToLowerInvariant();
                // A for variable is shared across iterations, so the lambda captures this copy of
                // the index.
                var indice = i;

                // The factory builds a new request each time it runs, because an
                // HttpRequestMessage can be sent only once.
                await Enviar(() =>
                {
                    var url = Url("trozo",
                        ("subida", inicio.Subida!), ("indice", indice.ToString(CultureInfo.InvariantCulture)));
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new ByteArrayContent(buffer, 0, leidos),
                    };
                    req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    req.Headers.Add("X-Contenido-Sha256", shaTrozo);
                    return req;
                }, ct).ConfigureAwait(false);

                // This counts the bytes read, not the planned size, so a short final read is
                // reported as it was sent.
                enviados += leidos;
                progreso?.Report(enviados);
            }
        }

        // Completing sends an empty JSON object. The reply is parsed into CopiaJson and then
        // discarded.
        await EnviarJson<CopiaJson>(HttpMethod.Post,
            Url("completar", ("subida", inicio.Subida!)),
            new { }, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CopiaRemota>> ListarAsync(CancellationToken ct = default)
    {
        // Entries whose names fail EsValido are dropped, so every name returned can later pass
        // Exigir in a download or delete.
        var res = await EnviarJson<RespuestaLista>(HttpMethod.Get,
            Url("listar"), null, ct).ConfigureAwait(false);
        // A null list gives an empty result. The date in the name wins, and only a name without
        // one uses the server date through ToLocalTime, which treats a value with no offset as
        // UTC.
        return (res?.Copias ?? new List<CopiaJson>())
            .Where(c => NombresCopiaNube.EsValido(c.Nombre))
            .Select(c => new CopiaRemota
            {
                Nombre = c.Nombre,
                Tamano = c.Tamano,
                Fecha = NombreCopia.Fecha(c.Nombre) ?? c.Fecha.ToLocalTime(),
            })
            .OrderByDescending(c => c.Fecha)
            .ToList();
    }

    public async Task DescargarAsync(string nombreRemoto, Stream destino, IProgress<long>? progreso = null,
        CancellationToken ct = default)
    {
        NombresCopiaNube.Exigir(nombreRemoto);
        // ResponseHeadersRead lets the body be copied as it arrives instead of being buffered
        // whole in memory.
        using var resp = await Enviar(() =>
            new HttpRequestMessage(HttpMethod.Get,
                Url("descargar", ("nombre", nombreRemoto))),
            ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        using var origen = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The loop reports the running total of bytes written, not the size of each block, and it
        // leaves the caller's stream open.
        var buffer = new byte[81_920];
        long total = 0;
        int n;
        while ((n = await origen.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await destino.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
            total += n;
            progreso?.Report(total);
        }
    }

    public async Task BorrarAsync(string nombreRemoto, CancellationToken ct = default)
    {
        NombresCopiaNube.Exigir(nombreRemoto);
        // The response body is never read; it is only disposed.
        using var resp = await Enviar(() =>
            new HttpRequestMessage(HttpMethod.Post,
                Url("borrar", ("nombre", nombreRemoto))),
            ct).ConfigureAwait(false);
    }

    private Uri Url(string accion, params (string Nombre, string Valor)[] parametros)
    {
        // Only the action and the values are escaped, because parameter names are fixed literals.
        // Url("trozo", ("subida", "a b"), ("indice", "2")) gives
        // ?accion=trozo&subida=a%20b&indice=2 on the base path.
        var q = new StringBuilder("?accion=").Append(Uri.EscapeDataString(accion));
        foreach (var (nombre, valor) in parametros) q.Append('&').Append(nombre).Append('=').Append(Uri.EscapeDataString(valor));
        return new Uri(_base, q.ToString());
    }

    private async Task<T?> EnviarJson<T>(HttpMethod metodo, Uri url, object? cuerpo,
        CancellationToken ct) where T : class
    {
        // Each call of the factory rebuilds the request from the same url and body. The body is
        // serialized with default options, so property names stay as written in the anonymous
        // object.
        using var resp = await Enviar(() =>
        {
            var req = new HttpRequestMessage(metodo, url);
            if (cuerpo is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(cuerpo), Encoding.UTF8,
                    "application/json");
            return req;
        }, ct).ConfigureAwait(false);

        var texto = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty reply body yields null instead of an error, so callers must handle null.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(texto, Json);
        }
        catch (JsonException)
        {
            // Malformed JSON becomes a business error with a readable message.
            throw new ReglaNegocioException("El servicio de copias ha devuelto una respuesta no válida.");
        }
    }

    /// <summary>
    /// Envía la petición que construye <paramref name="crear"/> (una nueva en cada intento) y devuelve
    /// la respuesta correcta, que dispone quien llama. Los fallos de red, los tiempos agotados y los
    /// errores pasajeros del servidor (408, 429, 5xx) se reintentan hasta <see cref="Reintentos"/>
    /// veces con la espera de <c>_espera</c>; el resto de errores se devuelven en seguida como
    /// <see cref="ReglaNegocioException"/> con el mensaje de <see cref="MensajeError"/>.
    /// </summary>
    private async Task<HttpResponseMessage> Enviar(Func<HttpRequestMessage> crear, CancellationToken ct,
        HttpCompletionOption completar = HttpCompletionOption.ResponseContentRead)
    {
        for (var intento = 0; ; intento++)
        {
            ct.ThrowIfCancellationRequested();
            string fallo;
            HttpResponseMessage? resp = null;
            try
            {
                resp = await _http.SendAsync(crear(), completar, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode) return resp;

                var estado = (int)resp.StatusCode;
                fallo = await LeerError(resp, ct).ConfigureAwait(false) ?? MensajeError(estado, null, null);
                resp.Dispose();
                // Token, contrato, cuota, nombre…: repetir la petición no lo arregla.
                if (estado != 408 && estado != 429 && estado < 500) throw new ReglaNegocioException(fallo);
            }
            // A timeout of the HttpClient arrives as TaskCanceledException without the caller's
            // token being cancelled; a real cancellation propagates unchanged.
            catch (Exception ex) when (ex is HttpRequestException or IOException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                resp?.Dispose();
                fallo = "No se ha podido conectar con el servicio de copias en la nube: " + ex.GetBaseException().Message;
            }

            if (intento >= Reintentos) throw new ReglaNegocioException(fallo);
            await Task.Delay(_espera(intento), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Lee el código y el mensaje de error que devuelve el servidor.</summary>
    private static async Task<string?> LeerError(HttpResponseMessage resp, CancellationToken ct)
    {
        // Parse and read errors are swallowed so that a message can still be built from the HTTP
        // status alone.
        ErrorJson? err = null;
        try
        {
            err = JsonSerializer.Deserialize<ErrorJson>(
                await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false), Json);
        }
        catch (JsonException) { }
        catch (HttpRequestException) { }
        return MensajeError((int)resp.StatusCode, err?.Error, err?.Mensaje);
    }

    /// <summary>
    /// El mensaje que ve el usuario cuando el servicio de la nube devuelve un error: según el código que
    /// manda el servidor o, si no lo reconoce, según el estado HTTP.
    /// </summary>
    public static string MensajeError(int estado, string? codigo, string? mensajeServidor)
    {
        // The server's code takes precedence over the HTTP status. Status 403 with code
        // cuota_superada gives the quota message, while 403 with an unknown code gives the
        // not-contracted message.
        var mensaje = codigo switch
        {
            "no_autenticado" => "El token del servicio de copia en la nube no es válido. "
                + "Revíselo en Opciones › Copia en la nube.",
            "servicio_no_contratado" => "El servicio de copia en la nube no está contratado o ha caducado "
                + "para esta licencia.",
            "cuota_superada" => "Se ha superado el espacio contratado en la nube. "
                + "Reduzca las copias que se conservan o amplíe el servicio.",
            "no_existe" => "La copia pedida no existe en la nube.",
            "hash_no_coincide" => "La copia ha llegado dañada al servidor. Vuelva a intentarlo.",
            "subida_caducada" => "La subida ha caducado en el servidor. Vuelva a intentarlo.",
            _ => estado switch
            {
                401 => "El token del servicio de copia en la nube no es válido.",
                403 => "El servicio de copia en la nube no está contratado para esta licencia.",
                404 => "No se encuentra el servicio o la copia en la nube.",
                _ => $"El servicio de copias en la nube ha respondido con un error ({estado}).",
            },
        };
        // Server text is trimmed and added in brackets; blank server text adds nothing.
        return string.IsNullOrWhiteSpace(mensajeServidor) ? mensaje : mensaje + " (" + mensajeServidor.Trim() + ")";
    }

    private static async Task<string> Sha256Hex(string ruta, CancellationToken ct)
    {
        using var f = File.OpenRead(ruta);
        // This is the whole file as lowercase hex, the same form as the per-chunk hashes.
        return Convert.ToHexString(await SHA256.HashDataAsync(f, ct).ConfigureAwait(false)).ToLowerInvariant();
    }

    /// <summary>
    /// Used for replies and error bodies, matching property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed class RespuestaInicio
    {
        /// <summary>
        /// A null or empty upload id stops the upload before any chunk is sent.
        /// </summary>
        [JsonPropertyName("subida")] public string? Subida { get; set; }
        /// <summary>
        /// This is zero when absent, and SubirAsync then keeps its own chunk size.
        /// </summary>
        [JsonPropertyName("trozo")] public int Trozo { get; set; }
        /// <summary>
        /// Zero-based indices of the chunks the server already holds; null is treated as none.
        /// </summary>
        [JsonPropertyName("recibidos")] public List<int>? Recibidos { get; set; }
    }

    private sealed class RespuestaLista
    {
        [JsonPropertyName("copias")] public List<CopiaJson>? Copias { get; set; }
    }

    private sealed class CopiaJson
    {
        [JsonPropertyName("nombre")] public string Nombre { get; set; }
        [JsonPropertyName("tamano")] public long Tamano { get; set; }
        [JsonPropertyName("fecha")] public DateTime Fecha { get; set; }
    }

    private sealed class ErrorJson
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("mensaje")] public string? Mensaje { get; set; }
    }

}
