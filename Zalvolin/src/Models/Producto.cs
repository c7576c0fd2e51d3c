/*
 * A shop item with a price, a VAT rate that defaults to 21, and optional stock and alert levels.
 */
namespace Zalvolin.Models;

/// <summary>
/// Artículo de la tienda del centro (bebida, ropa, accesorios...).
/// </summary>
public class Producto
{
    public int Id { get; set; }
    public string? Codigo { get; set; }
    public string Nombre { get; set; } = null!;
    public string? Categoria { get; set; }
    public decimal Precio { get; set; }
    public decimal TipoIva { get; set; } = 21;
    public bool Activo { get; set; } = true;
    public int? Stock { get; set; }
    public int? StockAlerta { get; set; }

    /// <summary>
    /// Shows "code · name" when a code exists and the name alone when not, e.g. "B01 · Agua".
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Codigo) ? Nombre : $"{Codigo} · {Nombre}";
}
