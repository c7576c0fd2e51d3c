/*
 * Selects a billing centre's billing records from the local database, fills in invoice data the
 * table does not hold, and writes them out as the tax agency's delivery XML, as a
 * semicolon-separated CSV and, optionally, as one signed file per record. LeerCadena reads every
 * record of the issuer in id order and links each one to the record read just before it. Leer and
 * LeerPendientes then filter that chain and pass the selection to Completar. Exportar runs Leer,
 * Validar, ConstruirXml per block of at most MaxRegistrosPorArchivo, ConstruirCsv, the event log
 * and the chain check, in that order. Stored signed XML is always exported as stored instead of
 * being rebuilt.
 */
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services.Verifactu;

namespace Zalvolin.Services;

/// <summary>
/// Exportación de los Registros de Facturación VERI*FACTU a XML conforme al
/// esquema <c>SuministroLR.xsd</c> (<c>RegistroAlta</c> / <c>RegistroAnulacion</c>),
/// y de un CSV de apoyo para auditoría interna.
/// </summary>
public static class VerifactuExportacion
{
    /// <summary>
    /// Element namespaces: Lr builds the delivery document's root and header, and Sf builds every
    /// element inside a record.
    /// </summary>
    static readonly XNamespace Lr = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";
    static readonly XNamespace Sf = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";
    /// <summary>
    /// Inv formats the dates, rates and file-name parts that go into the XML; Es is used only for
    /// the amounts shown in the CSV.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>Espacio de nombres del documento de entrega (<c>SuministroLR.xsd</c>).</summary>
    public const string NsSuministroLR = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";

    /// <summary>Espacio de nombres de los elementos (<c>SuministroInformacion.xsd</c>).</summary>
    public const string NsSuministroInformacion = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";

    /// <summary>Máximo de registros por documento de entrega.</summary>
    public const int MaxRegistrosPorArchivo = 1000;

    /// <summary>
    /// Registros de facturación del periodo: emitidos por este centro, sin los de la serie
    /// <c>LEG</c>, de la serie filtrada (o de todas) y con fecha de generación dentro del rango.
    /// </summary>
    public static List<RegistroVerifactu> Leer(FiltroExportacionVerifactu filtro)
    {
        // Missing data is reported as a business-rule exception before anything is read.
        ArgumentNullException.ThrowIfNull(filtro);
        if (string.IsNullOrWhiteSpace(filtro.NifEmisor))
            throw new ReglaNegocioException("Falta el NIF del centro (Opciones → Datos del centro).");
        if (filtro.Hasta.Date < filtro.Desde.Date)
            throw new ReglaNegocioException("La fecha final es anterior a la inicial.");

        // Both bounds become yyyy-MM-dd text so they can be compared ordinally with the first ten
        // characters of FechaHoraHuso. This works only while that field starts with a date in the
        // same format. Records with a null or shorter value are dropped rather than compared.
        string desde = filtro.Desde.ToString("yyyy-MM-dd", Inv), hasta = filtro.Hasta.ToString("yyyy-MM-dd", Inv);
        // The filter runs after the whole chain has been read and linked. A selected record
        // therefore keeps its real predecessor in Anterior even when that predecessor falls
        // outside the period, the series or is a LEG record.
        var seleccion = LeerCadena(filtro.NifEmisor)
            .Where(x => x.Serie != "LEG"
                     && (string.IsNullOrWhiteSpace(filtro.Serie) || x.Serie == filtro.Serie)
                     && x.FechaHoraHuso != null && x.FechaHoraHuso.Length >= 10
                     && string.CompareOrdinal(x.FechaHoraHuso[..10], desde) >= 0
                     && string.CompareOrdinal(x.FechaHoraHuso[..10], hasta) <= 0)
            .ToList();
        // Invoice data is looked up only for the records that survived the filter.
        Completar(seleccion);
        return seleccion;
    }

    /// <summary>
    /// Registros <b>pendientes de envío</b> del centro, en <b>orden de cadena</b> —sin filtrar
    /// por fecha—. Los de la serie <c>LEG</c> quedan fuera.
    /// </summary>
    public static List<RegistroVerifactu> LeerPendientes(string nifEmisor)
    {
        // Unlike Leer there is no date range: every record whose send state counts as pending is
        // taken, in chain order.
        if (string.IsNullOrWhiteSpace(nifEmisor))
            throw new ReglaNegocioException("Falta el NIF del centro (Opciones → Datos del centro).");
        var seleccion = LeerCadena(nifEmisor).Where(x => x.Serie != "LEG" && EstadoEnvioRegistro.PorEnviar(x.EstadoEnvio)).ToList();
        // Completar must run before the cancellation marks are resolved; the marks are then
        // written back both to the objects and to the database.
        Completar(seleccion);
        ResolverMarcasAnulacion(seleccion);
        return seleccion;
    }

