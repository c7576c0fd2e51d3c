/*
 * Prints one or more invoices on a printer chosen in the standard print dialog. Every invoice is
 * reloaded by Id and rendered to PNG pages at 200 dpi, and all pages go into one list before the
 * dialog opens, so the rendering happens even if the dialog is cancelled. The PrintPage handler
 * then draws one image per sheet until the list runs out.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Zalvolin.Views;

public static class ImpresionUi
{
    /// <summary>
    /// Imprime una o varias facturas en la impresora que elija el usuario. Cada documento se abre de nuevo desde el repositorio, de modo que las líneas van completas aunque en pantalla se llegara a la impresión desde una lista por páginas. Se imprime el documento entero, sin rango de páginas.
    /// </summary>
    public static void ImprimirFacturas(IWin32Window owner, IEnumerable<Zalvolin.Models.Factura> facturas)
    {
        // Null input and null entries count as nothing to print, which ends silently before the
        // printer check.
        var destino = (facturas ?? Enumerable.Empty<Zalvolin.Models.Factura>()).Where(f => f != null).ToList();
        if (destino.Count == 0) return;
        // el diálogo es el que resuelve la impresora: si no hay ninguna, este equipo no imprime
        if (PrinterSettings.InstalledPrinters.Count == 0)
        {
            MessageBox.Show(owner, IdiomaManager.GetTexto("Imprimir_SinImpresoras", "No hay ninguna impresora instalada en este equipo."),
                "Zalvolin", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            var centro = ConfigManager.Cargar()?.datosCentro;
            var paginas = new List<byte[]>();
            foreach (var cabecera in destino)
            {
                var factura = ServiciosApp.Facturacion.Repositorio.Obtener(cabecera.Id);
                // cada factura se genera como imágenes PNG, una por página, para mandarlas a la impresora
                paginas.AddRange(ImpresionFacturas.CrearDocumento(factura, centro, ServiciosApp.UrlQrVerifactu(factura))
                    .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = 200 }));
            }
            using var documento = new PrintDocument();
            using var dialogo = new PrintDialog { Document = documento, UseEXDialog = true, AllowSomePages = false, AllowSelection = false };
            // A single invoice names the job after its number; otherwise the count is used, e.g.
            // three invoices give "3 facturas".
            documento.DocumentName = destino.Count == 1 ? "Factura " + destino[0].NumeroMostrar : $"{destino.Count} facturas";
            if (dialogo.ShowDialog(owner) != DialogResult.OK) return;
            var pagina = 0;
            documento.PrintPage += (_, e) =>
            {
                using var ms = new MemoryStream(paginas[pagina]);
                using var imagen = System.Drawing.Image.FromStream(ms);
                // cada página se reescala a la hoja conservando su proporción
                var area = e.PageBounds;
                // The smaller ratio makes the whole image fit. An A4 page rendered at 200 dpi is
                // about 1654 by 2339 pixels; on a page of 827 by 1169 hundredths of an inch the
                // ratios are 0.5 and 0.4998, so 0.4998 is used.
                var escala = Math.Min(area.Width / (float)imagen.Width, area.Height / (float)imagen.Height);
                // Offsetting by the hard margins moves the drawing from the printable area's
                // corner to the physical corner of the sheet.
                e.Graphics.DrawImage(imagen, -e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY,
                    imagen.Width * escala, imagen.Height * escala);
                pagina++;
                e.HasMorePages = pagina < paginas.Count;
            };
            documento.Print();
        }
        catch (Exception ex) { UiKit.Error(owner, ex); }
    }
}
