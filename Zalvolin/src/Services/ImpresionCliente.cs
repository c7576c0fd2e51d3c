/*
 * Builds three A4 PDF documents with QuestPDF: a customer record sheet, a yearly certificate whose
 * table arrives already computed in a CertificadoCliente, and a SEPA direct-debit mandate. Each
 * public Generar method chooses a default output path when none is given and loads the logo
 * through LogotipoPdf.Obtener. It then calls the matching Crear method, writes the PDF to that
 * path and returns the path. The Crear methods only compose an IDocument, so a caller can pass its
 * own logo, or for the certificate its own issue date, and render the document elsewhere. All
 * three documents share the same header, footer and label helpers, and every date and amount is
 * formatted with the es-ES culture held in one static field.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Services;

/// <summary>
/// PDF del cliente (ficha, certificado de asistencia o de pagos) y orden de domiciliación SEPA.
/// Los datos del centro vienen del <see cref="DatosCentro"/> de cada centro. El logotipo es opcional.
/// </summary>
public static class ImpresionCliente
{
    /// <summary>
    /// Shared Spanish culture: dates print as dd/MM/yyyy or with spelled-out month names, and
    /// amounts formatted N2 use a comma as the decimal separator, so 1234.5 prints as 1.234,50.
    /// </summary>
    private static readonly CultureInfo Es = new("es-ES");

    static ImpresionCliente()
    {
        // The static constructor runs before any member of the class is used, so the QuestPDF
        // licence is set before the first document is composed or rendered.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Display name of the centre is the commercial name when it has text, otherwise the fiscal
    /// name, otherwise an empty string; a null centre also yields an empty string.
    /// </summary>
    private static string NombreCentro(DatosCentro c)
        => !string.IsNullOrWhiteSpace(c?.nombre_comercial) ? c.nombre_comercial! : c?.nombre_fiscal ?? "";

    /// <summary>
    /// Joins only the parts that have text, each one trimmed, so missing fields leave no stray
    /// separators; for example, a blank postcode and a blank town make the interpolated part a
    /// single space, which is dropped, and ("A", " ", "B") joined with " · " gives A · B.
    /// </summary>
    private static string Unir(string separador, params string[] partes)
        => string.Join(separador, partes.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

    private static void Cabecera(IContainer h, DatosCentro centro, string titulo, string subtitulo, byte[]? logotipo)
    {
        // A null centre is replaced by an empty one so the property reads below never dereference
        // null; the header then shows only blank or dropped lines.
        centro ??= new DatosCentro();
        h.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    // The logo, when one is given, sits above the centre name and is limited to
                    // 150 by 55 points.
                    LogotipoPdf.Poner(c, logotipo, LogotipoPdf.AnchoMaximo, LogotipoPdf.AltoMaximo);
                    c.Item().Text(NombreCentro(centro)).Bold().FontSize(15);
                    // The fiscal name gets its own line only when it differs from the name already
                    // shown, so a centre without a commercial name does not see it twice.
                    if (!string.IsNullOrWhiteSpace(centro.nombre_fiscal) && centro.nombre_fiscal != NombreCentro(centro))
                        c.Item().Text(centro.nombre_fiscal);
                    if (!string.IsNullOrWhiteSpace(centro.nif)) c.Item().Text($"NIF: {centro.nif}");
                    c.Item().Text(Unir(" · ", centro.direccion, $"{centro.cp} {centro.poblacion}", centro.provincia));
                    c.Item().Text(Unir(" · ", centro.telefono, centro.email, centro.web));
                });
                // A fixed 210-point right column holds the title and the optional subtitle, while
                // the centre block takes the remaining width.
                row.ConstantItem(210).Column(c =>
                {
                    c.Item().AlignRight().Text(titulo).Bold().FontSize(13);
                    if (!string.IsNullOrWhiteSpace(subtitulo)) c.Item().AlignRight().Text(subtitulo).SemiBold().FontSize(10);
                });
            });
            // A thin grey rule separates the header from the content below it.
            col.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);
        });
    }

    private static void Pie(IContainer f)
    {
        f.Row(r =>
        {
            // The generation stamp takes the local time at render time, in the es-ES short date
            // and time pattern, and not the date passed to the certificate or the mandate.
            r.RelativeItem().Text("Generado: " + DateTime.Now.ToString("g", Es)).FontSize(8).FontColor(Colors.Grey.Darken1);
            r.RelativeItem().AlignRight().Text(t =>
            {
                // QuestPDF fills in CurrentPageNumber and TotalPages during layout, giving for
                // instance Página 2 de 3 on each page of a longer sheet.
                t.Span("Página ").FontSize(8);
                t.CurrentPageNumber().FontSize(8);
                t.Span(" de ").FontSize(8);
                t.TotalPages().FontSize(8);
            });
        });
    }

    /// <summary>
    /// Label and value go on one line; a null or blank value prints an em dash, so empty fields
    /// show as visibly empty rather than disappearing.
    /// </summary>
    private static void Dato(ColumnDescriptor c, string etiqueta, string? valor)
        => c.Item().Text(t =>
        {
            t.Span(etiqueta + ": ").SemiBold().FontColor(Colors.Grey.Darken2);
            t.Span(string.IsNullOrWhiteSpace(valor) ? "—" : valor);
        });

    /// <summary>
    /// Builds the place and date phrase used by the certificate and the mandate: the trimmed town
    /// followed by ", a " when a town is set, then the day, the lowercase Spanish month name and
    /// the four-digit year; without a town only the date remains.
    /// </summary>
    private static string LugarYFecha(DatosCentro centro, DateTime fecha)
        => (string.IsNullOrWhiteSpace(centro?.poblacion) ? "" : centro!.poblacion!.Trim() + ", a ")
           + fecha.ToString("d 'de' MMMM 'de' yyyy", Es);

    // ------------------------------------------------------------------
    // Ficha del cliente
    // ------------------------------------------------------------------

    /// <summary>Genera el PDF de la ficha del cliente y devuelve la ruta.</summary>
    public static string GenerarFicha(Cliente c, IList<Matricula> matriculas, IList<ClienteCuentaBancaria> cuentas,
                                      DatosCentro centro, string? ruta = null)
    {
        // The default file name combines the surnames and the first name; the folder and final
        // path come from ImpresionInformes.RutaPorDefecto.
        ruta ??= ImpresionInformes.RutaPorDefecto("Ficha_" + c.Apellidos + "_" + c.Nombre);
        CrearFicha(c, matriculas, cuentas, centro, LogotipoPdf.Obtener()).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>Monta (sin imprimir) el documento de la ficha del cliente.</summary>
    public static IDocument CrearFicha(Cliente c, IList<Matricula> matriculas, IList<ClienteCuentaBancaria> cuentas,
                                       DatosCentro centro, byte[]? logotipo = null)
    {
        // Only enrolments whose state equals activa, ignoring case, are listed; a null list counts
        // as empty and leads to the placeholder row further down.
        var activas = (matriculas ?? new List<Matricula>()).Where(m => string.Equals(m.Estado, "activa", StringComparison.OrdinalIgnoreCase)).ToList();

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(t => t.FontSize(9.5f));

                // The subtitle is the customer number plus the code when one exists, so Id 12 with
                // code AB gives Nº 12 · AB, and gives just Nº 12 without a code.
                page.Header().Element(h => Cabecera(h, centro, "FICHA DEL CLIENTE", "Nº " + c.Id + (string.IsNullOrWhiteSpace(c.Codigo) ? "" : " · " + c.Codigo), logotipo));

                page.Content().PaddingVertical(12).Column(col =>
                {
                    col.Spacing(10);

                    // Identificación + foto al lado
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(d =>
                        {
                            d.Spacing(2);
                            // Trim removes the leading or trailing space left when either part of
                            // the name is empty.
                            d.Item().Text((c.Nombre + " " + c.Apellidos).Trim()).Bold().FontSize(15);
                            Dato(d, "NIF", c.Nif);
                            Dato(d, "Dirección", Unir(", ", c.Direccion, $"{c.Cp} {c.Poblacion}", c.Provincia, c.Pais));
                            Dato(d, "Teléfonos", Unir(" / ", c.Telefono1, c.Telefono2));
                            Dato(d, "Email", c.Email);
                            Dato(d, "Fecha de nacimiento", c.FechaNacimiento?.ToString("dd/MM/yyyy", Es));
                            Dato(d, "Alta", c.FechaAlta?.ToString("dd/MM/yyyy", Es));
                            // Concatenation binds tighter than the conditional, so an inactive
                            // customer with a leaving date reads De baja desde el followed by that
                            // date, and without one reads just De baja.
                            Dato(d, "Estado", c.Activo ? "Activo" : "De baja" + (c.FechaBaja == null ? "" : " desde el " + c.FechaBaja.Value.ToString("dd/MM/yyyy", Es)));
                            Dato(d, "Forma de pago", c.FormaPago);
                        });
                        // The photo column is added only for a non-empty byte array and is scaled
                        // to fit a 110 by 130 point box; otherwise the text column keeps the full
                        // width.
                        if (c.Foto is { Length: > 0 })
                            row.ConstantItem(110).Height(130).AlignRight().Image(c.Foto).FitArea();
                    });

                    // Datos adicionales y memo
                    var extra = new[] { c.Dato1, c.Dato2, c.Dato3, c.Dato4 }.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    // The Otros datos box appears only when at least one of Dato1 to Dato4 or the
                    // memo has text; blank extra fields are skipped instead of being shown as
                    // empty lines.
                    if (extra.Count > 0 || !string.IsNullOrWhiteSpace(c.Memo))
                        col.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(6).Column(d =>
                        {
                            d.Item().Text("Otros datos").Bold();
                            foreach (var x in extra) d.Item().Text(x);
                            if (!string.IsNullOrWhiteSpace(c.Memo)) d.Item().PaddingTop(3).Text(c.Memo).Italic();
                        });

                    // Matrículas activas
                    col.Item().Text("Matrículas activas").FontSize(11).Bold();
                    // The table is always drawn, so its heading never stands alone; the four
                    // relative widths give the activity name 3 of the 6.4 parts.
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(cd =>
                        {
                            cd.RelativeColumn(3);
                            cd.RelativeColumn(1.2f);
                            cd.RelativeColumn(1.0f);
                            cd.RelativeColumn(1.2f);
                        });
                        t.Header(h =>
                        {
                            foreach (var n in new[] { "Actividad", "Desde", "Frecuencia", "Importe" })
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text(n).Bold();
                        });
                        foreach (var m in activas)
                        {
                            t.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(m.NombreActividad ?? "");
                            t.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(m.FechaDesde.ToString("dd/MM/yyyy", Es));
                            // A Frecuencia of 1 or less, including zero or negative values, reads
                            // Mensual; a value of 3 reads Cada 3 meses.
                            t.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(m.Frecuencia <= 1 ? "Mensual" : $"Cada {m.Frecuencia} meses");
                            t.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(3).AlignRight().Text(m.Total.ToString("N2", Es));
                        }
                        // With no active enrolments, a single italic cell spanning all four
                        // columns takes the place of the rows.
                        if (activas.Count == 0)
                            t.Cell().ColumnSpan(4).Padding(4).Text("Sin matrículas activas.").Italic();
                    });

                    // Cuentas bancarias
                    var cuentasActivas = (cuentas ?? new List<ClienteCuentaBancaria>()).Where(x => x.Activa).ToList();
                    // The whole bank section, heading included, is left out when no account is
                    // active; each line shows the masked IBAN, the holder and the word principal
                    // for the main account, with blanks dropped by Unir.
                    if (cuentasActivas.Count > 0)
                    {
                        col.Item().Text("Cuentas bancarias").FontSize(11).Bold();
                        foreach (var cb in cuentasActivas)
                            col.Item().Text(Unir(" · ", OcultarIban(cb.Iban), cb.Titular, cb.EsPrincipal ? "principal" : null));
                    }
                });

                // All three documents use the same footer.
                page.Footer().Element(Pie);
            });
        });
    }

    /// <summary>El IBAN casi completo oculto (estilo banca): solo se ven los 4 primeros y los 4 últimos.</summary>
    public static string OcultarIban(string? iban)
    {
        // Works on the string returned by Iban.Limpiar.
        var limpio = Zalvolin.Infrastructure.Iban.Limpiar(iban);
        // Values shorter than 10 characters are returned unmasked; longer ones keep their first
        // and last four characters around a fixed **** **** block, so a 24-character IBAN prints
        // as 4 + 11 + 4 characters whatever its real length.
        return limpio.Length < 10 ? limpio : limpio[..4] + " **** **** " + limpio[^4..];
    }

    // ------------------------------------------------------------------
    // Certificado (asistencia o pagos)
    // ------------------------------------------------------------------

    /// <summary>Genera el certificado a partir del informe ya calculado y devuelve la ruta.</summary>
    public static string GenerarCertificado(CertificadoCliente cert, DatosCentro centro, string? ruta = null)
    {
        // The file name prefix depends on whether the title contains PAGOS, compared
        // case-sensitively; any other title is named as an attendance certificate.
        ruta ??= ImpresionInformes.RutaPorDefecto((cert.Titulo.Contains("PAGOS") ? "Certificado_pagos_" : "Certificado_asistencia_") + cert.Anio + "_" + cert.ClienteNombre);
        // The issue date is today's date with no time part.
        CrearCertificado(cert, centro, DateTime.Today, LogotipoPdf.Obtener()).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>Monta (sin imprimir) el documento del certificado. La fecha de emisión se pasa por
    /// parámetro.</summary>
    public static IDocument CrearCertificado(CertificadoCliente cert, DatosCentro centro, DateTime fecha, byte[]? logotipo = null)
    {
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(44);
                page.DefaultTextStyle(t => t.FontSize(10.5f));

                // The year is written with the invariant culture, so it prints as plain digits
                // whatever the locale.
                page.Header().Element(h => Cabecera(h, centro, cert.Titulo, "Año " + cert.Anio.ToString(System.Globalization.CultureInfo.InvariantCulture), logotipo));

                page.Content().PaddingVertical(20).Column(col =>
                {
                    col.Spacing(12);

                    // The opening line names the certifying body: the fiscal name, or the display
                    // name when the fiscal name is blank, then con NIF and the trimmed NIF when
                    // present, always ending in a comma that leads into CERTIFICA.
                    col.Item().Text(Unir(", ", string.IsNullOrWhiteSpace(centro?.nombre_fiscal) ? NombreCentro(centro) : centro!.nombre_fiscal,
                                        string.IsNullOrWhiteSpace(centro?.nif) ? null : "con NIF " + centro!.nif!.Trim()) + ",").FontSize(10.5f);
                    col.Item().Text("CERTIFICA:").Bold().FontSize(12);

                    col.Item().Text(cert.Texto).LineHeight(1.35f);

                    // Tabla con las columnas del certificado y una fila de total.
                    if (cert.Filas.Count > 0)
                    {
                        // The table is built only when there are rows; its columns, weights,
                        // titles and right alignment all come from cert.Columnas, so every row
                        // array must follow that column order.
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                foreach (var c in cert.Columnas) cd.RelativeColumn(c.Peso);
                            });
                            t.Header(h =>
                            {
                                foreach (var c in cert.Columnas)
                                {
                                    var celda = h.Cell().Background(Colors.Grey.Lighten3).Padding(4);
                                    (c.Derecha ? celda.AlignRight() : celda).Text(c.Titulo).Bold().FontSize(9.5f);
                                }
                            });
                            // Each row gets exactly one cell per column: a shorter row is padded
                            // with empty cells, a null entry prints empty, and entries beyond the
                            // column count are never read.
                            foreach (var f in cert.Filas)
                                for (int i = 0; i < cert.Columnas.Count; i++)
                                {
                                    var celda = t.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(4);
                                    (cert.Columnas[i].Derecha ? celda.AlignRight() : celda).Text(i < f.Length ? (f[i] ?? "") : "").FontSize(9.5f);
                                }
                            // The TOTAL label spans every column but the last, and cert.TotalTexto
                            // fills the last one; with four columns the label covers three and the
                            // total sits under the fourth.
                            t.Cell().ColumnSpan((uint)Math.Max(1, cert.Columnas.Count - 1)).BorderTop(1).Padding(4).AlignRight().Text("TOTAL").Bold();
                            t.Cell().BorderTop(1).Padding(4).AlignRight().Text(cert.TotalTexto).Bold();
                        });
                    }

                    // The note is optional and printed small and grey after the table.
                    if (!string.IsNullOrWhiteSpace(cert.Nota))
                        col.Item().Text(cert.Nota).FontSize(8.5f).Italic().FontColor(Colors.Grey.Darken2);

                    col.Item().PaddingTop(10).Text("Y para que conste a los efectos oportunos, se expide el presente certificado en " + LugarYFecha(centro, fecha) + ".");
                    // The signature line is a 220-point-wide top border placed 50 points below the
                    // closing sentence, with its caption underneath.
                    col.Item().PaddingTop(50).Width(220).BorderTop(0.8f).PaddingTop(3).Text("Firma y sello del centro").FontSize(9).FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Element(Pie);
            });
        });
    }

    // ------------------------------------------------------------------
    // Orden de domiciliación SEPA (esquema CORE)
    // ------------------------------------------------------------------

    /// <summary>Texto legal de la orden de domiciliación SEPA.</summary>
    public const string TextoLegalMandato =
        "Mediante la firma de esta orden de domiciliación, el deudor autoriza (A) al acreedor a enviar instrucciones " +
        "a la entidad del deudor para adeudar su cuenta y (B) a la entidad para efectuar los adeudos en su cuenta " +
        "siguiendo las instrucciones del acreedor. Como parte de sus derechos, el deudor está legitimado al reembolso " +
        "por su entidad en los términos y condiciones del contrato suscrito con la misma. La solicitud de reembolso " +
        "deberá efectuarse dentro de las ocho semanas que siguen a la fecha de adeudo en cuenta. Puede obtener " +
        "información adicional sobre sus derechos en su entidad financiera.";

    public static string GenerarMandato(DatosMandato m, DatosCentro centro, string? ruta = null)
    {
        // The default file name uses the mandate reference.
        ruta ??= ImpresionInformes.RutaPorDefecto("Mandato_SEPA_" + m.Referencia);
        CrearMandato(m, centro, LogotipoPdf.Obtener()).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>Monta (sin imprimir) el documento de la orden de domiciliación SEPA.</summary>
    public static IDocument CrearMandato(DatosMandato m, DatosCentro centro, byte[]? logotipo = null)
    {
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(t => t.FontSize(10f));

                page.Header().Element(h => Cabecera(h, centro, "ORDEN DE DOMICILIACIÓN", "Adeudo directo SEPA (CORE)", logotipo));

                page.Content().PaddingVertical(14).Column(col =>
                {
                    col.Spacing(10);

                    col.Item().Text("SEPA Direct Debit Mandate").Italic().FontColor(Colors.Grey.Darken1);

                    // The reference is printed in bold through Bloque, which shows an empty value
                    // where Dato would show an em dash.
                    Bloque(col, "Referencia de la orden de domiciliación", m.Referencia);

                    col.Item().Border(0.6f).BorderColor(Colors.Grey.Medium).Padding(8).Column(c =>
                    {
                        c.Spacing(3);
                        c.Item().Text("ACREEDOR").Bold();
                        Dato(c, "Identificador del acreedor", m.IdentificadorAcreedor);
                        Dato(c, "Nombre", m.AcreedorNombre);
                        Dato(c, "Dirección", m.AcreedorDireccion);
                    });

                    col.Item().Text(TextoLegalMandato).FontSize(9).LineHeight(1.30f);

                    col.Item().Border(0.6f).BorderColor(Colors.Grey.Medium).Padding(8).Column(c =>
                    {
                        c.Spacing(3);
                        c.Item().Text("DEUDOR").Bold();
                        Dato(c, "Nombre del deudor (titular de la cuenta)", m.DeudorNombre);
                        Dato(c, "NIF", m.DeudorNif);
                        Dato(c, "Dirección", m.DeudorDireccion);
                        // Unlike the record sheet, the mandate shows the whole IBAN, only
                        // regrouped into blocks of four for reading.
                        Dato(c, "IBAN", Agrupar(m.Iban));
                        Dato(c, "BIC", m.Bic);
                        // The payment type is fixed to recurring, and nothing in DatosMandato is
                        // consulted for it.
                        Dato(c, "Tipo de pago", "Pago recurrente");
                    });

                    // Uses the mandate's own date rather than today, with the centre's town as the
                    // locality.
                    col.Item().PaddingTop(10).Text("Fecha y localidad: " + LugarYFecha(centro, m.Fecha));
                    col.Item().PaddingTop(48).Width(240).BorderTop(0.8f).PaddingTop(3).Text("Firma del deudor").FontSize(9).FontColor(Colors.Grey.Darken2);

                    col.Item().PaddingTop(16).Text("TODOS LOS CAMPOS HAN DE SER CUMPLIMENTADOS OBLIGATORIAMENTE. UNA VEZ FIRMADA, ESTA ORDEN DEBE SER ENVIADA AL ACREEDOR PARA SU CUSTODIA.")
                        .FontSize(8).FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Element(Pie);
            });
        });
    }

    /// <summary>
    /// Prints a label and a bold value on one line; a null value becomes an empty string.
    /// </summary>
    private static void Bloque(ColumnDescriptor col, string etiqueta, string? valor)
        => col.Item().Text(t =>
        {
            t.Span(etiqueta + ": ").SemiBold();
            t.Span(valor ?? "").Bold();
        });

    /// <summary>El IBAN en grupos de 4.</summary>
    public static string Agrupar(string? iban)
    {
        // Groups the string returned by Iban.Limpiar.
        var limpio = Zalvolin.Infrastructure.Iban.Limpiar(iban);
        // The number of groups is the length divided by four and rounded up, and the last group
        // takes whatever remains: 24 characters give six groups of four, 6 characters give groups
        // of 4 and 2, and an empty string gives an empty result.
        return string.Join(" ", Enumerable.Range(0, (limpio.Length + 3) / 4)
                                          .Select(i => limpio.Substring(i * 4, Math.Min(4, limpio.Length - i * 4))));
    }
}
