/*
 * Holds the centre's weekly schedule and answers whether a date, an instant or a time slot falls
 * inside it. The schedule has seven days, Monday first, each open or closed and optionally split
 * into morning and afternoon, plus a list of dated closures. Normalizar repairs the lists and
 * hours in place, and Validar reports the first problem it finds. The queries rely on hours
 * already stored as two-digit HH:mm, because every range check is an ordinal string comparison.
 * Every query except Describir looks at Activo first and, when it is false, treats the centre as
 * open all day.
 */
using System.Globalization;

namespace Zalvolin.Domain
{
    /// <summary>
    /// Horario del centro.
    ///
    /// Por cada día de la semana un día completo o partido, con su apertura y
    /// cierre en <c>HH:mm</c>.
    ///
    /// <para>
    /// Mientras el centro no lo configure, este objeto es <c>Activo = false</c>,
    /// y todos los chequeos lo tratan como abierto a cualquier hora: el programa
    /// se comporta como si no hubiera horario.
    /// </para>
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public sealed class HorarioCentro
    {
        /// <summary>
        /// Si el centro tiene su horario configurado. Con <c>false</c> no se aplica
        /// ninguna restricción de horario.
        /// </summary>
        public bool Activo
        {
            // When false, TramosSemana, Tramos, Festivo, EstaAbierto and MotivoFueraDeHorario
            // ignore Dias and Festivos entirely.
            get; set;
        }

        /// <summary>
        /// Indexed Monday = 0 to Sunday = 6, the numbering of Semana.DiaDe. The queries accept any
        /// index, and an index the list does not reach reads as a closed day.
        /// </summary>
        public List<DiaCentro> Dias
        {
            get; set;
        } = new List<DiaCentro>();

        /// <summary>
        /// Dated closures; only entries whose Dia is not null count, and they are matched against
        /// the date part of the queried day.
        /// </summary>
        public List<FestivoCentro> Festivos
        {
            get; set;
        } = new List<FestivoCentro>();

        /// <summary>El día entero, para cuando el horario no está activo.</summary>
        private static readonly TramoHorario[] DiaCompleto = { new TramoHorario("00:00", "23:59") };

        /// <summary>
        /// El horario habitual de una academia de idiomas, como punto de partida
        /// de la pantalla: lunes a viernes de 09:00 a 21:00, sábados de 09:00 a
        /// 14:00 y domingos cerrado. No se aplica solo: es solo lo que aparece
        /// marcado la primera vez, para no empezar de cero.
        /// </summary>
        public static HorarioCentro PorDefecto()
        {
            HorarioCentro h = new HorarioCentro();
            // d follows Semana's numbering: 0–5 (Monday to Saturday) are open, 5 (Saturday) closes
            // at 14:00, and 6 (Sunday) is closed but still carries 09:00–21:00.
            for (int d = 0; d < 7; d++)
            {
                h.Dias.Add(new DiaCentro
                {
                    Abierto = d < 6,
                    Apertura = "09:00",
                    Cierre = d == 5 ? "14:00" : "21:00",
                });
            }
            return h;
        }

        public HorarioCentro Copia()
        {
            // New lists are built, so adding, removing or reordering days or closures on the copy
            // leaves this object's lists untouched; each closure is a new object with the same
            // Fecha and Motivo.
            HorarioCentro c = new HorarioCentro { Activo = Activo };
            c.Dias = Dias.Select(d => d.Copia()).ToList();
            c.Festivos = Festivos.Select(f => new FestivoCentro { Fecha = f.Fecha, Motivo = f.Motivo }).ToList();
            return c;
        }

        /// <summary>
        /// Deja siempre los siete días de la semana, en su orden. Las filas que
        /// falten o estén vacías se rellenan con el día por defecto, y cualquier
        /// hora que no se lea toma la del horario por defecto (la tarde, 16:00 a
        /// 21:00). Los días cerrados con fecha no válida se descartan y los
        /// repetidos se quedan en uno, ordenados por fecha.
        /// </summary>
        public HorarioCentro Normalizar()
        {
            // A fresh default supplies the fallback values. Its day objects may be placed straight
            // into Dias, and because it is built on every call they belong to no other schedule.
            HorarioCentro porDefecto = PorDefecto();
            if (Dias == null)
            {
                Dias = new List<DiaCentro>();
            }

            // Short lists are padded in order: when d reaches Dias.Count the default day is
            // appended at exactly index d. Every hour is then rewritten in two-digit form, so
            // "9:00" becomes "09:00" and sorts before "10:00". Unreadable hours fall back to the
            // default day's, and afternoon hours fall back to 16:00–21:00 even on days that are
            // not split.
            for (int d = 0; d < 7; d++)
            {
                if (d >= Dias.Count)
                {
                    Dias.Add(porDefecto.Dias[d]);
                }
                else if (Dias[d] == null)
                {
                    Dias[d] = porDefecto.Dias[d];
                }

                DiaCentro dia = Dias[d];
                dia.Apertura = Semana.NormalizarHora(dia.Apertura) ?? porDefecto.Dias[d].Apertura;
                dia.Cierre = Semana.NormalizarHora(dia.Cierre) ?? porDefecto.Dias[d].Cierre;
                dia.AperturaTarde = Semana.NormalizarHora(dia.AperturaTarde) ?? "16:00";
                dia.CierreTarde = Semana.NormalizarHora(dia.CierreTarde) ?? "21:00";
            }

            // Rows beyond Sunday are dropped only after the first seven have been repaired.
            if (Dias.Count > 7)
            {
                Dias.RemoveRange(7, Dias.Count - 7);
            }

            // Closures are grouped by parsed date, keeping the first entry's reason. Fecha is
            // rewritten as yyyy-MM-dd, so the final ordinal sort is also chronological order.
            Festivos = (Festivos ?? new List<FestivoCentro>())
                .Where(f => f?.Dia != null)
                .GroupBy(f => f.Dia!.Value)
                .Select(g => new FestivoCentro
                {
                    Fecha = g.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Motivo = g.First().Motivo?.Trim(),
                })
                .OrderBy(f => f.Fecha, StringComparer.Ordinal)
                .ToList();
            // Returns the same instance, changed in place, so the call can be chained.
            return this;
        }

        /// <summary>
        /// <c>null</c> si el horario se puede guardar, y si no, el mensaje para
        /// enseñárselo al usuario. La hora de cierre ha de ser posterior a la de
        /// apertura, y en un día partido también la de la tarde: invertidos, el
        /// centro "abriría de 5 a 2" y ningún alumno encajaría jamás.
        /// </summary>
        public string? Validar()
        {
            // Checks run in order and only the first problem is returned. Hours are normalised
            // locally and compared as strings, which orders correctly because NormalizarHora
            // always gives two-digit HH:mm.
            if (Dias == null || Dias.Count != 7)
            {
                return "El horario debe tener los siete días de la semana.";
            }

            for (int i = 0; i < 7; i++)
            {
                DiaCentro dia = Dias[i];
                // Closed days are skipped entirely, so a closed day may keep unreadable hours.
                if (dia == null || !dia.Abierto)
                {
                    continue;
                }

                string nombre = Semana.Nombre(i);
                string? ap = Semana.NormalizarHora(dia.Apertura);
                string? ci = Semana.NormalizarHora(dia.Cierre);
                if (ap == null || ci == null)
                {
                    return nombre + ": las horas de apertura y cierre deben ser HH:mm.";
                }

                // Equal hours count as inverted: 09:00–09:00 is rejected.
                if (string.CompareOrdinal(ci, ap) <= 0)
                {
                    return nombre + ": la hora de cierre debe ser posterior a la de apertura.";
                }

                if (dia.Partido)
                {
                    string? at = Semana.NormalizarHora(dia.AperturaTarde);
                    string? ct = Semana.NormalizarHora(dia.CierreTarde);
                    if (at == null || ct == null)
                    {
                        return nombre + ": las horas de la tarde deben ser HH:mm.";
                    }

                    if (string.CompareOrdinal(ct, at) <= 0)
                    {
                        return nombre + ": el cierre de la tarde debe ser posterior a su apertura.";
                    }

                    // The afternoon may start exactly at the morning close (09:00–14:00, then
                    // 14:00–18:00 passes) but not before it.
                    if (string.CompareOrdinal(at, ci) < 0)
                    {
                        return nombre + ": la tarde debe empezar después del cierre de la mañana (" + ci + ").";
                    }
                }
            }

            // Applies only to an active schedule; an inactive one may have every day closed.
            if (Activo && Dias.All(d => d == null || !d.Abierto))
            {
                return "Con el horario activado, el centro debe abrir al menos un día de la semana.";
            }

            // A null list passes, but a null entry or one whose date does not parse does not.
            if (Festivos != null && Festivos.Any(f => f == null || f.Dia == null))
            {
                return "Hay un día cerrado con una fecha no válida.";
            }

            return null;
        }

        /// <summary>
        /// Los tramos en que está abierto un día de la semana concreto, sin mirar
        /// el calendario. Es lo que sirve para el horario semanal de una clase o de
        /// un grupo, que se repite cada semana y no son un día que se pueda buscar.
        /// </summary>
        public IReadOnlyList<TramoHorario> TramosSemana(int diaSemana)
        {
            // The bounds returned are the stored strings as they are, not renormalised, so they
            // compare correctly only when HH:mm values were stored.
            if (!Activo)
            {
                return DiaCompleto;
            }

            // An index outside Dias, negative ones included, gives the same empty result as a
            // closed day.
            DiaCentro? dia = diaSemana >= 0 && Dias != null && diaSemana < Dias.Count
                ? Dias[diaSemana] : null;
            if (dia == null || !dia.Abierto)
            {
                return Array.Empty<TramoHorario>();
            }

            List<TramoHorario> tramos = new List<TramoHorario>
            {
                new TramoHorario(dia.Apertura, dia.Cierre),
            };
            // A split day yields the morning then the afternoon; a day that is not split ignores
            // its afternoon hours.
            if (dia.Partido)
            {
                tramos.Add(new TramoHorario(dia.AperturaTarde, dia.CierreTarde));
            }

            return tramos;
        }

        /// <summary>
        /// Los tramos en que un día está abierto. Vacío cuando el centro no abre
        /// ese día (festivo o no laborable), que es lo que se usa para colorear el
        /// calendario; un día partido da dos, y con el horario inactivo el día
        /// completo.
        /// </summary>
        public IReadOnlyList<TramoHorario> Tramos(DateTime fecha)
        {
            if (!Activo)
            {
                return DiaCompleto;
            }

            // A dated closure overrides the weekday, so a closure on a Monday returns no segments
            // even though Mondays are open.
            if (Festivo(fecha) != null)
            {
                return Array.Empty<TramoHorario>();
            }

            return TramosSemana(Semana.DiaDe(fecha));
        }

        public FestivoCentro? Festivo(DateTime fecha)
        {
            // Compares with fecha.Date, so the time of day in fecha does not matter; with
            // duplicate dates the first match wins.
            return Activo && Festivos != null
                ? Festivos.FirstOrDefault(f => f?.Dia == fecha.Date)
                : null;
        }

        /// <summary>
        /// Si el centro está abierto en ese instante. Los tramos son semiabiertos,
        /// así que el último minuto no es horario.
        /// </summary>
        public bool EstaAbierto(DateTime fechaHora)
        {
            if (!Activo)
            {
                return true;
            }

            // Seconds are dropped by the HH:mm format, so 20:59:59 is tested as 20:59. Each
            // segment is half-open: with 09:00–21:00, 09:00 is open and 21:00 is closed.
            string hora = fechaHora.ToString("HH:mm", CultureInfo.InvariantCulture);
            return Tramos(fechaHora).Any(t =>
                string.CompareOrdinal(t.Desde, hora) <= 0 && string.CompareOrdinal(hora, t.Hasta) < 0);
        }

        /// <summary>
        /// Si la franja entra entera en un tramo abierto de esa fecha.
        /// </summary>
        public bool CabeFranja(DateTime fecha, string? inicio, string? fin)
        {
            // Unlike CabeFranjaSemanal, an inactive schedule makes this true without reading
            // inicio and fin, because MotivoFueraDeHorario returns null before looking at them.
            return MotivoFueraDeHorario(fecha, inicio, fin) == null;
        }

        /// <summary>
        /// Si una hora entra entera en alguno de los tramos abiertos de ese día de
        /// la semana. Lo usan los horarios de clase y de grupo, que no son una fecha
        /// concreta. Cuando el centro no tiene el horario configurado cabe cualquier
        /// franja con horas válidas.
        /// </summary>
        public bool CabeFranjaSemanal(int diaSemana, string? inicio, string? fin)
        {
            // With the schedule inactive the only segment is 00:00–23:59, so any pair of readable
            // hours fits, and unreadable hours still fail.
            return Cabe(TramosSemana(diaSemana), inicio, fin);
        }

        /// <summary>
        /// Por qué esa fecha y esa hora quedan fuera del horario del centro, en
        /// español y listo para enseñar: "Cerrado: Festivo local", "El centro cierra
        /// los domingos", "Fuera del horario (09:00–14:00)". A mano, para no
        /// depender de la cultura del sistema.
        /// </summary>
        public string? MotivoFueraDeHorario(DateTime fecha, string? inicio, string? fin)
        {
            if (!Activo)
            {
                return null;
            }

            // A dated closure is checked before the weekday, so its reason is shown instead of the
            // weekday message.
            FestivoCentro? festivo = Festivo(fecha);
            if (festivo != null)
            {
                return string.IsNullOrWhiteSpace(festivo.Motivo)
                    ? "Centro cerrado ese día"
                    : "Cerrado: " + festivo.Motivo!.Trim();
            }

            int dia = Semana.DiaDe(fecha);
            IReadOnlyList<TramoHorario> tramos = TramosSemana(dia);
            if (tramos.Count == 0)
            {
                // Only Saturday and Sunday (indexes 5 and 6) need an added s, since the other
                // names already end in s: Domingo gives "El centro cierra los domingos".
                return "El centro cierra los " + Semana.Nombre(dia).ToLowerInvariant() + (dia >= 5 ? "s" : "");
            }

            if (!Cabe(tramos, inicio, fin))
            {
                // All of the day's segments are listed, joined with " y ".
                return "Fuera del horario (" + string.Join(" y ", tramos) + ")";
            }

            return null;
        }

        /// <summary>
        /// Cómo queda un día en texto, para enseñarlo: "Cerrado", "09:00–14:00" o
        /// "09:00–14:00 y 16:00–21:00".
        /// </summary>
        public string Describir(int diaSemana)
        {
            // Reads Dias directly without checking Activo or Festivos, so it describes the
            // configured week even while the schedule is off.
            DiaCentro? dia = Dias != null && diaSemana >= 0 && diaSemana < Dias.Count
                ? Dias[diaSemana] : null;
            if (dia == null || !dia.Abierto)
            {
                return "Cerrado";
            }

            return dia.Partido
                ? $"{dia.Apertura}–{dia.Cierre} y {dia.AperturaTarde}–{dia.CierreTarde}"
                : dia.Apertura + "–" + dia.Cierre;
        }

        /// <summary>
        /// Both ends are inclusive here, unlike EstaAbierto: a class 19:00–21:00 fits 09:00–21:00.
        /// The slot must fit inside a single segment, so 13:00–17:00 against 09:00–14:00 and
        /// 16:00–21:00 fits neither segment and fails.
        /// </summary>
        private static bool Cabe(IReadOnlyList<TramoHorario> tramos, string? inicio, string? fin)
        {
            string? ini = Semana.NormalizarHora(inicio);
            string? f = Semana.NormalizarHora(fin);
            // Missing or unreadable hours never fit.
            if (ini == null || f == null)
            {
                return false;
            }

            return tramos.Any(t => string.CompareOrdinal(t.Desde, ini) <= 0 && string.CompareOrdinal(f, t.Hasta) <= 0);
        }
    }
}
