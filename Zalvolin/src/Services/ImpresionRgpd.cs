/*
 * Builds two data-protection PDFs with QuestPDF's fluent layout: a consent form for one member and
 * the record of processing activities. Each public Generar method picks a default path when none
 * is given, fetches the logo and calls the matching Crear method. The Crear method only builds the
 * IDocument, and GeneratePdf then writes it. Both documents use the same A4 page with 36pt margins
 * and 9pt text. They share Cabecera for the header and Pie for the footer with page numbers. Dato
 * and Unir print labelled values and leave a line to fill in by hand when a value is missing.
 */
using System.Globalization;
using System.IO;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Zalvolin.Services;

/// <summary>
/// PDFs del kit RGPD: formulario de consentimiento informado y registro de actividades de
/// tratamiento. QuestPDF, como el resto de documentos del programa.
/// </summary>
public static class ImpresionRgpd
{
    /// <summary>
    /// All date formatting goes through this culture, so month names and day/month order come out
    /// in Spanish whatever the machine's culture is.
    /// </summary>
    static readonly CultureInfo Es = new CultureInfo("es-ES");

    static ImpresionRgpd()
    {
        // A static constructor runs before any member of the class is first used, so the license
        // is set before any document is built.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Fallback order: a non-blank commercial name, then the responsable's Nombre, then the fiscal
    /// name, then "". Only a null Nombre falls through, so an empty Nombre yields "". Example:
    /// commercial "  ", Nombre null, fiscal "X" gives "X".
    /// </summary>
    static string NombreCentro(DatosCentro? c, DatosResponsable? r) =>
        !string.IsNullOrWhiteSpace(c?.nombre_comercial) ? c!.nombre_comercial
            : r?.Nombre ?? c?.nombre_fiscal ?? "";

    static string Unir(string separador, params string?[] partes) =>
        string.Join(separador, partes.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));

