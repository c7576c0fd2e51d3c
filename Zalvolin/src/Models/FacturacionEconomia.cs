/*
 * Status and classification values for billing: fees, invoices, collections, payment methods, a
 * member's account standing, payment direction, and invoice line and rate types.
 */
namespace Zalvolin.Models;

public enum EstadoCuota { Pendiente, Facturada, Anulada }
public enum EstadoFactura { Borrador, Emitida, Anulada }
public enum EstadoCobro { Borrador, Pendiente, Parcial, Cobrada, Vencida, Anulada }
public enum FormaPago { Efectivo, Domiciliacion, Tarjeta, Transferencia, Cheque, Financiado, Paypal, Otro }
public enum EstadoCuentaSocio { AlCorriente, ConDeuda, DeudaExcedida }
public enum TipoPago { Cobro, Devolucion }

public enum TipoLinea { Libre, Cuota, Matricula, Producto, Bono, Servicio }
public enum TipoTarifa { Ninguna, Hora, Sesion, Manual }
/// <summary>
/// Voucher origins are kept as lowercase string constants, not as enum values.
/// </summary>
public static class OrigenBono
{
    public const string Venta = "venta";
    public const string Cortesia = "cortesia";
    public const string Importacion = "importacion";
}
