/*
 * Defines data-only result types for local backups: a listed backup with its file, date, size,
 * kind and state, the outcome of creating a backup, and the outcome of verifying one. Whoever
 * builds them fills in every value.
 */
using System.IO;
using System.IO.Compression;
using Zalvolin.Infrastructure;
using Zalvolin.Services.Copias;
using Zalvolin.Helpers;

namespace Zalvolin.Services;

/// <summary>Una copia de seguridad local: dónde está, cuándo se hizo, cuánto ocupa, de qué tipo es y en qué estado.</summary>
public sealed class CopiaLocal
{
    /// <summary>
    /// Full path of the backup file; Nombre is derived from it.
    /// </summary>
    public string Ruta { get; set; }
    /// <summary>
    /// Recomputed from Ruta on every read, so it follows any later change to the path.
    /// </summary>
    public string Nombre => Path.GetFileName(Ruta);
    public DateTime Fecha { get; set; }
    public long Tamano { get; set; }
    /// <summary>Qué clase de copia es.</summary>
    public TipoCopia Tipo { get; set; }
    /// <summary>Estado de la copia.</summary>
    public EstadoCopia Estado { get; set; }
    /// <summary>El dictamen en castellano, listo para el operador, si lo hay.</summary>
    public string? Detalle { get; set; }
}

/// <summary>Lo que devuelve <see cref="BackupService.Crear"/>: la ruta guardada, si se verificó y un aviso opcional.</summary>
public sealed class ResultadoCopia
{
    /// <summary>Ruta de la copia guardada.</summary>
    public string Ruta { get; set; }
    /// <summary>True si la copia se comprobó tras guardarla.</summary>
    public bool Verificada { get; set; }
    /// <summary>
    /// Optional note that accompanies the result; null when there is nothing to add.
    /// </summary>
    public string? Aviso { get; set; }
}

/// <summary>
/// Lo que devuelve la comprobación de una copia: si es correcta y qué dictamina en castellano llano.
/// </summary>
public sealed class ResultadoVerificacion
{
    /// <summary>True si la copia es correcta.</summary>
    public bool Correcta { get; set; }
    /// <summary>En castellano llano, listo para pintarlo.</summary>
    public string? Mensaje { get; set; }
}
