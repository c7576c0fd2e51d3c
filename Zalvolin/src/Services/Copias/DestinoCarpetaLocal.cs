/*
 * Stores copies as files in one folder, local or on a network share, with the same operations as
 * the cloud destination. An upload writes to a temporary name and then moves it over the final
 * name, so a copy under a valid name is never half-written. Listing, download and delete all
 * resolve names through Ruta inside the folder fixed at construction.
 */
using System.IO;

namespace Zalvolin.Services.Copias;

/// <summary>
/// Copia en una carpeta accesible desde la red del local: la unidad compartida (UNC) de un NAS, el propio
/// servidor de la escuela o cualquier otra ruta.
/// </summary>
public sealed class DestinoCarpetaLocal : IDestinoCopiaNube
{
    private readonly string _carpeta;

    /// <summary>
    /// El nombre es la ruta porque es lo que la escuela reconoce en su red.
    /// </summary>
    public string Nombre => "Carpeta " + _carpeta;

    public DestinoCarpetaLocal(string carpeta)
    {
        if (string.IsNullOrWhiteSpace(carpeta))
            throw new ArgumentException("Carpeta vacía.", nameof(carpeta));
        // A relative path is resolved against the current directory at construction time and does
        // not change after that.
        _carpeta = Path.GetFullPath(carpeta);
    }

    public async Task SubirAsync(string nombreRemoto, string rutaLocal, IProgress<long>? progreso = null,
        CancellationToken ct = default)
    {
        NombresCopiaNube.Exigir(nombreRemoto);
        // The folder is created on the first upload; the call does nothing if it already exists.
        Directory.CreateDirectory(_carpeta);
        var destino = Ruta(nombreRemoto);
        // The temporary name ends in .subiendo and so fails EsValido, which keeps ListarAsync from
        // ever showing an unfinished copy.
        var temporal = destino + ".subiendo";
        using (var origen = File.OpenRead(rutaLocal))
        using (var salida = File.Create(temporal))
            await Copiar(origen, salida, progreso, ct).ConfigureAwait(false);
        // The move runs only after both streams are closed, and it replaces an existing copy of
        // the same name.
        File.Move(temporal, destino, overwrite: true);
    }

    /// <summary>
    /// A missing folder lists as empty instead of failing. The date in the name comes first, then
    /// the file's local last-write time.
    /// </summary>
    public Task<IReadOnlyList<CopiaRemota>> ListarAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<CopiaRemota>>(Directory.Exists(_carpeta)
            ? new DirectoryInfo(_carpeta).GetFiles($"*{NombresCopiaNube.Extension}")
                .Where(f => NombresCopiaNube.EsValido(f.Name))
                .Select(f => new CopiaRemota
                {
                    Nombre = f.Name,
                    Tamano = f.Length,
                    Fecha = NombreCopia.Fecha(f.Name) ?? f.LastWriteTime,
                })
                .OrderByDescending(c => c.Fecha)
                .ToList()
            : new List<CopiaRemota>());

    public async Task DescargarAsync(string nombreRemoto, Stream destino, IProgress<long>? progreso = null,
        CancellationToken ct = default)
    {
        NombresCopiaNube.Exigir(nombreRemoto);
        var origenPath = Ruta(nombreRemoto);
        // The existence check comes first so that a missing copy gives a message naming it instead
        // of a file-system error.
        if (!File.Exists(origenPath))
            throw new ReglaNegocioException($"La copia «{nombreRemoto}» no existe en el destino.");
        using var origen = File.OpenRead(origenPath);
        await Copiar(origen, destino, progreso, ct).ConfigureAwait(false);
    }

    public Task BorrarAsync(string nombreRemoto, CancellationToken ct = default)
    {
        NombresCopiaNube.Exigir(nombreRemoto);
        // Deleting a copy that is not there does nothing, since File.Delete does not throw for a
        // missing file.
        File.Delete(Ruta(nombreRemoto));
        return Task.CompletedTask;
    }

    private string Ruta(string nombre) => Path.Combine(_carpeta, nombre);

    /// <summary>
    /// Reports the running total of bytes copied after each block and closes neither stream.
    /// </summary>
    private static async Task Copiar(Stream origen, Stream destino, IProgress<long>? progreso, CancellationToken ct)
    {
        var buffer = new byte[81_920];
        long total = 0;
        int leidos;
        while ((leidos = await origen.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await destino.WriteAsync(buffer, 0, leidos, ct).ConfigureAwait(false);
            total += leidos;
            progreso?.Report(total);
        }
    }
}
