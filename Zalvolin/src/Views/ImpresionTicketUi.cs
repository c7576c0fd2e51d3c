/*
 * Prints the sale ticket of an invoice. Imprimir reloads the invoice when it has no lines and
 * stops with a notice unless the invoice is issued. It asks before printing a full invoice that
 * lacks the recipient's address. It then tries the receipt printer, and falls back to a PDF ticket
 * when no printer is configured, or when the print fails and the user agrees. Other exceptions go
 * to UiKit.Error instead of being thrown.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using System;
using System.Windows.Forms;

namespace Zalvolin.Views
{
    /// <summary>Imprime un ticket de venta.</summary>
    public static class ImpresionTicketUi
    {
        static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        /// <summary>Admite ticket: una factura emitida</summary>
        public static bool Admite(Factura f) => f is { Estado: EstadoFactura.Emitida };

        /// <summary>Imprime el ticket de la factura</summary>
        /// <param name="abrirCajon">Abre el cajón al imprimir en la impresora de tickets</param>
        public static void Imprimir(Control dueno, Factura factura, decimal? entregado = null, bool abrirCajon = false)
        {
            if (factura == null) return;
            try
            {
                // sin líneas cargadas se vuelve a leer la factura completa
                if (factura.Id > 0 && factura.Lineas.Count == 0)
                    factura = ServiciosApp.Facturacion.Repositorio.Obtener(factura.Id);
                if (!Admite(factura))
                {
                    Avisos.Aviso(dueno, T("Ticket_SoloEmitidas", "El ticket solo se puede imprimir de una factura emitida."));
                    return;
                }
                // una factura completa sin el domicilio del destinatario no sirve: antes de imprimir se avisa, sin más bloqueo que el de la propia factura
                if (DestinatarioTicket.FaltaDomicilio(factura)
                    && !UiKit.Confirmar(dueno, T("Ticket_FaltaDomicilio", "Es una factura completa y no tiene el domicilio del destinatario, que debe constar en ella. ¿Imprimir el ticket igualmente?")))
                    return;
                var opciones = ImpresoraTickets.Opciones();
                // With a configured printer, a successful print returns at once; a failure shows
                // its message with the PDF question, and declining ends with no ticket at all.
                if (TicketEscPos.Configurada(opciones))
                {
                    try
                    {
                        ImpresoraTickets.ImprimirTicket(factura, opciones, entregado, abrirCajon);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // que la impresora falle no deja al cobrador sin ticket: se ofrece el PDF en su lugar
                        if (!UiKit.Confirmar(dueno, ex.Message + Environment.NewLine + Environment.NewLine + T("Caja_TicketPdfEnSuLugar", "¿Generar el ticket en PDF?")))
                            return;
                    }
                }
                ImpresionFacturas.Abrir(ImpresionInformes.GenerarTicket(factura, ConfigManager.Cargar()?.datosCentro,
                    null, ServiciosApp.UrlQrVerifactu(factura), entregado,
                    LogotipoCentroService.ParaTicket(opciones)));
            }
            catch (Exception ex) { UiKit.Error(dueno, ex); }
        }
    }
}
