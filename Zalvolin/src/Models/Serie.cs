/*
 * Describes an invoice series and turns a year and a sequence number into the printed invoice
 * number through a placeholder pattern.
 */
namespace Zalvolin.Models;

/// <summary>
/// Serie de facturación con numeración independiente (F2025-00001, R2025-00003...).
/// </summary>
public class Serie
{
    public int Id { get; set; }
    public string Codigo { get; set; } = null!;
    public string? Descripcion { get; set; }
    public string? Tipo { get; set; }
    public string? Formato { get; set; }

    /// <summary>Formatea un número de serie y ejercicio según el patrón configurado.</summary>
    public string FormatearNumero(int ejercicio, int numero)
    {
        // With no pattern, Codigo "F", year 2025 and number 3 give F2025-00003: {serie} and
        // {ejercicio} are replaced as text, then the {numero...} token is located.
        var patron = string.IsNullOrWhiteSpace(Formato) ? "{serie}{ejercicio}-{numero:00000}" : Formato!;
        var salida = patron
            .Replace("{serie}", Codigo)
            .Replace("{ejercicio}", ejercicio.ToString());

        // {numero:N} → relleno a N dígitos
        var ini = salida.IndexOf("{numero", StringComparison.Ordinal);
        // A pattern with no number placeholder gets the plain number appended, so
        // "{serie}/{ejercicio}/" yields F/2025/3.
        if (ini < 0) return salida + numero;

        var fin = salida.IndexOf('}', ini);
        var token = salida.Substring(ini, fin - ini + 1);
        // Text after the colon is a .NET custom numeric format, so {numero:000} pads to three
        // digits, and a bare {numero} uses "0", which gives no padding.
        var formatoNum = token.Contains(':') ? token.Substring(token.IndexOf(':') + 1).TrimEnd('}') : "0";
        return salida.Replace(token, numero.ToString(formatoNum));
    }

    public bool Activa { get; set; }

    public override string ToString() => $"{Codigo} · {Descripcion}";
}
