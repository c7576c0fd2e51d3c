/*
 * Builds a Spanish-language A4 invoice PDF with QuestPDF from a Factura and the business's
 * DatosCentro, and opens files through the system shell. GenerarPdf chooses a path under
 * CarpetaPdf when none is given, then calls CrearDocumento. The short CrearDocumento overload
 * fetches the optional logo and hands off to the full overload, which lays out the header, content
 * and footer. The content column stacks, in order, the customer block, the corrective-invoice
 * note, the line table, the VAT breakdown, the totals, the payment method, the notes and the QR
 * row. Amounts are printed as stored on the Factura and are never recomputed here.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Views;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Zalvolin.Services;

public static class ImpresionFacturas
{
    /// <summary>
    /// One culture for every date, quantity, percentage and N2 figure, so output does not depend on
    /// the machine's culture; for example 12345.6 with "N2" prints "12.345,60".
    /// </summary>
    private static readonly CultureInfo Es = new("es-ES");

    /// <summary>
    /// The static constructor runs before any member of the class is used, so the license is set
    /// before any GeneratePdf call.
    /// </summary>
    static ImpresionFacturas()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Points to a "facturas" folder beside the database file, using Db.RutaBaseDatos when set and
    /// Db.ResolverRuta() otherwise; it is recomputed on every access.
    /// </summary>
    public static string CarpetaPdf =>
        Path.Combine(Path.GetDirectoryName(Db.RutaBaseDatos ?? Db.ResolverRuta())!, "facturas");

    /// <summary>
    /// Returns the path actually written. A caller-supplied ruta is used as is, and its folder is
    /// not created.
    /// </summary>
    public static string GenerarPdf(Factura f, DatosCentro centro, string? ruta = null, string? urlQr = null)
    {
        if (ruta == null)
        {
            Directory.CreateDirectory(CarpetaPdf);
            // Unnumbered invoices fall back to "borrador_" plus the Id, so Id 7 gives
            // borrador_7.pdf. A later call for the same number writes to the same path.
            var nombre = f.NumeroCompleto ?? $"borrador_{f.Id}";
            // Series separators such as '/' would otherwise be read as folders, so "F/12" becomes
            // "F_12.pdf".
            foreach (var c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
            ruta = Path.Combine(CarpetaPdf, nombre + ".pdf");
        }
        CrearDocumento(f, centro, urlQr).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>
    /// Loads the logo through LogotipoCentroService.ObtenerOpcional on every call; the other
    /// overload lets callers pass logo bytes directly.
    /// </summary>
    public static IDocument CrearDocumento(Factura f, DatosCentro centro, string? urlQr = null)
        => CrearDocumento(f, centro, urlQr, LogotipoCentroService.ObtenerOpcional());

    public static IDocument CrearDocumento(Factura f, DatosCentro centro, string? urlQr, byte[]? logotipo)
    {
        // A null centro becomes an empty DatosCentro, so the header prints blanks instead of
        // failing. The RGPD footer text is read once, before layout.
        centro ??= new DatosCentro();
        var pieRgpd = RgpdService.PieFacturasActual(centro);
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(36);
            page.DefaultTextStyle(t => t.FontSize(9));

            // Issuer data fills the flexible left column, and the document title, number and dates
            // sit in a fixed 200pt column on the right.
            page.Header().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    // Drawn only for non-empty bytes and bounded to 150x55pt; FitArea scales the
                    // image to fit inside that box.
                    if (logotipo is { Length: > 0 })
                        c.Item().PaddingBottom(4).MaxWidth(LogotipoPdf.AnchoMaximo).MaxHeight(LogotipoPdf.AltoMaximo).Image(logotipo).FitArea();
                    // The commercial name is preferred as the heading. When it is blank, the
                    // fiscal name is the heading and is printed again on the next line.
                    c.Item().Text(string.IsNullOrWhiteSpace(centro.nombre_comercial)
                        ? centro.nombre_fiscal ?? "" : centro.nombre_comercial).FontSize(16).Bold();
                    if (!string.IsNullOrWhiteSpace(centro.nombre_fiscal)) c.Item().Text(centro.nombre_fiscal);
                    if (!string.IsNullOrWhiteSpace(centro.nif)) c.Item().Text("NIF: " + centro.nif);
                    // Only non-blank parts are joined with " · ". The postcode and town are
                    // trimmed together, so a missing one leaves no stray space and both missing
                    // drops the part.
                    c.Item().Text(string.Join(" · ", new[]
                        { centro.direccion, $"{centro.cp} {centro.poblacion}".Trim(), centro.provincia }
                        .Where(s => !string.IsNullOrWhiteSpace(s))));
                    c.Item().Text(string.Join(" · ", new[] { centro.telefono, centro.email, centro.web }
                        .Where(s => !string.IsNullOrWhiteSpace(s))));
                });
                row.ConstantItem(200).Column(c =>
                {
                    c.Item().AlignRight().Text(TituloDocumento(f)).FontSize(14).Bold();
                    c.Item().AlignRight().Text("Nº " + (f.NumeroCompleto ?? "BORRADOR")).FontSize(11).SemiBold();
                    // A missing issue date prints today's date.
                    c.Item().AlignRight().Text("Fecha: " + (f.FechaExpedicion ?? DateTime.Today).ToString("d", Es));
                    // The operation date is shown only when it differs from the issue date.
                    if (f.FechaOperacion.HasValue && f.FechaOperacion != f.FechaExpedicion)
                        c.Item().AlignRight().Text("Fecha operación: " + f.FechaOperacion.Value.ToString("d", Es));
                    if (f.FechaVencimiento.HasValue)
                        c.Item().AlignRight().Text("Vencimiento: " + f.FechaVencimiento.Value.ToString("d", Es));
                });
            });

            page.Content().PaddingVertical(12).Column(col =>
            {
                col.Spacing(10);
                // The customer box is omitted entirely when both the name and the NIF are blank.
                if (!string.IsNullOrWhiteSpace(f.ClienteNombre) || !string.IsNullOrWhiteSpace(f.ClienteNif))
                {
                    col.Item().Border(.5f).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(c =>
                    {
                        c.Item().Text("Cliente").Bold();
                        c.Item().Text(f.ClienteNombre ?? "");
                        if (!string.IsNullOrWhiteSpace(f.ClienteNif)) c.Item().Text("NIF: " + f.ClienteNif);
                        var dir = string.Join(" · ", new[] { f.ClienteDireccion, $"{f.ClienteCp} {f.ClientePoblacion}".Trim(), f.ClienteProvincia }
                            .Where(s => !string.IsNullOrWhiteSpace(s)));
                        if (dir.Length > 0) c.Item().Text(dir);
                    });
                }

                if (f.EsRectificativa)
                    col.Item().Text("Factura rectificativa. Motivo: " + f.MotivoRectificacion).Italic();

                col.Item().Table(t =>
                {
                    // The concept column takes whatever width remains after the five fixed numeric
                    // columns, which are measured in points.
                    t.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(5);
                        c.ConstantColumn(45);  // cantidad
                        c.ConstantColumn(60);  // precio
                        c.ConstantColumn(40);  // dto
                        c.ConstantColumn(40);  // iva
                        c.ConstantColumn(65);  // importe
                    });
                    t.Header(h =>
                    {
                        // Each pair holds the header text and whether it is right-aligned. The
                        // IContainer cast gives both branches of the conditional the same type.
                        foreach (var (cab, num) in new[] { ("Concepto", false), ("Cant.", true), ("Precio", true),
                                                           ("Dto.", true), ("IVA", true), ("Importe", true) })
                        {
                            var celda = h.Cell().Background(Colors.Grey.Lighten3).Padding(3);
                            (num ? celda.AlignRight() : (IContainer)celda).Text(cab).Bold();
                        }
                    });
                    // Cells fill the table row by row in call order, so exactly six must be added
                    // per line or every later row shifts.
                    foreach (var l in f.Lineas)
                    {
                        t.Cell().BorderBottom(.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(l.Concepto);
                        t.Cell().BorderBottom(.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).AlignRight().Text(l.Cantidad.ToString("0.##", Es));
                        t.Cell().BorderBottom(.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).AlignRight().Text(l.PrecioUnitario.ToString("N2", Es));
                        // A zero discount leaves the cell empty instead of printing "0 %".
                        t.Cell().BorderBottom(.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).AlignRight().Text(l.DescuentoPct == 0 ? "" : l.DescuentoPct.ToString("0.##", Es) + " %");
                        t.Cell().BorderBottom(.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).AlignRight().Text(l.TipoIva.ToString("0.##", Es) + " %");
                        t.Cell().BorderBottom(.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).AlignRight().Text(l.Base.ToString("N2", Es));
                    }
                });

                // The VAT breakdown has one row per entry in f.Impuestos, in the 260pt
                // right-aligned area also used by the totals below.
                col.Item().AlignRight().Width(260).Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn();
                        c.ConstantColumn(70);
                        c.ConstantColumn(70);
                    });
                    t.Header(h =>
                    {
                        h.Cell().Padding(2).Text("Tipo IVA").Bold();
                        h.Cell().Padding(2).AlignRight().Text("Base").Bold();
                        h.Cell().Padding(2).AlignRight().Text("Cuota").Bold();
                    });
                    foreach (var i in f.Impuestos)
                    {
                        // An exemption cause is appended to the rate, so rate 0 with cause E1
                        // prints "0 % (exenta E1)".
                        var tipo = i.TipoIva.ToString("0.##", Es) + " %" + (string.IsNullOrEmpty(i.CausaExencion) ? "" : " (exenta " + i.CausaExencion + ")");
                        t.Cell().Padding(2).Text(tipo);
                        t.Cell().Padding(2).AlignRight().Text(i.Base.ToString("N2", Es));
                        t.Cell().Padding(2).AlignRight().Text(i.Cuota.ToString("N2", Es));
                    }
                });

                // The totals go through Importe and so carry the configured currency, unlike the
                // plain N2 figures in the tables above.
                col.Item().AlignRight().Width(260).Column(c =>
                {
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text("Base imponible");
                        r.ConstantItem(90).AlignRight().Text(Importe(f.BaseImponible));
                    });
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text("IVA");
                        r.ConstantItem(90).AlignRight().Text(Importe(f.CuotaIva));
                    });
                    c.Item().BorderTop(1).PaddingTop(3).Row(r =>
                    {
                        r.RelativeItem().Text("TOTAL").Bold().FontSize(12);
                        r.ConstantItem(90).AlignRight().Text(Importe(f.Total)).Bold().FontSize(12);
                    });
                });

                // UiKit.Texto turns the FormaPago value into its display text.
                col.Item().Text("Forma de pago: " + UiKit.Texto(f.FormaPago));

                if (!string.IsNullOrWhiteSpace(f.Notas))
                    col.Item().Text(f.Notas).FontColor(Colors.Grey.Darken2);

                // The QR row appears only when urlQr is non-blank; VerifactuService.QrPng renders
                // the code into an 80pt-wide box.
                if (!string.IsNullOrWhiteSpace(urlQr))
                    col.Item().PaddingTop(6).Row(r =>
                    {
                        r.ConstantItem(80).Image(VerifactuService.QrPng(urlQr));
                        r.RelativeItem().PaddingLeft(8).AlignMiddle().Column(q =>
                        {
                            q.Item().Text("QR tributario").Bold();
                            // The AEAT legend and the VERI*FACTU mark are added only when
                            // EsQrVerifactu accepts the URL.
                            if (VerifactuService.EsQrVerifactu(urlQr))
                            {
                                q.Item().Text("Factura verificable en la sede electrónica de la AEAT").FontSize(8);
                                q.Item().Text("VERI*FACTU").FontSize(9).Bold();
                            }
                        });
                    });
            });

            // The footer prints the RGPD text, when present, in 6.5pt type above "Página X de Y"
            // numbering.
            page.Footer().Column(pie =>
            {
                if (!string.IsNullOrWhiteSpace(pieRgpd))
                    pie.Item().PaddingBottom(3).Text(pieRgpd).FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                pie.Item().AlignCenter().Text(t =>
                {
                    t.Span("Página "); t.CurrentPageNumber(); t.Span(" de "); t.TotalPages();
                });
            });
        }));
    }

    /// <summary>
    /// The amount is formatted with OpcionesService using the currency returned by
    /// OpcionesService.Moneda().
    /// </summary>
    private static string Importe(decimal valor) => OpcionesService.Formatear(valor, OpcionesService.Moneda());

    /// <summary>Abre una ruta (fichero o carpeta) con la aplicación asociada del sistema.</summary>
    /// <remarks>Bajo Mono en Linux el shell no abre documentos (intenta ejecutarlos): ahí, xdg-open.</remarks>
    public static void Abrir(string ruta) =>
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + ruta.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(ruta) { UseShellExecute = true });

    /// <summary>
    /// Checks run in order of precedence: draft, then corrective, then simplified (F2), then
    /// cancelled. A cancelled corrective invoice is therefore titled "FACTURA RECTIFICATIVA".
    /// </summary>
    private static string TituloDocumento(Factura f)
    {
        if (f.Estado == EstadoFactura.Borrador) return "BORRADOR";
        if (f.EsRectificativa) return "FACTURA RECTIFICATIVA";
        if (f.Tipo == "F2") return "FACTURA SIMPLIFICADA";
        return f.Estado == EstadoFactura.Anulada ? "FACTURA (ANULADA)" : "FACTURA";
    }
}
