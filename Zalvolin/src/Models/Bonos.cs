/*
 * The states a voucher can be in, and the filters for listing vouchers.
 */
namespace Zalvolin.Models;

public enum EstadoBono { Activo, PendienteFactura, SinFactura, Agotado, Caducado, Anulado }
public enum FiltroBono { Vigentes, PorCaducar, SaldoBajo, Agotados, Caducados, Todos }
