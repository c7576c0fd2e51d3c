/*
 * Defines the contract every backup destination meets, the record a listing returns, and the name
 * rule each destination applies before a name reaches a path or URL. A name must pass Exigir
 * before an upload, download or delete, and listings keep only names that pass EsValido. So
 * anything a listing returns can be passed back to the other operations.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Zalvolin.Services.Copias;

/// <summary>
/// Un destino remoto (nube) en el que se guardan copias de la base de datos: la nube de Zalvolin
/// o una carpeta de red.
///
/// Las operaciones se hacen en streaming para no cargar en memoria archivos grandes.
/// </summary>
public interface IDestinoCopiaNube
{
    /// <summary>Nombre para mostrar en la configuración.</summary>
    string Nombre { get; }

    /// <summary>Sube un archivo local al destino con el nombre indicado.</summary>
    Task SubirAsync(string nombreRemoto, string rutaLocal, IProgress<long>? progreso = null,
        CancellationToken ct = default);

    /// <summary>
    /// Lista las copias que hay en el destino, más recientes primero. Las copias se reconocen por su nombre
    /// (<see cref="NombresCopiaNube.EsValido"/>); el resto de archivos de la carpeta no se tocan.
    /// </summary>
    Task<IReadOnlyList<CopiaRemota>> ListarAsync(CancellationToken ct = default);

    /// <summary>Descarga una copia del destino a <paramref name="destino"/>.</summary>
    Task DescargarAsync(string nombreRemoto, Stream destino, IProgress<long>? progreso = null,
        CancellationToken ct = default);

    /// <summary>Borra una copia del destino. Es definitivo: no hay reciclaje.</summary>
    Task BorrarAsync(string nombreRemoto, CancellationToken ct = default);
}

/// <summary>Una copia guardada en el destino.</summary>
public sealed class CopiaRemota
{
    /// <summary>Nombre asignado por el destino: por ejemplo zalvolin_20250217_103000_auto.cgnube</summary>
    public string Nombre { get; set; }

    /// <summary>Tamaño en bytes.</summary>
    public long Tamano { get; set; }

    /// <summary>
    /// Fecha de la copia: la que lleva el nombre y, si el nombre no la trae, la fecha del archivo en el
    /// destino.
    /// </summary>
    public DateTime Fecha { get; set; }
}

/// <summary>
/// Nombres de las copias en la nube.
///
/// Se conservan los mismos nombres que usa la copia local (<see cref="NombreCopia"/>) para que el destino
/// remoto se entienda igual: zalvolin_20250217_103000_auto.cgnube, etc.
/// </summary>
public static class NombresCopiaNube
{
    /// <summary>Extensión de las copias de la nube.</summary>
    public const string Extension = ".cgnube";

    /// <summary>Nombres seguros: letras, cifras, guion bajo, punto y guion; hasta 100 caracteres.</summary>
    private static readonly Regex Valido = new(@"^[A-Za-z0-9][A-Za-z0-9_.-]{0,99}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A valid name starts with a letter or digit and uses only letters, digits, underscore, dot
    /// and hyphen. It is 1 to 100 characters long, has no double dot and ends in .cgnube in any
    /// case. zalvolin_x_auto.cgnube passes, ../a.cgnube fails on its first character, a..cgnube
    /// fails the double-dot test, and null is rejected.
    /// </summary>
    public static bool EsValido(string? nombre) => nombre is not null && Valido.IsMatch(nombre)
        && !nombre.Contains("..") && nombre.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Comprueba que el nombre sea válido antes de usarlo en una ruta o URL (evita recorridos de ruta).
    /// </summary>
    public static void Exigir(string nombre)
    {
        // Throws ArgumentException for any name EsValido rejects, so callers fail before touching
        // the file system or the network.
        if (!EsValido(nombre))
            throw new ArgumentException($"Nombre de copia remota no válido: «{nombre}».", nameof(nombre));
    }
}
