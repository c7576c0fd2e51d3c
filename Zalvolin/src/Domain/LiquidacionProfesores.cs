/*
 * Turns recorded sessions into one pay line per teacher. Resumir groups the sessions by teacher id
 * and adds up their count and stored minutes. It then looks up the teacher's current rate type and
 * rate and asks Importe for the amount. Minutos measures a session's length from its start and end
 * hours. Rounding to the cent happens once, on each teacher's total, not per session.
 */
using System.Globalization;
using Zalvolin.Models;

namespace Zalvolin.Domain
{
    /// <summary>
    /// Liquidación de profesores: cuánto se le debe a cada uno por lo que ha
    /// impartido.
    ///
    /// Lo que aquí se liquida es lo impartido y su tarifa, que está guardada.
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms). Suma los minutos enteros y redondea el
    /// importe de cada profesor al céntimo al final, como cualquier otro importe
    /// del programa.
    /// </para>
    /// </summary>
    public static class LiquidacionProfesores
    {
        /// <summary>
        /// Minutos entre dos horas "HH:mm". Si alguna no se lee, o si la de cierre
        /// no es posterior a la de apertura (una sesión mal metida), son cero: una
        /// sesión mal metida no puede pagarse por números inventados.
        /// </summary>
        public static int Minutos(string? inicio, string? fin)
        {
            // Example: "09:30" to "11:00" gives 90. A session crossing midnight, such as 22:00 to
            // 01:00, has an end that is not after its start, so it counts as zero.
            if (!TimeSpan.TryParseExact(inicio ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out TimeSpan ini)
                || !TimeSpan.TryParseExact(fin ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out TimeSpan fi)
                || fi <= ini)
            {
                return 0;
            }

            return (int)(fi - ini).TotalMinutes;
        }

        /// <summary>
        /// Lo que se le debe por lo impartido a esa tarifa, redondeado al céntimo.
        /// <c>null</c> sin tarifa o sin tipo: una sesión sin cobrar no vale cero, se
        /// señala como que no hay tarifa con la que valorarla.
        /// </summary>
        public static decimal? Importe(TipoTarifa tipo, decimal? tarifa, int sesiones, int minutos)
        {
            // Without a rate, and for Ninguna or Manual, there is no amount; Hora is paid by the
            // minute and any other rate type per session.
            if (tarifa == null || tipo == TipoTarifa.Ninguna || tipo == TipoTarifa.Manual)
            {
                return null;
            }

            // The hourly rate is applied to the summed minutes, so 18 per hour over 90 minutes is
            // 18 × 90 / 60 = 27.00. Per session, 15 over 4 sessions is 60.00.
            return tipo == TipoTarifa.Hora
                ? CalculadoraFactura.Redondear(tarifa.Value * minutos / 60m)
                : CalculadoraFactura.Redondear(tarifa.Value * sesiones);
        }

        /// <summary>
        /// El agregado por profesor de las sesiones de ese periodo, con su tarifa y
        /// el total. Una fila por profesor, y otra para las sesiones sin profesor: no
        /// se descartan.
        /// </summary>
        /// <remarks>
        /// <paramref name="profesores"/> puede no traer a todos los que aparecen en
        /// <paramref name="sesiones"/>: un profesor borrado deja sesiones impartidas
        /// apuntadas al <c>Id</c> con el nombre ya tomado, y esas filas siguen siendo
        /// de la liquidación —dejarlas fuera haría que el total no cuadrara— pero no
        /// tienen tarifa con la que valorarlas.
        /// </remarks>
        public static List<ResumenProfesor> Resumir(IEnumerable<SesionImpartida> sesiones, IEnumerable<Profesor> profesores)
        {
            // When two teachers share an id the first is kept, so ToDictionary never meets a
            // duplicate key.
            Dictionary<int, Profesor> porId = (profesores ?? Enumerable.Empty<Profesor>())
                .GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            List<ResumenProfesor> filas = new List<ResumenProfesor>();
            // Sessions with no ProfesorId form their own group under a null key.
            foreach (IGrouping<int?, SesionImpartida> grupo in (sesiones ?? Enumerable.Empty<SesionImpartida>()).GroupBy(s => s.ProfesorId))
            {
                porId.TryGetValue(grupo.Key ?? 0, out Profesor? p);
                int n = grupo.Count();
                // Counts and minutes come from the sessions themselves, so they stay correct when
                // the teacher is absent from profesores. In that case only the type and rate fall
                // back, to Ninguna and null, which makes Importe null.
                int minutos = grupo.Sum(s => s.Minutos);
                TipoTarifa tipo = p?.TipoTarifa ?? TipoTarifa.Ninguna;
                filas.Add(new ResumenProfesor
                {
                    ProfesorId = grupo.Key,
                    Profesor = !grupo.Key.HasValue ? "(sin profesor asignado)"
                        : (p?.NombreCompleto ?? grupo.First().Profesor ?? "#" + grupo.Key),
                    Nif = p?.Nif,
                    Sesiones = n,
                    Minutos = minutos,
                    TipoTarifa = tipo,
                    Tarifa = p?.Tarifa,
                    Importe = Importe(tipo, p?.Tarifa, n, minutos),
                });
            }

            // false sorts before true, so the unassigned row always comes last; the rest are
            // ordered by name, ignoring case under the current culture.
            return filas.OrderBy(r => !r.ProfesorId.HasValue).ThenBy(r => r.Profesor, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
