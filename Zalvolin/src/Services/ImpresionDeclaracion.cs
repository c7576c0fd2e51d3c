/*
 * Writes the billing system's declaration as an A4 PDF with the same QuestPDF fluent layout as the
 * other documents. The texts come from DeclaracionResponsable: the pending-data warning in red when
 * something is missing, the heading and version, each lettered section a) to l) and the signature
 * line, with page numbers in the footer.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Zalvolin.Services;

/// <summary>
/// PDF de la declaración responsable del sistema informático de facturación.
/// </summary>
public static class ImpresionDeclaracion
{
    static ImpresionDeclaracion()
    {
        // Como en el resto de documentos: la licencia se fija antes de construir ninguno.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Escribe la declaración en PDF y devuelve la ruta. Sin ruta, va a la carpeta de los PDF;
    /// sin datos, con los de la versión en curso.
    /// </summary>
    public static string Generar(string? ruta, DatosDeclaracion? datos = null)
    {
        datos ??= new DatosDeclaracion();
        ruta ??= ImpresionInformes.RutaPorDefecto("Declaracion_responsable_Zalvolin_" + datos.Version, ".pdf");
        Crear(datos).GeneratePdf(ruta);
        return ruta;
    }

    public static IDocument Crear(DatosDeclaracion datos)
    {
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(50);
            page.DefaultTextStyle(t => t.FontSize(10));

            page.Header().Column(col =>
            {
                col.Item().Text(DeclaracionResponsable.Titulo).FontSize(13).Bold();
                // Una versión vacía se imprime con el mismo marcador que en pantalla.
                col.Item().Text("Versión del programa: "
                    + (string.IsNullOrWhiteSpace(datos.Version) ? "[falta la versión]" : datos.Version))
                    .FontColor(Colors.Grey.Darken2);
                col.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);
            });

            page.Content().PaddingVertical(12).Column(col =>
            {
                col.Spacing(8);

                // Lo que falta por completar va delante, en rojo; si no falta nada no sale.
                string aviso = DeclaracionResponsable.Aviso(datos);
                if (aviso.Length > 0) col.Item().Text(aviso).Bold().FontColor(Colors.Red.Darken2);

                foreach (ApartadoDeclaracion ap in DeclaracionResponsable.Apartados(datos))
                {
                    col.Item().Column(a =>
                    {
                        a.Item().Text(ap.Letra + ") " + ap.Titulo).SemiBold();
                        a.Item().Text(ap.Texto).LineHeight(1.2f);
                    });
                }

                // Espacio para la firma sobre la línea del productor.
                col.Item().PaddingTop(30).Text("Fdo.: Productor Ejemplo, NIF 00000000T");
            });

            page.Footer().AlignRight().Text(t =>
            {
                t.Span("Página ").FontSize(8);
                t.CurrentPageNumber().FontSize(8);
                t.Span(" de ").FontSize(8);
                t.TotalPages().FontSize(8);
            });
        }));
    }
}