    /// <summary>
    /// Rellena en las <b>anulaciones</b> sin marcas las que corresponden según el estado de su <b>alta</b>
    /// (<see cref="VerifactuSubsanacion.MarcasAnulacion"/>) y las guarda.
    /// </summary>
    static void ResolverMarcasAnulacion(List<RegistroVerifactu> seleccion)
    {
        var repo = new RegistrosVerifactuRepository();
        // Only cancellations with neither mark set are touched, so marks already stored are never
        // recomputed or overwritten.
        foreach (var anu in seleccion.Where(x => !x.EsAlta && x.SinRegistroPrevio == null && x.RechazoPrevio == null))
        {
            // The marks come from the state of the latest issuance of the same invoice, looked up
            // from this record's id.
            var (sin, rechazo) = VerifactuSubsanacion.MarcasAnulacion(repo.EstadoUltimaAlta(anu.FacturaId, anu.Id));
            // When no SinRegistroPrevio mark results and the cancellation replaces another record,
            // RechazoPrevio is forced to "S".
            if (sin == null && anu.SustituyeA.HasValue) rechazo = "S";
            // If both marks are still null, nothing is stored, so the record is picked up again by
            // the next call.
            if (sin == null && rechazo == null) continue;
            anu.SinRegistroPrevio = sin;
            anu.RechazoPrevio = rechazo;
            repo.GuardarMarcasAnulacion(anu.Id, sin, rechazo);
        }
    }

    /// <summary>Los <see cref="RegistroVerifactu"/> de la tabla local, encadenados, sin resolver todavía los datos de la factura.</summary>
    internal static List<RegistroVerifactu> LeerCadena(string nifEmisor, bool desdePrimeraPendienteFirma = false)
    {
        var lista = new List<RegistroVerifactu>();
        using var cn = Db.Abrir();
        // With desdePrimeraPendienteFirma the read starts at the last record before the first one
        // whose signature is pending. That record is included so the first pending one still gets
        // its Anterior. If there is no earlier record, or no pending one at all, the subquery
        // yields NULL and COALESCE turns it into 0, so every record is read. ORDER BY r.id defines
        // the chain order used by Anterior.
        using var cmd = Sql.Cmd(cn, "SELECT r.*, s.codigo AS serie_codigo\r\n" +
            "                                              FROM Registros_Facturacion r\r\n                                              JOIN Facturas f ON f.id = r.factura_id\r\n" +
            "                                              JOIN Series s ON s.id = f.serie_id\r\n                                             WHERE r.nif_emisor = @n" +
            (desdePrimeraPendienteFirma ? "\r\n" +
            "                                               AND r.id >= COALESCE((SELECT MAX(p.id) FROM Registros_Facturacion p WHERE p.nif_emisor = @n AND p.id <\r\n" +
            "                                                    (SELECT MIN(q.id) FROM Registros_Facturacion q WHERE q.nif_emisor = @n AND q.firma_estado = 'pendiente')), 0)"
            : "") +
            "\r\n                                             ORDER BY r.id", null);
        cmd.Parameters.AddWithValue("@n", nifEmisor);
        using var dr = cmd.ExecuteReader();
        RegistroVerifactu? anterior = null;
        while (dr.Read())
        {
            // The series code comes from the joined Series table, not from the record, so a record
            // whose invoice or series row is missing is not returned at all.
            var r = new RegistroVerifactu
            {
                Id = Sql.Int(dr, "id"), FacturaId = Sql.Int(dr, "factura_id"), Tipo = Sql.Str(dr, "tipo"),
                Serie = Sql.Str(dr, "serie_codigo"), NifEmisor = Sql.Str(dr, "nif_emisor"), NumSerie = Sql.Str(dr, "num_serie"),
                FechaExpedicion = Sql.Str(dr, "fecha_expedicion"), TipoFactura = Sql.Str(dr, "tipo_factura"),
                CuotaTotal = Sql.Str(dr, "cuota_total"), ImporteTotal = Sql.Str(dr, "importe_total"),
                HuellaAnterior = Sql.Str(dr, "huella_anterior"), Huella = Sql.Str(dr, "huella"),
                FechaHoraHuso = Sql.Str(dr, "fecha_hora_huso"), EstadoEnvio = Sql.Str(dr, "estado_envio"),
                Subsanacion = Sql.Str(dr, "subsanacion"), RechazoPrevio = Sql.Str(dr, "rechazo_previo"),
                SinRegistroPrevio = Sql.Str(dr, "sin_registro_previo"), DestNombre = Sql.Str(dr, "dest_nombre"), DestNif = Sql.Str(dr, "dest_nif"),
                SustituyeA = Sql.IntN(dr, "sustituye_a"),
                FirmaEstado = Sql.Str(dr, "firma_estado"), XmlFirmado = Sql.Str(dr, "xml_firmado"),
            };
            // The first row returned has no Anterior and is later written as PrimerRegistro. Each
            // later row copies only the four identifying fields of the previous row, whatever the
            // filters drop later.
            if (anterior != null) r.Anterior = new RegistroAnteriorRef { NifEmisor = anterior.NifEmisor, NumSerie = anterior.NumSerie, FechaExpedicion = anterior.FechaExpedicion, Huella = anterior.Huella };
            lista.Add(r);
            anterior = r;
        }
        return lista;
    }

