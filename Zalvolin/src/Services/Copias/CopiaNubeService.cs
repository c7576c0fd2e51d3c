/*
 * Links the encryption format to a remote destination and to each business's backup options.
 * Static members read and write those options: the license check, the protected token and derived
 * key, the retention policy and the daily upload mark. Instance methods act on the destination
 * given to the constructor. SubirAsync encrypts a local zip into a temporary file, uploads it,
 * records the time and prunes remote copies. DescargarAsync does the reverse, with ProveedorClave
 * supplying the key on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Zalvolin.Services.Copias;

/// <summary>
/// Copia en la nube sobre un <see cref="IDestinoCopiaNube"/>: subir una copia local
/// (<see cref="SubirAsync"/>: cifrarla → subirla → retención remota), listar, descargar y
/// descifrar, y borrar. El cifrado se hace <b>siempre</b>: sin clave no se sube nada.
/// </summary>
public sealed class CopiaNubeService
{
    private readonly IDestinoCopiaNube _destino;

    public CopiaNubeService(IDestinoCopiaNube destino)
    {
        // A null destination fails at construction, so the instance methods never see one.
        _destino = destino ?? throw new ArgumentNullException(nameof(destino));
    }

    /// <summary>El destino con el que se creó.</summary>
    public IDestinoCopiaNube Destino => _destino;

    /// <summary>La licencia incluye el servicio (puerta de arriba, sin ella no se sube nada).</summary>
    public static bool Contratada
        => Licencias.LicenciaService.PermiteServicio("nube");

    /// <summary>El negocio tiene token de la nube guardado.</summary>
    public static bool TieneToken(Infrastructure.OpcionesCopias? o)
        => !string.IsNullOrEmpty(Infrastructure.SecretoProtegido.Desproteger(o?.nube_token));

    /// <summary>El negocio tiene la clave derivada lista (frase ya fijada).</summary>
    public static bool TieneClave(Infrastructure.OpcionesCopias? o)
        => !string.IsNullOrEmpty(o?.nube_sal)
           && o!.nube_iteraciones > 0
           && !string.IsNullOrEmpty(Infrastructure.SecretoProtegido.Desproteger(o.nube_clave));

    /// <summary>Si la copia en la nube está activa <i>y</i> tiene con qué hacerse (token + clave).</summary>
    public static bool Lista(Infrastructure.OpcionesCopias? o)
        => Contratada && o != null && o.nube_activa && TieneToken(o) && TieneClave(o);

    /// <summary>Guarda el token de la nube en las opciones, protegido.</summary>
    public static void EstablecerToken(Infrastructure.OpcionesCopias o, string token)
        => o.nube_token = string.IsNullOrWhiteSpace(token) ? null : Infrastructure.SecretoProtegido.Proteger(token.Trim());

    /// <summary>
    /// Fija la frase de recuperación: valida (<see cref="CifradoCopias.ValidarFrase"/>), genera
    /// una sal nueva, deriva y guarda la clave derivada <b>ya protegida</b>, y borra de memoria
    /// la clave en claro — el secreto que se acuerde por fuera es la frase, no esto.
    /// </summary>
    public static void EstablecerFrase(Infrastructure.OpcionesCopias o, string frase, int iteraciones = CifradoCopias.IteracionesPorDefecto)
    {
        // Validation happens before anything is written, so a rejected phrase leaves the options
        // untouched.
        var error = CifradoCopias.ValidarFrase(frase);
        if (error != null) throw new ReglaNegocioException(error);

        // Every call creates a new salt. Copies uploaded before a phrase change then no longer
        // match the stored salt, and ProveedorClave asks for the phrase they were made with.
        var sal = CifradoCopias.NuevaSal();
        var clave = CifradoCopias.DerivarClave(frase, sal, iteraciones);
        o.nube_sal = Convert.ToBase64String(sal);
        o.nube_iteraciones = iteraciones;
        // The key is stored as protected base64 text; SubirAsync and ProveedorClave decode it back
        // into 32 bytes.
        o.nube_clave = Infrastructure.SecretoProtegido.Proteger(Convert.ToBase64String(clave));
        CryptographicOperations.ZeroMemory(clave);
    }

    /// <summary>
    /// Destino de la nube de Zalvolin para las opciones: la licencia y el token guardado.
    /// El consumidor dispone.
    /// </summary>
    public static ZalvolinCloudDestino CrearDestino(Infrastructure.OpcionesCopias o)
    {
        // Checked before anything else, so without the license no destination is built.
        if (!Contratada)
            throw new ReglaNegocioException("La licencia no incluye el servicio de copia en la nube.");

        return new ZalvolinCloudDestino(
            Licencias.LicenciaService.Actual?.Id,
            Infrastructure.SecretoProtegido.Desproteger(o?.nube_token));
    }

    /// <summary>
    /// Devuelve la clave de descifrado para <see cref="CifradoCopias.Descifrar(Stream, Stream, Func{byte[], int, byte[]})"/>:
    /// usa la frase si se acaba de pedir; si no, la clave derivada guardada, sólo si la sal y las
    /// iteraciones de la copia coinciden con las del negocio (o sea, es de aquí); si no, hace falta
    /// la frase (<see cref="FraseNecesariaException"/>).
    /// </summary>
    public static Func<byte[], int, byte[]> ProveedorClave(Infrastructure.OpcionesCopias? o, string? frase = null)
        => (sal, iteraciones) =>
        {
            // A phrase given at call time always wins, even when the stored key would match.
            if (!string.IsNullOrEmpty(frase))
                return CifradoCopias.DerivarClave(frase!, sal, iteraciones);

            // The stored key is used only for copies made with this business's current salt and
            // iteration count. Both must match, with the salt compared as base64 text against
            // nube_sal.
            if (TieneClave(o) && o!.nube_iteraciones == iteraciones && Convert.ToBase64String(sal) == o.nube_sal)
                return Convert.FromBase64String(Infrastructure.SecretoProtegido.Desproteger(o.nube_clave!)!);

            // Throwing inside the callback stops Descifrar before any chunk is read, so the caller
            // can ask for the phrase and try again.
            throw new FraseNecesariaException();
        };

    // -------------------------------------------------------------------
    // Subir: a mano o desde la copia diaria automática.
    // -------------------------------------------------------------------

    /// <summary>
    /// Sube una copia <b>ya existente</b> (<c>.zip</c>) a la nube: la cifra a un temporal con la
    /// clave de las opciones, la sube con el nombre del <c>.zip</c> y extensión <c>.cgnube</c>
    /// y anota la marca de la subida en las opciones. Devuelve el nombre de la copia en la nube.
    /// El temporal se borra siempre.
    /// </summary>
    public async Task<string> SubirAsync(string rutaZip, Infrastructure.OpcionesCopias o, IProgress<long>? progreso = null, CancellationToken ct = default)
    {
        // Checked first: without a derived key nothing is encrypted or uploaded.
        if (!TieneClave(o))
            throw new ReglaNegocioException("Falta la frase de recuperación de la copia en la nube (Opciones › Copia en la nube).");
        if (!File.Exists(rutaZip))
            throw new ReglaNegocioException($"No existe la copia «{rutaZip}».");

        // Example: «diaria_x.zip» is uploaded as «diaria_x.cgnube». Keeping the base name matters,
        // because AplicarRetencionAsync classifies remote copies by name.
        var nombre = Path.GetFileNameWithoutExtension(rutaZip) + ".cgnube";
        var sal = Convert.FromBase64String(o!.nube_sal!);
        var clave = Convert.FromBase64String(Infrastructure.SecretoProtegido.Desproteger(o.nube_clave!)!);
        // A random GUID name in the temp folder keeps concurrent uploads from sharing a file.
        var cifrado = Path.Combine(Path.GetTempPath(), "zalvolin_" + Guid.NewGuid().ToString("N") + ".cgnube");
        try
        {
            using (var origen = File.OpenRead(rutaZip))
            using (var destino = File.Create(cifrado))
                CifradoCopias.Cifrar(origen, destino, clave, sal, o.nube_iteraciones);

            // The upload reads the encrypted temporary file, never the plaintext zip.
            await _destino.SubirAsync(nombre, cifrado, progreso, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs after success, failure or cancellation: the key copy is wiped and the temporary
            // file removed. Only an IOException from the delete is swallowed.
            CryptographicOperations.ZeroMemory(clave);
            try { File.Delete(cifrado); }
            catch (IOException) { /* el borrado no arregla nada */ }
        }

        // Set only after a successful upload, in local time to the minute with the invariant
        // pattern that TocaSubir and UltimaParaSubir parse. The change stays on this options
        // object, and saving it is left to the caller.
        o.nube_ultima_subida = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        // Retención de lo subido, tras cada subida, con la política del negocio. Si la rechaza
        // por una regla de negocio, la subida ya está hecha: solo se anota.
        try { await AplicarRetencionAsync(PoliticaDe(o), ct).ConfigureAwait(false); }
        catch (ReglaNegocioException ex) { Helpers.Logger.Escribir("Retención de copias en la nube: " + ex.Message); }

        return nombre;
    }

    /// <summary>Lo que hay ya en la nube (lo mismo que ofrece el diálogo de restaurar).</summary>
    public Task<IReadOnlyList<CopiaRemota>> ListarAsync(CancellationToken ct = default)
        => _destino.ListarAsync(ct);

    /// <summary>
    /// <b>Restaurar una copia que ya está en la nube:</b> la descarga cifrada a un temporal,
    /// <b>la descifra</b> y deja el <c>.zip</c> en <paramref name="rutaZipDestino"/>, listo para
    /// la restauración de siempre. Si falla el descifrado, no deja un <c>.zip</c> a medias;
    /// el temporal cifrado se borra siempre.
    /// </summary>
    public async Task DescargarAsync(string nombre, string rutaZipDestino, Func<byte[], int, byte[]> obtenerClave, IProgress<long>? progreso = null, CancellationToken ct = default)
    {
        var cifrado = Path.Combine(Path.GetTempPath(), "zalvolin_" + Guid.NewGuid().ToString("N") + ".cgnube");
        try
        {
            // The download is completed and its file closed before decryption starts. If the
            // download fails, no zip has been created yet.
            using (var destino = File.Create(cifrado))
                await _destino.DescargarAsync(nombre, destino, progreso, ct).ConfigureAwait(false);

            try
            {
                using var origen = File.OpenRead(cifrado);
                using var salida = File.Create(rutaZipDestino);
                // The key callback can throw FraseNecesariaException here; it is handled by the
                // same cleanup below.
                CifradoCopias.Descifrar(origen, salida, obtenerClave);
            }
            catch
            {
                // Mejor ningún .zip que uno a medias.
                try { File.Delete(rutaZipDestino); } catch (IOException) { }
                // The original exception is rethrown unchanged after the cleanup attempt.
                throw;
            }
        }
        finally
        {
            try { File.Delete(cifrado); }
            catch (IOException) { /* el borrado no arregla nada */ }
        }
    }

    /// <summary>Borra una copia que ya esté en la nube.</summary>
    public Task BorrarAsync(string nombre, CancellationToken ct = default)
        => _destino.BorrarAsync(nombre, ct);

    /// <summary>
    /// Aplica la retención a lo <b>subido</b> a la nube: entran solo las copias cuyo tipo (según
    /// su nombre) cuenta para la retención; se borran las que la política descarta y se devuelven
    /// sus nombres.
    /// </summary>
    public async Task<List<string>> AplicarRetencionAsync(PoliticaRetencion politica, CancellationToken ct = default)
    {
        // The policy sees the whole remote listing filtered by type, not only the copies uploaded
        // by this run.
        var listado = await _destino.ListarAsync(ct).ConfigureAwait(false);
        // Copies whose type, as taken from the file name, does not count for retention are never
        // candidates for deletion.
        var propias = listado.Where(c => NombreCopia.EntraEnRetencion(NombreCopia.Tipo(c.Nombre)));
        var aBorrar = RetencionCopias.ABorrar(propias, c => c.Fecha, politica);

        var borradas = new List<string>();
        foreach (var copia in aBorrar)
        {
            // Deletes one copy at a time. If a delete fails, the copies already deleted stay
            // deleted and the exception reaches the caller without the list.
            await _destino.BorrarAsync(copia.Nombre, ct).ConfigureAwait(false);
            borradas.Add(copia.Nombre);
        }
        return borradas;
    }

    /// <summary>La retención que aplica un negocio según sus opciones de copias.</summary>
    public static PoliticaRetencion PoliticaDe(Infrastructure.OpcionesCopias? o)
        => new(o?.nube_conservar_diarias ?? 7, o?.nube_conservar_semanales ?? 4, o?.nube_conservar_mensuales ?? 6);

    /// <summary>
    /// <c>true</c> si aún no se ha subido hoy (<c>nube_ultima_subida</c> vacía, ilegible o de un
    /// día anterior). Que la nube esté lista lo comprueba aparte <see cref="Lista"/>.
    /// </summary>
    public static bool TocaSubir(Infrastructure.OpcionesCopias? o, DateTime ahora)
    {
        // Compares calendar dates only. A mark from yesterday at 23:59 with now at 00:10 gives
        // true, and a mark from earlier today gives false. A null, empty or differently formatted
        // mark fails to parse and also gives true.
        return !DateTime.TryParseExact(o?.nube_ultima_subida, "yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var ultima) || ultima.Date < ahora.Date;
    }

    /// <summary>La copia está cifrada con una frase que no es la del negocio: hay que pedírsela al usuario.</summary>
    public sealed class FraseNecesariaException : ReglaNegocioException
    {
        /// <summary>
        /// Carries no data. A caller that catches it can ask the user for the phrase and pass it to
        /// ProveedorClave.
        /// </summary>
        public FraseNecesariaException()
            : base("Esta copia se cifró con otra frase de recuperación (o en otro equipo). Escriba la frase para descifrarla.") { }
    }
}
