/*
 * A voucher type definition. New instances start with 10 sessions, a TipoIva of 21 and active.
 */
namespace Zalvolin.Models;

public class TipoBono
{
    public int Id { get; set; }
    public string Nombre { get; set; }
    public int Sesiones { get; set; } = 10;
    public decimal Precio { get; set; }
    /// <summary>Null = sin caducidad.</summary>
    public int? CaducidadDias { get; set; }
    public decimal TipoIva { get; set; } = 21;
    public bool Activo { get; set; } = true;
    /// <summary>Null = válido para todas las actividades.</summary>
    public int? ActividadId { get; set; }
    public string? Actividad { get; set; }

    /// <summary>
    /// The gross price is Precio × (1 + TipoIva/100), rounded by CalculadoraFactura.Redondear. For
    /// example, 50 at 21 gives 60.5 before rounding.
    /// </summary>
    public decimal PrecioConIva =>
        Zalvolin.Domain.CalculadoraFactura.Redondear(Precio * (1 + (TipoIva / 100)));

    public override string ToString() => Nombre;
}
