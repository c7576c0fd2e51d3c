/*
 * Turns an invoice, or a fixed test text, into the byte stream sent to a thermal till printer.
 * Each printer-dependent choice is read from OpcionesTicket by a small resolver (Perfil, FinLinea,
 * ModoQr, Columnas, Tabla). NuevosComandos combines those choices into one ComandosTicket
 * generator. Generar and PaginaPrueba drive that generator in the same order: Inicializar, an
 * optional logo, the content lines, then Avanzar, Cortar and Bytes. They share the logo, header
 * and QR helpers, so the test page prints like a real receipt. All amounts and dates are formatted
 * with the es-ES culture held in Es.
 */
using Zalvolin.Domain;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Views;

namespace Zalvolin.Services;

/// <summary>
/// Construye los datos de un ticket POS 58/80 mm para la impresora térmica configurada
/// (<see cref="OpcionesTicket"/>), con el comando y la página de símbolos del modelo.
/// </summary>
public static class TicketEscPos
{
    /// <summary>Modos de código de respuesta rápida admitidos.</summary>
    public const string QrNativo = "nativo";
    public const string QrImagen = "imagen";
    /// <summary>
    /// ModoQr reads any other stored value, including null, as QrNativo.
    /// </summary>
    public const string QrNinguno = "ninguno";

    /// <summary>Si el ticket lleva el logotipo del centro.</summary>
    public static bool LogotipoActivo(OpcionesTicket op) => op == null || op.imprimir_logotipo;

    /// <summary>Si hay impresora térmica configurada (sin ella el ticket va a PDF).</summary>
    public static bool Configurada(OpcionesTicket op) => !string.IsNullOrWhiteSpace(op?.impresora);

    /// <summary>El perfil activo; si no se grabó, el que sugiere el modelo.</summary>
    public static string Perfil(OpcionesTicket op) => string.IsNullOrWhiteSpace(op?.perfil)
        ? PerfilesImpresora.Sugerir(op?.impresora) ?? "escpos"
        : PerfilesImpresora.De(op.perfil);

    /// <summary>
    /// El fin de línea del ticket: el CPCL siempre va con CRLF; en los demás perfiles se
    /// obedece lo que haya en las opciones y, si no hay nada configurado, se pone el que
    /// corresponde al perfil.
    /// </summary>
    public static string FinLinea(OpcionesTicket op)
    {
        // CPCL is fixed to CRLF before the stored value is read, so a stored LF never applies to
        // that profile.
        if (Perfil(op) == "cpcl") return "CRLF";
        // Trimming and upper-casing make a stored " lf " count as LF; null options or a null field
        // give null, which falls through to the profile default.
        string grabado = op?.fin_linea?.Trim().ToUpperInvariant();
        return grabado is "LF" or "CRLF"
            ? grabado : PerfilesImpresora.FinLineaPorDefecto(Perfil(op));
    }

    /// <summary>
    /// Cómo hay que codificar el QR en este modelo: el código nativo, un mapa de bits o
    /// ninguno.
    /// </summary>
    public static string ModoQr(OpcionesTicket op)
    {
        // Only imagen and ninguno are taken as written; null or any other text means the native
        // code.
        string pedido = op?.qr is QrImagen or QrNinguno ? op.qr : QrNativo;
        // The profile then overrides the request: escpos_basico turns nativo into imagen, and cpcl
        // turns imagen into nativo but still allows ninguno. For example, cpcl with imagen gives
        // nativo.
        return Perfil(op) switch
        {
            "escpos_basico" when pedido == QrNativo => QrImagen,
            "cpcl" when pedido != QrNinguno => QrNativo,
            _ => pedido
        };
    }

    /// <summary>Las columnas de papel: lo que hayan afinado, o las de cada modelo.</summary>
    public static int Columnas(OpcionesTicket op)
    {
        // A stored column count is used only when it lies from 16 to 80; a value such as 0 or 100
        // falls through to the defaults.
        if (op is { columnas: >= 16 and <= 80 }) return op.columnas;
        // El CPCL saca sus columnas del ancho del papel.
        if (Perfil(op) == "cpcl") return ComandosCpcl.ColumnasDe(op.ancho_mm);
        // Only a 58 mm width gives 32 columns; any other width, or no options, gives 48.
        return op?.ancho_mm == 58 ? 32 : 48;
    }

