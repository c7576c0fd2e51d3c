/*
 * Builds the centre's PDFs with QuestPDF and writes each one to a file, returning the path. A
 * caller gets tabular reports, one page per report with repeating headers and page numbers, ID
 * cards in a 2×5 A4 grid with cut marks, 3×7 label sheets, and an 80 mm continuous receipt. Card
 * and label layouts share the option normalisation, the chunking helper, the Code 128 renderer and
 * the QR images. Sizes are written in millimetres and converted to points through Mm. The default
 * path helper creates a timestamped file under an "informes" folder next to the database.
 */
using System.Globalization;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Services;

/// <summary>
/// Exportación de informes en PDF, carnés con QR, etiquetas y tickets de venta.
/// </summary>
public static class ImpresionInformes {
    /// <summary>
    /// Spanish formatting for every number, date and currency on the page, e.g. 1234.5m with "N2"
    /// prints "1.234,50" and with "C2" prints "1.234,50 €".
    /// </summary>
    private static readonly CultureInfo Es = new("es-ES");
    /// <summary>
    /// Points per millimetre (72 pt per 25.4 mm inch). Multiplying by it turns layout sizes in mm
    /// into QuestPDF points, e.g. 80 * Mm ≈ 226.8 pt.
    /// </summary>
    private const float Mm = 72f / 25.4f;

