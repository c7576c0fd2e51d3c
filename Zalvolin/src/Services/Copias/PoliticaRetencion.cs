/*
 * Chooses which copies to delete under daily, weekly and monthly keep counts. ABorrar sorts the
 * copies newest first and always keeps the newest one. For each scale it also keeps the newest
 * copy in each of the most recent periods that hold copies, and it returns everything not kept.
 */
using System.Globalization;

namespace Zalvolin.Services.Copias;

/// <summary>Cuántas copias de seguridad se guardan por día, semana y mes (7, 4 y 12 por defecto).</summary>
public sealed class PoliticaRetencion
{
    public int Diarias { get; set; } = 7;
    public int Semanales { get; set; } = 4;
    public int Mensuales { get; set; } = 12;

    public PoliticaRetencion() { }

    public PoliticaRetencion(int diarias, int semanales, int mensuales)
    {
        Diarias = diarias;
        Semanales = semanales;
        Mensuales = mensuales;
    }

    /// <summary>La misma política sin valores negativos; si no conserva nada, conserva una diaria.</summary>
    public PoliticaRetencion Normalizada()
    {
        // Negative counts become zero, so (-2, 0, 0) becomes (0, 0, 0); that keeps nothing, so it
        // is replaced by (1, 0, 0).
        var p = new PoliticaRetencion(Math.Max(0, Diarias), Math.Max(0, Semanales), Math.Max(0, Mensuales));
        return p.Diarias + p.Semanales + p.Mensuales != 0 ? p : new PoliticaRetencion(1, 0, 0);
    }
}

public static class RetencionCopias
{
    /// <summary>
    /// Las copias a borrar según la retención: se conserva la más reciente y la más nueva de cada uno de los
    /// últimos periodos de las tres escalas.
    /// </summary>
    public static List<T> ABorrar<T>(IEnumerable<T> copias, Func<T, DateTime> fecha, PoliticaRetencion? politica)
    {
        var ordenada = copias.OrderByDescending(fecha).ToList();
        if (ordenada.Count == 0) return new List<T>();
        // No policy means 7 daily, 4 weekly and 12 monthly.
        var p = (politica ?? new PoliticaRetencion(7, 4, 12)).Normalizada();
        // The newest copy is never deleted, whatever the counts.
        var conservar = new HashSet<T> { ordenada[0] };

        Conservar(ordenada, c => fecha(c).Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), p.Diarias, conservar);
        Conservar(ordenada, c => SemanaIso(fecha(c)), p.Semanales, conservar);
        Conservar(ordenada, c => fecha(c).ToString("yyyy-MM", CultureInfo.InvariantCulture), p.Mensuales, conservar);

        // Copies equal under T's equality are kept or deleted together, and the result stays
        // newest first.
        return ordenada.Where(c => !conservar.Contains(c)).ToList();
    }

    private static void Conservar<T>(List<T> ordenada, Func<T, string> periodo, int n, HashSet<T> conservar)
    {
        if (n <= 0) return;
        // GroupBy keeps the order of first appearance in the sorted list, so groups come newest
        // period first and First is the newest copy in each. Periods without copies are skipped:
        // with Diarias = 2 and copies only on days 1, 5 and 9, the newest copies of days 9 and 5
        // are kept.
        foreach (var grupo in ordenada.GroupBy(periodo).Take(n))
            conservar.Add(grupo.First());
    }

    /// <summary>
    /// The key uses the ISO week-numbering year, so days early in January can fall into the last
    /// week of the previous year.
    /// </summary>
    private static string SemanaIso(DateTime d) =>
        ISOWeek.GetYear(d).ToString("0000", CultureInfo.InvariantCulture) + "-W"
        + ISOWeek.GetWeekOfYear(d).ToString("00", CultureInfo.InvariantCulture);
}
