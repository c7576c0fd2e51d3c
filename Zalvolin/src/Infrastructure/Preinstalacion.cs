/*
 * Applies a preinstallation: a settings file named preinstalacion.json placed beside the program
 * (for example by whoever prepares the installation for a centre). It is applied only while this
 * user has no saved configuration yet, so it never overwrites one. It is written through
 * ConfigManager.Guardar, so any secrets it carries in plain text are stored protected. A file
 * that cannot be read is logged and ignored.
 */
using System;
using System.IO;
using System.Text.Json;
using Zalvolin.Helpers;

namespace Zalvolin.Infrastructure
{
    /// <summary>Configuración inicial que acompaña al programa.</summary>
    public static class Preinstalacion
    {
        /// <summary>Ruta donde se busca la preinstalación (junto al ejecutable).</summary>
        private static string Ruta => Path.Combine(AppContext.BaseDirectory, "preinstalacion.json");

        /// <summary>
        /// Si hay preinstalación y todavía no hay configuración guardada, la guarda como
        /// configuración.
        /// </summary>
        public static void AplicarSiHay()
        {
            if (!File.Exists(Ruta) || File.Exists(ConfigManager.RutaConfiguracion)) return;

            // A file that does not parse is logged and skipped: the program then starts as a fresh
            // installation, and the next start tries the file again.
            ConfiguracionApp cfg;
            try { cfg = JsonSerializer.Deserialize<ConfiguracionApp>(File.ReadAllText(Ruta)); }
            catch (Exception ex)
            {
                Logger.Escribir("Preinstalación ilegible (" + Ruta + "): " + ex.Message);
                return;
            }
            if (cfg == null) return;
            cfg.config ??= new Config();
            cfg.copias ??= new OpcionesCopias();
            cfg.sms ??= new OpcionesSms();
            cfg.moodle ??= new OpcionesMoodle();
            ConfigManager.Guardar(cfg);
        }
    }
}
