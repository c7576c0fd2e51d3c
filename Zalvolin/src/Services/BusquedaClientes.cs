/*
 * Matches clients against free text in memory. The text and each client's name, surnames, NIF,
 * code, phones and e-mail are folded by Normalizar to lower case without accents, and a client
 * matches when every word of the text occurs somewhere in those fields. Filtrar returns the
 * matches sorted by surnames and then name. Unico narrows a search to a single client, preferring
 * an exact code or NIF. The remaining helpers build the «Apellidos, Nombre» and name-plus-NIF
 * labels shown in lists.
 */
using Zalvolin.Models;
using System.Globalization;
using System.Text;

namespace Zalvolin.Services;

/// <summary>
/// Búsqueda de clientes por cualquier dato que ponga el usuario —nombre, apellidos, NIF, teléfono, correo o código—, sin
/// distinguir mayúsculas, acentos ni el orden (para encontrar a "García, María" se puede escribir "maria garcia"). Sin GUI,
/// para probarla sin pantallas: filtra y ordena en memoria la lista que recibe.
/// </summary>
public static class BusquedaClientes
{
    /// <summary>Clientes que responden a una búsqueda, ordenados por apellidos y nombre (como mucho <paramref name="maximo"/>).</summary>
    public static List<Cliente> Filtrar(IEnumerable<Cliente> clientes, string texto, int maximo = int.MaxValue)
    {
        // Splitting on spaces with empty entries removed means runs of spaces add nothing. Blank
        // text gives no words, so every non-null client passes, sorted.
        var palabras = Normalizar(texto).Split([' '], StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<Cliente> q = clientes.Where(c => c != null);
        if (palabras.Length > 0)
            q = q.Where(c =>
            {
                // Null fields join as empty. Each word is matched as a substring of this string
                // and in any order, so «ana» also finds «Mariana», and «maria garcia» finds
                // «García, María».
                var campos = Normalizar(string.Join(" ", c.Nombre, c.Apellidos, c.Nif, c.Codigo,
                                                    c.Telefono1, c.Telefono2, c.Email));
                return palabras.All(p => campos.Contains(p, StringComparison.Ordinal));
            });
        // El usuario elige entre los que coinciden: se ordena por apellidos y nombre —no por el código—.
        return q.OrderBy(c => Normalizar(c.Apellidos))
                .ThenBy(c => Normalizar(c.Nombre))
                .Take(Math.Max(0, maximo))
                .ToList();
    }

    /// <summary>Minúsculas, sin acentos ni marcas diacríticas, con los espacios de los extremos recortados.</summary>
    public static string Normalizar(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // FormD splits an accented letter into its base letter plus a combining mark, so dropping
        // NonSpacingMark removes the accent: «María» becomes «maria» and «ñ» becomes «n».
        var d = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>«Apellidos, Nombre» (como se muestra y se ordena el censo).</summary>
    public static string Nombre(Cliente? c) => c == null ? "" : (c.Apellidos + ", " + c.Nombre).Trim(' ', ',');

    /// <summary>
    /// «Apellidos, Nombre» con el NIF a continuación («Pérez, Ana  ·  12345678Z»), para los censos y desplegables: dos
    /// clientes pueden llamarse igual y el NIF es lo que los distingue. Si no tiene NIF, el nombre solo; si no tiene
    /// nombre, el NIF solo.
    /// </summary>
    public static string NombreConNif(string? nombre, string? nif)
    {
        nombre = (nombre ?? "").Trim();
        nif = (nif ?? "").Trim();
        // Either part may be missing: («Pérez, Ana», "") gives «Pérez, Ana», and ("", «12345678Z»)
        // gives the NIF alone.
        return nif.Length == 0 ? nombre : nombre.Length == 0 ? nif : nombre + "  ·  " + nif;
    }

    /// <summary>Ídem sobre el cliente.</summary>
    public static string NombreConNif(Cliente? c) => c == null ? "" : NombreConNif(Nombre(c), c.Nif);

    /// <summary>El único cliente que responde a la búsqueda; <c>null</c> si varios coinciden o ninguno.</summary>
    public static Cliente? Unico(IEnumerable<Cliente> clientes, string texto)
    {
        var t = Normalizar(texto);
        if (t.Length == 0 || clientes == null) return null;
        var lista = clientes.Where(c => c != null).ToList();
        // Igualdad exacta de código o de NIF primero.
        var exactos = lista.Where(c => Normalizar(c.Codigo) == t || Normalizar(c.Nif) == t).Take(2).ToList();
        // An exact code or NIF wins only when a single client has it, and Take(2) is enough to
        // tell one from several. Otherwise free-text search decides, again asking for two results,
        // so Count == 1 means exactly one match.
        if (exactos.Count == 1) return exactos[0];
        var hits = Filtrar(lista, texto, 2);
        return hits.Count == 1 ? hits[0] : null;
    }
}
