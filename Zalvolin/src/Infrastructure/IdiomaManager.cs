/*
 * Holds the interface texts of the loaded language plus an optional business-profile vocabulary
 * that overrides them. CargarDiccionario reads Lang/<name>.json next to the executable, remembers
 * the name, and then loads the profile. RecargarPerfil can be called later to swap only the
 * profile. GetTexto reads this shared static state, so it returns defaults until a dictionary has
 * been loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Zalvolin.Helpers;

namespace Zalvolin.Infrastructure
{
    public static class IdiomaManager
    {
        private static Dictionary<string, string> _diccionario;
        private static Dictionary<string, string> _perfil;
        private static string _nombreActual;

        public static void CargarDiccionario(string nombreArchivo)
        {
            string ruta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", nombreArchivo + ".json");
            // A missing file throws, and a malformed one lets the JsonSerializer exception escape;
            // in both cases the previous dictionary stays in place.
            if (!File.Exists(ruta))
                throw new FileNotFoundException("-Language not found.", ruta);

            string json = File.ReadAllText(ruta);
            _diccionario = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            _nombreActual = nombreArchivo;

            RecargarPerfil();
        }

        /// <summary>
        /// Recarga el vocabulario del perfil de negocio sin tocar el idioma de interfaz.
        /// </summary>
        public static void RecargarPerfil()
        {
            // Before any language is loaded, _nombreActual is null, so the profile stays null.
            _perfil = LeerPerfil(_nombreActual, PerfilesNegocio.Actual);
        }

        /// <summary>
        /// Vocabulario de un perfil concreto, sin tocar lo que está activo.
        /// </summary>
        public static Dictionary<string, string> LeerPerfil(string nombreIdioma, PerfilNegocio perfil)
        {
            // Los perfiles de negocio solo retocan los textos en español.
            if (nombreIdioma == null || nombreIdioma.IndexOf("Español", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            // Escuela gets no override file, so its texts are exactly those of the language.
            if (perfil == PerfilNegocio.Escuela) return null;

            try
            {
                string ruta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", "Perfiles",
                    PerfilesNegocio.Id(perfil) + ".json");

                return File.Exists(ruta)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ruta))
                    : null;
            }
            catch (Exception ex)
            {
                // El perfil es un retoque de textos: si falla se quedan los textos del idioma tal cual.
                Logger.Escribir("No se pudo cargar el vocabulario del perfil de negocio: " + ex.Message);
                return null;
            }
        }

        public static string GetTexto(string clave, string valorPorDefecto = "")
        {
            // El vocabulario del perfil va antes que los textos del idioma.
            if (_perfil != null && _perfil.TryGetValue(clave, out string delPerfil)) return delPerfil;

            // A key that is missing from both dictionaries yields valorPorDefecto.
            if (_diccionario != null && _diccionario.TryGetValue(clave, out string texto))
                return texto;
            return valorPorDefecto;
        }
    }
}
