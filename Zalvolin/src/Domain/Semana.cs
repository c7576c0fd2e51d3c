/*
 * Converts dates to a Monday-first day index 0–6 and names those indexes. It also normalises clock
 * times to two-digit HH:mm, so the schedule code can compare them as text.
 */
using System.Globalization;

namespace Zalvolin.Domain
{
    /// <summary>
    /// Los días de la semana como los escribe un centro: lunes primero. Lo usa el
    /// horario del centro y el de cada grupo, que tienen que contar los días igual —
    /// <c>DayOfWeek</c> empieza el domingo, y a mano no hay dos criterios.
    /// </summary>
    public static class Semana
    {
        /// <summary>El nombre en español, para enseñarlo.</summary>
        public static string Nombre(int dia) => Nombres[dia];

        /// <summary>Lunes = 0 … domingo = 6. Una fecha concreta, a mano, sin cultura.</summary>
        public static int DiaDe(DateTime fecha)
        {
            // DayOfWeek counts Sunday as 0, so Sunday gives (0 + 6) % 7 = 6 and Monday gives (1 +
            // 6) % 7 = 0.
            return ((int)fecha.DayOfWeek + 6) % 7;
        }

        /// <summary>El lunes de la fecha. Para un horario semanal, el punto al que referir sus días.</summary>
        public static DateTime Lunes(DateTime fecha)
        {
            // The time of day is dropped first, so the result is midnight on that Monday.
            return fecha.Date.AddDays(-DiaDe(fecha));
        }

        /// <summary>
        /// Una hora "H:mm" o "HH:mm" de 24 horas, normalizada a "HH:mm"; <c>null</c> si
        /// no lo es. Las horas se comparan como texto, así que han de llevar siempre
        /// dos cifras de hora: "9:00" quedaría después de "10:00".
        /// </summary>
        public static string? NormalizarHora(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return null;
            }

            // Accepts one or two hour digits and trims surrounding blanks: " 7:05 " gives "07:05".
            // Anything from 24:00 on gives null.
            return TimeSpan.TryParseExact(texto.Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out TimeSpan t)
                && t >= TimeSpan.Zero && t < TimeSpan.FromHours(24)
                    ? t.ToString(@"hh\:mm", CultureInfo.InvariantCulture)
                    : null;
        }

        /// <summary>
        /// In DiaDe's order; an index outside 0–6 makes Nombre throw IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] Nombres =
            { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" };
    }
}
