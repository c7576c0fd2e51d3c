/*
 * Carries a teacher's personal data together with the teacher's Moodle account fields, and
 * projects it into the ClienteParaMoodle shape so it can be handled wherever a ClienteParaMoodle
 * is expected. The projection uses ProfesorId as ClienteId and builds Codigo as "CGP" followed by
 * the id in invariant digits, so teacher 12 becomes "CGP12". MoodleRol and Activo are not carried
 * over.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Text.Json;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories
{
    /// <summary>
    /// Un profesor de ZalvoLin expresado como la "persona" que entiende Moodle.
    /// </summary>
    public sealed class ProfesorParaMoodle
    {
        public int ProfesorId { get; set; }
        public string Nif { get; set; }
        public string Nombre { get; set; }
        public string Apellidos { get; set; }
        public string Email { get; set; }
        public int MoodleUsuarioId { get; set; }
        public string MoodleUsername { get; set; }
        public string MoodleRol { get; set; }
        public bool Activo { get; set; } = true;

        /// <summary>
        /// Joins the trimmed, non-blank parts with a single space: Nombre " A " and Apellidos null
        /// give "A".
        /// </summary>
        public string NombreCompleto => string.Join(" ", new[] { Nombre, Apellidos }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

        /// <summary>Proyecta este profesor con la forma de ClienteParaMoodle.</summary>
        public ClienteParaMoodle ComoPersona() => new ClienteParaMoodle
        {
            ClienteId = ProfesorId,
            Codigo = "CGP" + ProfesorId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Nif = Nif,
            Nombre = Nombre,
            Apellidos = Apellidos,
            Email = Email,
            MoodleUsuarioId = MoodleUsuarioId,
            MoodleUsername = MoodleUsername
        };
    }
}
