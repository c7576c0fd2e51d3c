/*
 * Builds the two printable documents for a session pass: a card with one stamp row per purchased
 * session, and a statement listing every session entry with the balance. Each Generar method picks
 * a default output path when none is given, builds the document through the matching Crear method
 * with the logo from LogotipoPdf.Obtener, writes the PDF and returns the path. Both documents
 * share Cabecera for the centre header and Dato for label and value lines, and format dates and
 * numbers with one Spanish culture. The card lists only entries that are not annulled, while the
 * statement lists them all. Totals and balance always come from the Bono itself, not from counting
 * the entries.
 */
using System.Globalization;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Zalvolin.Services;

/// <summary>
/// Impresión de bonos de sesiones: la tarjeta para que el socio la guarde y el extracto del
/// consumo. Ambos documentos llevan la marca y los datos del centro para poder entregarlos al cliente.
/// </summary>
public static class ImpresionBonos
{
    /// <summary>
    /// Spanish culture used for every date and number printed: "d" gives the short date and "g" the
    /// short date plus short time.
    /// </summary>
    private static readonly CultureInfo Es = new("es-ES");

    /// <summary>
    /// Sets the QuestPDF license once, before any member of this class is first used, so every
    /// document built here is generated under it.
    /// </summary>
    static ImpresionBonos()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    /// <summary>
    /// Uses the trade name when it has visible text, otherwise the fiscal name, otherwise an empty
    /// string. For example, a blank trade name of "  " with fiscal name "X S.L." gives "X S.L.".
    /// The c! is sound because a non-blank trade name implies c is not null.
    /// </summary>
    private static string NombreCentro(DatosCentro? c)
        => !string.IsNullOrWhiteSpace(c?.nombre_comercial) ? c!.nombre_comercial : (c?.nombre_fiscal ?? "");