    /// <summary>
    /// La tabla Epson activa: lo configurado o, si está por defecto, la que el modelo
    /// tiene apuntada (<see cref="PaginaCodigosEscPos.TablaEpson"/>).
    /// </summary>
    public static int Tabla(OpcionesTicket op)
    {
        // A stored table outside 0 to 255, for example -1, counts as unset, and the code page's
        // own Epson table is used instead.
        int? grabada = op is { tabla_escpos: >= 0 and <= 255 } ? op.tabla_escpos : null;
        return grabada ?? PaginaCodigosEscPos.De(op?.pagina_codigos).TablaEpson;
    }

    /// <summary>Si el ticket lleva la apertura del cajón (solo en cobros en efectivo).</summary>
    public static bool DebeAbrirCajon(OpcionesTicket op, FormaPago metodo) =>
        op is { abrir_cajon_efectivo: true } && metodo == FormaPago.Efectivo
                                             && Perfil(op) != "cpcl";

    /// <summary>
    /// El generador de comandos del perfil en curso.
    /// </summary>
    public static ComandosTicket NuevosComandos(OpcionesTicket op)
    {
        // The code page is resolved once here and passed to whichever generator is built.
        var pagina = PaginaCodigosEscPos.De(op?.pagina_codigos);
        bool crlf = FinLinea(op) == "CRLF";
        switch (Perfil(op))
        {
            // CPCL takes the paper width in millimetres and uses 80 when there are no options;
            // this profile ignores the line ending and the Epson table.
            case "cpcl":
                return new ComandosCpcl(Columnas(op), pagina, op?.ancho_mm ?? 80);

            // Both ESC/POS cases build the same generator and differ only in the fourth argument.
            case "escpos_basico":
                return new ComandosEscPos(Columnas(op), pagina, Tabla(op), true, crlf);

            default:
                return new ComandosEscPos(Columnas(op), pagina, Tabla(op), false, crlf);
        }
    }

    /// <summary>
    /// The trade name wins when it has text; otherwise the legal name is used, or an empty string
    /// when both are missing or the centre is null.
    /// </summary>
    private static string NombreCentro(DatosCentro? c)
        => !string.IsNullOrWhiteSpace(c?.nombre_comercial) ? c.nombre_comercial : c?.nombre_fiscal ?? "";

