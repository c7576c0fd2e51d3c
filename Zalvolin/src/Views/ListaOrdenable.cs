/*
 * Sorts grid data by the clicked column and keeps that sort across reloads. ListaOrdenable copies
 * its items. On a sort request it takes a key per row from the map or the property value, orders
 * the rows with Comparar, rewrites the inner list and raises one Reset so bound grids redraw.
 * RejillaOrdenable.Asignar reads the grid's sorted column and direction, binds a new list and
 * sorts it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Zalvolin.Views;

/// <summary>
/// Una <see cref="BindingList{T}"/> que ordena al pulsar en una columna. El orden se resuelve por las propiedades del propio objeto, ascendente y descendente, con la misma comparación en los dos sentidos.
/// <para/>Donde la clave de orden no es el valor de la propiedad, se pasa un mapa de propiedad a clave en la construcción.
/// </summary>
public sealed class ListaOrdenable<T> : BindingList<T>
{
    /// <summary>
    /// Maps a property name to its sort key; a column not in the map sorts by its property value.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Func<T, object>>? _claves;
    private bool _ordenada;
    private PropertyDescriptor? _propiedad;
    private ListSortDirection _direccion;

    /// <summary>
    /// The items are copied into a new list, and null counts as empty.
    /// </summary>
    public ListaOrdenable(IEnumerable<T> elementos, IReadOnlyDictionary<string, Func<T, object>>? claves = null)
        : base((elementos ?? Enumerable.Empty<T>()).ToList())
        => _claves = claves;

    protected override bool SupportsSortingCore => true;
    protected override bool IsSortedCore => _ordenada;
    protected override PropertyDescriptor? SortPropertyCore => _propiedad;
    protected override ListSortDirection SortDirectionCore => _direccion;

    /// <summary>Ordena por una propiedad del registro, sin interfaz; lo que llama al pulsar la cabecera es ApplySortCore.</summary>
    public void Ordenar(string propiedad, ListSortDirection direccion)
    {
        var pd = TypeDescriptor.GetProperties(typeof(T))[propiedad]
            ?? throw new ArgumentException("Propiedad desconocida: " + propiedad, nameof(propiedad));
        ApplySortCore(pd, direccion);
    }

    protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
    {
        Func<T, object> clave = _claves != null && _claves.TryGetValue(prop.Name, out var f)
            ? f : (T x) => prop.GetValue(x);

        // Each key is computed once per row, not on every comparison.
        var filas = this.Select(x => (Fila: x, Valor: clave(x))).ToList();
        var desc = direction == ListSortDirection.Descending;
        // estable: a igual comparación (y los vacíos siempre al final, sea como sea el sentido) se respeta el orden que venía de la consulta
        var ordenadas = filas.OrderBy(x => x.Valor, Comparer<object>.Create((a, b) => Comparar(a, b, desc))).ToList();

        // Items is the wrapped list, so rewriting it raises no per-item events; the Reset below
        // tells bound controls to reload.
        Items.Clear();
        foreach (var x in ordenadas) Items.Add(x.Fila);

        _ordenada = true;
        _propiedad = prop;
        _direccion = direction;
        OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
    }
    protected override void RemoveSortCore()
    {
        // The items stay in their current order, and the direction field keeps its last value.
        _ordenada = false;
        _propiedad = null;
    }

    /// <summary>
    /// Compara dos valores con la culture actual y sin distinguir mayúsculas, y con un ÚNICO sentido fijo para todo: los nulos y las cadenas vacías siempre al final, y a igual valor da igual el sentido de la flecha — se respeta el orden de la consulta.
    /// </summary>
    public static int Comparar(object? a, object? b, bool descendente = false)
    {
        // Null, DBNull and the empty string count as empty; a string of spaces does not.
        var nuloA = a is null or DBNull || (a is string sa && sa.Length == 0);
        var nuloB = b is null or DBNull || (b is string sb && sb.Length == 0);
        // Empties are handled before the direction is applied, so they stay last both ways;
        // descending with a null and b 5 returns 1, which puts the null after 5.
        if (nuloA || nuloB) return nuloA == nuloB ? 0 : (nuloA ? 1 : -1);
        var c = CompararValores(a, b);
        return descendente ? -c : c;
    }

    static int CompararValores(object? a, object? b)
    {
        if (a is string x && b is string y) return string.Compare(x, y, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        // Two values of the same comparable type use their own order; mixed types such as an int
        // and a decimal fall through to text, where "10" sorts before "9".
        if (a is IComparable ca && a.GetType() == b?.GetType()) return ca.CompareTo(b); // fechas, importes, porcentajes, enteros
        return string.Compare(Convert.ToString(a, CultureInfo.CurrentCulture),
                              Convert.ToString(b, CultureInfo.CurrentCulture),
                              CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
    }
}

/// <summary>Pega una <see cref="ListaOrdenable{T}"/> a un <see cref="System.Windows.Forms.DataGridView"/>, conservando el orden pedido por el usuario entre una carga y la siguiente.</summary>
public static class RejillaOrdenable
{
    /// <summary>
    /// Asigna a la rejilla una <see cref="ListaOrdenable{T}"/> nueva con los datos y, si había una columna enlazada ordenada, la vuelve a ordenar en el mismo sentido.
    /// </summary>
    public static ListaOrdenable<T> Asignar<T>(System.Windows.Forms.DataGridView dg, IEnumerable<T> datos,
                                               IReadOnlyDictionary<string, Func<T, object>>? claves = null)
    {
        // The previous sort is read before the new list is bound to the grid.
        var orden = dg.SortedColumn;
        var sentido = dg.SortOrder;
        var lista = new ListaOrdenable<T>(datos, claves);
        dg.DataSource = lista;
        // que la columna siga enlazada de verdad: una sin nombre de propiedad se refresca en vacío, y el Sort no haría nada
        if (orden != null && sentido != System.Windows.Forms.SortOrder.None && orden.DataGridView == dg && orden.IsDataBound)
            dg.Sort(orden, sentido == System.Windows.Forms.SortOrder.Descending
                ? ListSortDirection.Descending : ListSortDirection.Ascending);
        return lista;
    }
}
