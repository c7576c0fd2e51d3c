/*
 * One weekday of the centre's schedule: whether it opens, its opening and closing hours in HH:mm,
 * and, on a split day, the afternoon hours. It is stored as part of the settings file.
 */
namespace Zalvolin.Domain
{
    /// <summary>
    /// Un día de la semana del horario del centro.
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public sealed class DiaCentro
    {
        /// <summary>Si el centro abre ese día.</summary>
        public bool Abierto { get; set; }

        /// <summary>Apertura (de la mañana, si es partido), <c>HH:mm</c>.</summary>
        public string Apertura { get; set; } = "09:00";

        /// <summary>Cierre (de la mañana, si es partido), <c>HH:mm</c>.</summary>
        public string Cierre { get; set; } = "21:00";

        /// <summary>Si el día tiene mañana y tarde; sin partir, las horas de la tarde no cuentan.</summary>
        public bool Partido { get; set; }

        public string AperturaTarde { get; set; } = "16:00";

        public string CierreTarde { get; set; } = "21:00";

        /// <summary>Copia independiente del día.</summary>
        public DiaCentro Copia() => (DiaCentro)MemberwiseClone();
    }
}
