/*
 * Links Zalvolin with the separate VB6 migration program (ZalvolinMigrador.exe). The app finds the
 * executable, checks the «importar» licence module, starts it with --asistente --resultado FILE and,
 * after it exits, reads that file to learn where the new database is and whether its totals match.
 * The migrator writes the same file through Escribir, so both programs share ResultadoMigracionVb6
 * and its JSON form. UsarBaseDatos points the saved configuration at the imported database.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;

namespace Zalvolin.Services;

/// <summary>
/// Lo que el migrador deja en el archivo de resultado al terminar una migración.
/// </summary>
public sealed class ResultadoMigracionVb6
{
    /// <summary>Ruta completa de la base de datos creada.</summary>
    public string Destino { get; set; }
    /// <summary>Ruta del informe de la migración (texto).</summary>
    public string Informe { get; set; }
    /// <summary>Si los totales de facturas y cobros cuadran con los del VB6.</summary>
    public bool TotalesCuadran { get; set; }
    /// <summary>Si se importó la facturación (sin ella no hay totales que cuadrar).</summary>
    public bool FacturacionImportada { get; set; }
    /// <summary>Cuándo terminó la migración (yyyy-MM-dd HH:mm:ss).</summary>
    public string Fecha { get; set; }
}

/// <summary>
/// Importación de la base de datos del Zalvolin antiguo (VB6) a través del programa migrador.
/// </summary>
public static class ImportacionVb6Service
{
    public const string NombreMigrador = "ZalvolinMigrador.exe";
    public const string CarpetaMigrador = "migrador";

    static readonly JsonSerializerOptions Opc = new() { WriteIndented = true };

    /// <summary>Si la licencia incluye el módulo de importación.</summary>
    public static bool Permitido => LicenciaService.Permite(Modulo.Importar);

    /// <summary>
    /// Ruta completa del migrador, o null si no está. Se busca en la carpeta «migrador» del
    /// programa y después junto al propio programa. Null en cualquiera de los dos parámetros
    /// toma la carpeta del programa y su subcarpeta «migrador».
    /// </summary>
    public static string BuscarMigrador(string carpetaPrograma, string carpetaMigrador)
    {
        carpetaPrograma ??= AppContext.BaseDirectory;
        carpetaMigrador ??= Path.Combine(carpetaPrograma, CarpetaMigrador);
        foreach (var carpeta in new[] { carpetaMigrador, carpetaPrograma })
        {
            var ruta = Path.Combine(carpeta, NombreMigrador);
            if (File.Exists(ruta)) return Path.GetFullPath(ruta);
        }
        return null;
    }

    /// <summary>Ruta nueva (aún inexistente) en la carpeta temporal para el archivo de resultado.</summary>
    public static string NuevoArchivoResultado()
        => Path.Combine(Path.GetTempPath(), "zalvolin_vb6_" + Guid.NewGuid().ToString("N") + ".json");

    /// <summary>
    /// Cómo arrancar el asistente del migrador para que deje el resultado en <paramref name="resultado"/>.
    /// Fuera de Windows el .exe de .NET Framework se abre con «mono».
    /// </summary>
    public static ProcessStartInfo Arranque(string migrador, string resultado)
    {
        var args = "--asistente --resultado " + Comillas(resultado);
        var conMono = Environment.OSVersion.Platform != PlatformID.Win32NT && Type.GetType("Mono.Runtime") != null;
        return new ProcessStartInfo
        {
            FileName = conMono ? "mono" : migrador,
            Arguments = conMono ? Comillas(migrador) + " " + args : args,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(migrador)),
            UseShellExecute = false
        };
    }

    static string Comillas(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Lee el resultado que dejó el migrador y borra el archivo. Null si no existe o no dice
    /// qué base de datos se creó (el asistente se cerró sin terminar ninguna migración).
    /// </summary>
    public static ResultadoMigracionVb6 LeerResultado(string archivo)
    {
        if (string.IsNullOrEmpty(archivo) || !File.Exists(archivo)) return null;
        var r = JsonSerializer.Deserialize<ResultadoMigracionVb6>(File.ReadAllText(archivo), Opc);
        File.Delete(archivo);
        return string.IsNullOrWhiteSpace(r?.Destino) ? null : r;
    }

    /// <summary>Escribe el resultado de una migración (lo llama el migrador).</summary>
    public static void Escribir(string archivo, ResultadoMigracionVb6 r)
        => File.WriteAllText(archivo, JsonSerializer.Serialize(r, Opc));

    /// <summary>
    /// Deja la base de datos importada como la de Zalvolin en la configuración guardada; se abre
    /// al reiniciar. La que se usaba no se toca.
    /// </summary>
    public static void UsarBaseDatos(string destino)
    {
        var ruta = Path.GetFullPath(destino);
        if (!File.Exists(ruta))
            throw new ReglaNegocioException($"No se encuentra la base de datos importada: {ruta}");
        var cfg = ConfigManager.Cargar();
        cfg.config.rutaBD = ruta;
        ConfigManager.Guardar(cfg);
    }
}