    /// <summary>Tarjeta de sesiones para el socio, con cuadrícula para sellar cada sesión.</summary>
    public static string GenerarTarjeta(Bono b, IList<BonoConsumo> consumos, DatosCentro? centro, string? ruta = null)
    {
        // A caller-supplied path is kept as is; only a null path gets the default name built from
        // the pass code.
        ruta ??= ImpresionInformes.RutaPorDefecto($"Bono_{b.Codigo}", ".pdf");
        CrearTarjeta(b, consumos, centro, LogotipoPdf.Obtener()).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>Extracto con el detalle de cada sesión descontada (y de las anuladas).</summary>
    public static string GenerarExtracto(Bono b, IList<BonoConsumo> consumos, DatosCentro? centro, string? ruta = null)
    {
        ruta ??= ImpresionInformes.RutaPorDefecto($"Extracto_{b.Codigo}", ".pdf");
        CrearExtracto(b, consumos, centro, LogotipoPdf.Obtener()).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>Sesiones descontadas vivas, ordenadas cronológicamente (las anuladas no se enumeran).</summary>
    public static List<BonoConsumo> ConsumosVivos(IEnumerable<BonoConsumo> consumos)
        => (consumos ?? Enumerable.Empty<BonoConsumo>())
            .Where(c => !c.Anulado)
            .OrderBy(c => c.FechaHora)
            .ThenBy(c => c.Id)
            .ToList();

    /// <summary>
    /// Returns the card document without rendering it, so it can be written or shown by the caller.
    /// The passed entries only fill the grid; the counts printed above it come from the Bono.
    /// </summary>
    public static IDocument CrearTarjeta(Bono b, IList<BonoConsumo> consumos, DatosCentro? centro, byte[]? logotipo = null)
    {
        var vivos = ConsumosVivos(consumos);

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(t => t.FontSize(10));

                page.Header().Element(h => Cabecera(h, centro, "BONO DE SESIONES", b.Codigo, logotipo));

                page.Content().PaddingVertical(12).Column(col =>
                {
                    col.Spacing(12);

                    // Datos del bono
                    col.Item().Border(1).BorderColor(Colors.Blue.Darken3).Padding(12).Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Spacing(3);
                            c.Item().Text(b.Nombre).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                            Dato(c, "Cliente", b.Cliente);
                            Dato(c, "Actividad", b.ActividadMostrar);
                            // Total, used and remaining are read from the Bono properties, not
                            // derived from consumos.
                            Dato(c, "Sesiones", $"{b.SesionesTotales} (usadas {b.Consumidas}, quedan {b.Saldo})");
                            Dato(c, "Fecha de compra", b.FechaCompra.ToString("d", Es));
                            Dato(c, "Caduca", b.FechaCaducidad.HasValue
                                                ? b.FechaCaducidad.Value.ToString("d", Es) + " (último día de uso)"
                                                : "No caduca");
                            // A status line in red appears only when the pass is not active, so an
                            // active card shows no status at all.
                            if (b.Estado != EstadoBono.Activo)
                                c.Item().PaddingTop(2).Text("Estado: " + b.EstadoMostrar)
                                    .Bold().FontColor(Colors.Red.Darken2);
                        });

                        r.ConstantItem(105).Column(q =>
                        {
                            // The QR image is built from the pass code and fitted into 100 points
                            // of the 105-point column, with the code printed beneath it as text.
                            q.Item().Width(100).Image(VerifactuService.QrPng(b.Codigo)).FitArea();
                            q.Item().AlignCenter().Text(b.Codigo).FontSize(11).SemiBold();
                        });
                    });

                    col.Item().Text("Control de sesiones").FontSize(12).Bold();
                    col.Item().Text("Anote la fecha y selle cada sesión que se use.")
                        .FontColor(Colors.Grey.Darken2);

                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(40);
                            c.ConstantColumn(130);
                            c.RelativeColumn();
                        });

                        t.Header(h =>
                        {
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Nº").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Fecha").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Sello / firma").Bold();
                        });

                        // One row per purchased session, and row n shows the nth live entry by
                        // date. With 10 sessions and 3 live entries, rows 1 to 3 carry dates and
                        // notes and rows 4 to 10 stay blank for stamping. Only the first
                        // SesionesTotales live entries can appear, and a total of zero or less
                        // leaves just the header row.
                        for (int n = 1; n <= b.SesionesTotales; n++)
                        {
                            var c = n <= vivos.Count ? vivos[n - 1] : null;
                            t.Cell().Border(.5f).BorderColor(Colors.Grey.Medium).Height(24)
                                .AlignMiddle().PaddingLeft(6).Text(n.ToString(Es));
                            t.Cell().Border(.5f).BorderColor(Colors.Grey.Medium).Height(24)
                                .AlignMiddle().PaddingLeft(6).Text(c == null ? "" : c.FechaHora.ToString("d", Es));
                            t.Cell().Border(.5f).BorderColor(Colors.Grey.Medium).Height(24)
                                .AlignMiddle().PaddingLeft(6).Text(c?.Notas ?? "").FontSize(8).FontColor(Colors.Grey.Darken1);
                        }
                    });

                    col.Item().Text("Bono nominativo e intransferible. Conserve esta tarjeta; si la pierde, el " +
                                    "centro puede imprimirla de nuevo con las sesiones ya usadas.")
                        .FontSize(8).FontColor(Colors.Grey.Darken2).Italic();
                });

                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span("Página ");
                    t.CurrentPageNumber();
                    t.Span(" de ");
                    t.TotalPages();
                });
            });
        });
    }

    public static IDocument CrearExtracto(Bono b, IList<BonoConsumo> consumos, DatosCentro? centro, byte[]? logotipo = null)
    {
        // Keeps annulled entries, unlike the card, but sorts by the same keys as ConsumosVivos so
        // the numbering below lines up with the card rows.
        var todos = (consumos ?? new List<BonoConsumo>())
            .OrderBy(c => c.FechaHora)
            .ThenBy(c => c.Id)
            .ToList();

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(t => t.FontSize(9));

                page.Header().Element(h => Cabecera(h, centro, "EXTRACTO DEL BONO", b.Codigo, logotipo));

                page.Content().PaddingVertical(12).Column(col =>
                {
                    col.Spacing(10);

                    col.Item().Border(.5f).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(c =>
                    {
                        c.Item().Text(b.Nombre).FontSize(12).Bold();
                        Dato(c, "Cliente", b.Cliente);
                        Dato(c, "Actividad", b.ActividadMostrar);
                        Dato(c, "Compra", b.FechaCompra.ToString("d", Es)
                                          + (string.IsNullOrEmpty(b.FacturaNumero) ? "" : " · factura " + b.FacturaNumero));
                        Dato(c, "Caduca", b.FechaCaducidad.HasValue
                                            ? b.FechaCaducidad.Value.ToString("d", Es) : "No caduca");
                        Dato(c, "Estado", b.EstadoMostrar);
                    });

                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(28);   // nº
                            c.ConstantColumn(95);   // fecha
                            c.ConstantColumn(60);   // origen
                            c.RelativeColumn();     // notas
                            c.ConstantColumn(70);   // usuario
                            c.ConstantColumn(70);   // estado
                        });

                        t.Header(h =>
                        {
                            foreach (var titulo in new[] { "Nº", "Fecha y hora", "Origen", "Notas", "Usuario", "Estado" })
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text(titulo).Bold();
                        });

                        // The counter advances only on live entries, so annulled ones get a dash
                        // and do not shift later numbers. For example, live, annulled, live is
                        // numbered 1, —, 2, the same numbers those two live entries have on the
                        // card.
                        int sesion = 0;
                        foreach (var c in todos)
                        {
                            string numero = c.Anulado ? "—" : (++sesion).ToString(Es);
                            var color = c.Anulado ? Colors.Grey.Medium : Colors.Black;
                            // The six texts must stay in the same order and count as the six
                            // columns, because table cells fill row by row and an extra or missing
                            // value would shift every later cell.
                            foreach (var texto in new[] { numero, c.FechaHora.ToString("g", Es), c.OrigenMostrar,
                                                          c.Notas ?? "", c.Usuario ?? "", c.EstadoMostrar })
                                t.Cell().BorderBottom(.3f).BorderColor(Colors.Grey.Lighten2).Padding(3)
                                    .Text(texto).FontColor(color);
                        }

                        // With no entries at all, a single row spanning all six columns replaces
                        // the empty table body.
                        if (todos.Count == 0)
                            t.Cell().ColumnSpan(6).Padding(6).Text("Todavía no se ha descontado ninguna sesión.")
                                .Italic();
                    });

                    // A right-aligned summary block whose figures come from the Bono, so they
                    // match the card header rather than a recount of the listed entries.
                    col.Item().AlignRight().Width(230).Column(c =>
                    {
                        c.Item().Row(r =>
                        {
                            r.RelativeItem().Text("Sesiones del bono");
                            r.ConstantItem(60).AlignRight().Text(b.SesionesTotales.ToString(Es));
                        });
                        c.Item().Row(r =>
                        {
                            r.RelativeItem().Text("Sesiones usadas");
                            r.ConstantItem(60).AlignRight().Text(b.Consumidas.ToString(Es));
                        });
                        c.Item().BorderTop(1).PaddingTop(3).Row(r =>
                        {
                            r.RelativeItem().Text("SALDO").FontSize(11).Bold();
                            r.ConstantItem(60).AlignRight().Text(b.Saldo.ToString(Es)).FontSize(11).Bold();
                        });
                    });
                });

                page.Footer().Row(r =>
                {
                    // Stamped with the local time at the moment the document is laid out.
                    r.RelativeItem().Text("Generado: " + DateTime.Now.ToString("g", Es)).FontSize(8)
                        .FontColor(Colors.Grey.Darken1);
                    r.RelativeItem().AlignRight().Text(t =>
                    {
                        t.Span("Página ");
                        t.CurrentPageNumber();
                        t.Span(" de ");
                        t.TotalPages();
                    });
                });
            });
        });
    }

    /// <summary>
    /// Shared header: centre details on the left and a fixed 190-point block on the right holding
    /// the document title and the pass code.
    /// </summary>
    private static void Cabecera(IContainer h, DatosCentro? centro, string titulo, string codigo,
                                 byte[]? logotipo)
    {
        // A missing centre becomes an empty DatosCentro, so the property reads below work and the
        // header prints with blank details.
        centro ??= new DatosCentro();
        h.Row(row =>
        {
            row.RelativeItem().Column(c =>
            {
                LogotipoPdf.Poner(c, logotipo, LogotipoPdf.AnchoMaximo, LogotipoPdf.AltoMaximo);
                c.Item().Text(NombreCentro(centro)).FontSize(16).Bold();
                // The fiscal name gets its own line only when it differs from the name shown
                // above, which happens when a trade name is present.
                if (!string.IsNullOrWhiteSpace(centro.nombre_fiscal) && centro.nombre_fiscal != NombreCentro(centro))
                    c.Item().Text(centro.nombre_fiscal);
                if (!string.IsNullOrWhiteSpace(centro.nif))
                    c.Item().Text("NIF: " + centro.nif);
                // Blank parts are dropped before joining, so missing fields leave no doubled
                // separators. Postcode and town are trimmed together, so one missing half leaves
                // no stray space. If every part is blank the line prints empty.
                c.Item().Text(string.Join(" · ", new[] { centro.direccion,
                                                         (centro.cp + " " + centro.poblacion).Trim(),
                                                         centro.provincia }
                    .Where(s => !string.IsNullOrWhiteSpace(s))));
                c.Item().Text(string.Join(" · ", new[] { centro.telefono, centro.email, centro.web }
                    .Where(s => !string.IsNullOrWhiteSpace(s))));
            });
            row.ConstantItem(190).Column(c =>
            {
                c.Item().AlignRight().Text(titulo).FontSize(14).Bold();
                c.Item().AlignRight().Text(codigo).FontSize(11).SemiBold();
            });
        });
    }

    /// <summary>
    /// Prints a label in grey semi-bold followed by its value on the same line; a null value prints
    /// as an empty string after the label.
    /// </summary>
    private static void Dato(ColumnDescriptor c, string etiqueta, string? valor)
        => c.Item().Text(t =>
        {
            t.Span(etiqueta + ": ").SemiBold().FontColor(Colors.Grey.Darken2);
            t.Span(valor ?? "");
        });
}