    /// <summary>Construye el ticket de la factura, para enviarlo al puerto de la
    /// térmica. Cabecera con los datos del centro, detalle de las líneas, impuestos,
    /// método de pago, cambio si hay efectivo y el QR Veri*factu si existe.</summary>
    public static byte[] Generar(Factura f, DatosCentro? centro, OpcionesTicket op, string? urlQr = null, decimal? entregado = null,
        bool abrirCajon = false, DateTime? momento = null, byte[]? logotipo = null)
    {
        // Only the invoice is required; a null centre becomes an empty DatosCentro, so the header
        // helpers need no null checks.
        if (f is null) throw new ArgumentNullException(nameof(f));
        centro ??= new();
        var p = NuevosComandos(op);
        // Every width calculation below depends on this column count from the generator.
        int w = p.Columnas;
        p.Inicializar();
        // The caller decides whether to open the drawer, and DebeAbrirCajon holds the cash-only,
        // non-CPCL rule. The pulse is sent right after initialisation, before any printed content.
        if (abrirCajon) p.AbrirCajon();
        Logotipo(p, op, logotipo);
        Cabecera(p, centro);
        p.Separador();
        // F2 invoices are titled simplified; otherwise rectifying ones get their own title and the
        // rest a plain one. An invoice without a number shows BORRADOR.
        p.Alinear(AlineacionEscPos.Centro).Negrita(true)
         .Linea(f.Tipo == "F2" ? "FACTURA SIMPLIFICADA" : f.EsRectificativa ? "FACTURA RECTIFICATIVA" : "FACTURA")
         .Linea("Nº " + (f.NumeroCompleto ?? "BORRADOR")).Negrita(false);
        var fecha = f.FechaExpedicion ?? DateTime.Today;
        // The date comes from the issue date, but the time comes from momento or the current
        // clock, so a reprint shows the time it was printed.
        p.Linea(fecha.ToString("d", Es) + " " + (momento ?? DateTime.Now).ToString("HH:mm", Es));
        p.Alinear(AlineacionEscPos.Izquierda);

        foreach (var ln in DestinatarioTicket.Lineas(f)) p.Parrafo(ln);
        p.Separador();
        foreach (var l in f.Lineas)
        {
            string imp = l.Total.ToString("N2", Es);
            // el concepto va ajustado, con todas sus líneas
            var partes = TextoTicket.Partir(l.Concepto, w - 10 - 1);
            // All wrapped rows except the last print on their own; the last one shares its row
            // with the right-aligned amount.
            for (int i = 0; i < partes.Count - 1; i++) p.Linea(partes[i]);
            p.DosColumnas(partes[^1], imp);
            if (l.Cantidad != 1 || l.DescuentoPct != 0)
            {
                // The unit price is derived from the line total, so it already includes the
                // discount. For example, a total of 27 over a quantity of 3 prints 3 x 9,00 (dto.
                // 10 %). A quantity of 0 shows 0,00 instead of dividing by zero.
                var unit = l.Cantidad == 0 ? 0m : CalculadoraFactura.Redondear(l.Total / l.Cantidad);
                p.Parrafo("  " + l.Cantidad.ToString("0.##", Es) + " x " + unit.ToString("N2", Es) +
                         (l.DescuentoPct != 0 ? " (dto. " + l.DescuentoPct.ToString("0.##", Es) + " %)" : ""));
            }
        }
        p.Separador();
        // The total is printed double height only, which keeps the two-column layout within the
        // paper width; C2 in es-ES prints, for example, 12,50 €.
        p.Negrita(true).Tamano(false, true).DosColumnas("TOTAL", f.Total.ToString("C2", Es)).Tamano(false, false).Negrita(false);
        p.Linea("IVA incluido:");
        // One row is printed per tax rate with its base and quota; exempt rates also show their
        // exemption cause.
        foreach (var iv in f.Impuestos)
            p.DosColumnas("  " + iv.TipoIva.ToString("0.##", Es) + " % s/ " + iv.Base.ToString("N2", Es) +
                     (string.IsNullOrEmpty(iv.CausaExencion) ? "" : " (exenta " + iv.CausaExencion + ")"), iv.Cuota.ToString("N2", Es));
        p.Linea("Forma de pago: " + UiKit.Texto(f.FormaPago));
        // Cash lines are printed only when an amount handed over is given, and CalculoCambio
        // supplies the change.
        if (entregado.HasValue)
        {
            var c = CalculoCambio.Calcular(f.Total, entregado);
            p.DosColumnas("Entregado", c.Entregado!.Value.ToString("C2", Es));
            p.Negrita(true).DosColumnas("Cambio", c.Cambio.ToString("C2", Es)).Negrita(false);
        }
        if (!string.IsNullOrWhiteSpace(urlQr))
        {
            p.Linea("");
            // The caption appears only when the QR was actually printed and
            // VerifactuService.EsQrVerifactu recognises the URL.
            if (Qr(p, op, urlQr) && VerifactuService.EsQrVerifactu(urlQr))
                p.Alinear(AlineacionEscPos.Centro).Negrita(true).Linea("VERI*FACTU").Negrita(false);
        }
        p.Alinear(AlineacionEscPos.Centro).Linea("").Linea("¡Gracias por su visita!").Alinear(AlineacionEscPos.Izquierda);
        // The paper feeds three lines, the cut command is added, and the accumulated bytes are
        // returned.
        return p.Avanzar(3).Cortar().Bytes();
    }

