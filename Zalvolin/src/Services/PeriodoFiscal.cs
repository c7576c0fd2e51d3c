/*
 * Represents a calendar quarter or a whole calendar year, and the constructor fixes its first and
 * last day once. Only the factory methods can create one. Meses and Texto are derived from those
 * bounds.
 */
using System;
using System.Collections.Generic;

namespace Zalvolin.Services;

/// <summary>
/// Periodo al que se imputan los asientos según su fecha: un trimestre natural o un año natural.
/// Cada mes pertenece entero a un trimestre y entero a un año, sin medios periodos ni ningún prorrateo.
/// </summary>
public sealed class PeriodoFiscal
{
    public int Anio { get; }
    public int? Trimestre { get; }                     // 1…4, o null para todo el año
    public DateTime Desde { get; }
    public DateTime Hasta { get; }                     // último día del periodo (inclusivo)

    private PeriodoFiscal(int anio, int? trimestre)
    {
        // Years must fall in 1900–2999 and quarters in 1–4; a null quarter means the whole year.
        if (anio < 1900 || anio > 2999) throw new ArgumentOutOfRangeException(nameof(anio));
        if (trimestre is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(trimestre));
        Anio = anio;
        Trimestre = trimestre;
        // The first month of a quarter is (q − 1) × 3 + 1, so quarter 3 starts in month 7; Hasta
        // is one day before month 10 begins, which is the last day of month 9.
        Desde = new DateTime(anio, trimestre.HasValue ? (trimestre.Value - 1) * 3 + 1 : 1, 1);
        Hasta = Desde.AddMonths(trimestre.HasValue ? 3 : 12).AddDays(-1);   // último día del periodo
    }

    /// <summary>Año natural completo.</summary>
    public static PeriodoFiscal Anual(int anio) => new(anio, null);

    /// <summary>Un trimestre del año.</summary>
    public static PeriodoFiscal Trimestral(int anio, int trimestre) => new(anio, trimestre);

    /// <summary>El trimestre natural que contiene la fecha de hace tres meses.</summary>
    public static PeriodoFiscal TrimestreAnterior(DateTime hoy)
    {
        var anterior = hoy.AddMonths(-3);
        // Going back three months crosses year ends correctly: a date in month 2 goes back to
        // month 11 of the previous year, which is quarter 4.
        return Trimestral(anterior.Year, (anterior.Month - 1) / 3 + 1);
    }

    public static int TrimestreDe(DateTime fecha) => (fecha.Month - 1) / 3 + 1;

    /// <summary>Los meses (día 01) que cubre el periodo.</summary>
    public IEnumerable<DateTime> Meses()
    {
        // Desde is always the first of a month, so this yields 3 or 12 first-of-month dates.
        for (var m = Desde; m <= Hasta; m = m.AddMonths(1)) yield return m;
    }

    public string Texto => Trimestre.HasValue ? $"{Trimestre}T {Anio}" : $"Año {Anio}";

    public override string ToString() => Texto;
}
