/*
 * Reads and validates the general options held in a ConfiguracionApp. Currency and default VAT
 * fall back to «€» and 21 when they are absent or out of range, and amounts are formatted in
 * Spanish style. AplicarGenerales first checks the advanced-options permission, then runs all
 * three validators, then writes currency, VAT and database path into the in-memory configuration.
 * Each validator returns null when the value is acceptable and a message otherwise, so they chain
 * with ?? and the first failure is thrown as a ReglaNegocioException. Nothing here writes to disk;
 * the caller saves the configuration afterwards.
 */
using System;
using System.IO;
using System.Globalization;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services;

/// <summary>
/// Negocio de las Opciones Generales: moneda y IVA por defecto del negocio (con €/21 si no hay
/// nada guardado) y ubicación de la base de datos.
/// </summary>
public static class OpcionesService
{
    // Fallback por defecto si no hay nada guardado.
    public const string MonedaPorDefecto = "€";
    public static readonly decimal IvaPorDefectoInicial = 21m;

    /// <summary>Moneda del negocio; nunca vacía (si no está guardada, «€»).</summary>
    public static string Moneda(ConfiguracionApp cfg)
    {
        // A null configuration at any level, or a blank stored currency, falls through to the
        // default. A stored value such as " € " comes back trimmed.
        if (!string.IsNullOrWhiteSpace(cfg?.config?.moneda))
            return cfg!.config!.moneda!.Trim();
        return MonedaPorDefecto;
    }

    /// <summary>Tipo de IVA por defecto del negocio; 21,00 si no está guardado o fuera de rango.</summary>
    public static decimal IvaPorDefecto(ConfiguracionApp cfg)
    {
        // The range check is inclusive, so 0 and 100 are both kept. A stored -5 or 150 yields 21,
        // and so does a missing config section.
        if (cfg?.config != null && cfg.config.tipo_iva_defecto >= 0m && cfg.config.tipo_iva_defecto <= 100m)
            return cfg.config.tipo_iva_defecto;
        return IvaPorDefectoInicial;
    }

    // ── Sobrecargas cómodas (sin parámetro) ─────────────────────

    public static decimal IvaPorDefecto() => IvaPorDefecto(ConfigManager.Cargar());
    public static string Moneda() => Moneda(ConfigManager.Cargar());

    /// <summary>Importe con miles y 2 decimales, seguido de la moneda (solo presentación).</summary>
    public static string Formatear(decimal importe, string moneda)
        => importe.ToString("N2", new CultureInfo("es-ES")) + " " + (string.IsNullOrWhiteSpace(moneda) ? MonedaPorDefecto : moneda.Trim());

    // ── Validaciones (null = válido) ────────────────────────────

    public static string? ValidarMoneda(string moneda)
    {
        // Trimming first means blank input counts as empty, and the length limit applies only to
        // the visible text: " USD " passes with length 3.
        moneda = moneda?.Trim();
        if (string.IsNullOrEmpty(moneda)) return "Indique la moneda (por ejemplo €).";
        if (moneda.Length > 5) return "La moneda admite como máximo 5 caracteres.";
        return null;
    }

    /// <summary>
    /// Uses the same inclusive bounds as IvaPorDefecto, so anything IvaPorDefecto would keep also
    /// passes here.
    /// </summary>
    public static string? ValidarIva(decimal iva)
        => iva < 0m || iva > 100m ? "El tipo de IVA debe estar entre 0 y 100." : null;

    /// <summary>Comprueba que una ruta sea válida y se pueda escribir en ella.
    /// Devuelve null si está bien o el motivo. No guarda nada.</summary>
    public static string? ValidarRutaBd(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return null;            // vacía = por defecto
        string resuelta;
        // The path is resolved by Db.ResolverRuta before testing. Only these three path-format
        // exceptions become a message; any other exception propagates to the caller.
        try { resuelta = Db.ResolverRuta(ruta); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return "La ruta no es válida: " + ex.Message; }
        var carpeta = Path.GetDirectoryName(resuelta)!;
        try
        {
            // Creates the folder if needed, then writes and deletes an empty probe file, because
            // an existing folder can still refuse writes. IO and access errors become the returned
            // reason.
            Directory.CreateDirectory(carpeta);
            // Sonda con nombre único, para que dos comprobaciones a la vez sobre la misma carpeta
            // no choquen con el fichero de la otra.
            var sonda = Path.Combine(carpeta, ".cg_escritura_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(sonda, "");
            File.Delete(sonda);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return $"No se puede escribir en la carpeta «{carpeta}»: {ex.Message}"; }
        return null;
    }

    /// <summary>
    /// Aplica los campos generales sobre la configuración en memoria (sin guardar a disco).
    /// Devuelve true si la ruta de la base de datos CAMBIÓ (la vista informará de que hay que reiniciar).
    /// </summary>
    public static bool AplicarGenerales(ConfiguracionApp cfg, string moneda, decimal iva, string? rutaBd)
    {
        // The permission check comes before validation, so a user without rights gets the
        // permission message even for invalid input.
        PermisosService.Exigir("opciones.avanzadas");
        // The chain stops at the first failing validator, so currency errors are reported before
        // VAT errors, and VAT errors before path errors.
        var error = ValidarMoneda(moneda) ?? ValidarIva(iva) ?? ValidarRutaBd(rutaBd);
        if (error != null) throw new ReglaNegocioException(error);

        // Both paths are trimmed and null is taken as empty, so null and blank compare equal and
        // do not count as a change.
        var antes = (cfg.config!.rutaBD ?? "").Trim();
        var ahora = (rutaBd ?? "").Trim();
        cfg.config.moneda = moneda.Trim();
        cfg.config.tipo_iva_defecto = iva;
        // A blank path is stored as null, which means the default location.
        cfg.config.rutaBD = string.IsNullOrEmpty(ahora) ? null : ahora;
        // The comparison ignores case: changing C:\Datos\cg.db to c:\datos\CG.db returns false and
        // no restart is signalled.
        return !string.Equals(antes, ahora, StringComparison.OrdinalIgnoreCase);
    }
}