    /// <summary>
    /// Runs before the first use of the class, so the QuestPDF licence is set before any document
    /// is generated.
    /// </summary>
    static ImpresionInformes() {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>Carpeta por defecto para PDFs: junto a la base de datos, en <c>informes\</c>.</summary>
    public static string CarpetaPdf =>
        Path.Combine(Path.GetDirectoryName(Db.RutaBaseDatos ?? Db.ResolverRuta())!, "informes");

    /// <summary>
    /// Creates the folder if it is missing, then builds
    /// "&lt;name&gt;_&lt;yyyyMMdd_HHmmss&gt;&lt;ext&gt;" from the local clock. The second in the
    /// stamp keeps repeated exports from overwriting each other unless they happen in the same
    /// second.
    /// </summary>
    public static string RutaPorDefecto(string nombre, string extension = ".pdf") {
        Directory.CreateDirectory(CarpetaPdf);
        // Characters the file system rejects become '_' and then spaces do too, e.g. "Cuotas por
        // mes/año" gives "Cuotas_por_mes_año_<stamp>.pdf".
        foreach (var c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
        return Path.Combine(CarpetaPdf,
            nombre.Replace(' ', '_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + extension);
    }

    /// <summary>
    /// Uses the trade name when it is non-blank, otherwise the fiscal name, and "" when both are
    /// missing or the centre is null.
    /// </summary>
    static string NombreCentro(DatosCentro? c)
        => !string.IsNullOrWhiteSpace(c?.nombre_comercial) ? c!.nombre_comercial! : (c?.nombre_fiscal ?? "");

    // ===================================================================
    // Informes
    // ===================================================================

    /// <summary>Genera el PDF de un informe. <paramref name="horizontal"/> por defecto si tiene más de 6 columnas.</summary>
    public static string GenerarInforme(Informe inf, DatosCentro centro, string? ruta = null, bool? horizontal = null) {
        // The default file name is based on the report title.
        ruta ??= RutaPorDefecto(inf.Titulo);
        var logotipo = LogotipoCentroService.ObtenerOpcional();
        // When the caller passes no orientation, reports with more than six columns go landscape,
        // e.g. 7 columns give A4 landscape and 6 stay portrait.
        Document.Create(doc =>
            PaginaInforme(doc, inf, centro, horizontal ?? inf.Columnas.Count > 6, logotipo)
        ).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>Genera un PDF con varios informes, un informe por página.</summary>
    public static string GenerarInformes(IList<Informe> informes, DatosCentro centro, string? ruta = null) {
        // Fails fast on a null or empty list, because the default file name comes from the first
        // report's title.
        if (informes == null || informes.Count == 0) throw new ArgumentException("No hay informes que imprimir.", nameof(informes));
        ruta ??= RutaPorDefecto(informes[0].Titulo);
        var logotipo = LogotipoCentroService.ObtenerOpcional();
        // Each report calls doc.Page, so each one starts on a new page and picks its own
        // orientation by column count. This overload has no orientation override.
        Document.Create(doc => {
            foreach (var inf in informes)
                PaginaInforme(doc, inf, centro, inf.Columnas.Count > 6, logotipo);
        }).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>
    /// Lays out one report as a page set. The header repeats on every page, the table's header row
    /// repeats across page breaks, and the footer numbers the pages.
    /// </summary>
    static void PaginaInforme(IDocumentContainer doc, Informe inf, DatosCentro? centro, bool apaisado,
        byte[]? logotipo = null) {
        doc.Page(page => {
            page.Size(apaisado ? PageSizes.A4.Landscape() : PageSizes.A4);
            page.Margin(28);
            page.DefaultTextStyle(t => t.FontSize(8.5f));

            page.Header().Column(c => {
                c.Item().Row(r => {
                    // The logo appears only when the bytes are non-empty. It is capped at 90×32 pt
                    // and scaled to fit so tall or wide images keep their aspect ratio.
                    if (logotipo != null && logotipo.Length > 0)
                        r.ConstantItem(90).PaddingRight(8).MaxHeight(32).Image(logotipo).FitArea();
                    r.RelativeItem().AlignMiddle().Text(NombreCentro(centro)).FontSize(11).SemiBold();
                    // The "generated" stamp is the time of rendering, formatted as the Spanish
                    // short date and time.
                    r.ConstantItem(150).AlignRight().Text("Generado: " + DateTime.Now.ToString("g", Es))
                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                });
                c.Item().PaddingTop(4).Text(inf.Titulo).FontSize(15).Bold();
                if (!string.IsNullOrWhiteSpace(inf.Filtros))
                    c.Item().Text(inf.Filtros).FontColor(Colors.Grey.Darken2);
                c.Item().PaddingTop(6).LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);
            });

            page.Content().PaddingVertical(8).Column(contenido => {
                contenido.Item().Table(t => {
                    t.ColumnsDefinition(c => {
                        // Each column's Peso is a relative weight, e.g. weights 2,1,1 give the
                        // first column half the table width.
                        foreach (var col in inf.Columnas) c.RelativeColumn(col.Peso);
                    });
                    t.Header(h => {
                        foreach (var col in inf.Columnas) {
                            var celda = h.Cell().Background(Colors.Grey.Lighten3).Padding(3);
                            (col.Derecha ? celda.AlignRight() : celda).Text(col.Titulo).Bold();
                        }
                    });

                    // Each row emits exactly one cell per column. This keeps the table grid
                    // aligned, so a row shorter than Columnas gets null-valued cells at its end.
                    for (int fi = 0; fi < inf.Filas.Count; fi++) {
                        var fila = inf.Filas[fi];
                        // FilasDestacadas holds zero-based row indexes. Those rows get a light
                        // background and semi-bold text.
                        bool destacada = inf.FilasDestacadas.Contains(fi);
                        for (int ci = 0; ci < inf.Columnas.Count; ci++) {
                            var celda = t.Cell().BorderBottom(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(3);
                            if (destacada) celda = celda.Background(Colors.Grey.Lighten4);
                            var tb = (inf.Columnas[ci].Derecha ? celda.AlignRight() : celda)
                                .Text(Informe.Texto(ci < fila.Length ? fila[ci] : null));
                            if (destacada) tb.SemiBold();
                        }
                    }
                    // The totals row is optional and has a heavier top border. Like data rows, it
                    // pads with null when it has fewer values than columns.
                    if (inf.Totales != null)
                        for (int ci = 0; ci < inf.Columnas.Count; ci++) {
                            var celda = t.Cell().BorderTop(1).Padding(3);
                            (inf.Columnas[ci].Derecha ? celda.AlignRight() : celda)
                                .Text(Informe.Texto(ci < inf.Totales.Length ? inf.Totales[ci] : null)).Bold();
                        }
                    // For an empty result, one cell spans all columns with a message. Math.Max
                    // keeps the span at least 1 even if there are no columns.
                    if (inf.Filas.Count == 0)
                        t.Cell().ColumnSpan((uint)Math.Max(1, inf.Columnas.Count)).Padding(10).AlignCenter()
                            .Text("Sin resultados para los filtros elegidos.").Italic();
                });

                foreach (var nota in inf.Notas)
                    contenido.Item().PaddingTop(4).Text("• " + nota).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
            });

            // Prints "Página X de Y". QuestPDF fills in the current and total page numbers at
            // render time.
            page.Footer().AlignCenter().Text(tx => {
                tx.Span("Página ");
                tx.CurrentPageNumber();
                tx.Span(" de ");
                tx.TotalPages();
            });
        });
    }

    // ===================================================================
    // Carnés de cliente
    // ===================================================================

    private static OpcionesCarne Normalizar(OpcionesCarne? o) {
        // A null options object becomes the defaults. If both QR and barcode are off, the options
        // are replaced by QR only, which keeps only the photo flag and resets any other setting to
        // its default.
        o ??= new OpcionesCarne();
        if (!o.Qr && !o.CodigoBarras) o = new OpcionesCarne { Qr = true, Foto = o.Foto };
        return o;
    }

    /// <summary>Texto real que lleva el código de barras de un carné.</summary>
    public static string TextoBarras(DatoCarne d)
        => Domain.Code128.Sanear(d.Codigo, d.ClienteId.ToString(CultureInfo.InvariantCulture));

    /// <summary>Genera el PDF de carnés (2×5 por página) con QR, código de barras y foto opcionales.</summary>
    public static string GenerarCarnes(IList<DatoCarne> datos, DatosCentro centro,
                                       string? ruta = null, OpcionesCarne? opciones = null) {
        // The logo is read here through LogotipoPdf.Obtener and validated again inside
        // DocumentoCarnes.
        ruta ??= RutaPorDefecto("Carnes");
        DocumentoCarnes(datos, centro, opciones, LogotipoPdf.Obtener()).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>Documento QuestPDF de los carnés, para exportar y para la vista previa.</summary>
    public static Document DocumentoCarnes(IList<DatoCarne> datos, DatosCentro centro,
                                           OpcionesCarne? opciones = null, byte[]? logotipo = null) {
        // The document is also used for preview, so options and logo are normalised here and not
        // only by GenerarCarnes.
        var o = Normalizar(opciones);
        logotipo = LogotipoPdf.Validar(logotipo);
        // Cards are 85.6×54 mm, the ID-1 card size. The margins centre the 2×5 grid exactly on A4:
        // (210 − 2·85.6)/2 = 19.4 mm left and right, and (297 − 5·54)/2 = 13.5 mm top and bottom.
        const float ancho = 85.6f * Mm, alto = 54f * Mm;
        float x0 = (PageSizes.A4.Width - 2 * ancho) / 2f;
        float y0 = (PageSizes.A4.Height - 5 * alto) / 2f;

        return Document.Create(doc => {
            // Ten cards per page, in rows of two. For example, 23 cards give pages of 10, 10 and
            // 3, and the last page's lone third card sits in the left slot.
            foreach (var grupo in Trozos(datos, 10)) {
                doc.Page(page => {
                    page.Size(PageSizes.A4);
                    page.MarginHorizontal(x0);
                    page.MarginVertical(y0);

                    // The cut marks are drawn on the foreground layer with offsets measured from
                    // the page edge. They reuse the same x0, y0 and card size, so they line up
                    // with the card edges.
                    page.Foreground().Element(e => MarcasDeCorte(e, x0, y0, ancho, alto, 2, 5));

                    page.Content().Column(col => {
                        foreach (var par in Trozos(grupo, 2))
                            col.Item().Row(row => {
                                foreach (var d in par)
                                    row.ConstantItem(ancho).Height(alto).Element(e => Carne(e, d, centro, o, logotipo));
                            });
                    });
                });
            }
            // With no cards, the loop adds no pages, so one page with a message is added instead
            // of producing an empty PDF.
            if (datos.Count == 0)
                doc.Page(p => { p.Size(PageSizes.A4); p.Margin(36); p.Content().Text("No hay clientes que cumplan los filtros.").Italic(); });
        });
    }

    /// <summary>Marcas finas en esquinas y lados para recortar, en color de impresión (no «marca de agua»).</summary>
    private static void MarcasDeCorte(IContainer c, float x0, float y0, float ancho, float alto,
                                      int columnas, int filas) {
        // The empty text gives the layer stack a primary layer. Every mark is a separate
        // positioned layer.
        c.Layers(layers => {
            layers.PrimaryLayer().Text("");
            for (int i = 0; i <= columnas; i++) {
                // Each line is 0.4 pt thick and shifted back 0.2 pt so it is centred on the card
                // edge.
                float x = x0 + i * ancho - 0.2f;
                // The vertical marks sit above and below the grid: 4 mm long and 1 mm clear of it.
                // With y0 = 13.5 mm, the top ones run from 8.5 to 12.5 mm below the page edge.
                layers.Layer().OffsetX(x).OffsetY(y0 - Mm - 4f * Mm).Width(0.4f).Height(4 * Mm).Background(Colors.Black);
                layers.Layer().OffsetX(x).OffsetY(y0 + filas * alto + Mm).Width(0.4f).Height(4 * Mm).Background(Colors.Black);
            }
            for (int j = 0; j <= filas; j++) {
                float y = y0 + j * alto - 0.2f;
                // Horizontal marks are placed the same way, left and right of the grid, one for
                // each row boundary (filas + 1 marks a side).
                layers.Layer().OffsetX(x0 - Mm - 4f * Mm).OffsetY(y).Width(4 * Mm).Height(0.4f).Background(Colors.Black);
                layers.Layer().OffsetX(x0 + columnas * ancho + Mm).OffsetY(y).Width(4 * Mm).Height(0.4f).Background(Colors.Black);
            }
        });
    }

    private static void Carne(IContainer contenedor, DatoCarne d, DatosCentro?centro,
                              OpcionesCarne o, byte[]? logotipo) {
        // When photos are enabled, bytes that do not load as an image become null, so Foto draws
        // the initials placeholder.
        byte[]? foto = o.Foto ? FotoUtil(d.Foto) : null;

        contenedor.Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(6).Column(col => {
            col.Item().Row(row => {
                if (logotipo != null)
                    row.ConstantItem(18 * Mm).PaddingRight(4).MaxHeight(7 * Mm).Image(logotipo).FitArea();
                // The centre name is clipped to one line with an ellipsis, so a long name cannot
                // push the card body down.
                row.RelativeItem().AlignMiddle().Text(NombreCentro(centro)).FontSize(9).SemiBold()
                    .FontColor(Colors.Blue.Darken3).ClampLines(1, "…");
            });
            col.Item().PaddingTop(2).LineHorizontal(0.6f).LineColor(Colors.Blue.Darken3);

            // The body has a fixed height of 27 mm so every card keeps the same layout whatever
            // the text length. The activities are clamped to three lines for the same reason.
            col.Item().PaddingTop(4).Height(27 * Mm).Row(row => {
                if (o.Foto)
                    row.ConstantItem(21 * Mm).Element(e => Foto(e, d, foto!));

                row.RelativeItem().PaddingLeft(o.Foto ? 4 : 0).Column(c => {
                    c.Item().Text(d.Nombre).FontSize(o.Foto ? 10.5f : 12f).Bold();
                    if (!string.IsNullOrWhiteSpace(d.Actividades))
                        c.Item().PaddingTop(2).Text(d.Actividades).FontSize(7.5f)
                            .FontColor(Colors.Grey.Darken2).ClampLines(3, "…");
                    if (d.FechaAlta != null)
                        c.Item().PaddingTop(2).Text("Alta: " + d.FechaAlta.Value.ToString("d", Es))
                            .FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                });

                if (o.Qr) {
                    row.ConstantItem(22 * Mm).Column(q => {
                        q.Item().Image(VerifactuService.QrPng(d.Codigo)).FitArea();
                        // The code is printed under the QR only when there is no barcode, because
                        // the barcode already prints it.
                        if (!o.CodigoBarras)
                            q.Item().AlignCenter().Text(d.Codigo).FontSize(7.5f);
                    });
                }
            });

            if (o.CodigoBarras) {
                // The barcode is 8 mm tall and at most 72 mm wide, which fits within the card's
                // inner width after its 6 pt padding.
                col.Item().PaddingTop(2).Element(e => CodigoBarras(e, TextoBarras(d), 8 * Mm, true, 72 * Mm));
            }
        });
    }

    /// <summary>Comprueba que la foto es una imagen válida; si no lo es, devuelve null.</summary>
    private static byte[]? FotoUtil(byte[]? bytes) {
        if (bytes == null || bytes.Length == 0) return null;
        try {
            using var ms = new MemoryStream(bytes);
            // The image is fully decoded with data validation, only to prove it is readable. It is
            // disposed straight away and the original bytes are returned unchanged.
            using var _ = System.Drawing.Image.FromStream(ms, false, true);
            return bytes;
        } catch (Exception) { return null; }
    }

    /// <summary>Iniciales de un nombre («Apellidos, Nombre» o «Nombre Apellidos»).</summary>
    public static string Iniciales(string? nombre) {
        if (string.IsNullOrWhiteSpace(nombre)) return "?";
        // Splits at the first comma only. For example, "García López, Ana" gives "AG" (first
        // name's initial, then surname's). Without a comma the first word is the first name, so
        // "Ana García" also gives "AG".
        var partes = nombre.Split(',', 2);
        if (partes.Length == 1) {
            var palabras = nombre.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            partes = palabras.Length > 1 ? new[] { palabras[1], palabras[0] } : palabras;
        }
        var apellido = partes[0].Trim();
        var resto = partes.Length > 1 ? partes[1].Trim() : "";
        var ini = (resto.Length > 0 ? resto[..1] : "") + (apellido.Length > 0 ? apellido[..1] : "");
        // If neither part has a letter, e.g. " , ", the result is "?".
        return ini.Length == 0 ? "?" : ini.ToUpper(Es);
    }

    private static void Foto(IContainer c, DatoCarne d, byte[]? foto) {
        var caja = c.Border(0.5f).BorderColor(Colors.Grey.Lighten1);
        if (foto != null) {
            caja.Image(foto).FitArea();
            return;
        }
        // With no usable photo, the box is grey and shows the holder's initials.
        caja.Background(Colors.Grey.Lighten3).AlignCenter().AlignMiddle()
            .Text(Iniciales(d.Nombre)).FontSize(22).Bold().FontColor(Colors.Grey.Darken1);
    }

    /// <summary>Código de barras Code 128: silencios + barras + texto opcional.</summary>
    private static void CodigoBarras(IContainer c, string texto, float alto, bool conTexto, float anchoMax) {
        // Anchos lists module widths that alternate bar, space, bar, starting with a bar. That is
        // why even indexes are painted black below.
        var anchos = Code128.Anchos(texto);
        int modulos = Code128.TotalModulos(texto);

        // The module is 0.4 mm unless the symbol plus two 10-module quiet zones would exceed
        // anchoMax. For example, 100 modules in 72 mm gives 72/120 = 0.6 mm, so 0.4 mm is used,
        // for a width of 48 mm. With 200 modules, 72/220 ≈ 0.33 mm.
        float modulo = Math.Min(0.4f * Mm, anchoMax / (modulos + 20));
        float silencio = 10 * modulo;
        float ancho = modulos * modulo + 2 * silencio;

        // The extra point of width absorbs rounding in the summed item widths, so the last bar
        // does not wrap or clip.
        c.AlignCenter().Width(ancho + 1).Column(col => {
            col.Item().Height(alto).PaddingHorizontal(silencio).Row(row => {
                for (int i = 0; i < anchos.Length; i++) {
                    var celda = row.ConstantItem(anchos[i] * modulo);
                    bool esBarra = (i % 2 == 0);
                    if (esBarra) celda.Background(Colors.Black);
                    else celda.Text("");
                }
            });
            if (conTexto)
                col.Item().AlignCenter().Text(texto).FontSize(7.5f);
        });
    }

    // ===================================================================
    // Etiquetas
    // ===================================================================

    /// <remarks><paramref name="logotipo"/>: logo del centro, reutilizado al reimprimir sin volver a leer el fichero.</remarks>
    public static string GenerarEtiquetas(IList<DatoCarne> datos, string? ruta = null,
                                          OpcionesCarne? opciones = null, byte[]? logotipo = null) {
        // Labels always need at least one of QR or barcode, which Normalizar ensures.
        ruta ??= RutaPorDefecto("Etiquetas");
        var o = Normalizar(opciones);
        // Al reimprimir se pasa el logotipo ya resuelto: se reutilizan los bytes sin releer el fichero.
        logotipo = logotipo != null ? LogotipoPdf.Validar(logotipo) : LogotipoPdf.Obtener();
        // Labels are 63.5×38.1 mm, 21 per page as 3 columns × 7 rows. Horizontally, 7.2 + 3·63.5 +
        // 2·2.5 = 202.7 mm plus 5 mm of margin fits in 210 mm. Vertically, 15.1 + 7·38.1 = 281.8
        // mm plus 5 mm fits in 297 mm.
        const float ancho = 63.5f * Mm, alto = 38.1f * Mm, hueco = 2.5f * Mm;

        Document.Create(doc => {
            foreach (var grupo in Trozos(datos, 21))
                doc.Page(page => {
                    page.Size(PageSizes.A4);
                    page.MarginLeft(7.2f * Mm);
                    page.MarginTop(15.1f * Mm);
                    page.MarginRight(5 * Mm);
                    page.MarginBottom(5 * Mm);

                    page.Content().Column(col => {
                        foreach (var fila in Trozos(grupo, 3))
                            col.Item().Row(row => {
                                // The gap is applied only between columns. Rows stack with no
                                // spacing, each exactly one label high.
                                row.Spacing(hueco);
                                foreach (var d in fila) {
                                    row.ConstantItem(ancho).Height(alto).Padding(3 * Mm).Column(e => {
                                        // The top block is 20 mm when a barcode follows and 32 mm
                                        // otherwise. Either way it fits the 32.1 mm inner height
                                        // left after the 3 mm padding.
                                        e.Item().Height(o.CodigoBarras ? 20 * Mm : 32 * Mm).Row(r => {
                                            if (o.Qr)
                                                r.ConstantItem(o.CodigoBarras ? 20 * Mm : 24 * Mm)
                                                    .Image(VerifactuService.QrPng(d.Codigo)).FitArea();
                                            r.RelativeItem().PaddingLeft(o.Qr ? 2 * Mm : 0).AlignMiddle().Column(n => {
                                                if (logotipo != null)
                                                    n.Item().PaddingBottom(Mm).MaxHeight(5 * Mm).Image(logotipo).FitArea();
                                                n.Item().Text(d.Nombre).FontSize(9).Bold();
                                                n.Item().PaddingTop(2).Text(d.Codigo).FontSize(8);
                                            });
                                        });
                                        if (o.CodigoBarras)
                                            e.Item().PaddingTop(Mm)
                                                .Element(b => CodigoBarras(b, TextoBarras(d), 8 * Mm, false, 57 * Mm));
                                    });
                                }
                            });
                    });
                });

            if (datos.Count == 0)
                doc.Page(p => { p.Size(PageSizes.A4); p.Margin(36); p.Content().Text("No hay clientes que cumplan los filtros.").Italic(); });
        }).GeneratePdf(ruta);
        return ruta;
    }

    /// <summary>
    /// Splits a sequence lazily into lists of up to tamano items, reading the source once. A new
    /// list is started after each yield, so chunks already handed out are not changed.
    /// </summary>
    private static IEnumerable<List<T>> Trozos<T>(IEnumerable<T> origen, int tamano) {
        var actual = new List<T>(tamano);
        foreach (var x in origen) {
            actual.Add(x);
            if (actual.Count == tamano) { yield return actual; actual = new(tamano); }
        }
        // A final partial chunk is returned too. An empty source yields nothing, which the callers
        // turn into a message page.
        if (actual.Count > 0) yield return actual;
    }

    // ===================================================================
    // Ticket de venta (térmico)
    // ===================================================================

    /// <summary>Ticket de venta en formato térmico 80 mm.</summary>
    public static string GenerarTicket(Factura f, DatosCentro centro, string? ruta = null,
                                       string? urlQr = null, decimal? entregado = null,
                                       byte[]? logotipo = null) {
        // Unnumbered invoices are named after their Id, e.g. "Ticket_borrador_42_<stamp>.pdf".
        ruta ??= RutaPorDefecto(
            "Ticket_" + (f.NumeroCompleto ?? ("borrador_" + f.Id)));
        // A null centre is replaced by an empty one, so the header blocks below just skip their
        // blank fields.
        var c = centro ?? new DatosCentro();

        Document.Create(doc => {
            doc.Page(page => {
                // Continuous size fixes the width at 80 mm and lets the height grow with the
                // content, so the whole ticket is one long page.
                page.ContinuousSize(80 * Mm);
                page.Margin(4 * Mm);
                page.DefaultTextStyle(t => t.FontSize(8.5f));

                page.Content().Column(col => {
                    col.Spacing(2);

                    // Logotipo de la empresa por encima del nombre, centrado y sin recortarse.
                    if (logotipo != null && logotipo.Length > 0)
                        col.Item().AlignCenter().MaxWidth(45 * Mm).MaxHeight(20 * Mm)
                            .Image(logotipo).FitArea();

                    col.Item().AlignCenter().Text(NombreCentro(c)).FontSize(12).Bold();
                    // The fiscal name is printed only when it differs from the displayed name, so
                    // it does not appear twice when there is no trade name.
                    if (!string.IsNullOrWhiteSpace(c.nombre_fiscal) && c.nombre_fiscal != NombreCentro(c))
                        col.Item().AlignCenter().Text(c.nombre_fiscal);
                    if (!string.IsNullOrWhiteSpace(c.nif))
                        col.Item().AlignCenter().Text("NIF: " + c.nif);
                    // Blank parts are dropped and the postcode/town pair is trimmed. For example,
                    // no address with "28001" and "Madrid" prints "28001 Madrid", while both parts
                    // print "Calle Mayor 1 · 28001 Madrid".
                    var sede = string.Join(" · ", new[] { c.direccion, (c.cp + " " + c.poblacion).Trim() }
                                                                                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (sede.Length > 0)
                        col.Item().AlignCenter().Text(sede).FontSize(8);
                    if (!string.IsNullOrWhiteSpace(c.telefono))
                        col.Item().AlignCenter().Text("Tel. " + c.telefono).FontSize(8);
                    col.Item().PaddingTop(4).LineHorizontal(0.5f);

                    // Tipo "F2" is titled as simplified before the corrective check is made. Any
                    // other type is either corrective or a plain invoice.
                    col.Item().AlignCenter().Text(f.Tipo == "F2" ? "FACTURA SIMPLIFICADA" :
                                                  f.EsRectificativa ? "FACTURA RECTIFICATIVA" : "FACTURA").Bold();
                    col.Item().AlignCenter().Text("Nº " + (f.NumeroCompleto ?? "BORRADOR")).SemiBold();
                    // The date is the issue date, or today if there is none. The time is always
                    // the current clock at printing, not a time taken from the invoice.
                    col.Item().AlignCenter().Text((f.FechaExpedicion ?? DateTime.Today).ToString("d", Es) +
                                                  " " + DateTime.Now.ToString("HH:mm", Es));

                    foreach (var linea in DestinatarioTicket.Lineas(f))
                        col.Item().Text(linea);

                    col.Item().LineHorizontal(0.5f);

                    col.Item().Table(t => {
                        t.ColumnsDefinition(c2 => {
                            c2.RelativeColumn();
                            c2.ConstantColumn(16 * Mm);
                        });
                        foreach (var l in f.Lineas) {
                            t.Cell().Text(l.Concepto);
                            t.Cell().AlignRight().Text(l.Total.ToString("N2", Es));
                            // A detail line is added only when the quantity is not 1 or there is a
                            // discount. Its unit price is the line total divided by the quantity,
                            // so any discount is already included, e.g. 3 × for a 9,00 total shows
                            // "3 × 3,00".
                            if (l.Cantidad != 1 || l.DescuentoPct != 0) {
                                // A zero quantity shows a unit price of 0 instead of dividing by
                                // zero.
                                decimal unit = l.Cantidad == 0 ? 0 :
                                    CalculadoraFactura.Redondear(l.Total / l.Cantidad);
                                t.Cell().Text("  " + l.Cantidad.ToString("0.##", Es) + " × " + unit.ToString("N2", Es) +
                                              (l.DescuentoPct != 0 ? " (dto. " + l.DescuentoPct.ToString("0.##", Es) + " %)" : ""))
                                    .FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                                // An empty cell fills the amount column so the next line's concept
                                // starts in the first column.
                                t.Cell().Text("");
                            }
                        }
                    });

                    col.Item().LineHorizontal(0.5f);
                    col.Item().Row(r => {
                        r.RelativeItem().Text("TOTAL").FontSize(12).Bold();
                        r.AutoItem().Text(f.Total.ToString("C2", Es)).FontSize(12).Bold();
                    });
                    col.Item().Text("IVA incluido:").FontSize(7.5f);
                    // One row per VAT rate, e.g. "21 % s/ 10,00" with 2,10 on the right. Exempt
                    // rates add their exemption cause.
                    foreach (var im in f.Impuestos)
                        col.Item().Row(r => {
                            r.RelativeItem().Text("  " + im.TipoIva.ToString("0.##", Es) + " % s/ " + im.Base.ToString("N2", Es) +
                                                  (string.IsNullOrEmpty(im.CausaExencion) ? "" : " (exenta " + im.CausaExencion + ")")).FontSize(7.5f);
                            r.AutoItem().Text(im.Cuota.ToString("N2", Es)).FontSize(7.5f);
                        });

                    col.Item().PaddingTop(2).Text("Forma de pago: " + Zalvolin.Views.UiKit.Texto(f.FormaPago));
                    if (entregado != null) {
                        // Cash given and change come from CalculoCambio. The printed "Entregado"
                        // is its returned value, not the raw argument.
                        var cambio = Domain.CalculoCambio.Calcular(f.Total, entregado.Value);
                        col.Item().Row(r => {
                            r.RelativeItem().Text("Entregado");
                            r.AutoItem().Text(cambio.Entregado!.Value.ToString("C2", Es));
                        });
                        col.Item().Row(r => {
                            r.RelativeItem().Text("Cambio").Bold();
                            r.AutoItem().Text(cambio.Cambio.ToString("C2", Es)).Bold();
                        });
                    }

                    // The QR is printed only when a URL is given, at 30 mm wide. The extra label
                    // is added only when VerifactuService recognises the URL as its own kind.
                    if (!string.IsNullOrWhiteSpace(urlQr))
                        col.Item().PaddingTop(4).AlignCenter().Width(30 * Mm).Column(q => {
                            q.Item().Image(VerifactuService.QrPng(urlQr!)).FitWidth();
                            if (VerifactuService.EsQrVerifactu(urlQr!))
                                q.Item().AlignCenter().Text("VERI*FACTU").Bold().FontSize(7.5f);
                        });

                    col.Item().PaddingTop(4).AlignCenter().Text("¡Gracias por su visita!").FontSize(8);
                });
            });
        }).GeneratePdf(ruta);
        return ruta;
    }
}
