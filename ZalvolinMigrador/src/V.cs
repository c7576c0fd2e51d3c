/*
 * Extension methods read one column from a row dictionary and coerce it to a type. They return
 * null, 0 or false when the key is absent, so callers cope with SELECTs that left a column out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zalvolin.Migrador;

/// <summary>
/// Acceso tolerante a las filas que llegan del OleDb: los SELECT pueden no traer
/// alguna columna y los tipos vienen sin garantías.
/// </summary>
internal static class V
{
    public static object? G(this Dictionary<string, object?> f, string col)
        => f.TryGetValue(col, out var v) ? v : null;

    /// <summary>
    /// Empty or whitespace-only text counts as no value.
    /// </summary>
    public static string? S(this Dictionary<string, object?> f, string col)
        => Convert.ToString(f.G(col))?.Trim() is { Length: > 0 } s ? s : null;

    public static int I(this Dictionary<string, object?> f, string col)
        => f.G(col) is { } v ? Convert.ToInt32(v) : 0;

    public static bool B(this Dictionary<string, object?> f, string col)
        => f.G(col) is { } v && Convert.ToBoolean(v);

    /// <summary>Fecha escrita por VB6 (ADODB), rechazando los centinelas de 30-dic-1899.</summary>
    public static DateTime? D(this Dictionary<string, object?> f, string col)
    {
        // Anything that is not a DateTime, and any date in 1900 or earlier such as 30-Dec-1899,
        // yields null.
        if (f.G(col) is DateTime d && d.Year > 1900) return d;
        return null;
    }

    /// <summary>
    /// El origen puede traer importes como float/double además de decimal:
    /// tolerar los tres y redondear a 4 decimales; si no, se intenta leer como texto.
    /// </summary>
    public static decimal M(this Dictionary<string, object?> f, string col)
    {
        var v = f.G(col);
        if (v is null) return 0;
        if (v is decimal d) return d;
        // A float is widened to double first, and the result is rounded to 4 places, so 0.1f gives
        // 0.1 rather than 0.100000001.
        if (v is float fl) return Math.Round((decimal)(double)fl, 4);
        if (v is double db) return Math.Round((decimal)db, 4);
        // Text is read with the invariant culture after commas become points, so "12,5" gives
        // 12.5. If both appear, the earlier kind is a thousands separator and is dropped first.
        // Unparseable text gives 0.
        var t = Convert.ToString(v);
        if (t is not null && t.Contains(',') && t.Contains('.'))
            t = t.LastIndexOf(',') > t.LastIndexOf('.') ? t.Replace(".", "") : t.Replace(",", "");
        return decimal.TryParse(t?.Replace(',', '.'), NumberStyles.Any,
                                CultureInfo.InvariantCulture, out var x) ? x : 0;
    }
}
