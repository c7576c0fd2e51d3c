/*
 * Whether a client's record can be opened from an invoice selection, and why not.
 */
namespace Zalvolin.Services;

public enum EstadoFichaDesdeFactura
{
    Disponible,
    SinSeleccion,
    VariasFacturas,
    SinCliente,
    SinPermiso
}