    // ------------------------------------------------------------------ datos del registro

    /// <summary>
    /// Rellena en los registros de alta los datos que la tabla local no guarda: la descripción de la operación, el
    /// destinatario, la base imponible y el desglose por tipo de IVA y, en las rectificativas, la factura rectificada.
    /// </summary>
    internal static void Completar(List<RegistroVerifactu> seleccion)
    {
        // Cancellations are skipped entirely; they carry no description, recipient or breakdown.
        var repo = new FacturasRepository();
        // Rectified invoices are cached by id, including null results, so each one is fetched at
        // most once per call even when several corrective invoices point to it.
        var rectificadas = new Dictionary<int, Factura?>();
        foreach (var reg in seleccion.Where(x => x.EsAlta))
        {
            var f = repo.Obtener(reg.FacturaId);
            // If the invoice cannot be loaded, the record keeps its empty breakdown and null
            // description, and the XML falls back to its defaults.
            if (f == null) continue;
            // Recipient data stored in the record wins over the invoice's current client data; the
            // invoice is used only when the stored value is blank.
            reg.ClienteNombre = string.IsNullOrWhiteSpace(reg.DestNombre) ? f.ClienteNombre : reg.DestNombre;
            reg.ClienteNif = string.IsNullOrWhiteSpace(reg.DestNif) ? f.ClienteNif : reg.DestNif;
            reg.BaseImponible = f.BaseImponible;
            reg.Descripcion = Descripcion(f);
            reg.Desglose = f.Impuestos
                .Select(i => new DetalleDesgloseVerifactu { TipoIva = i.TipoIva, CausaExencion = i.CausaExencion ?? "", Base = i.Base, Cuota = i.Cuota }).ToList();
            if (f.FacturaRectificadaId.HasValue)
            {
                if (!rectificadas.TryGetValue(f.FacturaRectificadaId.Value, out var orig))
                    rectificadas[f.FacturaRectificadaId.Value] = orig = repo.Obtener(f.FacturaRectificadaId.Value);
                if (orig != null)
                {
                    reg.RectificadaNumSerie = orig.NumeroCompleto;
                    // The date is filled only when the rectified invoice has an issue date;
                    // without it Alta writes no FacturasRectificadas block.
                    reg.RectificadaFecha = orig.FechaExpedicion.HasValue ? VerifactuService.FormatoFecha(orig.FechaExpedicion.Value) : null;
                }
            }
        }
    }

    /// <summary>
    /// Descripción de la operación para el registro: el concepto de las líneas.
    /// En una rectificativa con motivo, el motivo la sustituye.
    /// </summary>
    public static string Descripcion(Factura f)
    {
        // Line concepts are trimmed, emptied ones removed and duplicates dropped before joining.
        // For example, concepts "Cuota", " Cuota " and "Matrícula" become "Cuota; Matrícula".
        var d = f.EsRectificativa && !string.IsNullOrWhiteSpace(f.MotivoRectificacion) ? f.MotivoRectificacion!.Trim() :
            string.Join("; ", f.Lineas.Select(l => l.Concepto?.Trim()).Where(c => !string.IsNullOrEmpty(c)).Distinct());
        // Used both when there are no usable concepts and when a rectifying invoice has neither a
        // reason nor concepts.
        if (string.IsNullOrWhiteSpace(d)) d = "Prestación de servicios";
        return Recortar(d, 500);   // el esquema: DescripcionOperacion, hasta 500
    }

    // ------------------------------------------------------------------ XML