    /// <summary>Convierte el membrete PNG en el mapa de bits que pintará el generador elegido.</summary>
    public static MapaBits? MapaLogotipo(ComandosTicket p, OpcionesTicket? op, byte[]? logotipoPng)
    {
        // A missing or empty image, or the logo switched off in the options, gives null, and then
        // nothing is printed.
        if (logotipoPng is not { Length: > 0 } || !LogotipoActivo(op)) return null;
        // The image is scaled to the generator's maximum logo width with 160 as the other limit.
        // If decoding fails, the error is logged and the receipt prints without a logo instead of
        // failing.
        try { return MapaBits.DePng(logotipoPng, p.AnchoMaximoLogotipo, MapaBits.AltoMaximoTicket); }
        catch (Exception ex) { Logger.Escribir("No se pudo preparar el logotipo para el ticket: " + ex.Message); return null; }
    }

    /// <summary>Imprime el QR como código nativo o como imagen, según <see cref="ModoQr"/>;
    /// devuelve si se ha impreso.</summary>
    private static bool Qr(ComandosTicket p, OpcionesTicket? op, string datos)
    {
        // ModoQr has already applied the profile overrides, so a basic ESC/POS printer receives
        // the image form here.
        string modo = ModoQr(op);
        if (modo == QrNinguno) return false;
        // The module size is 5 on 58 mm paper and 6 otherwise, including when there are no
        // options; the last argument requests the image form.
        p.Qr(datos, op is { ancho_mm: 58 } ? 5 : 6, modo == QrImagen);
        // A blank line follows the code, and left alignment is set again for whatever comes next.
        p.Linea("").Alinear(AlineacionEscPos.Izquierda);
        return true;
    }

    /// <summary>La matriz de módulos del código QR de <paramref name="datos"/>.</summary>
    public static bool[][] MatrizQr(string datos) => ComandosTicket.MatrizQr(datos);

    /// <summary>Imprime el logotipo del centro en la cabecera.</summary>
    internal static void Logotipo(ComandosTicket p, OpcionesTicket? op, byte[]? logotipoPng)
    {
        var mapa = MapaLogotipo(p, op, logotipoPng);
        // Nothing is printed when MapaLogotipo returns null.
        if (mapa is not null) p.Logotipo(mapa);
    }

