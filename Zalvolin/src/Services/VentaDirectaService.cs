/*
 * Sells shelf products and session passes at the till as one invoice that is paid in full at once.
 * Cobrar checks permission and licence, then builds a draft through FacturacionService and expands
 * each pass line into one newly created pass per unit. It then issues the invoice, records one
 * payment for the whole total and lowers stock for lines tied to a product. If anything throws
 * before the invoice is stored as issued, the saved draft is deleted and every pass created so far
 * is discarded. ResumenDia reads the Pagos and Facturas tables directly to give the totals for one
 * day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services
{
    /// <summary>
    /// Caja rápida e inmediata: venta de producto «de estantería» (tarifa) y/o de un
    /// bono de sesiones, cobrada al momento. Cada venta es una <see cref="Factura"/>
    /// más (origen `venta_directa`).
    /// </summary>
    public class VentaDirectaService
    {
        private readonly FacturacionService _fact;
        private readonly BonosService _bonos;
        private readonly ProductosRepository _productos = new ProductosRepository();

        /// <summary>
        /// Null arguments fall back to the app-wide invoicing service and to a BonosService built
        /// over that same invoicing instance, so passes and invoices go through one
        /// FacturacionService.
        /// </summary>
        public VentaDirectaService(FacturacionService facturacion = null, BonosService bonos = null)
        {
            _fact = facturacion ?? ServiciosApp.Facturacion;
            _bonos = bonos ?? new BonosService(null, _fact);
        }

        /// <summary>Línea de factura de un tipo de bono (el bono se crea al cobrar).</summary>
        public static FacturaLinea LineaDeTipoBono(TipoBono t) => new FacturaLinea
        {
            Tipo = TipoLinea.Bono,
            BonoTipoId = t.Id,
            ActividadId = t.ActividadId,
            Concepto = $"{t.Nombre} ({t.Sesiones} sesiones)",
            Cantidad = 1m,
            PrecioUnitario = t.Precio,
            TipoIva = t.TipoIva,
            CausaExencion = t.TipoIva == 0m ? "E1" : "",
        };

        /// <summary>¿Lleva alguna de las líneas un bono?</summary>
        public static bool LlevaBonos(IEnumerable<FacturaLinea> lineas)
            => lineas != null && lineas.Any(l => l.Tipo == TipoLinea.Bono);

        /// <summary>
        /// Cierra una venta. Devuelve la factura ya cobrada.
        ///
        /// <paramref name="facturaCompleta"/> pide factura completa nominativa (la del
        /// cliente). Sin cliente siempre factura simplificada.
        ///
        /// Un bono es nominativo: si la venta lo lleva, el cliente es obligatorio.
        /// </summary>
        public Factura Cobrar(IList<FacturaLinea> lineas, FormaPago metodo,
                              int? clienteId = null, bool facturaCompleta = false,
                              DateTime? fecha = null)
        {
            // Permission and licence checks run before any validation, so a user without them gets
            // that error even with an empty cart.
            PermisosService.Exigir("caja.usar");
            Zalvolin.Licencias.LicenciaService.ExigirVentaPermitida(
                "cobrar ventas en la caja");

            if (lineas == null || lineas.Count == 0)
                throw new ReglaNegocioException("Añada al menos un artículo.");
            // Any pass line requires a client, so the later clienteId.Value is only reached with a
            // client set.
            if (LlevaBonos(lineas) && clienteId == null)
                throw new ReglaNegocioException(
                    "Un bono es nominativo: elija el cliente al que se vende.");

            // Only the date part is kept, and with no date the sale is dated today; a time of
            // 15:30 drops to 00:00 of that day.
            var dia = (fecha ?? DateTime.Today).Date;
            // Holds the ids of passes created in this call, so the catch block can discard them if
            // the invoice is never issued.
            var bonosCreados = new List<int>();
            // Declared outside the try block so the catch block can tell whether a draft was
            // saved.
            Factura emitida = null;

            // Everything from the draft to the stock update runs inside the scope returned by
            // VentaDelegada, which is disposed when Cobrar returns or throws.
            using (FacturacionService.VentaDelegada())
            {
                try
                {
                    // The series is "FA" only when a full invoice is asked for and a client
                    // exists; otherwise it is "FS", so a full-invoice request without a client
                    // becomes simplified.
                    emitida = _fact.NuevoBorrador(clienteId,
                        facturaCompleta && clienteId != null ? "FA" : "FS");
                    emitida.Origen = "venta_directa";
                    emitida.FormaPago = metodo;

                    foreach (var l in lineas)
                    {
                        if (l.Tipo != TipoLinea.Bono)
                        {
                            emitida.Lineas.Add(l.Clonar());
                            continue;
                        }
                        if (l.BonoTipoId == null)
                            throw new ReglaNegocioException(
                                $"La línea «{l.Concepto}» es un bono sin tipo: añádalo desde la lista de bonos.");
                        // Quantity must be a positive whole number: 2 makes two passes, while 0,
                        // -1 or 1.5 are rejected before any pass of this line exists (passes from
                        // earlier lines are discarded by the catch).
                        if (l.Cantidad <= 0 || l.Cantidad != Math.Truncate(l.Cantidad))
                            throw new ReglaNegocioException(
                                "Los bonos se venden de uno en uno: la cantidad debe ser un número entero positivo.");
                        for (int i = 0; i < (int)l.Cantidad; i++)
                        {
                            // Each unit becomes its own pass at the line's unit price, and the
                            // line from LineaDeBono replaces the template line, so a quantity of 3
                            // gives three invoice lines; only the discount percentage is carried
                            // over from the template.
                            var bono = _bonos.CrearBonoDeVenta(clienteId.Value, l.BonoTipoId.Value,
                                dia, precio: l.PrecioUnitario);
                            // The id is recorded right after creation, so a failure in a later
                            // iteration still discards this pass.
                            bonosCreados.Add(bono.Id);
                            var bl = BonosService.LineaDeBono(bono);
                            bl.DescuentoPct = l.DescuentoPct; // el % sí se puede hacer en caja
                            emitida.Lineas.Add(bl);
                        }
                    }

                    // The draft is issued with the sale date, and the payment is taken from the
                    // total of the returned invoice.
                    var resultado = _fact.Emitir(emitida, dia);

                    // Cobro COMPLETO del total con el método elegido: el cobro de una
                    // venta de caja no admite aplazos.
                    if (resultado.Total > 0m)
                        _fact.RegistrarCobro(resultado.Id, resultado.Total, metodo, fecha: fecha);

                    // Stock: descontar las atadas al inventario.
                    foreach (var l in resultado.Lineas.Where(x => x.ProductoId != null))
                        _productos.AjustarStock(l.ProductoId.Value, l.Cantidad);

                    // The invoice is read again from the repository, so the caller gets it as
                    // stored after payment and stock changes.
                    return _fact.Repositorio.Obtener(resultado.Id);
                }
                catch
                {
                    // Si se creó algún bono y la factura no llegó a emitirse, el bono
                    // huérfano desaparece: sin factura no hay venta. Si la factura SÍ
                    // está emitida la excepción vino de otro sitio y no se borra nada:
                    // la venta ya existe.
                    if (bonosCreados.Count > 0)
                    {
                        // The sale counts as done only if the draft was saved (Id > 0) and its
                        // stored copy is Emitida; an exception from RegistrarCobro or AjustarStock
                        // after issuing therefore leaves invoice and passes in place.
                        bool emitidaOk = emitida != null && emitida.Id > 0
                                      && _fact.Repositorio.Obtener(emitida.Id)?.Estado == EstadoFactura.Emitida;
                        if (!emitidaOk)
                        {
                            // Errors while deleting the draft are swallowed, so the passes are
                            // still discarded and the original exception is still rethrown.
                            if (emitida != null && emitida.Id > 0)
                                try { _fact.EliminarBorrador(emitida.Id); } catch { }
                            foreach (var bid in bonosCreados)
                                _bonos.DescartarBonoSinFactura(bid);
                        }
                    }
                    // The original exception is rethrown with its stack trace whether or not
                    // cleanup ran, and also when no pass was created.
                    throw;
                }
            }
        }

        /// <summary>Los bonos emitidos por una venta de caja (para imprimir su soporte).</summary>
        public List<Bono> BonosDeVenta(Factura factura)
            => factura.Lineas.Where(l => l.BonoId != null)
                             .Select(l => _bonos.Obtener(l.BonoId.Value))
                             .Where(b => b != null)
                             .ToList();

        /// <summary>Resumen de caja del día: cobrado por método y nº de ventas.</summary>
        public (Dictionary<FormaPago, decimal> PorMetodo, int Ventas, decimal Total) ResumenDia(DateTime dia)
        {
            var porMetodo = new Dictionary<FormaPago, decimal>();
            int ventas; decimal total;
            using (var c = Db.Abrir())
            {
                // Amounts are summed per method in cents: 'cobro' rows add and any other tipo
                // subtracts, so a 50.00 cobro and a 10.00 other row by card give 40.00 for card.
                // The query covers every payment on that date, not only till sales.
                using (var cmd = Sql.Cmd(c,
                    "SELECT metodo, SUM(CASE tipo WHEN 'cobro' THEN importe_cent ELSE -importe_cent END) AS t\r\n" +
                    "                                                 FROM Pagos WHERE fecha = @d GROUP BY metodo"))
                {
                    cmd.Parameters.AddWithValue("@d", Sql.Fecha(dia));
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            porMetodo[Codigo.A(Sql.Str(r, "metodo"), FormaPago.Otro)] = Sql.DeCent(r, "t");
                }
                // Only issued till invoices with that issue date are counted, and COALESCE turns
                // an empty day into 0 so GetInt64 never reads null.
                using (var cmd = Sql.Cmd(c,
                    "SELECT COUNT(*), COALESCE(SUM(total_cent),0) FROM Facturas WHERE origen='venta_directa' AND estado='emitida' AND fecha_expedicion=@d"))
                {
                    cmd.Parameters.AddWithValue("@d", Sql.Fecha(dia));
                    using (var r = cmd.ExecuteReader())
                    {
                        // An aggregate without GROUP BY always returns exactly one row, so a
                        // single Read is enough.
                        r.Read(); ventas = r.GetInt32(0); total = Domain.Dinero.DeCentimos(r.GetInt64(1));
                    }
                }
            }
            return (porMetodo, ventas, total);
        }
    }
}