    /// <summary>Documento de entrega que se le envía a la AEAT.</summary>
    public static XDocument ConstruirXml(string nombreEmisor, string nifEmisor, DatosSistemaInformatico sistema,
                                         IReadOnlyList<RegistroVerifactu> registros, string? refRequerimiento = null)
    {
        ArgumentNullException.ThrowIfNull(registros);
        // More records than MaxRegistrosPorArchivo are rejected outright; Exportar avoids this by
        // splitting with Bloques first.
        if (registros.Count > MaxRegistrosPorArchivo)
            throw new ArgumentException($"Como máximo {MaxRegistrosPorArchivo} registros por documento.", nameof(registros));

        // The issuer name is cut to 120 characters; the NIF is written as given, and Validar only
        // warns when it does not have 9 characters.
        var cabecera = new XElement(Lr + "Cabecera",
            new XElement(Sf + "ObligadoEmision", new XElement(Sf + "NombreRazon", Recortar(nombreEmisor, 120)), new XElement(Sf + "NIF", nifEmisor)));
        // The requirement reference is written only when present, trimmed and cut to 18
        // characters.
        if (!string.IsNullOrWhiteSpace(refRequerimiento))
            cabecera.Add(new XElement(Sf + "RemisionRequerimiento", new XElement(Sf + "RefRequerimiento", Recortar(refRequerimiento.Trim(), 18))));

        // The sfLR and sf prefixes are declared once on the root so the child elements serialize
        // with those prefixes instead of repeating namespace declarations.
        var raiz = new XElement(Lr + "RegFactuSistemaFacturacion",
            new XAttribute(XNamespace.Xmlns + "sfLR", NsSuministroLR),
            new XAttribute(XNamespace.Xmlns + "sf", NsSuministroInformacion),
            cabecera);
        foreach (var reg in registros)
            raiz.Add(new XElement(Lr + "RegistroFactura", ElementoRegistro(reg, nombreEmisor, sistema)));
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), raiz);
    }

    /// <summary>El <c>RegistroAlta</c>/<c>RegistroAnulacion</c> tal como se exporta: el XML firmado guardado si lo hay.</summary>
    internal static XElement ElementoRegistro(RegistroVerifactu reg, string nombreEmisor, DatosSistemaInformatico sistema)
    {
        // A stored signed record is parsed and inserted as is, so changes to Alta or Anulacion
        // never affect records that were already signed.
        if (!string.IsNullOrEmpty(reg.XmlFirmado))
            // PreserveWhitespace: el XML firmado se recupera tal como se registró y la firma no pierde la forma.
            return XElement.Parse(reg.XmlFirmado, LoadOptions.PreserveWhitespace);
        // Unsigned records are rebuilt from the current record data each time they are exported.
        return reg.EsAlta ? Alta(reg, nombreEmisor, sistema) : Anulacion(reg, sistema);
    }

    /// <summary>Registro de alta o de anulación listo para firmar: con el espacio de nombres de los elementos declarado en él y sin formato.</summary>
    public static string XmlParaFirmar(RegistroVerifactu reg, string nombreEmisor, DatosSistemaInformatico sistema)
    {
        var e = reg.EsAlta ? Alta(reg, nombreEmisor, sistema) : Anulacion(reg, sistema);
        // The sf prefix is declared on the record element itself so the string stands alone when
        // it is signed outside the delivery document.
        e.SetAttributeValue(XNamespace.Xmlns + "sf", NsSuministroInformacion);
        // DisableFormatting keeps the serialized text free of indentation that would otherwise
        // become part of the signed content.
        return e.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Registro de alta de factura.</summary>
    static XElement Alta(RegistroVerifactu r, string nombreEmisor, DatosSistemaInformatico sistema)
    {
        // Elements are appended in a fixed sequence; moving any Add changes their order in the
        // output.
        var alta = new XElement(Sf + "RegistroAlta",
            new XElement(Sf + "IDVersion", "1.0"),
            new XElement(Sf + "IDFactura",
                new XElement(Sf + "IDEmisorFactura", r.NifEmisor),
                new XElement(Sf + "NumSerieFactura", r.NumSerie),
                new XElement(Sf + "FechaExpedicionFactura", r.FechaExpedicion)),
            new XElement(Sf + "NombreRazonEmisor", Recortar(nombreEmisor, 120)));
        // Subsanacion and RechazoPrevio are written only for a correction. RechazoPrevio keeps "X"
        // or "N" and turns any other value, null included, into "S".
        if (r.Subsanacion == "S") alta.Add(new XElement(Sf + "Subsanacion", "S"),
            new XElement(Sf + "RechazoPrevio", r.RechazoPrevio == "X" ? "X" : r.RechazoPrevio == "N" ? "N" : "S"));
        alta.Add(new XElement(Sf + "TipoFactura", r.TipoFactura));
        if (r.EsRectificativa)
        {
            // Every rectifying issuance is written with TipoRectificativa "I".
            alta.Add(new XElement(Sf + "TipoRectificativa", "I"));
            if (r.RectificadaNumSerie != null && r.RectificadaFecha != null)
                alta.Add(new XElement(Sf + "FacturasRectificadas", new XElement(Sf + "IDFacturaRectificada",
                    new XElement(Sf + "IDEmisorFactura", r.NifEmisor),
                    new XElement(Sf + "NumSerieFactura", r.RectificadaNumSerie),
                    new XElement(Sf + "FechaExpedicionFactura", r.RectificadaFecha))));
        }
        alta.Add(new XElement(Sf + "DescripcionOperacion", Recortar(r.Descripcion ?? "Prestación de servicios", 500)));
        // The recipient block is written only when the record type calls for it and a client NIF
        // exists; a missing NIF only produces a warning in Validar.
        if (r.LlevaDestinatario && !string.IsNullOrWhiteSpace(r.ClienteNif))
        {
            // A cleaned value of exactly 9 characters goes out as NIF. Anything else goes out as
            // IDOtro with IDType "06" and is cut to 20 characters. If there is no client name, the
            // cleaned NIF is used as the name.
            var nif = Iban.Limpiar(r.ClienteNif);
            var dest = new XElement(Sf + "NombreRazon", Recortar(r.ClienteNombre ?? nif, 120));
            var idDest = new XElement(Sf + "IDDestinatario", dest);
            if (nif.Length == 9) idDest.Add(new XElement(Sf + "NIF", nif));
            else idDest.Add(new XElement(Sf + "IDOtro", new XElement(Sf + "IDType", "06"), new XElement(Sf + "ID", Recortar(nif, 20))));
            alta.Add(new XElement(Sf + "Destinatarios", idDest));
        }
        var desglose = new XElement(Sf + "Desglose");
        // Breakdown lines beyond the twelfth are silently dropped here; Validar is where the user
        // hears about them.
        foreach (var d in r.Desglose.Take(12))   // el esquema: hasta 12 desgloses
        {
            var det = new XElement(Sf + "DetalleDesglose",
                new XElement(Sf + "Impuesto", "01"),
                new XElement(Sf + "ClaveRegimen", "01"));
            // An exempt line carries its cause and base only. A taxed line carries S1, the rate
            // with two invariant decimals (21 becomes "21.00"), the base and the quota.
            if (!string.IsNullOrEmpty(d.CausaExencion))
            {
                det.Add(new XElement(Sf + "OperacionExenta", d.CausaExencion));
                det.Add(new XElement(Sf + "BaseImponibleOimporteNoSujeto", VerifactuService.FormatoImporte(d.Base)));
            }
            else
            {
                det.Add(new XElement(Sf + "CalificacionOperacion", "S1"));
                det.Add(new XElement(Sf + "TipoImpositivo", d.TipoIva.ToString("0.00", Inv)));
                det.Add(new XElement(Sf + "BaseImponibleOimporteNoSujeto", VerifactuService.FormatoImporte(d.Base)));
                det.Add(new XElement(Sf + "CuotaRepercutida", VerifactuService.FormatoImporte(d.Cuota)));
            }
            desglose.Add(det);
        }
        // The totals, FechaHoraHuso and Huella are copied as stored text rather than recomputed,
        // so they keep matching the values the chain hash was built from.
        alta.Add(
            desglose,
            new XElement(Sf + "CuotaTotal", r.CuotaTotal),
            new XElement(Sf + "ImporteTotal", r.ImporteTotal),
            Encadenamiento(r),
            Sistema(sistema),
            new XElement(Sf + "FechaHoraHusoGenRegistro", r.FechaHoraHuso),
            new XElement(Sf + "TipoHuella", "01"),
            new XElement(Sf + "Huella", r.Huella));
        return alta;
    }

    /// <summary>Registro de anulación. Si está marcada SinRegistroPrevio=S, se acompaña de RechazoPrevio=N.</summary>
    static XElement Anulacion(RegistroVerifactu r, DatosSistemaInformatico sistema)
    {
        var anul = new XElement(Sf + "RegistroAnulacion",
            new XElement(Sf + "IDVersion", "1.0"),
            new XElement(Sf + "IDFactura",
                new XElement(Sf + "IDEmisorFacturaAnulada", r.NifEmisor),
                new XElement(Sf + "NumSerieFacturaAnulada", r.NumSerie),
                new XElement(Sf + "FechaExpedicionFacturaAnulada", r.FechaExpedicion)));
        // SinRegistroPrevio takes precedence: when it is "S", RechazoPrevio is always written as
        // "N", whatever is stored. Otherwise RechazoPrevio is written only when it is "S", and any
        // other value writes nothing.
        if (r.SinRegistroPrevio == "S") anul.Add(new XElement(Sf + "SinRegistroPrevio", "S"),
            new XElement(Sf + "RechazoPrevio", "N"));
        else if (r.RechazoPrevio == "S") anul.Add(new XElement(Sf + "RechazoPrevio", "S"));
        anul.Add(
            Encadenamiento(r),
            Sistema(sistema),
            new XElement(Sf + "FechaHoraHusoGenRegistro", r.FechaHoraHuso),
            new XElement(Sf + "TipoHuella", "01"),
            new XElement(Sf + "Huella", r.Huella));
        return anul;
    }

    /// <summary>
    /// Builds the chaining block from Anterior: a reference to the previous record and its hash, or
    /// PrimerRegistro "S" when there is none.
    /// </summary>
    static XElement Encadenamiento(RegistroVerifactu r)
    {
        if (r.Anterior != null)
            return new XElement(Sf + "Encadenamiento", new XElement(Sf + "RegistroAnterior",
                new XElement(Sf + "IDEmisorFactura", r.Anterior.NifEmisor),
                new XElement(Sf + "NumSerieFactura", r.Anterior.NumSerie),
                new XElement(Sf + "FechaExpedicionFactura", r.Anterior.FechaExpedicion),
                new XElement(Sf + "Huella", r.Anterior.Huella)));
        return new XElement(Sf + "Encadenamiento", new XElement(Sf + "PrimerRegistro", "S"));
    }

    /// <summary>
    /// A null sistema still produces every element, with empty producer data and default system
    /// values. The system id is cut to 2 characters and the other texts to their schema lengths.
    /// </summary>
    static XElement Sistema(DatosSistemaInformatico? s) => new(Sf + "SistemaInformatico",
        new XElement(Sf + "NombreRazon", Recortar(s?.NombreRazonProductor ?? "", 120)),
        new XElement(Sf + "NIF", s?.NifProductor ?? ""),
        new XElement(Sf + "NombreSistemaInformatico", Recortar(s?.NombreSistema ?? "Zalvolin", 30)),
        new XElement(Sf + "IdSistemaInformatico", Recortar(s?.IdSistema ?? "CG", 2)),
        new XElement(Sf + "Version", Recortar(s?.Version ?? "", 50)),
        new XElement(Sf + "NumeroInstalacion", Recortar(s?.NumeroInstalacion ?? "", 100)),
        new XElement(Sf + "TipoUsoPosibleSoloVerifactu", "N"),
        new XElement(Sf + "TipoUsoPosibleMultiOT", "N"),
        new XElement(Sf + "IndicadorMultiplesOT", "N"));

    // ------------------------------------------------------------------ CSV

    /// <summary>CSV de apoyo (; como separador).</summary>
    public static string ConstruirCsv(IEnumerable<RegistroVerifactu> registros)
    {
        // Rows end in CRLF and fields are separated by semicolons, matching the header's fifteen
        // columns.
        var sb = new StringBuilder();
        sb.Append("Registro;Tipo de registro;Generado;Serie;Factura;Fecha expedición;Tipo factura;Cliente;NIF cliente;"
                + "Base imponible;Cuota IVA;Importe total;Estado de envío;Huella;Huella anterior\r\n");
        foreach (var r in registros)
        {
            // For cancellations the invoice columns stay empty; the issue date swaps '-' for '/',
            // so "yyyy-MM-dd" shows as "yyyy/MM/dd".
            string[] campos =
            {
                r.Id.ToString(Inv),
                r.EsAlta ? "Alta" : "Anulación",
                r.FechaHoraHuso,
                r.Serie,
                r.NumSerie,
                r.FechaExpedicion?.Replace('-', '/'),
                r.EsAlta ? r.TipoFactura : "",
                r.EsAlta ? r.ClienteNombre : "",
                r.EsAlta ? r.ClienteNif : "",
                r.EsAlta ? r.BaseImponible.ToString("0.00", Es) : "",
                r.EsAlta ? ImporteEs(r.CuotaTotal) : "",
                r.EsAlta ? ImporteEs(r.ImporteTotal) : "",
                r.EstadoEnvio,
                r.Huella,
                r.HuellaAnterior,
            };
            sb.Append(string.Join(";", campos.Select(CampoCsv))).Append("\r\n");
        }
        return sb.ToString();

        // Stored amounts are parsed as invariant text and shown with a Spanish decimal comma, for
        // example "1234.50" becomes "1234,50". Text that does not parse is written unchanged.
        static string ImporteEs(string importeInvariante) =>
            decimal.TryParse(importeInvariante, NumberStyles.Number, Inv, out var d) ? d.ToString("0.00", Es) : importeInvariante;
    }

    /// <summary>
    /// Null or empty values become empty fields. A value containing ';', a quote, CR or LF is
    /// wrapped in quotes with inner quotes doubled, so a"b becomes "a""b".
    /// </summary>
    static string CampoCsv(string? v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        return v.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }

    // ------------------------------------------------------------------ validación y escritura

    /// <summary>Avisos previos a exportar (datos que faltan o que no encajan con el esquema).</summary>
    public static List<string> Validar(string? nombreEmisor, string nifEmisor, DatosSistemaInformatico? sistema, IEnumerable<RegistroVerifactu> registros)
    {
        // Every problem becomes a warning text; nothing is thrown, so exporting continues with
        // incomplete data.
        var avisos = new List<string>();
        if (string.IsNullOrWhiteSpace(nombreEmisor)) avisos.Add("Falta el nombre fiscal del centro (Opciones → Datos del centro).");
        if (string.IsNullOrWhiteSpace(nifEmisor) || nifEmisor.Length != 9) avisos.Add("El NIF del centro debe tener 9 caracteres.");
        if (sistema == null || string.IsNullOrWhiteSpace(sistema.NombreRazonProductor) || (sistema.NifProductor ?? "").Length != 9)
            avisos.Add("Faltan el nombre y el NIF del productor del programa (SistemaInformatico). Se completarán con la declaración responsable de Zalvolin; " +
                       "hasta entonces el XML no es apto para enviarlo a la AEAT.");
        foreach (var r in registros.Where(x => x.EsAlta))
        {
            // The length warning is checked only when a NIF exists, so a missing NIF yields one
            // warning, not two.
            if (r.LlevaDestinatario && string.IsNullOrWhiteSpace(r.ClienteNif)) avisos.Add($"{r.NumSerie}: factura completa ({r.TipoFactura}) sin NIF del cliente.");
            else if (r.LlevaDestinatario && Iban.Limpiar(r.ClienteNif).Length != 9)
                avisos.Add($"{r.NumSerie}: el NIF del cliente no tiene 9 caracteres; se exporta como «otro documento».");
            if (r.Desglose.Count == 0) avisos.Add($"{r.NumSerie}: sin desglose de IVA.");
            if (r.Desglose.Count > 12) avisos.Add($"{r.NumSerie}: más de 12 tipos de IVA; el esquema admite 12.");
            // A 0 % line without an exemption cause is exported as taxed at 0.00, which this
            // warning flags.
            if (r.Desglose.Any(d => d.TipoIva == 0 && string.IsNullOrEmpty(d.CausaExencion))) avisos.Add($"{r.NumSerie}: IVA 0 % sin causa de exención.");
        }
        return avisos;
    }

    /// <summary>Exporta los registros del filtro al XML de la AEAT (en bloques de hasta 1 000) y al CSV; opcionalmente, cada registro firmado en su propio archivo.</summary>
    public static ResultadoExportacionVerifactu Exportar(FiltroExportacionVerifactu filtro, string carpeta,
        string? nombreEmisor, DatosSistemaInformatico? sistema, bool unArchivoPorRegistro = false)
    {
        if (string.IsNullOrWhiteSpace(carpeta)) throw new ArgumentException("Falta la carpeta de destino.", nameof(carpeta));
        // Leer validates the filter, so a missing NIF or reversed dates fail before any folder is
        // created.
        var registros = Leer(filtro);
        if (registros.Count == 0)
            throw new ReglaNegocioException("No hay registros de facturación en ese periodo" +
                (string.IsNullOrWhiteSpace(filtro.Serie) ? "." : " para la serie " + filtro.Serie + "."));
        Directory.CreateDirectory(carpeta);

        // The counts cover the whole selection, not a single block.
        var resultado = new ResultadoExportacionVerifactu { Registros = registros.Count, Altas = registros.Count(r => r.EsAlta), Anulaciones = registros.Count(r => !r.EsAlta) };
        resultado.Avisos.AddRange(Validar(nombreEmisor, filtro.NifEmisor, sistema, registros));
        // Pending signatures only add a warning; those records are still exported, rebuilt from
        // their data.
        int conFirmaPendiente = registros.Count(r => r.FirmaEstado == "pendiente");
        if (conFirmaPendiente > 0)
            resultado.Avisos.Add($"{conFirmaPendiente} registro(s) están pendientes de firma electrónica: en la modalidad No VERI*FACTU el XML no es válido hasta firmarlos (Opciones › VERI*FACTU › «Firmar pendientes»).");

        string baseNombre = NombreBase(filtro);
        var bloques = Bloques(registros, MaxRegistrosPorArchivo);
        for (int i = 0; i < bloques.Count; i++)
        {
            // A single block keeps the base name; with more, each gets a three-digit suffix, so
            // 2,500 records become _001, _002 and _003.
            string ruta = Path.Combine(carpeta, bloques.Count == 1 ? baseNombre + ".xml" : $"{baseNombre}_{i + 1:000}.xml");
            // nombreEmisor and sistema may be null here; the name becomes an empty element and
            // Sistema falls back to its defaults.
            var doc = ConstruirXml(nombreEmisor!, filtro.NifEmisor, sistema!, bloques[i], filtro.RefRequerimiento);
            // Sin sangrar si hay registros firmados, para no alterar el XML firmado.
            bool firmados = bloques[i].Any(x => !string.IsNullOrEmpty(x.XmlFirmado));
            // Output is UTF-8 without a BOM; a block is left unindented as soon as it holds one
            // signed record.
            using (var writer = XmlWriter.Create(ruta, new XmlWriterSettings { Indent = !firmados, Encoding = new UTF8Encoding(false) }))
                doc.Save(writer);
            resultado.ArchivosXml.Add(ruta);
        }
        // Un archivo por registro, además de los bloques.
        if (unArchivoPorRegistro)
        {
            // Records without a signature are skipped there and only counted, which is reported as
            // a warning.
            var sueltos = ExportacionFirmados.ExportarRegistros(registros, carpeta);
            resultado.ArchivosFirmados.AddRange(sueltos.Archivos);
            if (sueltos.SinFirmar > 0)
                resultado.Avisos.Add($"{sueltos.SinFirmar} registro(s) sin firmar no se han escrito como archivo suelto.");
        }
        string csv = Path.Combine(carpeta, baseNombre + ".csv");
        // The CSV is written after all XML files, so a failure while writing the XML leaves no CSV
        // behind.
        File.WriteAllText(csv, ConstruirCsv(registros), new UTF8Encoding(true));   // BOM: Excel abre acentos bien
        resultado.ArchivoCsv = csv;
        // La exportación queda anotada en el registro de eventos.
        RegistroEventosService.RegistrarExportacionFacturacion(registros, filtro.Desde, filtro.Hasta);

        // The chain check runs after the files are written and the export is logged, so a broken
        // chain never stops the export. Its warning is moved to the top of the list.
        var (cadenaOk, _, errorCadena) = VerifactuService.VerificarCadena(filtro.NifEmisor);
        resultado.CadenaCorrecta = cadenaOk;
        resultado.ErrorCadena = errorCadena;
        if (!cadenaOk) resultado.Avisos.Insert(0, "La cadena de huellas NO es correcta: " + errorCadena);
        return resultado;
    }

    /// <summary>Nombre de los ficheros de la exportación: <c>VERIFACTU_{NIF}_{Desde:yyyyMMdd}_{Hasta:yyyyMMdd}[_{Serie}]</c>.</summary>
    public static string NombreBase(FiltroExportacionVerifactu f) =>
        $"VERIFACTU_{f.NifEmisor}_{f.Desde:yyyyMMdd}_{f.Hasta:yyyyMMdd}" +
        (string.IsNullOrWhiteSpace(f.Serie) ? "" : "_" + f.Serie);

    /// <summary>Parte la lista en bloques de hasta <paramref name="tamano"/> elementos.</summary>
    public static List<List<T>> Bloques<T>(IReadOnlyList<T> lista, int tamano)
    {
        // A non-positive size would never advance the loop, so it is rejected. An empty list
        // returns no blocks, and 2,500 items with size 1,000 give blocks of 1,000, 1,000 and 500.
        if (tamano <= 0) throw new ArgumentOutOfRangeException(nameof(tamano));
        var res = new List<List<T>>();
        for (int i = 0; i < lista.Count; i += tamano) res.Add(lista.Skip(i).Take(tamano).ToList());
        return res;
    }

    /// <summary>
    /// Cuts the text to its first max characters; a null input stays null, and shorter text is
    /// returned unchanged.
    /// </summary>
    static string? Recortar(string? s, int max) => s?.Length <= max ? s : s?[..max];
}
