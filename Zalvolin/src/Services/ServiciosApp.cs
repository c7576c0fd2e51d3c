/*
 * Holds the single FacturacionService shared by every view and connects its issue and cancel
 * callbacks to the VERI*FACTU record chain. Any failure while registering is logged and never
 * reaches the sale.
 */
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services.Verifactu;

namespace Zalvolin.Services
{
    /// <summary>
    /// Instancias únicas compartidas entre vistas, para que todas usen el mismo
    /// <c>FacturacionService</c> y, por tanto, la misma caché de series activas.
    /// </summary>
    public static class ServiciosApp
    {
        /// <summary>
        /// Created once when the class is first used, so every view reads the same instance.
        /// </summary>
        public static FacturacionService Facturacion { get; } = CrearFacturacion();

        /// <summary>
        /// Facturación conectada a VERI*FACTU: cada factura emitida o anulada se registra en la cadena
        /// (la venta no se bloquea si el registro falla, pero la cadena quedaría incompleta y conviene
        /// verlo en el log).
        /// </summary>
        private static FacturacionService CrearFacturacion() => new FacturacionService
        {
            AlEmitir = f => Proteger(() => VerifactuService.RegistrarAlta(f), f),
            AlAnular = f => Proteger(() => VerifactuService.RegistrarAnulacion(f), f)
        };

        private static void Proteger(System.Func<string> accion, Factura f)
        {
            try
            {
                // A null result from the registration means there is nothing more to send or sign.
                if (accion() == null) return;
                // En modo VERI*FACTU se solicita el envío; si no, solo se firman los pendientes.
                if (VerifactuService.ModoVerifactu) VerifactuEnvioService.SolicitarEnvio();
                else FirmaRegistrosService.FirmarPendientesConfigurado(null, true);
            }
            catch (System.Exception ex)
            {
                // Every exception is swallowed after logging, so issuing or cancelling the invoice
                // always completes; f may be null, and the null-conditional then leaves only an
                // empty number in the message.
                Zalvolin.Helpers.Logger.Escribir("VERI*FACTU: error registrando " + f?.NumeroCompleto + ": " + ex.Message);
            }
        }

        /// <summary>URL del QR de cada factura en el formato exigido por VERI*FACTU.</summary>
        public static string UrlQrVerifactu(Factura f) => VerifactuService.UrlQr(f);
    }
}
