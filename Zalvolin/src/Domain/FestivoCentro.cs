/*
 * A dated closure of the centre (a holiday or any day it does not open), with an optional reason.
 * The date is kept as the text stored in the settings file; Dia reads it as a date and is null
 * when the text is not one.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Zalvolin.Domain
{
    /// <summary>
    /// Día cerrado del centro (festivo, vacaciones…).
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public sealed class FestivoCentro
    {
        /// <summary>Formatos que se aceptan: el guardado (yyyy-MM-dd) y el que escribe una persona (dd/MM/yyyy).</summary>
        private static readonly string[] Formatos = { "yyyy-MM-dd", "d/M/yyyy", "d-M-yyyy" };

        /// <summary>La fecha como texto; <see cref="HorarioCentro.Normalizar"/> la deja en <c>yyyy-MM-dd</c>.</summary>
        public string? Fecha { get; set; }

        /// <summary>Por qué cierra ("Festivo local"…); puede faltar.</summary>
        public string? Motivo { get; set; }

        /// <summary>La fecha leída (sin hora), o null si <see cref="Fecha"/> no es una fecha.</summary>
        [JsonIgnore]
        public DateTime? Dia
            => DateTime.TryParseExact(Fecha?.Trim(), Formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.Date
                : null;
    }
}
