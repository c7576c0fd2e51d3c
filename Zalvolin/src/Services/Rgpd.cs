/*
 * Holds the data-protection records and the text machinery that builds their documents. The static
 * code classes (TipoConsentimiento, MedioConsentimiento, TipoDerecho, EstadoSolicitud) map stored
 * lowercase codes to display names, and the record classes use those maps for their display-only
 * properties. RgpdTextos connects the pieces: PorDefecto returns default texts that contain
 * {marker} placeholders, Valores builds a dictionary whose keys are exactly those marker names,
 * and Rellenar substitutes them. Any data that is missing becomes underscores for filling in by
 * hand. The age helpers decide whether a member is a minor (under 18) and whether a guardian must
 * consent (under 14).
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Zalvolin.Models;

namespace Zalvolin.Services
{
    /// <summary>Una versión guardada de un texto de protección de datos.</summary>
    public sealed class TextoRgpd
    {
        public int Id { get; set; }
        public string Clave { get; set; }
        public int Version { get; set; }
        public string Texto { get; set; }
        public DateTime FechaHora { get; set; }
        public int? UsuarioId { get; set; }
    }

    /// <summary>Un consentimiento otorgado o revocado por un cliente.</summary>
    public sealed class ConsentimientoRegistrado
    {
        public int Id { get; set; }
        public int ClienteId { get; set; }
        public string Tipo { get; set; }
        /// <summary>
        /// Nullable, and a null version is shown as "—" by VersionMostrar.
        /// </summary>
        public int? Version { get; set; }
        public DateTime Fecha { get; set; }
        public bool Otorgado { get; set; }
        public string Medio { get; set; }
        public string Firmante { get; set; }
        public string FirmanteNif { get; set; }
        public string Notas { get; set; }
        public int? UsuarioId { get; set; }
        public string Usuario { get; set; }

        /// <summary>
        /// An unknown type code is shown unchanged, because TipoConsentimiento.Nombre falls back to
        /// the code itself.
        /// </summary>
        public string TipoMostrar => TipoConsentimiento.Nombre(Tipo);
        public string EstadoMostrar => Otorgado ? "Otorgado" : "Revocado";
        /// <summary>
        /// An unknown medium code is shown as it is stored, and a null medium becomes an empty
        /// string.
        /// </summary>
        public string MedioMostrar => MedioConsentimiento.Nombre(Medio);
        public string VersionMostrar => Version.HasValue ? "v" + Version.Value : "—";
    }

    /// <summary>Situación de un tipo de consentimiento para un cliente.</summary>
    public sealed class SituacionConsentimiento
    {
        public string Tipo { get; set; }
        public EstadoConsentimiento Estado { get; set; }
        public DateTime? Fecha { get; set; }
        public int? Version { get; set; }
        /// <summary>
        /// The current version of the text for this type; VersionAntigua compares the signed
        /// Version against it.
        /// </summary>
        public int VersionVigente { get; set; }
        public string Medio { get; set; }
        public string Firmante { get; set; }
        public bool Pedido { get; set; }
        public bool Aplica { get; set; }

        public string Nombre => TipoConsentimiento.Nombre(Tipo);

        /// <summary>Otorgado sobre un texto anterior al vigente.</summary>
        public bool VersionAntigua
            => Estado == EstadoConsentimiento.Otorgado && Version.HasValue && Version.Value < VersionVigente;

        /// <summary>
        /// True only when the type was requested, applies to this member, and nothing is recorded,
        /// so a revoked consent never counts as missing.
        /// </summary>
        public bool Falta => Pedido && Aplica && Estado == EstadoConsentimiento.NoConsta;

        /// <summary>
        /// Example: Aplica true, Estado Otorgado, Version 2 and VersionVigente 3 give "Otorgado
        /// (texto antiguo)". Aplica true, any state other than Otorgado or Revocado, and Pedido
        /// false give "No consta".
        /// </summary>
        public string EstadoTexto
        {
            get
            {
                // Aplica false overrides everything, even a recorded consent or revocation.
                if (!Aplica) return "No se aplica";
                return Estado switch
                {
                    EstadoConsentimiento.Otorgado => VersionAntigua ? "Otorgado (texto antiguo)" : "Otorgado",
                    EstadoConsentimiento.Revocado => "Revocado / no autoriza",
                    _ => Pedido ? "Falta" : "No consta",
                };
            }
        }
    }

    /// <summary>Un apartado del formulario de consentimiento.</summary>
    public sealed class ApartadoFormulario
    {
        public string Tipo { get; set; }
        public string Titulo { get; set; }
        public string Texto { get; set; }
        public int Version { get; set; }
        public bool ConCasillas { get; set; }
    }

    /// <summary>Datos para imprimir el formulario de consentimiento de un cliente.</summary>
    public sealed class FormularioConsentimiento
    {
        public Cliente Cliente { get; set; }
        public TutorCliente Tutor { get; set; }
        public bool Menor { get; set; }
        public int? Edad { get; set; }
        public DatosResponsable Responsable { get; set; }
        public string Clausula { get; set; }
        public int VersionClausula { get; set; }
        public DateTime Fecha { get; set; }

        /// <summary>Versiones de los textos incluidos, para el pie del documento.</summary>
        public string CodigoVersiones
            => "Cláusula v" + VersionClausula + " · "
               + string.Join(" · ", Apartados.Select(a => TipoConsentimiento.NombreCorto(a.Tipo).ToLowerInvariant() + " v" + a.Version));

        /// <summary>
        /// The list order sets the footer order in CodigoVersiones. Example: VersionClausula 2 with
        /// sections Tratamiento v1 and Comercial v3 gives "Cláusula v2 · tratamiento v1 ·
        /// comerciales v3".
        /// </summary>
        public List<ApartadoFormulario> Apartados { get; } = new List<ApartadoFormulario>();
    }

    /// <summary>Una actividad del registro de actividades de tratamiento.</summary>
    public sealed class ActividadTratamiento
    {
        public string Nombre { get; set; }
        public string Finalidad { get; set; }
        public string BaseJuridica { get; set; }
        public string Interesados { get; set; }
        public string CategoriasDatos { get; set; }
        public string Destinatarios { get; set; }
        public string Transferencias { get; set; }
        public string Plazo { get; set; }
        public string Medidas { get; set; }

        /// <summary>
        /// A shallow copy, and enough here because every field is a string or a bool; setting a
        /// property on the copy leaves the original unchanged.
        /// </summary>
        public ActividadTratamiento Copia() => (ActividadTratamiento)MemberwiseClone();

        /// <summary>
        /// Defaults to true, so every activity is included unless it is cleared.
        /// </summary>
        public bool Incluir { get; set; } = true;
    }

    /// <summary>Qué datos usa el centro.</summary>
    public sealed class UsoDatosCentro
    {
        public bool Domiciliacion { get; set; }
        public bool Accesos { get; set; }
        public bool Fotos { get; set; }
        public bool Salud { get; set; }
        public bool Menores { get; set; }
        public bool CopiaNube { get; set; }
    }

    /// <summary>Derechos que puede ejercer un interesado.</summary>
    public static class TipoDerecho
    {
        /// <summary>
        /// These lowercase codes are the stored values; Nombre adds the regulation article for
        /// display.
        /// </summary>
        public const string Acceso = "acceso";
        public const string Rectificacion = "rectificacion";
        public const string Supresion = "supresion";
        public const string Oposicion = "oposicion";
        public const string Limitacion = "limitacion";
        public const string Portabilidad = "portabilidad";
        public const string Retirada = "retirada";

        /// <summary>
        /// An unknown code, including null, is returned unchanged by the discard branch.
        /// </summary>
        public static string Nombre(string tipo) => tipo switch
        {
            Acceso => "Acceso (art. 15)",
            Rectificacion => "Rectificación (art. 16)",
            Supresion => "Supresión (art. 17)",
            Oposicion => "Oposición (art. 21)",
            Limitacion => "Limitación (art. 18)",
            Portabilidad => "Portabilidad (art. 20)",
            Retirada => "Retirada de un consentimiento (art. 7.3)",
            _ => tipo,
        };

        public static readonly IReadOnlyList<string> Todos = new[]
        {
            Acceso, Rectificacion, Supresion, Oposicion, Limitacion, Portabilidad, Retirada
        };
    }

    /// <summary>Estados de una solicitud de derechos.</summary>
    public static class EstadoSolicitud
    {
        public const string Pendiente = "pendiente";
        public const string Atendida = "atendida";
        public const string Denegada = "denegada";

        /// <summary>
        /// Any value other than atendida or denegada, including null or an unknown code, is shown
        /// as "Pendiente".
        /// </summary>
        public static string Nombre(string e) => e switch
        {
            Atendida => "Atendida",
            Denegada => "Denegada",
            _ => "Pendiente",
        };
    }

    /// <summary>Una solicitud de ejercicio de derechos.</summary>
    public sealed class SolicitudDerecho
    {
        public int Id { get; set; }
        public int? ClienteId { get; set; }
        public string Solicitante { get; set; }
        public string Tipo { get; set; }
        public DateTime FechaSolicitud { get; set; }
        public DateTime FechaLimite { get; set; }
        public bool Prorrogada { get; set; }
        public string Medio { get; set; }
        public string Detalle { get; set; }
        public DateTime? FechaRespuesta { get; set; }
        public string Respuesta { get; set; }

        public string TipoMostrar => TipoDerecho.Nombre(Tipo);
        /// <summary>
        /// The " (prorrogada)" suffix appears only while the request is pending, so an extended
        /// request that has been answered shows just "Atendida".
        /// </summary>
        public string EstadoMostrar
            => EstadoSolicitud.Nombre(Estado) + (Prorrogada && Estado == EstadoSolicitud.Pendiente ? " (prorrogada)" : "");

        /// <summary>
        /// New requests start as pending.
        /// </summary>
        public string Estado { get; set; } = EstadoSolicitud.Pendiente;
    }

    /// <summary>Solicitudes vencidas o a punto de vencer.</summary>
    public sealed class AvisosSolicitudes
    {
        /// <summary>
        /// True when either list has at least one request.
        /// </summary>
        public bool Hay => Vencidas.Count + PorVencer.Count > 0;

        /// <summary>
        /// Null entries are filtered out before joining, so no separator is left dangling. Example:
        /// 2 overdue and 1 due soon give "2 vencida(s) · 1 por vencer"; only 2 overdue gives "2
        /// vencida(s)"; both empty give "".
        /// </summary>
        public string Resumen
            => string.Join(" · ", new[]
            {
                Vencidas.Count > 0 ? $"{Vencidas.Count} vencida(s)" : null,
                PorVencer.Count > 0 ? $"{PorVencer.Count} por vencer" : null,
            }.Where(s => s != null));

        public List<SolicitudDerecho> Vencidas { get; } = new List<SolicitudDerecho>();
        public List<SolicitudDerecho> PorVencer { get; } = new List<SolicitudDerecho>();
    }

    /// <summary>Tipos de consentimiento que se pueden pedir.</summary>
    public static class TipoConsentimiento
    {
        public const string Tratamiento = "tratamiento";
        public const string Comercial = "comercial";
        public const string Imagen = "imagen";
        public const string Salud = "salud";
        public const string Menores = "menores";

        public static bool Valido(string? tipo) => tipo != null && Todos.Contains(tipo);

        public static string Nombre(string tipo) => tipo switch
        {
            Tratamiento => "Tratamiento de datos (alta como socio)",
            Comercial => "Comunicaciones comerciales",
            Imagen => "Imagen (fotos y vídeos)",
            Salud => "Datos de salud o aptitud deportiva",
            Menores => "Menor de edad (firma del tutor)",
            _ => tipo,
        };

        /// <summary>
        /// These short names feed the lowercase footer in FormularioConsentimiento.CodigoVersiones.
        /// </summary>
        public static string NombreCorto(string tipo) => tipo switch
        {
            Tratamiento => "Tratamiento",
            Comercial => "Comerciales",
            Imagen => "Imagen",
            Salud => "Salud",
            Menores => "Tutor (menor)",
            _ => tipo,
        };

        /// <summary>Clave del texto de un tipo de consentimiento.</summary>
        public static string ClaveTexto(string tipo) => "consentimiento_" + tipo;

        /// <summary>
        /// This order drives the order of the consent text keys in RgpdTextos.Claves.
        /// </summary>
        public static readonly IReadOnlyList<string> Todos = new[] { Tratamiento, Comercial, Imagen, Salud, Menores };
        /// <summary>
        /// Every type except Salud is requested unless something changes it.
        /// </summary>
        public static readonly IReadOnlyList<string> PedidosPorDefecto = new[] { Tratamiento, Comercial, Imagen, Menores };
    }

    /// <summary>Medios por los que se recoge un consentimiento.</summary>
    public static class MedioConsentimiento
    {
        public const string Papel = "papel";
        public const string Digital = "digital";
        public const string Anotacion = "anotacion";

        /// <summary>
        /// Unlike the other Nombre maps, this one accepts null and turns it into an empty string.
        /// </summary>
        public static string Nombre(string? medio) => medio switch
        {
            Papel => "Papel firmado",
            Digital => "Digital",
            Anotacion => "Anotación en la ficha",
            _ => medio ?? "",
        };

        public static readonly IReadOnlyList<string> Todos = new[] { Papel, Digital, Anotacion };
    }

    /// <summary>Datos del responsable del tratamiento (el centro) y de su delegado.</summary>
    public sealed class DatosResponsable
    {
        public string Nombre { get; set; }
        public string Nif { get; set; }
        public string Direccion { get; set; }
        public string Poblacion { get; set; }
        public string Email { get; set; }
        public string Telefono { get; set; }
        public string DpdNombre { get; set; }
        public string DpdEmail { get; set; }
        public string DpdTelefono { get; set; }

        /// <summary>
        /// A name or an email is enough to count as having a DPD; a phone number alone is not.
        /// </summary>
        public bool TieneDpd => !string.IsNullOrWhiteSpace(DpdNombre) || !string.IsNullOrWhiteSpace(DpdEmail);
    }

    /// <summary>Padre, madre o tutor de un cliente menor.</summary>
    public sealed class TutorCliente
    {
        public int ClienteId { get; set; }
        public string Nombre { get; set; }
        public string Nif { get; set; }
        public string Relacion { get; set; }
        public string Telefono { get; set; }
        public string Email { get; set; }
    }

    /// <summary>Textos de protección de datos: claves, textos por defecto y marcadores.</summary>
    public static class RgpdTextos
    {
        public const string Clausula = "clausula";
        public const string PieFacturas = "pie_facturas";
        public const string PieEmails = "pie_emails";

        /// <summary>
        /// A fixed disclaimer string shown with the templates; it is never passed through Rellenar.
        /// </summary>
        public const string AvisoLegal = "Plantillas y herramientas de ayuda para cumplir el RGPD y la LOPDGDD. No constituyen asesoramiento legal: revise los textos con su asesor o con su delegado de protección de datos antes de usarlos.";

        /// <summary>
        /// Fixed keys are resolved first. Keys of the form "consentimiento_" plus a type are then
        /// matched back to their type, so "consentimiento_imagen" gives "Consentimiento · Imagen
        /// (fotos y vídeos)". Any other key comes back unchanged.
        /// </summary>
        public static string Nombre(string clave)
        {
            switch (clave)
            {
                case Clausula: return "Cláusula informativa (art. 13 RGPD)";
                case PieFacturas: return "Pie de las facturas";
                case PieEmails: return "Pie de los emails";
            }
            var tipo = TipoConsentimiento.Todos.FirstOrDefault(t => TipoConsentimiento.ClaveTexto(t) == clave);
            return tipo == null ? clave : "Consentimiento · " + TipoConsentimiento.Nombre(tipo);
        }

        /// <summary>
        /// The returned texts still contain {markers} to be filled by Rellenar. A null or unknown
        /// key yields "".
        /// </summary>
        public static string PorDefecto(string? clave)
        {
            switch (clave)
            {
                case Clausula:
                    return "Responsable del tratamiento: {centro}, con NIF {nif_centro} y domicilio en {direccion}. Contacto: {email_centro}.{dpd}\n\nFinalidad: gestionar su alta como socio, las actividades y servicios contratados, las cuotas, la facturación y los cobros (incluida la domiciliación bancaria), el control de acceso a las instalaciones y los avisos relacionados con el servicio.\n\nLegitimación: la ejecución del contrato de servicios (art. 6.1.b RGPD), el cumplimiento de las obligaciones legales, fiscales y contables (art. 6.1.c RGPD) y, para los fines que lo requieran, su consentimiento (art. 6.1.a RGPD), que puede retirar en cualquier momento sin que ello afecte a la licitud del tratamiento anterior.\n\nDestinatarios: no se cederán sus datos a terceros salvo obligación legal (Agencia Tributaria, entidades bancarias para la gestión de los cobros) o a los encargados del tratamiento que prestan servicios al centro con las garantías debidas.\n\nConservación: mientras sea socio y, después, durante los plazos legales (las facturas, al menos seis años por obligación mercantil y fiscal).\n\nDerechos: puede ejercer sus derechos de acceso, rectificación, supresión, oposición, limitación del tratamiento y portabilidad escribiendo a {email_derechos} o en {direccion}, con copia de su documento de identidad. Si considera que el tratamiento no se ajusta a la normativa, puede reclamar ante la Agencia Española de Protección de Datos (www.aepd.es).";
                case PieFacturas:
                    return "Sus datos los trata {centro} para gestionar la relación contractual y la facturación. Puede ejercer sus derechos de acceso, rectificación, supresión, oposición, limitación y portabilidad en {email_derechos}.";
                case PieEmails:
                    return "Protección de datos: {centro} trata sus datos para gestionar los servicios contratados. Puede ejercer sus derechos de acceso, rectificación, supresión, oposición, limitación y portabilidad escribiendo a {email_derechos}. Si no desea recibir comunicaciones comerciales, responda a este mensaje indicándolo.";
            }

            // Every occurrence of the prefix is removed, so "consentimiento_salud" maps to
            // "salud", and a bare type code such as "salud" also gets the default text.
            string? tipo = clave?.Replace("consentimiento_", "");
            return tipo switch
            {
                TipoConsentimiento.Tratamiento => "{socio} declara haber sido informado/a del tratamiento de sus datos personales por {centro} en los términos de la cláusula informativa y facilita sus datos para gestionar su alta como socio y los servicios que contrata.",
                TipoConsentimiento.Comercial => "Autorizo a {centro} a enviarme comunicaciones comerciales y promocionales sobre sus actividades, servicios y ofertas por correo electrónico, SMS, mensajería instantánea u otros medios electrónicos (art. 21 LSSI).",
                TipoConsentimiento.Imagen => "Autorizo a {centro} a tomar fotografías y vídeos en los que aparezca durante las actividades y a publicarlos en su web, sus redes sociales y su material informativo. La foto de la ficha y del carné, necesaria para el control de acceso, no depende de esta autorización.",
                TipoConsentimiento.Salud => "Consiento que {centro} trate los datos de salud o de aptitud física que le facilite (lesiones, patologías, alergias, certificado médico o de aptitud deportiva) con la única finalidad de adaptar las actividades y de actuar en caso de urgencia (art. 9.2.a RGPD).",
                TipoConsentimiento.Menores => "Yo, {tutor}, con NIF {nif_tutor}, como {relacion_tutor} y representante legal de {socio}, menor de edad, consiento el tratamiento de sus datos personales por {centro} con las finalidades de la cláusula informativa y en los términos de las autorizaciones que marco en este documento (art. 7 LOPDGDD).",
                _ => "",
            };
        }

        /// <summary>Unifica los saltos de línea y quita los espacios de los extremos.</summary>
        public static string Normalizar(string? texto)
            => (texto ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

        /// <summary>Sustituye los marcadores {clave} conocidos; los desconocidos se dejan tal cual.</summary>
        public static string Rellenar(string? texto, IReadOnlyDictionary<string, string>? valores)
        {
            // An empty text is returned as it is, and a null text becomes "", so callers always
            // get a non-null string.
            if (string.IsNullOrEmpty(texto)) return texto ?? "";
            // The marker name is lowercased before lookup, so {Centro} uses the "centro" value. An
            // unknown marker, or a null dictionary, leaves the match untouched, and a null value
            // becomes "". Example: "Contacto: {email_centro}. {xyz}" with an empty centre email
            // gives "Contacto: ________. {xyz}".
            return Marcador.Replace(texto, m =>
                valores != null && valores.TryGetValue(m.Groups[1].Value.ToLowerInvariant(), out var valor)
                    ? valor ?? ""
                    : m.Value);
        }

        /// <summary>Valores de los marcadores; lo que falta queda como hueco para rellenar a mano.</summary>
        public static Dictionary<string, string> Valores(DatosResponsable? r, string? nombreComercial = null,
                                                         string? telefonoCentro = null, Cliente? socio = null,
                                                         TutorCliente? tutor = null, DateTime? fecha = null)
        {
            // A null responsible party is treated as an empty one, so every centre marker becomes
            // a blank placeholder instead of throwing.
            r ??= new DatosResponsable();
            // Joins the non-blank DPD name, email and phone, each trimmed and separated by commas.
            // The result starts with a space and ends with a period, so it follows "Contacto:
            // {email_centro}." in the default clause. Without a DPD it is "", so {dpd} simply
            // disappears.
            string dpd = r.TieneDpd
                ? " Delegado de protección de datos: "
                  + string.Join(", ", new[] { r.DpdNombre, r.DpdEmail, r.DpdTelefono }
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim()))
                  + "."
                : "";

            // email_derechos reuses the centre email, and nombre_comercial and telefono_centro
            // fall back to the responsible party's name and phone when their arguments are blank.
            // Name markers get a longer underscore line so there is room to write by hand. A
            // member whose name and surnames are both blank also gets that line, because the
            // joined string trims to empty.
            var valores = new Dictionary<string, string>
            {
                ["centro"] = ValorOHueco(r.Nombre),
                ["nombre_comercial"] = ValorOHueco(string.IsNullOrWhiteSpace(nombreComercial) ? r.Nombre : nombreComercial),
                ["nif_centro"] = ValorOHueco(r.Nif),
                ["direccion"] = ValorOHueco(r.Direccion),
                ["poblacion"] = ValorOHueco(r.Poblacion),
                ["email_centro"] = ValorOHueco(r.Email),
                ["telefono_centro"] = ValorOHueco(string.IsNullOrWhiteSpace(telefonoCentro) ? r.Telefono : telefonoCentro),
                ["email_derechos"] = ValorOHueco(r.Email),
                ["dpd"] = dpd,
                ["socio"] = ValorOHueco(socio == null ? null : (socio.Nombre + " " + socio.Apellidos).Trim(), "____________________"),
                ["nif_socio"] = ValorOHueco(socio?.Nif),
                ["tutor"] = ValorOHueco(tutor?.Nombre, "____________________"),
                ["nif_tutor"] = ValorOHueco(tutor?.Nif),
                ["relacion_tutor"] = ValorOHueco(tutor?.Relacion, "padre, madre o tutor legal"),
            };
            // Formatted in Spanish as the day number, "de", the full month name, "de" and the
            // four-digit year, using today when no date is given.
            valores["fecha"] = (fecha ?? DateTime.Today).ToString("d 'de' MMMM 'de' yyyy", CultureInfo.GetCultureInfo("es-ES"));
            return valores;
        }

        /// <summary>Edad cumplida en una fecha.</summary>
        public static int Edad(DateTime nacimiento, DateTime hoy)
        {
            // Starts from the difference in years and subtracts one if this year's birthday has
            // not yet arrived on hoy.
            int edad = hoy.Year - nacimiento.Year;
            // Only the date parts are compared, so time of day has no effect. AddYears turns a 29
            // February birth into 28 February in non-leap years, so that birthday counts as
            // reached on 28 February.
            if (hoy.Date < nacimiento.Date.AddYears(edad)) edad--;
            return edad;
        }

        /// <summary>
        /// A missing birth date makes both age checks false, so such a member is never treated as a
        /// minor or as needing a guardian.
        /// </summary>
        public static bool EsMenor(DateTime? nacimiento, DateTime hoy)
            => nacimiento.HasValue && Edad(nacimiento.Value, hoy) < 18;

        /// <summary>Por debajo de 14 años el consentimiento lo da el tutor.</summary>
        public static bool NecesitaTutorParaConsentir(DateTime? nacimiento, DateTime hoy)
            => nacimiento.HasValue && Edad(nacimiento.Value, hoy) < 14;

        public static readonly IReadOnlyList<string> Claves =
            new[] { Clausula }
                .Concat(TipoConsentimiento.Todos.Select(TipoConsentimiento.ClaveTexto))
                .Concat(new[] { PieFacturas, PieEmails })
                .ToList();

        /// <summary>Marcadores admitidos en los textos, con su descripción.</summary>
        public static readonly IReadOnlyList<(string, string)> Marcadores = new (string, string)[]
        {
            ("{centro}", "nombre del responsable (por defecto, el nombre fiscal del centro)"),
            ("{nombre_comercial}", "nombre comercial del centro"),
            ("{nif_centro}", "NIF del responsable"),
            ("{direccion}", "dirección completa del responsable"),
            ("{poblacion}", "población del centro"),
            ("{email_centro}", "email del centro"),
            ("{telefono_centro}", "teléfono del centro"),
            ("{email_derechos}", "dirección para ejercer los derechos"),
            ("{dpd}", "frase con el delegado de protección de datos (vacía si no hay)"),
            ("{socio}", "nombre y apellidos del socio"),
            ("{nif_socio}", "NIF del socio"),
            ("{tutor}", "nombre del padre, madre o tutor"),
            ("{nif_tutor}", "NIF del tutor"),
            ("{relacion_tutor}", "relación del tutor con el menor (madre, padre, tutor legal…)"),
            ("{fecha}", "fecha del documento"),
        };

        /// <summary>
        /// Matches only letters and underscores between braces, so a marker containing digits,
        /// spaces or hyphens is never replaced.
        /// </summary>
        private static readonly Regex Marcador = new Regex("\\{([a-z_]+)\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Blank or whitespace-only values become the placeholder, and any other value is trimmed.
        /// </summary>
        internal static string ValorOHueco(string? valor, string hueco = "________")
            => string.IsNullOrWhiteSpace(valor) ? hueco : valor.Trim();
    }
}