    /// <summary>La cabecera del ticket: el centro, grande y en negrita (a media anchura si
    /// el perfil admite tamaños dobles), y debajo los datos fiscales.</summary>
    internal static void Cabecera(ComandosTicket p, DatosCentro centro)
    {
        int w = p.Columnas;
        p.Alinear(AlineacionEscPos.Centro);
        string nombre = NombreCentro(centro);
        if (nombre.Length > 0)
        {
            p.Negrita(true).Tamano(true, true);
            // Double width halves the characters per row, so when the profile supports sizes the
            // name wraps at w / 2. For example, 32 columns wraps the name at 16 characters.
            foreach (var l in TextoTicket.Partir(nombre, p.AdmiteTamanos ? w / 2 : w)) p.Linea(l);
            p.Tamano(false, false).Negrita(false);
        }
        // The legal name is added below only when it differs from the name already printed in
        // large type.
        if (!string.IsNullOrWhiteSpace(centro.nombre_fiscal) && centro.nombre_fiscal != nombre) p.Parrafo(centro.nombre_fiscal);
        if (!string.IsNullOrWhiteSpace(centro.nif)) p.Linea("NIF: " + centro.nif);
        // The address is joined to the postcode and town with a middle dot, skipping empty parts.
        // A blank postcode and town trim to nothing and are dropped.
        string dir = string.Join(" · ", new[] { centro.direccion, (centro.cp + " " + centro.poblacion).Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (dir.Length > 0) p.Parrafo(dir);
        if (!string.IsNullOrWhiteSpace(centro.telefono)) p.Linea("Tel. " + centro.telefono);
        // Left alignment is restored for the caller.
        p.Alinear(AlineacionEscPos.Izquierda);
    }

    /// <summary>La página de prueba del ticket: acentos, eñes, signos, el euro, tamaños,
    /// alineaciones y un código QR, bajo una regla de columnas con la que se comprueba que
    /// el papel no se desborda. Sale del mismo <see cref="ComandosTicket"/> que el ticket.</summary>
    public static byte[] PaginaPrueba(OpcionesTicket? op, DatosCentro? centro = null, DateTime? momento = null, byte[]? logotipo = null)
    {
        // The page uses the same generator and helpers as Generar, so it shows the real output of
        // this configuration.
        var p = NuevosComandos(op);
        int w = p.Columnas;
        p.Inicializar();
        Logotipo(p, op, logotipo);
        p.Alinear(AlineacionEscPos.Centro).Negrita(true).Tamano(true, true).Linea("ZALVOLIN").Tamano(false, false)
         .Linea("Página de prueba").Negrita(false);
        if (!string.IsNullOrWhiteSpace(NombreCentro(centro))) p.Parrafo(NombreCentro(centro));
        p.Linea((momento ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm", Es)).Alinear(AlineacionEscPos.Izquierda);
        p.Separador('=');
        p.Parrafo("Impresora: " + op?.impresora);
        // The profile shown is the one the generator reports, not the stored text.
        p.Parrafo("Perfil: " + PerfilesImpresora.Nombre(p.Perfil));
        // Any width other than 58 is reported as 80 mm.
        p.Parrafo($"Papel {(op?.ancho_mm == 58 ? 58 : 80)} mm · {w} columnas");
        // The generator adds its own lines that describe its configuration.
        foreach (var dato in p.Diagnostico()) p.Parrafo(dato);
        p.Separador();
        // The ruler's last digit is w % 10; for example, 48 columns ends in 8.
        p.Parrafo($"Regla de {w} columnas: debe llegar justo al borde derecho y acabar en «{w % 10}»");
        p.Linea(Regla(w));
        p.Separador();
        // These lines check the code page: accented letters, eñe, signs and the euro must print
        // exactly as written.
        p.Linea("Acentos: áéíóú ÁÉÍÓÚ üÜ");
        p.Linea("Eñes: ñ Ñ · España · año");
        p.Linea("Signos: ¿? ¡! ª º ç Ç");
        p.Linea("Euro: 12,50 €");
        p.Separador();
        p.Negrita(true).Linea("Texto en negrita").Negrita(false);
        // Size samples are printed only when the profile supports them; otherwise a single
        // explanatory line takes their place.
        if (p.AdmiteTamanos) p.Tamano(false, true).Linea("Doble alto").Tamano(true, false).Linea("Doble ancho")
                   .Tamano(true, true).Linea("Doble").Tamano(false, false);
        else p.Linea("(este perfil no usa tamaños dobles)");
        p.Alinear(AlineacionEscPos.Centro).Linea("Centrado").Alinear(AlineacionEscPos.Derecha).Linea("A la derecha").Alinear(AlineacionEscPos.Izquierda);
        p.DosColumnas("Concepto de ejemplo", "1.234,56 €");
        p.Separador();
        p.Alinear(AlineacionEscPos.Centro).Linea("QR de prueba:").Alinear(AlineacionEscPos.Izquierda);
        // When ModoQr resolves to ninguno, a note replaces the code.
        if (!Qr(p, op, "https://www.gestion-cuotas.example/")) p.Alinear(AlineacionEscPos.Centro).Linea("(QR desactivado en Opciones)").Alinear(AlineacionEscPos.Izquierda);
        p.Alinear(AlineacionEscPos.Centro).Linea("Si lee esto bien, la impresora").Linea("está lista.").Alinear(AlineacionEscPos.Izquierda);
        return p.Avanzar(3).Cortar().Bytes();
    }

    /// <summary>La regla de columnas del test: <paramref name="columnas"/> caracteres, cada uno
    /// con la última cifra de su posición (…1234567890…). Así se calibra el papel sin sacar
    /// una factura entera.</summary>
    public static string Regla(int columnas)
        => string.Concat(Enumerable.Range(1, columnas).Select(i => (char)('0' + (i % 10))));

    /// <summary>
    /// This es-ES culture gives comma decimals and the euro sign in every amount and date above.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Es = new("es-ES");
}
