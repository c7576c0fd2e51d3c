/*
 * Builds an A5 appointment voucher with QuestPDF. CrearJustificante lays out the header, a details
 * box and a footer as an unsaved IDocument. GenerarJustificante picks a default path when none is
 * given, loads the logo and writes the PDF file. Cabecera and Dato are shared layout helpers,
 * while NombreCentro and Unir turn optional centre fields into display text.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Zalvolin.Services;

/// <summary>
/// Impresión del justificante de una cita.
/// </summary>
public static class ImpresionCitas
{
    /// <summary>
    /// Fixed Spanish culture for weekday and month names, the issue timestamp and the reservation
    /// number, so output does not depend on the machine's culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Es = System.Globalization.CultureInfo.GetCultureInfo("es-ES");

    static ImpresionCitas()
    {
        // Set in the static constructor so the licence is in place before any member of the class
        // can build a document.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Uses the trade name unless it is blank, then the fiscal name, then an empty string when the
    /// centre or both names are null.
    /// </summary>
    static string NombreCentro(DatosCentro? c) =>
        string.IsNullOrWhiteSpace(c?.nombre_comercial) ? c?.nombre_fiscal ?? "" : c!.nombre_comercial;

    /// <summary>
    /// Blank parts are dropped and the rest trimmed, so missing fields leave no stray separators;
    /// ("Calle 1", " ", null, "Madrid") gives "Calle 1 · Madrid".
    /// </summary>
    static string Unir(params string?[] partes) =>
        string.Join(" · ", partes.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));

    public static string FechaLarga(DateTime fecha) =>
        fecha.ToString("dddd d 'de' MMMM 'de' yyyy", Es);

    /// <summary>
    /// Justificante de la cita dada. No se comprueba aquí si está confirmada: imprimir una cita de
    /// cualquier estado es legítimo (justificar una falta, una petición anulada…).
    /// </summary>
    public static string GenerarJustificante(ReservaDetalle cita, DatosCentro centro, string? ruta = null)
    {
        if (cita == null) throw new ArgumentNullException(nameof(cita));
        // Default name uses an invariant yyyyMMdd date plus the id, so names sort by date; id 42
        // gives "Cita_<yyyyMMdd>_42" with ".pdf".
        ruta ??= ImpresionInformes.RutaPorDefecto(
            $"Cita_{cita.Fecha.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)}_{cita.Id}", ".pdf");

        CrearJustificante(cita, centro, LogotipoPdf.Obtener()).GeneratePdf(ruta);

        return ruta;
    }

    /// <summary>
    /// Returns the document without saving it, so callers can preview or save it themselves;
    /// emitido fixes the footer timestamp and falls back to the current time when null.
    /// </summary>
    public static IDocument CrearJustificante(ReservaDetalle cita, DatosCentro centro, byte[]? logotipo = null, DateTime? emitido = null)
    {
        if (cita == null) throw new ArgumentNullException(nameof(cita));
        // A null centre becomes an empty DatosCentro so the header can read its fields without
        // null checks.
        centro ??= new DatosCentro();

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A5);
                page.Margin(30);
                page.DefaultTextStyle(t => t.FontSize(10));
                page.Header().Column(col => Cabecera(col, centro, cita, logotipo));

                page.Content().PaddingVertical(16).Column(col =>
                {
                    col.Spacing(12);
                    col.Item().Text(cita.Actividad ?? "").FontSize(16).Bold().FontColor(Colors.Blue.Darken3);

                    col.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(10)
                        .Column(c =>
                        {
                            c.Spacing(4);
                            Dato(c, "Cliente", cita.Cliente);
                            Dato(c, "Fecha", FechaLarga(cita.Fecha));
                            Dato(c, "Hora", cita.Franja);
                            // Teacher and room rows are left out when blank, while client, date
                            // and time rows always appear, empty if null.
                            if (!string.IsNullOrWhiteSpace(cita.Profesor)) Dato(c, "Profesor", cita.Profesor);
                            if (!string.IsNullOrWhiteSpace(cita.Aula)) Dato(c, "Aula", cita.Aula);

                            c.Item().PaddingTop(2).Text(t =>
                            {
                                t.Span("Estado: ").SemiBold().FontColor(Colors.Grey.Darken2);
                                // Only Cancelada is drawn in red; every other state stays black.
                                t.Span(ReservasService.TextoEstado(cita.Estado)).Bold()
                                 .FontColor(cita.Estado == EstadoReserva.Cancelada ? Colors.Red.Darken2 : Colors.Black);
                            });
                        });

                    col.Item().Text("Este justificante acredita la reserva de la cita indicada. No es un " +
                                    "documento fiscal.").FontSize(8).Italic().FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Text("Emitido: " + (emitido ?? DateTime.Now).ToString("g", Es))
                    .FontSize(8).FontColor(Colors.Grey.Darken1);
            });
        });
    }

    static void Dato(ColumnDescriptor c, string etiqueta, string? valor) =>
        c.Item().Text(t =>
        {
            t.Span(etiqueta + ": ").SemiBold().FontColor(Colors.Grey.Darken2);
            t.Span(valor ?? "");
        });

    static void Cabecera(ColumnDescriptor col, DatosCentro centro, ReservaDetalle cita, byte[]? logotipo)
    {
        col.Item().Row(row =>
        {
            row.RelativeItem().Column(c =>
            {
                LogotipoPdf.Poner(c, logotipo, 130, 48);
                c.Item().Text(NombreCentro(centro)).FontSize(14).Bold();
                // Fiscal name gets its own line only when it differs from the displayed name, so
                // it is never printed twice.
                if (!string.IsNullOrWhiteSpace(centro.nombre_fiscal) && centro.nombre_fiscal != NombreCentro(centro))
                    c.Item().Text(centro.nombre_fiscal);
                if (!string.IsNullOrWhiteSpace(centro.nif)) c.Item().Text("NIF: " + centro.nif);
                // Postcode and town are joined first; if both are null the resulting " " is
                // dropped by Unir, and a lone value is trimmed.
                c.Item().Text(Unir(centro.direccion, centro.cp + " " + centro.poblacion, centro.provincia)).FontSize(9);
                c.Item().Text(Unir(centro.telefono, centro.email, centro.web)).FontSize(9);
            });
            // Fixed 140-point right column for the title and number; the left column takes the
            // remaining width.
            row.ConstantItem(140).Column(c =>
            {
                c.Item().AlignRight().Text("JUSTIFICANTE DE CITA").FontSize(12).Bold();
                c.Item().AlignRight().Text("Reserva nº " + cita.Id.ToString(Es)).FontSize(9).SemiBold();
            });
        });
        col.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);
    }
}
