/*
 * Reads and writes the program's settings as one JSON file. The file lives in a folder named by an
 * environment variable, or otherwise in a Zalvolin folder under the user's application data.
 * Cargar returns the SMTP password in plain text and replaces null option groups with defaults.
 * Guardar protects the secrets before writing and then puts the SMTP password back in plain text
 * in memory. Callers load the whole object, change it and save it whole.
 */
namespace Zalvolin.Infrastructure
{
    using System;
    using System.IO;
    using System.Text.Json;

    /// <summary>Carga y guarda la configuración del programa (config.json), con los secretos protegidos.</summary>
    public static class ConfigManager
    {
        /// <summary>Variable de entorno que permite cambiar la carpeta de la configuración.</summary>
        public const string VariableCarpeta = "ZALVOLIN_CONFIG_DIR";

        private static string ConfigPath
        {
            get
            {
                // The path is recomputed on every access, so a change to the variable takes effect
                // on the next load or save; a blank value falls back to the default folder.
                string carpeta = Environment.GetEnvironmentVariable(VariableCarpeta);
                return Path.Combine(
                    carpeta != null && carpeta.Trim().Length > 0
                        ? carpeta.Trim()
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalvolin"),
                    "config.json");
            }
        }

        /// <summary>Ruta completa del archivo de configuración.</summary>
        public static string RutaConfiguracion => ConfigPath;

        /// <summary>Lee la configuración; si no existe devuelve una por defecto y si no se puede leer lanza InvalidOperationException.</summary>
        public static ConfiguracionApp Cargar()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    // A missing file is not an error: defaults are returned and nothing is
                    // written.
                    return new ConfiguracionApp();
                }
                ConfiguracionApp config = JsonSerializer.Deserialize<ConfiguracionApp>(File.ReadAllText(ConfigPath))
                    ?? new ConfiguracionApp();
                if (config.config != null)
                {
                    // Only the SMTP password is unprotected here. The backup, SMS and Moodle
                    // tokens stay as they were read from the file.
                    config.config.smtp_password = SecretoProtegido.Desproteger(config.config.smtp_password);
                }
                if (config.copias == null)
                {
                    config.copias = new OpcionesCopias();
                }
                if (config.sms == null)
                {
                    config.sms = new OpcionesSms();
                }
                if (config.moodle == null)
                {
                    config.moodle = new OpcionesMoodle();
                }
                return config;
            }
            catch (Exception ex)
            {
                // Any read or parse failure is reported, so a damaged or locked file is never
                // mistaken for a fresh install and saved over.
                throw new InvalidOperationException("Error leyendo configuración: " + ex.Message, ex);
            }
        }

        /// <summary>Guarda la configuración con los secretos protegidos.</summary>
        public static void Guardar(ConfiguracionApp config)
        {
            try
            {
                string carpeta = Path.GetDirectoryName(ConfigPath);
                if (!Directory.Exists(carpeta))
                {
                    Directory.CreateDirectory(carpeta);
                }
                string smtpPassword = config.config?.smtp_password;
                if (config.copias != null)
                {
                    // These fields are overwritten in the caller's own object and, unlike the SMTP
                    // password, are not restored after writing.
                    config.copias.nube_token = SecretoProtegido.Proteger(config.copias.nube_token);
                    config.copias.nube_clave = SecretoProtegido.Proteger(config.copias.nube_clave);
                }
                if (config.sms != null)
                {
                    config.sms.token = SecretoProtegido.Proteger(config.sms.token);
                }
                if (config.moodle != null)
                {
                    config.moodle.token = SecretoProtegido.Proteger(config.moodle.token);
                }
                string json;
                try
                {
                    if (config.config != null)
                    {
                        config.config.smtp_password = SecretoProtegido.Proteger(smtpPassword);
                    }
                    json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                }
                finally
                {
                    // En memoria la contraseña sigue en claro.
                    if (config.config != null)
                    {
                        config.config.smtp_password = smtpPassword;
                    }
                }
                File.WriteAllText(ConfigPath, json);
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as InvalidOperationException carrying only the
                // message, so callers need to catch just that one type.
                throw new InvalidOperationException("Error guardando configuración: " + ex.Message);
            }
        }
    }
}
