/*
 * Builds the SOAP envelope and the monthly Consulta request, and turns the agency's raw HTTP
 * replies into typed results. AnalizarEnvio checks a RespuestaHttpAeat in a fixed order: no
 * response, SOAP fault, non-200 status, missing acknowledgement, and only then reads the
 * acknowledgement lines. AnalizarConsulta reads one page of query results and keeps its pagination
 * key, which the caller passes back to Consulta to ask for the next page. Every reply goes through
 * Leer, which gives null for empty or malformed XML, and Hijo, which matches elements by local
 * name so prefixes never matter.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Zalvolin.Services.Verifactu;

/// <summary>
/// Lo que devuelve la llamada HTTP a la AEAT: el código y el cuerpo, o el error de red si no hubo respuesta.
/// </summary>
public sealed class RespuestaHttpAeat
{
    /// <summary>
    /// Zero means no HTTP response arrived; AnalizarEnvio then reports a network error from
    /// ErrorRed and never reads the body.
    /// </summary>
    public int CodigoHttp { get; set; }
    public string? Cuerpo { get; set; }
    public string? ErrorRed { get; set; }

    /// <summary>
    /// Only success and network error have factories; any other status is set through the
    /// properties.
    /// </summary>
    public static RespuestaHttpAeat Ok(string cuerpo) => new() { CodigoHttp = 200, Cuerpo = cuerpo };
    /// <summary>
    /// Leaves CodigoHttp at 0, which is what marks the result as a network error.
    /// </summary>
    public static RespuestaHttpAeat Red(string error) => new() { ErrorRed = error };
}

/// <summary>Un registro ya dado de alta: AEAT nos devuelve su estado propio con el duplicado.</summary>
public sealed class RegistroDuplicadoAeat
{
    public string? IdPeticion { get; set; }
    public string? Estado { get; set; }
    public string? CodigoError { get; set; }
    public string? DescripcionError { get; set; }
}

public sealed class LineaRespuestaAeat
{
    public string? NifEmisor { get; set; }
    public string? NumSerie { get; set; }
    public string? FechaExpedicion { get; set; }
    /// <summary>La operación del <b>registro</b> que confirma la línea de respuesta.</summary>
    public string? TipoOperacion { get; set; }
    public string? EstadoRegistro { get; set; }
    public string? CodigoError { get; set; }
    public string? DescripcionError { get; set; }
    /// <summary>
    /// Null unless the reply line carried a RegistroDuplicado element.
    /// </summary>
    public RegistroDuplicadoAeat? Duplicado { get; set; }
}

/// <summary>El acuse de un envío, con una línea por registro.</summary>
public sealed class RespuestaEnvioAeat
{
    /// <summary>EstadoEnvio a nivel de envío: Correcto, AceptadoConErrores o Incorrecto.</summary>
    public string? EstadoEnvio { get; set; }
    public string? Csv { get; set; }
    /// <summary>El plazo que AEAT pide antes de consultar el estado, en segundos.</summary>
    public int TiempoEsperaEnvio { get; set; }
    /// <summary>La fecha y la hora de presentación que anota la AEAT.</summary>
    public string? TimestampPresentacion { get; set; }
    /// <summary>
    /// One entry per RespuestaLinea in reply order; empty when the acknowledgement has none.
    /// </summary>
    public List<LineaRespuestaAeat> Lineas { get; } = new();
}

/// <summary>El resultado de una llamada, con el tipo de problema cuando lo hay.</summary>
public sealed class ResultadoLlamadaAeat
{
    public TipoResultadoAeat Tipo { get; set; }
    public int CodigoHttp { get; set; }
    /// <summary>
    /// The number found inside Codigo[...] in the fault text or detail, or null when nothing
    /// matches.
    /// </summary>
    public string? CodigoFault { get; set; }
    public string? Mensaje { get; set; }
    /// <summary>
    /// Set only when Tipo is Respuesta, that is, a 200 carrying a readable acknowledgement.
    /// </summary>
    public RespuestaEnvioAeat? Respuesta { get; set; }
    /// <summary>Un fallo del servidor o un rechazo del envío suele resolverse partiendo el lote en mitades.</summary>
    public bool ConvieneDividir
        => Tipo == TipoResultadoAeat.FalloServidor || Tipo == TipoResultadoAeat.RechazoEnvio;
}

/// <summary>Un registro tal como lo tiene guardado la AEAT, leído de la respuesta de la Consulta.</summary>
public sealed class RegistroConsultadoAeat
{
    public string? NumSerie { get; set; }
    public string? FechaExpedicion { get; set; }
    public string? TipoFactura { get; set; }
    public string? ImporteTotal { get; set; }
    public string? Huella { get; set; }
    public string? Estado { get; set; }
    public string? CodigoError { get; set; }
    public string? DescripcionError { get; set; }
    public string? UltimaModificacion { get; set; }
}

/// <summary>La respuesta de la Consulta ya interpretada: una página y, si la hay, la clave para la siguiente.</summary>
public sealed class RespuestaConsultaAeat
{
    /// <summary>
    /// True only when IndicadorPaginacion is exactly S after trimming.
    /// </summary>
    public bool HayMasPaginas { get; set; }
    /// <summary>ConDatos o no: sin ellos no hay registros, y «SinDatos» no es un error, es «no hay nada que mirar».</summary>
    public bool ConDatos { get; set; }
    /// <summary>La clave del último registro de esta página; si seguimos, es la que se manda de vuelta.</summary>
    public XElement? ClavePaginacion { get; set; }
    public List<RegistroConsultadoAeat> Registros { get; } = new();
}

/// <summary>
/// Los sobres SOAP con los que se habla a la AEAT, y la lectura de sus respuestas.
/// Los elementos de las respuestas se buscan por su nombre local, sin depender del prefijo.
/// </summary>
public static class SoapAeat
{
    public const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
    public const string NsConsultaLR =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/ConsultaLR.xsd";
    public const string NsRespuestaSuministro =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd";
    public const string NsRespuestaConsultaLR =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaConsultaLR.xsd";

    /// <summary>La cabecera tal cual la documenta la AEAT en los ejemplos de su soap-client.</summary>
    public const string ContentType = "text/xml; charset=utf-8";
    /// <summary>
    /// The SOAPAction value is a pair of double quotes, an empty quoted action.
    /// </summary>
    public const string SoapAction = "\"\"";

    private static readonly XNamespace Soap = NsSoap;
    /// <summary>
    /// Namespace of the shared data elements such as Ejercicio, Periodo, IDVersion and NIF inside
    /// the query.
    /// </summary>
    private static readonly XNamespace Sf =
        "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";
    private static readonly XNamespace Lrc = NsConsultaLR;

    /// <summary>
    /// Wraps a copy of cuerpo in a soapenv Envelope with an empty Header, so the caller's element
    /// keeps its own parent.
    /// </summary>
    public static string Sobre(XElement cuerpo)
    {
        if (cuerpo == null) throw new ArgumentNullException(nameof(cuerpo));
        XElement env = new(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soapenv", NsSoap),
            new XElement(Soap + "Header"),
            new XElement(Soap + "Body", new XElement(cuerpo)));
        StringBuilder sb = new();
        // The using block must end before sb is read, so the writer's buffered output reaches the
        // StringBuilder; OmitXmlDeclaration keeps the StringWriter's encoding out of the text.
        using (XmlWriter w = XmlWriter.Create(new StringWriter(sb, CultureInfo.InvariantCulture),
            new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, Encoding = new UTF8Encoding(false) }))
        {
            env.Save(w);
        }
        return sb.ToString();
    }

    /// <summary>
    /// La <b>Consulta</b> de los registros de un mes. Su <c>&lt;FiltroConsulta&gt;</c> es del namespace
    /// <c>ConsultaLR.xsd</c> y lleva el <c>&lt;PeriodoImputacion&gt;</c> con <c>Ejercicio</c> y
    /// <c>Periodo</c> de dos dígitos. La clave de paginación, cuando toca, se devuelve con los mismos
    /// nombres de sus elementos, en el namespace <c>SuministroInformacion.xsd</c>.
    /// </summary>
    public static XElement Consulta(string nombreEmisor, string nifEmisor, int ejercicio, int mes,
        XElement? clavePaginacion = null)
    {
        // Months outside 1 to 12 throw before anything is built.
        if (mes is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(mes));
        // Ejercicio is padded to four digits and Periodo to two, so month 3 is sent as 03.
        XElement filtro = new(Lrc + "FiltroConsulta",
            new XElement(Lrc + "PeriodoImputacion",
                new XElement(Sf + "Ejercicio", ejercicio.ToString("0000", CultureInfo.InvariantCulture)),
                new XElement(Sf + "Periodo", mes.ToString("00", CultureInfo.InvariantCulture))));
        // The key arrives from AnalizarConsulta in the reply's namespace; each direct child is
        // rebuilt as an sf element with the same local name holding its text, so attributes and
        // nesting are not carried over.
        if (clavePaginacion != null)
            filtro.Add(new XElement(Lrc + "ClavePaginacion",
                clavePaginacion.Elements().Select(e => new XElement(Sf + e.Name.LocalName, e.Value))));

        // The xmlns attributes fix the sfLRC and sf prefixes in the output; a null issuer name
        // becomes empty and a longer one is cut to 120 characters.
        return new XElement(Lrc + "ConsultaFactuSistemaFacturacion",
            new XAttribute(XNamespace.Xmlns + "sfLRC", NsConsultaLR),
            new XAttribute(XNamespace.Xmlns + "sf", Sf.NamespaceName),
            new XElement(Lrc + "Cabecera",
                new XElement(Sf + "IDVersion", "1.0"),
                new XElement(Sf + "ObligadoEmision",
                    new XElement(Sf + "NombreRazon", Recortar(nombreEmisor ?? "", 120)),
                    new XElement(Sf + "NIF", nifEmisor))),
            filtro);
    }

    /// <summary>
    /// La respuesta de un envío, leída: fallo SOAP, error HTTP, respuesta no reconocida o el acuse con
    /// sus líneas.
    /// </summary>
    public static ResultadoLlamadaAeat AnalizarEnvio(RespuestaHttpAeat http)
    {
        // A null response or status 0 is a network error; the message falls back to a fixed text
        // when ErrorRed is null.
        if (http == null || http.CodigoHttp == 0)
            return new ResultadoLlamadaAeat { Tipo = TipoResultadoAeat.ErrorRed, Mensaje = http?.ErrorRed ?? "Sin respuesta del servidor." };

        // Leer returns null for an empty or unparsable body; doc is then null and both searches
        // below find nothing.
        XDocument? doc = Leer(http.Cuerpo);
        // La búsqueda por el nombre local y a cualquier prefijo: que la AEAT cambie el prefijo no nos cambia la historia.
        XElement? fault = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
        // A fault is handled before the status, so a 500 carrying a fault is classified by its
        // text rather than by its code.
        if (fault != null) return Fault(fault, http.CodigoHttp);

        XElement? resp = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "RespuestaRegFactuSistemaFacturacion");
        // Example: 503 without a fault gives FalloServidor, 400 gives ErrorHttp; the
        // acknowledgement found above is ignored for any status other than 200.
        if (http.CodigoHttp != 200)
        {
            // Sin fallo SOAP: el HTTP decide. 500+ es cosa del servidor, el resto es un rechazo.
            return new ResultadoLlamadaAeat
            {
                Tipo = http.CodigoHttp >= 500 ? TipoResultadoAeat.FalloServidor : TipoResultadoAeat.ErrorHttp,
                CodigoHttp = http.CodigoHttp,
                Mensaje = $"HTTP {http.CodigoHttp}" + (string.IsNullOrWhiteSpace(http.Cuerpo) ? "" : ": " + Resumir(TextoPlano(http.Cuerpo), 300)),
            };
        }
        if (resp == null)
            // Un 200 sin acuse de recibo no es la respuesta esperada: se trata como fallo del servidor.
            return new ResultadoLlamadaAeat { Tipo = TipoResultadoAeat.FalloServidor, CodigoHttp = 200,
                Mensaje = "Respuesta de la AEAT que no se reconoce: " + Resumir(TextoPlano(http.Cuerpo), 300) };

        // A missing or non-numeric TiempoEsperaEnvio becomes 0; a missing DatosPresentacion gives
        // a null timestamp because Hijo accepts a null parent.
        RespuestaEnvioAeat r = new()
        {
            EstadoEnvio = Hijo(resp, "EstadoEnvio"),
            Csv = Hijo(resp, "CSV"),
            TiempoEsperaEnvio = int.TryParse(Hijo(resp, "TiempoEsperaEnvio"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int w) ? w : 0,
            TimestampPresentacion = Hijo(resp.Elements().FirstOrDefault(e => e.Name.LocalName == "DatosPresentacion"), "TimestampPresentacion"),
        };
        // Only direct RespuestaLinea children are read; a line without IDFactura still yields an
        // entry whose identifiers are null.
        foreach (XElement l in resp.Elements().Where(e => e.Name.LocalName == "RespuestaLinea"))
        {
            XElement? idf = l.Elements().FirstOrDefault(e => e.Name.LocalName == "IDFactura");
            XElement? dupl = l.Elements().FirstOrDefault(e => e.Name.LocalName == "RegistroDuplicado");
            r.Lineas.Add(new LineaRespuestaAeat
            {
                NifEmisor = Hijo(idf, "IDEmisorFactura"),
                NumSerie = Hijo(idf, "NumSerieFactura"),
                FechaExpedicion = Hijo(idf, "FechaExpedicionFactura"),
                TipoOperacion = Hijo(l.Elements().FirstOrDefault(e => e.Name.LocalName == "Operacion"), "TipoOperacion"),
                EstadoRegistro = Hijo(l, "EstadoRegistro"),
                CodigoError = Hijo(l, "CodigoErrorRegistro"),
                DescripcionError = Hijo(l, "DescripcionErrorRegistro"),
                Duplicado = dupl == null ? null : new RegistroDuplicadoAeat
                {
                    IdPeticion = Hijo(dupl, "IdPeticionRegistroDuplicado"),
                    Estado = Hijo(dupl, "EstadoRegistroDuplicado"),
                    CodigoError = Hijo(dupl, "CodigoErrorRegistro"),
                    DescripcionError = Hijo(dupl, "DescripcionErrorRegistro"),
                },
            });
        }
        // Mensaje repeats EstadoEnvio, which is null when the reply omits it.
        return new ResultadoLlamadaAeat { Tipo = TipoResultadoAeat.Respuesta, CodigoHttp = 200, Respuesta = r, Mensaje = r.EstadoEnvio };
    }

    /// <summary>
    /// Reads the SOAP 1.1 names faultcode and faultstring first, then falls back to Code and the
    /// first Text descendant; for a Code element Hijo returns all of its text content.
    /// </summary>
    private static ResultadoLlamadaAeat Fault(XElement fault, int http)
    {
        string? code = Hijo(fault, "faultcode") ?? Hijo(fault, "Code");
        string texto = Hijo(fault, "faultstring")
            ?? fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "Text")?.Value ?? "";
        // El código puede venir en el faultstring o en el detail: se busca en los dos.
        string? detalle = fault.Elements().FirstOrDefault(e => e.Name.LocalName == "detail")?.Value;
        // Example: "Error Codigo [ 4102 ]" gives codigo "4102"; the match ignores case and spaces
        // inside the brackets, and with no match codigo stays null.
        Match m = CodigoEnTexto.Match(texto + " " + detalle);
        string? codigo = m.Success ? m.Groups[1].Value : null;
        // Classification sees the faultstring and the detail together, while Mensaje keeps only
        // the trimmed fault text, cut to 500 characters.
        bool servidor = EsFalloServidor(code, texto + " " + detalle, codigo);
        return new ResultadoLlamadaAeat
        {
            Tipo = servidor ? TipoResultadoAeat.FalloServidor : TipoResultadoAeat.RechazoEnvio,
            CodigoHttp = http,
            CodigoFault = codigo,
            Mensaje = Resumir(texto.Trim(), 500),
        };
    }

    /// <summary>
    /// Decide si un fallo SOAP es técnico del servidor: el código <c>1207</c>, un texto que habla de error
    /// interno, base de datos, servicio no disponible o tiempo de espera, o, sin código, un faultcode
    /// <c>Server</c>.
    /// </summary>
    public static bool EsFalloServidor(string? faultcode, string texto, string? codigo)
    {
        // Code 1207 alone is enough, whatever the text says.
        if (codigo == "1207") return true;
        // Accents are stripped and the case folded, so "Error Técnico" becomes "error tecnico" and
        // matches; a null texto counts as empty.
        string t = Sin(texto ?? "").ToLowerInvariant();
        if (t.Contains("error interno") || t.Contains("error tecnico") || t.Contains("base de datos")
            || t.Contains("no disponible") || t.Contains("timeout") || t.Contains("tiempo de espera")) return true;
        // The faultcode only counts when no numeric code was found: a Server fault with code 4102
        // and none of the phrases above stays a rejection.
        return codigo == null && (faultcode ?? "").EndsWith("Server", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>La respuesta de la Consulta leída, con la clave de paginación si trae la página siguiente.</summary>
    public static RespuestaConsultaAeat? AnalizarConsulta(string xml)
    {
        // Returns null when the body is empty, is not XML or lacks the reply element; the caller
        // must tell this apart from a reply without data.
        XElement? resp = Leer(xml)?.Descendants().FirstOrDefault(e => e.Name.LocalName == "RespuestaConsultaFactuSistemaFacturacion");
        if (resp == null) return null;
        RespuestaConsultaAeat r = new()
        {
            HayMasPaginas = Hijo(resp, "IndicadorPaginacion") == "S",
            ConDatos = Hijo(resp, "ResultadoConsulta") == "ConDatos",
            ClavePaginacion = resp.Elements().FirstOrDefault(e => e.Name.LocalName == "ClavePaginacion"),
        };
        // A record missing IDFactura, DatosRegistroFacturacion or EstadoRegistro still gets an
        // entry, with null in the fields of that block.
        foreach (XElement reg in resp.Elements().Where(e => e.Name.LocalName == "RegistroRespuestaConsultaFactuSistemaFacturacion"))
        {
            XElement? idf = reg.Elements().FirstOrDefault(e => e.Name.LocalName == "IDFactura");
            XElement? dat = reg.Elements().FirstOrDefault(e => e.Name.LocalName == "DatosRegistroFacturacion");
            XElement? est = reg.Elements().FirstOrDefault(e => e.Name.LocalName == "EstadoRegistro");
            r.Registros.Add(new RegistroConsultadoAeat
            {
                NumSerie = Hijo(idf, "NumSerieFactura"),
                FechaExpedicion = Hijo(idf, "FechaExpedicionFactura"),
                TipoFactura = Hijo(dat, "TipoFactura"),
                ImporteTotal = Hijo(dat, "ImporteTotal"),
                Huella = Hijo(dat, "Huella"),
                Estado = Hijo(est, "EstadoRegistro"),
                CodigoError = Hijo(est, "CodigoErrorRegistro"),
                DescripcionError = Hijo(est, "DescripcionErrorRegistro"),
                UltimaModificacion = Hijo(est, "TimestampUltimaModificacion"),
            });
        }
        return r;
    }

    private static XDocument? Leer(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            // Prohibit makes a DOCTYPE throw XmlException, which the catch turns into null like
            // any other malformed body.
            XmlReaderSettings s = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using XmlReader r = XmlReader.Create(new StringReader(xml), s);
            return XDocument.Load(r);
        }
        catch (XmlException) { return null; }
    }

    /// <summary>
    /// First direct child with that local name, trimmed; null when the parent or the child is
    /// missing, an empty string when the child is empty.
    /// </summary>
    private static string? Hijo(XElement? padre, string local)
        => padre?.Elements().FirstOrDefault(e => e.Name.LocalName == local)?.Value?.Trim();

    /// <summary>
    /// Tags become spaces and whitespace runs collapse, so
    /// "&lt;a&gt;x&lt;/a&gt;\n&lt;b&gt;y&lt;/b&gt;" gives "x y".
    /// </summary>
    private static string TextoPlano(string? s)
        => string.IsNullOrEmpty(s) ? "" : Regex.Replace(Regex.Replace(s, "<[^>]+>", " "), "\\s+", " ").Trim();

    /// <summary>
    /// The ellipsis is added only when cutting, so the result can be max + 1 characters long; null
    /// or empty passes through unchanged.
    /// </summary>
    public static string Resumir(string s, int max) => !string.IsNullOrEmpty(s) && s.Length > max ? s.Substring(0, max) + "…" : s;
    /// <summary>
    /// A plain cut with no marker; s must not be null.
    /// </summary>
    private static string Recortar(string s, int max) => s.Length > max ? s.Substring(0, max) : s;

    private static readonly Regex CodigoEnTexto = new(@"Codigo\s*\[\s*(\d+)\s*\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Decomposes to FormD, drops the combining marks and recomposes, so "é" becomes "e" and "ñ"
    /// becomes "n".
    /// </summary>
    private static string Sin(string s)
    {
        string d = s.Normalize(NormalizationForm.FormD);
        StringBuilder b = new(d.Length);
        foreach (char c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                b.Append(c);
        return b.ToString().Normalize(NormalizationForm.FormC);
    }
}
