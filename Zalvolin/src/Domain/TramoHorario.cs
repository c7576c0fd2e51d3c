/*
 * An opening period of one day, from Desde to Hasta in HH:mm. Its text form is "09:00–14:00",
 * which is how the schedule messages list the periods.
 */
namespace Zalvolin.Domain
{
    /// <summary>
    /// Tramo de apertura de un día (<c>HH:mm</c> a <c>HH:mm</c>).
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public sealed class TramoHorario
    {
        public TramoHorario(string desde, string hasta)
        {
            Desde = desde;
            Hasta = hasta;
        }

        public string Desde { get; }

        public string Hasta { get; }

        /// <summary>"09:00–14:00".</summary>
        public override string ToString() => Desde + "–" + Hasta;
    }
}