    static void Cabecera(IContainer h, DatosCentro? centro, DatosResponsable? r, string titulo, string subtitulo,
        byte[]? logotipo)
    {
        h.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    LogotipoPdf.Poner(c, logotipo, LogotipoPdf.AnchoMaximo, LogotipoPdf.AltoMaximo);
                    c.Item().Text(NombreCentro(centro, r)).FontSize(14).Bold();
                    // Prints the responsable's name only when it differs from the heading. This
                    // avoids printing it twice when NombreCentro fell back to that same name.
                    if (!string.IsNullOrWhiteSpace(r?.Nombre) && r!.Nombre != NombreCentro(centro, r)) c.Item().Text(r.Nombre);
                    if (!string.IsNullOrWhiteSpace(r?.Nif)) c.Item().Text("NIF: " + r!.Nif);
                    c.Item().Text(Unir(" · ", r?.Direccion, r?.Email, r?.Telefono)).FontSize(8.5f);
                });
                // The title column is fixed at 230pt wide, and the centre's details take whatever
                // width remains on the left.
                row.ConstantItem(230).Column(c =>
                {
                    c.Item().AlignRight().Text(titulo).FontSize(12).Bold();
                    if (!string.IsNullOrWhiteSpace(subtitulo)) c.Item().AlignRight().Text(subtitulo).FontSize(9).SemiBold();
                });
            });
            col.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);
        });
    }

    static void Pie(IContainer f, string? extra)
    {
        f.Column(col =>
        {
            col.Item().Text("Plantillas y herramientas de ayuda para cumplir el RGPD y la LOPDGDD. No constituyen " +
                            "asesoramiento legal: revise los textos con su asesor o con su delegado de protección de " +
                            "datos antes de usarlos.")
                .FontSize(7).Italic().FontColor(Colors.Grey.Darken1);
            col.Item().Row(r =>
            {
                // The timestamp is read at render time in short Spanish date and time. The extra
                // text follows after a separator and disappears when it is null or blank.
                r.RelativeItem().Text(Unir(" · ",
                    "Generado con el Kit RGPD de Zalvolin: " + DateTime.Now.ToString("g", Es),
                    extra)).FontSize(7).FontColor(Colors.Grey.Darken1);
                // QuestPDF fills the current and total page numbers during layout, giving text
                // such as "Página 2 de 3".
                r.ConstantItem(80).AlignRight().Text(t =>
                {
                    t.Span("Página ").FontSize(7);
                    t.CurrentPageNumber().FontSize(7);
                    t.Span(" de ").FontSize(7);
                    t.TotalPages().FontSize(7);
                });
            });
        });
    }

    /// <summary>Una línea "Etiqueta: valor" en tinta; cuando no hay dato, línea para rellenar a mano.</summary>
    static void Dato(ColumnDescriptor c, string etiqueta, string? valor)
    {
        c.Item().Text(t =>
        {
            t.Span(etiqueta + ": ").SemiBold().FontColor(Colors.Grey.Darken2);
            // A blank value prints an underline, so the paper form can still be completed by hand.
            t.Span(string.IsNullOrWhiteSpace(valor) ? "________________________" : valor);
        });
    }

    /// <summary>Cuadrado vacío para marcar a mano (Sí / No en el formulario en papel).</summary>
    static void Casilla(RowDescriptor row, string texto)
    {
        // An empty 10×10 bordered box with nothing inside, to be ticked on paper. The bold label
        // follows it with spacing before the next box.
        row.AutoItem().PaddingTop(1).Width(10).Height(10).Border(0.8f).BorderColor(Colors.Black);
        row.AutoItem().PaddingLeft(4).PaddingRight(18).Text(texto).Bold();
    }

    // =================== FORMULARIO DE CONSENTIMIENTO ===================

    /// <summary>Escribe el formulario en PDF y devuelve la ruta (en vez de vivir solo en memoria).</summary>
    public static string GenerarFormulario(FormularioConsentimiento f, DatosCentro? centro,
        string? ruta = null)
    {
        // The default file name is built from the member's surname and first name. CrearFormulario
        // writes no file and takes the logo as a parameter.
        ruta ??= ImpresionInformes.RutaPorDefecto("Consentimiento_RGPD_" + f.Cliente.Apellidos + "_" + f.Cliente.Nombre, ".pdf");
        CrearFormulario(f, centro, LogotipoPdf.Obtener()).GeneratePdf(ruta);
        return ruta;
    }

    public static IDocument CrearFormulario(FormularioConsentimiento f, DatosCentro? centro, byte[]? logotipo = null)
    {
        var c = f.Cliente;
        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(36);
            page.DefaultTextStyle(t => t.FontSize(9));

            page.Header().Element(h => Cabecera(h, centro, f.Responsable, "PROTECCIÓN DE DATOS",
                "Información y consentimiento", logotipo));

            page.Content().PaddingVertical(10).Column(col =>
            {
                col.Spacing(8);

                col.Item().Border(0.6f).BorderColor(Colors.Grey.Medium).Padding(7).Column(d =>
                {
                    d.Spacing(2);
                    d.Item().Text("DATOS DEL SOCIO").Bold();
                    // Trim removes the stray space when either name part is empty. If both parts
                    // are empty the result is "", and Dato shows the handwriting line.
                    Dato(d, "Nombre y apellidos", (c.Nombre + " " + c.Apellidos).Trim());
                    Dato(d, "NIF", c.Nif);
                    // Postcode and town are joined first, so when both are missing " " is left,
                    // and Unir drops it. Example: Cp "28001" with no town gives "28001".
                    Dato(d, "Dirección", Unir(", ", c.Direccion, c.Cp + " " + c.Poblacion, c.Provincia));
                    Dato(d, "Teléfono / email", Unir(" · ", c.Telefono1, c.Email));
                    // The birth date row appears only when a date is recorded. The age is appended
                    // when Edad has a value, e.g. "05/03/2012 (12 años)".
                    if (c.FechaNacimiento.HasValue)
                        Dato(d, "Fecha de nacimiento", c.FechaNacimiento.Value.ToString("dd/MM/yyyy", Es)
                            + (f.Edad.HasValue ? $" ({f.Edad} años)" : ""));
                });

                // The guardian block appears for minors and also whenever a guardian is recorded.
                // If Menor is true but Tutor is null, every field prints as a line to fill in.
                if (f.Menor || f.Tutor != null)
                {
                    col.Item().Border(0.6f).BorderColor(Colors.Grey.Medium).Padding(7).Column(d =>
                    {
                        d.Spacing(2);
                        d.Item().Text("PADRE, MADRE O TUTOR LEGAL (firma por el menor)").Bold();
                        Dato(d, "Nombre y apellidos", f.Tutor?.Nombre);
                        Dato(d, "NIF", f.Tutor?.Nif);
                        Dato(d, "Relación con el menor", f.Tutor?.Relacion);
                        Dato(d, "Teléfono / email", Unir(" · ", f.Tutor?.Telefono, f.Tutor?.Email));
                    });
                }

                col.Item().Text("INFORMACIÓN SOBRE PROTECCIÓN DE DATOS").FontSize(10).Bold();
                col.Item().Text(f.Clausula).FontSize(8.5f).LineHeight(1.25f);

                col.Item().PaddingTop(4).Text("CONSENTIMIENTOS").FontSize(10).Bold();
                foreach (var a in f.Apartados)
                {
                    // ShowEntire keeps each consent box whole, moving it to the next page instead
                    // of splitting it.
                    col.Item().ShowEntire().Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(6).Column(d =>
                    {
                        d.Spacing(3);
                        d.Item().Text(a.Titulo).SemiBold();
                        d.Item().Text(a.Texto).FontSize(8.5f).LineHeight(1.2f);
                        // Only sections with ConCasillas get the YES/NO boxes; the others print
                        // their text without any boxes.
                        if (a.ConCasillas)
                            d.Item().PaddingTop(2).Row(r =>
                            {
                                Casilla(r, "SÍ autorizo");
                                Casilla(r, "NO autorizo");
                            });
                    });
                }

                // The withdrawal contact is the responsable's email, or the words "el centro" when
                // no email is recorded.
                col.Item().Text("Puede retirar cualquiera de estas autorizaciones en cualquier momento, sin que " +
                                "afecte a la licitud del tratamiento anterior, dirigiéndose a " +
                                (string.IsNullOrWhiteSpace(f.Responsable?.Email) ? "el centro" : f.Responsable!.Email) + ".")
                    .FontSize(8).Italic();

                // The town prefix is added only when one is recorded. The date uses the long
                // Spanish form "d de MMMM de yyyy".
                col.Item().PaddingTop(6).Text((string.IsNullOrWhiteSpace(f.Responsable?.Poblacion)
                    ? "" : f.Responsable!.Poblacion + ", a ")
                    + f.Fecha.ToString("d 'de' MMMM 'de' yyyy", Es));

                // The 36pt top padding leaves room for the signatures, and each top border is the
                // signature line. ShowEntire keeps both signature slots on the same page. The left
                // label depends on Menor.
                col.Item().ShowEntire().PaddingTop(36).Row(r =>
                {
                    r.RelativeItem().PaddingRight(20).BorderTop(0.8f).PaddingTop(3)
                        .Text(f.Menor ? "Firma del padre, madre o tutor legal" : "Firma del socio")
                        .FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                    r.RelativeItem().PaddingLeft(20).BorderTop(0.8f).PaddingTop(3)
                        .Text("Recibido por el centro (firma y sello)").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                });
            });

            // The footer's extra text carries the form's version code.
            page.Footer().Element(p => Pie(p, "Textos: " + f.CodigoVersiones));
        }));
    }

    // =================== REGISTRO DE ACTIVIDADES ===================

    /// <summary>Escribe el registro en PDF y devuelve la ruta.</summary>
    public static string GenerarRegistroActividades(IList<ActividadTratamiento> actividades, DatosResponsable? r,
        DatosCentro? centro, string? ruta = null)
    {
        ruta ??= ImpresionInformes.RutaPorDefecto("Registro_actividades_tratamiento", ".pdf");
        // Today's date is stamped as the record's update date.
        CrearRegistroActividades(actividades, r, centro, DateTime.Today, LogotipoPdf.Obtener()).GeneratePdf(ruta);
        return ruta;
    }

    public static IDocument CrearRegistroActividades(IList<ActividadTratamiento> actividades, DatosResponsable? r,
        DatosCentro? centro, DateTime fecha, byte[]? logotipo = null)
    {
        // A null list is treated as empty, and only activities marked Incluir are kept. The list
        // is materialised so the later Count and the numbering use the same set.
        var incluidas = (actividades ?? new List<ActividadTratamiento>()).Where(a => a.Incluir).ToList();

        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(36);
            page.DefaultTextStyle(t => t.FontSize(9));

            page.Header().Element(h => Cabecera(h, centro, r, "REGISTRO DE ACTIVIDADES",
                "de tratamiento (art. 30 RGPD)", logotipo));

            page.Content().PaddingVertical(10).Column(col =>
            {
                col.Spacing(10);

                col.Item().Border(0.6f).BorderColor(Colors.Grey.Medium).Padding(7).Column(d =>
                {
                    d.Spacing(2);
                    d.Item().Text("RESPONSABLE DEL TRATAMIENTO").Bold();
                    Dato(d, "Nombre", r?.Nombre);
                    Dato(d, "NIF", r?.Nif);
                    Dato(d, "Dirección", r?.Direccion);
                    Dato(d, "Contacto", Unir(" · ", r?.Email, r?.Telefono));
                    // With no DPD, or no responsable at all, this prints "No designado". If
                    // TieneDpd is set but all three DPD fields are blank, Unir gives "", and a
                    // line to fill in is printed.
                    Dato(d, "Delegado de protección de datos",
                        r != null && r.TieneDpd ? Unir(" · ", r.DpdNombre, r.DpdEmail, r.DpdTelefono) : "No designado");
                    Dato(d, "Fecha de actualización", fecha.ToString("dd/MM/yyyy", Es));
                });

                // Numbering starts at 1 and counts only included activities, so excluded entries
                // leave no gaps.
                int n = 0;
                foreach (var a in incluidas)
                {
                    n++;
                    col.Item().Column(b =>
                    {
                        b.Item().Background(Colors.Grey.Lighten3).Padding(5)
                            .Text($"{n}. {a.Nombre}").FontSize(10.5f).Bold();
                        b.Item().Table(t =>
                        {
                            // Labels go in a fixed 140pt column and values fill the rest of the
                            // width.
                            t.ColumnsDefinition(cd => { cd.ConstantColumn(140); cd.RelativeColumn(); });
                            // Each call adds two cells, and the table fills cells left to right.
                            // Two cells therefore form one label/value row. A blank value prints a
                            // dash.
                            void F(string etiqueta, string valor)
                            {
                                t.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(4)
                                    .Text(etiqueta).SemiBold().FontColor(Colors.Grey.Darken2);
                                t.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(4)
                                    .Text(string.IsNullOrWhiteSpace(valor) ? "—" : valor);
                            }
                            F("Finalidad", a.Finalidad);
                            F("Base jurídica", a.BaseJuridica);
                            F("Interesados", a.Interesados);
                            F("Categorías de datos", a.CategoriasDatos);
                            F("Destinatarios", a.Destinatarios);
                            F("Transferencias internacionales", a.Transferencias);
                            F("Plazo de supresión", a.Plazo);
                            F("Medidas de seguridad", a.Medidas);
                        });
                    });
                }

                // When nothing is included, a note is printed so the content area is not left
                // empty.
                if (incluidas.Count == 0)
                    col.Item().Text("No hay actividades de tratamiento marcadas para incluir.").Italic();
            });

            // With no extra text, the footer shows only the generation line and the page count.
            page.Footer().Element(p => Pie(p, null));
        }));
    }
}
