/*
 * Holds the fields of a licence, which LicenciaFormato turns into JSON, signs and verifies, and
 * which LicenciaService reads to set the program's state. Each property maps to a short JSON key
 * that is part of the signed bytes. Renaming a JsonPropertyName would stop already issued tokens
 * from filling that property on deserialization. New instances get a fresh Id without dashes, the
 * current UTC time as Emitida, and FormatoVersion 2, which Verificar requires after checking the
 * signature.
 */
namespace Zalvolin.Licencias
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    /// <summary>Datos de una licencia de uso.</summary>
    public sealed class Licencia
    {
        // Las propiedades usan nombres cortos en el JSON firmado.

        /// <summary>Identificador único de la licencia.</summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

        /// <summary>Nombre del cliente a quien se emite.</summary>
        [JsonPropertyName("cliente")]
        public string Cliente { get; set; }

        /// <summary>NIF fiscal del cliente.</summary>
        [JsonPropertyName("nif")]
        public string Nif { get; set; }

        /// <summary>Correo del cliente.</summary>
        [JsonPropertyName("email")]
        public string Email { get; set; }

        /// <summary>Inicio de validez.</summary>
        [JsonPropertyName("desde")]
        public System.DateTime Desde { get; set; }

        /// <summary>Fin de validez. Una vez caducada el programa pasa a solo lectura.</summary>
        [JsonPropertyName("hasta")]
        public System.DateTime Hasta { get; set; }

        /// <summary>Opciones (módulos) contratadas.</summary>
        [JsonPropertyName("modulos")]
        public List<string> Modulos { get; set; } = new List<string>();

        /// <summary>Máximo de clientes permitidos; por encima el programa deja de dar de alta hasta ampliar.</summary>
        [JsonPropertyName("maxClientes")]
        public int MaxClientes { get; set; }

        /// <summary>Versión máxima cubierta (la mayor x de x.y); versiones posteriores requieren renovar.</summary>
        [JsonPropertyName("version")]
        public int VersionMaxima { get; set; }

        /// <summary>
        /// Alumnos de Moodle cubiertos por la licencia; no se escribe en el JSON si no se indica.
        /// </summary>
        [JsonPropertyName("moodleAlumnos")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? MoodleAlumnos { get; set; }

        /// <summary>Fecha de emisión (informativa).</summary>
        [JsonPropertyName("emitida")]
        public System.DateTime Emitida { get; set; } = System.DateTime.UtcNow;

        /// <summary>Formato del token firmado (cabecera "CG<versión>.").</summary>
        [JsonPropertyName("v")]
        public int FormatoVersion { get; set; } = 2;

        /// <summary>Si esta licencia incluye el módulo indicado.</summary>
        public bool Incluye(string modulo)
        {
            // A null Modulos list counts as no modules instead of throwing. The match is the
            // exact, case-sensitive string, so "Moodle" and "moodle" are different modules.
            return Modulos != null && Modulos.Contains(modulo);
        }
    }
}
