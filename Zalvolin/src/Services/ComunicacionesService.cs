/*
 * Drafts client messages from templates, sends them by email or SMS or builds a WhatsApp link, and
 * writes every attempt to the client's communication history. Generar reads the client's invoices,
 * enrolments or vouchers to fill a template, and the sending methods log the result through
 * Registrar. Each sending method runs its checks in the same order: the channel permission, the
 * licence write check, and a check that the client exists. The permission check is skipped while
 * an EnvioDelSistema scope is open. Configuration and the SMS provider come from delegates that
 * are called again on every use. Marketing consent is stored on the client row and also written to
 * an audit table, and it is checked before a commercial message is sent.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services.Sms;

namespace Zalvolin.Services
{
    /// <summary>
    /// Comunicaciones con los clientes del centro: redacción del mensaje (plantillas), envío por email
    /// y el registro de todo lo que se ha comunicado a cada cliente.
    ///
    /// Decisión de diseño: el canal «email» sale por SMTP desde el propio programa;
    /// el canal «WhatsApp» no tiene API con la que automatizar el envío, así que se abre
    /// WhatsApp Web/la app con el mensaje ya escrito (<c>wa.me</c>) y lo envía el usuario desde ahí —
    /// exactamente como hace con una impresión—, y el programa deja constancia de ello.
    /// </summary>
    public class ComunicacionesService
    {
        public const int SegmentosSinConfirmar = 3;

        /// <summary>
        /// The culture is fixed so that the "dd/MM/yyyy" dates in messages always use "/" as the
        /// separator, whatever the regional settings of the machine are.
        /// </summary>
        static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

        readonly ClienteEmailService _email;
        /// <summary>
        /// This is a delegate rather than a stored value, so every template or SMS option read sees
        /// whatever it returns at that moment. Later configuration changes are picked up without
        /// rebuilding the service.
        /// </summary>
        readonly Func<ConfiguracionApp> _config;
        /// <summary>
        /// The factory runs again on each SmsSimulado and EnviarSmsAsync call, so the provider
        /// follows the current SMS options. It may return null, and EnviarSmsAsync turns that into
        /// a business error.
        /// </summary>
        readonly Func<IProveedorSms> _sms;

        /// <summary>
        /// Passes null for the SMS factory, so the other constructor builds the provider from the
        /// configuration's SMS options.
        /// </summary>
        public ComunicacionesService()
            : this(new ClienteEmailService(), ConfigManager.Cargar, null)
        {
        }

        public ComunicacionesService(ClienteEmailService email, Func<ConfiguracionApp> config,
            Func<IProveedorSms> sms = null)
        {
            _email = email;
            _config = config;
            // Si no se da factoría del proveedor, se compone desde las opciones de SMS de la configuración.
            _sms = sms ?? (() => SmsService.CrearProveedor(_config()?.sms, null));
        }

        /// <summary>Servicio de email usado por éste (para las pruebas de conexión de la configuración).</summary>
        public ClienteEmailService Email => _email;

        /// <summary>Opciones de SMS de la configuración, o los valores por defecto si no hay nada.</summary>
        OpcionesSms OpcionesSms() => _config()?.sms ?? new OpcionesSms();

        /// <summary>Comprueba que la configuración de SMS es utilizable; null si sí.</summary>
        public string ComprobarConfiguracionSms() => SmsService.ComprobarConfiguracion(OpcionesSms());

        /// <summary>¿El proveedor activo deja el SMS en «enviado, simulado»? (para rotular el resultado).</summary>
        public bool SmsSimulado() => _sms()?.Simulado ?? false;

        /// <summary>Canal en letra.</summary>
        public static string TextoCanal(string canal) => canal switch
        {
            "email" => "Email",
            "whatsapp" => "WhatsApp",
            "sms" => "SMS",
            "telefono" => "Teléfono",
            _ => "Otro"
        };

        /// <summary>Resultado del envío en letra.</summary>
        public static string TextoResultado(string resultado) => resultado switch
        {
            "enviado" => "Enviado",
            "error" => "Error",
            "abierto" => "Abierto en WhatsApp",
            "simulado" => "Simulado (no enviado)",
            _ => resultado ?? ""
        };

        // ------------------------------------------------------------------
        //  El móvil del cliente y WhatsApp
        // ------------------------------------------------------------------

        /// <summary>
        /// Convierte en número de WhatsApp un teléfono con cualquier prefijo posible (métodos 09/13):
        /// prefijo del país ya incluido (00-34…) o internacional (+4…, 0041…), fijos y móviles
        /// extranjeros, y devuelve solo dígitos (lo que admite el enlace <c>wa.me</c>); null si no es
        /// válido o no está claro.
        /// </summary>
        public static string NormalizarTelefono(string telefono, string prefijoPais = "34")
            => Telefonos.Analizar(telefono, prefijoPais).Normalizado;

        /// <summary>
        /// Teléfono del cliente al que enviarle WhatsApp, entre los dos que tiene: el <b>móvil</b>
        /// (también extranjero) si lo hay; si no, cualquier internacional válido; si no, el fijo
        /// (WhatsApp solo entrega a un fijo si tiene WhatsApp Business); si no, null.
        /// </summary>
        public static string TelefonoParaWhatsApp(Cliente c)
        {
            // A null client has no usable phone, so the result is null instead of an exception.
            if (c == null) return null;

            // Each of the two stored phones can yield several numbers, and only valid ones are
            // kept. Order is preserved, so Telefono1's numbers come before Telefono2's when two
            // candidates are of the same type.
            var aptos = new[] { c.Telefono1, c.Telefono2 }
                .SelectMany(t => Telefonos.AnalizarTodos(t, "34"))
                .Where(t => t.Valido)
                .ToList();

            // Priority is mobile, then international, then any remaining valid number (in practice
            // a landline). Example: Telefono1 is a landline and Telefono2 is a mobile; the mobile
            // is chosen even though it comes second.
            var telefono = aptos.FirstOrDefault(t => t.Tipo == TipoTelefono.Movil)
                        ?? aptos.FirstOrDefault(t => t.Tipo == TipoTelefono.Internacional)
                        ?? aptos.FirstOrDefault();

            return telefono?.Normalizado;
        }

        /// <summary>
        /// Aviso previo antes de abrir WhatsApp, según el tipo de teléfono: si es un fijo, así lo
        /// cuenta (no llega salvo que sea WhatsApp Business) y se sugiere usar un móvil. null si no
        /// hay nada que avisar.
        /// </summary>
        public static string AvisoAntesDeWhatsApp(string telefono)
        {
            // An invalid number throws with the parser's own reason, so callers must be ready for
            // an exception as well as a text.
            var a = Telefonos.Analizar(telefono, "34");
            if (!a.Valido)
                throw new ReglaNegocioException(a.Motivo);

            // Only landlines produce a warning. The text ends in a yes/no question, for a
            // confirmation dialog. Mobile and international numbers return null, meaning "open
            // without asking".
            if (a.Tipo == TipoTelefono.Fijo)
                return $"El {a.Legible} es un teléfono fijo. WhatsApp solo funciona con un fijo si tiene " +
                       $"WhatsApp Business; si no, responderá «El número no está en WhatsApp». Es mejor " +
                       $"usar un móvil del cliente.\n\n¿Abrir WhatsApp igualmente?";

            return null;
        }

        /// <summary>
        /// Texto del aviso que se muestra tras abrir WhatsApp: el mensaje lo
        /// envía el usuario desde WhatsApp, que es quien dice si el número tiene cuenta o no.
        /// </summary>
        public static string TextoWhatsAppAbierto(string telefono)
        {
            // Unlike AvisoAntesDeWhatsApp, this does not reject an invalid number. It only uses
            // the readable form of the phone inside the notice.
            var a = Telefonos.Analizar(telefono, "34");
            return $"Se ha abierto WhatsApp con el mensaje para el {a.Legible}: revíselo y púlselo para " +
                   "enviar. Si WhatsApp dice que el número no está en WhatsApp, el número está bien " +
                   "escrito pero no tiene cuenta de WhatsApp: pruebe con otro teléfono del cliente o " +
                   "use el email.";
        }

        /// <summary>
        /// Enlace de WhatsApp para mandar un mensaje a ese número. <c>wa.me</c> no envía nada: abre
        /// WhatsApp Web o la app de escritorio con el texto ya escrito y es el usuario quien lo envía.
        /// </summary>
        public static string UrlWhatsApp(string telefono, string texto)
        {
            var analisis = Telefonos.Analizar(telefono, "34");
            // A number that cannot be normalised throws. The message is the parser's reason, or a
            // generic text when the parser gives none.
            var normalizado = analisis.Normalizado
                              ?? throw new ReglaNegocioException(analisis.Motivo
                                  ?? "El teléfono no es válido para WhatsApp.");
            var url = "https://wa.me/" + normalizado;
            // Text is only added when it is not blank. Windows CRLF breaks become a single LF
            // before percent-encoding, so each line break becomes one %0A instead of %0D%0A.
            // Example: "Hola Ana:\r\nGracias" becomes "?text=Hola%20Ana%3A%0AGracias".
            if (!string.IsNullOrWhiteSpace(texto))
                url += "?text=" + Uri.EscapeDataString(texto.Replace("\r\n", "\n"));
            return url;
        }

        // ------------------------------------------------------------------
        //  Plantillas
        // ------------------------------------------------------------------

        /// <summary>Datos del centro (como aparecen en las facturas y en la cabecera del programa).</summary>
        string NombreCentro()
        {
            // The trading name is preferred and the fiscal name is the fallback. If both are
            // blank, or there is no configuration at all, templates say "el centro".
            var c = _config()?.datosCentro;
            var nombre = !string.IsNullOrWhiteSpace(c?.nombre_comercial) ? c.nombre_comercial : c?.nombre_fiscal;
            return string.IsNullOrWhiteSpace(nombre) ? "el centro" : nombre.Trim();
        }

        /// <summary>
        /// The currency symbol comes from the configuration, trimmed, with "€" when it is missing
        /// or blank.
        /// </summary>
        string Moneda()
        {
            var m = _config()?.config?.moneda;
            return string.IsNullOrWhiteSpace(m) ? "€" : m.Trim();
        }

        /// <summary>«Hola Ana:» o «Hola:» si el cliente no tiene nombre.</summary>
        static string Saludo(Cliente c) => "Hola" + (string.IsNullOrWhiteSpace(c?.Nombre) ? "" : " " + c.Nombre.Trim()) + ":";

        /// <summary>Redacta el mensaje de una plantilla para un cliente concreto, con sus datos reales.</summary>
        public MensajePlantilla Generar(PlantillaMensaje plantilla, int clienteId, DateTime? hoy = null, bool corto = false)
        {
            // Every template needs the client, so an unknown id fails before any template-specific
            // query runs.
            var cliente = ClienteRepository.GetById(clienteId)
                          ?? throw new ReglaNegocioException("El cliente no existe.");
            // Only the voucher template uses this date. Passing hoy lets the expiry alerts be
            // computed for a fixed day instead of the current one.
            var hoyDt = (hoy ?? DateTime.Today).Date;

            switch (plantilla)
            {
                case PlantillaMensaje.RecordatorioDeuda:
                {
                    // Las facturas con saldo a favor (pendiente < 0) son devoluciones por cobrar, no
                    // son «pendientes de pago», y aquí no se les resta nada.
                    var facturas = new FacturasRepository().Buscar(new FiltroFacturas
                    {
                        ClienteId = clienteId,
                        Estado = EstadoFactura.Emitida
                    });
                    // Only invoices with a positive amount owed are listed, oldest issue date
                    // first, with Id breaking ties for invoices issued the same day. The tuple has
                    // the shape the two public composers expect.
                    var pendientes = facturas.Where(f => f.Pendiente > 0)
                        .OrderBy(f => f.FechaExpedicion).ThenBy(f => f.Id)
                        .Select(f => (f.NumeroCompleto, f.FechaExpedicion, f.Pendiente))
                        .ToList();
                    // A reminder is never produced for a client with nothing owed, so a
                    // zero-amount reminder cannot be sent from here.
                    if (pendientes.Count == 0)
                        throw new ReglaNegocioException("El cliente no tiene facturas pendientes de cobro.");
                    // corto selects the single-paragraph SMS version. Both versions receive the
                    // same invoice list, centre name and currency.
                    return corto
                        ? ComponerRecordatorioDeudaCorto(cliente.Nombre, NombreCentro(), pendientes, Moneda())
                        : ComponerRecordatorioDeuda(cliente.Nombre, NombreCentro(), pendientes, Moneda());
                }

                // Activity names come from enrolments whose status is "activa" (case ignored),
                // with blank names dropped and duplicates removed. The short version does not use
                // this list; it only uses the centre's phone.
                case PlantillaMensaje.Bienvenida:
                {
                    // Las actividades en las que está inscrito (matrículas activas).
                    var actividades = new MatriculasRepository().GetByCliente(clienteId)
                        .Where(m => string.Equals(m.Estado, "activa", StringComparison.OrdinalIgnoreCase))
                        .Select(m => m.NombreActividad)
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Distinct()
                        .ToList();

                    var datos = _config()?.datosCentro;
                    var asunto = "Bienvenido/a a " + NombreCentro();

                    // In the short form, the sentence with the centre's phone is added only when a
                    // phone is configured. Otherwise the message ends right after the welcome.
                    if (corto)
                        return new MensajePlantilla
                        {
                            Plantilla = plantilla,
                            Asunto = asunto,
                            Cuerpo = Saludo(cliente) + " le damos la bienvenida a " + NombreCentro() + "." +
                                     (string.IsNullOrWhiteSpace(datos?.telefono)
                                         ? ""
                                         : " Para cualquier duda, llámenos al " + datos.telefono.Trim() + ".")
                        };

                    // AppendLine adds Environment.NewLine. The closing Append adds no line break,
                    // so the body ends exactly on the centre's name.
                    var cuerpo = new System.Text.StringBuilder();
                    cuerpo.AppendLine(Saludo(cliente)).AppendLine();
                    cuerpo.AppendLine($"Le damos la bienvenida a {NombreCentro()}. Nos alegra mucho contar con usted.");
                    // The enrolment line and the blank line before it appear only when the client
                    // has at least one active activity.
                    if (actividades.Count > 0)
                        cuerpo.AppendLine().AppendLine("Está inscrito/a en: " + string.Join(", ", actividades) + ".");
                    // Contacto returns either an empty string or a fragment that starts with a
                    // space. With both phone and email set, the sentence reads "…a su disposición
                    // en el <teléfono> o en <email>."; with neither, it reads "…a su disposición."
                    cuerpo.AppendLine().AppendLine("Para cualquier duda o cambio, estamos a su disposición" +
                                                   Contacto(datos) + ".");
                    cuerpo.AppendLine().AppendLine("Un saludo,").Append(NombreCentro());

                    return new MensajePlantilla
                    {
                        Plantilla = plantilla,
                        Asunto = asunto,
                        Cuerpo = cuerpo.ToString()
                    };
                }

                case PlantillaMensaje.BonoPorCaducar:
                {
                    // Asks BonosService for this client's voucher alerts as of hoyDt: vouchers
                    // close to expiry and vouchers with few sessions left.
                    var avisos = new BonosService(null, null).Avisos(hoyDt, null, null, clienteId);
                    // A voucher can be both close to expiry and low on sessions. Grouping by Id
                    // and taking the first entry keeps one line per voucher, using the near-expiry
                    // entry when it appears in both lists.
                    var bonos = avisos.PorCaducar.Concat(avisos.SaldoBajo).GroupBy(b => b.Id).Select(g => g.First()).ToList();
                    // If there are no alerts, no message is drafted, so the user never sends an
                    // empty voucher notice.
                    if (bonos.Count == 0)
                        throw new ReglaNegocioException("El cliente no tiene bonos por caducar ni con pocas sesiones.");

                    // The short body puts every voucher in one sentence, separated by "; ". Each
                    // part reads "a su bono «<nombre>» le quedan <n> sesión(es)", with "hasta el
                    // <fecha>" only when the voucher has an expiry date.
                    if (corto)
                        return new MensajePlantilla
                        {
                            Plantilla = plantilla,
                            Asunto = "Su bono está a punto de terminar",
                            Cuerpo = Saludo(cliente) + " " +
                                     string.Join("; ", bonos.Select(b =>
                                         $"a su bono «{b.Nombre}» le quedan {b.Saldo} sesión(es)" +
                                         (b.FechaCaducidad.HasValue ? " hasta el " + b.FechaCaducidad.Value.ToString("dd/MM/yyyy", Es) : ""))) +
                                     ". " + NombreCentro()
                        };

                    var cuerpo = new System.Text.StringBuilder();
                    cuerpo.AppendLine(Saludo(cliente)).AppendLine();
                    cuerpo.AppendLine("Le escribimos para recordarle el estado de su bono:");
                    // One bullet line per voucher. The "se puede usar hasta" clause appears only
                    // when FechaCaducidad has a value, and every line ends with a full stop.
                    foreach (var b in bonos)
                    {
                        var linea = $"  · «{b.Nombre}»: le quedan {b.Saldo} sesión(es)";
                        if (b.FechaCaducidad.HasValue)
                            linea += " y se puede usar hasta el " + b.FechaCaducidad.Value.ToString("dd/MM/yyyy", Es);
                        cuerpo.AppendLine(linea + ".");
                    }
                    cuerpo.AppendLine().AppendLine("Aproveche sus sesiones antes de que caduquen. Si quiere renovarlo, pregúntenos en recepción.");
                    cuerpo.AppendLine().AppendLine("Un saludo,").Append(NombreCentro());

                    return new MensajePlantilla
                    {
                        Plantilla = plantilla,
                        Asunto = "Su bono está a punto de terminar",
                        Cuerpo = cuerpo.ToString()
                    };
                }

                // Any other template value falls here, RecordatorioCita included, and returns a
                // blank draft marked Libre with an empty subject. The short form is the greeting
                // plus a trailing space so typing continues on the same line. The long form leaves
                // two empty lines between the greeting and the sign-off.
                default:
                    return corto
                        ? new MensajePlantilla { Plantilla = PlantillaMensaje.Libre, Asunto = "", Cuerpo = Saludo(cliente) + " " }
                        : new MensajePlantilla
                        {
                            Plantilla = PlantillaMensaje.Libre,
                            Asunto = "",
                            Cuerpo = Saludo(cliente) + Environment.NewLine + Environment.NewLine + Environment.NewLine +
                                     "Un saludo," + Environment.NewLine + NombreCentro()
                        };
            }
        }

        /// <summary>Teléfono y email del centro para las plantillas («llámenos al … o escríbanos a …»).</summary>
        static string Contacto(DatosCentro c)
        {
            // Each contact part is added only when it is configured, and the parts are joined with
            // " o ". The leading space lets the caller append the result straight after
            // "disposición".
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(c?.telefono)) partes.Add("en el " + c.telefono.Trim());
            if (!string.IsNullOrWhiteSpace(c?.email)) partes.Add("en " + c.email.Trim());
            return partes.Count == 0 ? "" : " " + string.Join(" o ", partes);
        }

        /// <summary>
        /// Plantilla del recordatorio de deuda: las facturas con pendiente y el total. Estática y pura a
        /// propósito, para poder probarla sin montar un cliente con facturas en la base de datos.
        /// </summary>
        public static MensajePlantilla ComponerRecordatorioDeuda(string nombre, string centro,
            IList<(string Numero, DateTime? Fecha, decimal Pendiente)> facturas, string moneda = null)
        {
            // A blank currency falls back to "€", the same default as Moneda.
            moneda = string.IsNullOrWhiteSpace(moneda) ? "€" : moneda;
            // Generar never passes an empty list. If one is passed here, the total is 0 and the
            // plural wording is used.
            var total = facturas.Sum(f => f.Pendiente);

            var cuerpo = new System.Text.StringBuilder();
            cuerpo.AppendLine("Hola" + (string.IsNullOrWhiteSpace(nombre) ? "" : " " + nombre.Trim()) + ":").AppendLine();
            // The wording follows the invoice count. Example: invoices owing 30 and 15.50 give a
            // total of 45.50, formatted by OpcionesService.Formatear with the currency and
            // followed by ", correspondiente a las facturas:".
            cuerpo.AppendLine("Le recordamos que tiene pendiente de pago un importe de " + OpcionesService.Formatear(total, moneda) +
                              (facturas.Count == 1 ? ", correspondiente a la factura:" : ", correspondiente a las facturas:"));
            foreach (var f in facturas)
                cuerpo.AppendLine("  · " + f.Numero + (f.Fecha.HasValue ? " del " + f.Fecha.Value.ToString("dd/MM/yyyy", Es) : "") +
                                  ": " + OpcionesService.Formatear(f.Pendiente, moneda));
            cuerpo.AppendLine().AppendLine("Puede abonarlo en recepción o por transferencia. Si ya lo ha pagado, por favor, no tenga en cuenta este mensaje.");
            cuerpo.AppendLine().AppendLine("Un saludo,").Append(centro);

            // Importe carries the total so the caller can show it. The subject repeats the same
            // formatted amount.
            return new MensajePlantilla
            {
                Plantilla = PlantillaMensaje.RecordatorioDeuda,
                Importe = total,
                Cuerpo = cuerpo.ToString(),
                Asunto = "Recordatorio de pago pendiente (" + OpcionesService.Formatear(total, moneda) + ")"
            };
        }

        /// <summary>
        /// Versión corta del recordatorio de deuda para un SMS: el total y las facturas,
        /// sin la lista ni las despedidas largas. Pura, para probarla sin montar un cliente con deudas
        /// en la BD.
        /// </summary>
        public static MensajePlantilla ComponerRecordatorioDeudaCorto(string nombre, string centro,
            IList<(string Numero, DateTime? Fecha, decimal Pendiente)> facturas, string moneda = null)
        {
            moneda = string.IsNullOrWhiteSpace(moneda) ? "€" : moneda;
            var total = facturas.Sum(f => f.Pendiente);
            var enTotal = OpcionesService.Formatear(total, moneda);
            // One invoice is named by its number ("factura <número>"); several are only counted,
            // for example "3 facturas". This keeps the SMS short.
            var quien = facturas.Count == 1 ? "factura " + facturas[0].Numero : facturas.Count + " facturas";

            // The body is a single line with no breaks, and the centre's name is simply appended
            // at the end, so it fits a text message.
            return new MensajePlantilla
            {
                Plantilla = PlantillaMensaje.RecordatorioDeuda,
                Importe = total,
                Asunto = "Recordatorio de pago pendiente (" + enTotal + ")",
                Cuerpo = "Hola" + (string.IsNullOrWhiteSpace(nombre) ? "" : " " + nombre.Trim()) +
                         $": le recordamos que tiene pendiente de pago {enTotal} ({quien}). " +
                         "Puede abonarlo en recepción o por transferencia. " +
                         "Si ya lo ha pagado, no tenga en cuenta este mensaje. " + centro
            };
        }

        /// <summary>Código de la plantilla guardado con el envío.</summary>
        public static string CodigoPlantilla(PlantillaMensaje p) => p switch
        {
            PlantillaMensaje.RecordatorioDeuda => "deuda",
            PlantillaMensaje.Bienvenida => "bienvenida",
            PlantillaMensaje.BonoPorCaducar => "bono",
            PlantillaMensaje.RecordatorioCita => "cita",
            _ => null
        };

        // ------------------------------------------------------------------
        //  Consentimiento para comunicaciones comerciales
        // ------------------------------------------------------------------

        /// <summary>Estado actual del consentimiento comercial del cliente (la última anotación).</summary>
        public ConsentimientoComercial Consentimiento(int clienteId)
        {
            // Reads the current consent straight from the client row, not from the Consentimientos
            // audit table.
            using var conn = Db.Abrir();
            using var cmd = Sql.Cmd(conn,
                "SELECT acepta_comunicaciones, acepta_comunicaciones_fecha FROM Clientes WHERE id=@c");
            cmd.Parameters.AddWithValue("@c", clienteId);
            using var rd = cmd.ExecuteReader();
            // An unknown client throws, so AvisoConsentimiento also fails for an unknown id.
            if (!rd.Read()) throw new ReglaNegocioException("El cliente no existe.");
            var a = Sql.IntN(rd, "acepta_comunicaciones");
            DateTime? fecha = null;
            // A stored date that cannot be parsed is treated as missing. The accept/decline value
            // is still returned.
            try { fecha = Sql.FechaN(rd, "acepta_comunicaciones_fecha"); } catch (FormatException) { }
            // There are three states: NULL in the column gives Acepta = null (never recorded), 0
            // gives false, and any other number gives true.
            return new ConsentimientoComercial { Acepta = a.HasValue ? a.Value != 0 : (bool?)null, Fecha = fecha };
        }

        /// <summary>
        /// Anota el consentimiento del cliente: guarda la decisión en <c>Clientes</c> y el registro en
        /// <c>Consentimientos</c> (qué, cuándo, medio).
        /// </summary>
        public void EstablecerConsentimiento(int clienteId, bool? acepta, DateTime? fecha = null)
        {
            // The licence write check comes before the connection is opened, so no database work
            // happens when writing is not allowed.
            LicenciaService.ExigirEscritura("modificar clientes");
            // fecha is the date of the decision and can be earlier than today. Only its date part
            // is stored.
            var hoy = (fecha ?? DateTime.Today).Date;

            using var conn = Db.Abrir();
            // The audit row and the client update share one transaction. If anything throws before
            // Commit, disposing the uncommitted transaction leaves both tables unchanged.
            using var tx = conn.BeginTransaction();
            // The existence check runs inside the transaction, so a missing client throws before
            // anything is written.
            if (Convert.ToInt32(Sql.Escalar(conn, tx, "SELECT COUNT(*) FROM Clientes WHERE id=@c", ("@c", clienteId)))== 0)
                throw new ReglaNegocioException("El cliente no existe.");

            // An audit row is written only for an actual decision. Clearing the consent back to
            // unknown (null) writes no Consentimientos row. The row keeps the decision date, with
            // fecha_registro recording when it was entered and the user id when a user is logged
            // in.
            if (acepta.HasValue)
                Sql.Ejecutar(conn, tx,
                    @"INSERT INTO Consentimientos (cliente_id, tipo, version, fecha, otorgado, medio, usuario_id, fecha_registro)
                          VALUES (@c, 'comercial', NULL, @f, @a, 'anotacion', @u, @r)",
                    ("@c", clienteId), ("@f", Sql.Fecha(hoy)), ("@a", acepta.Value ? 1 : 0),
                    ("@u", Session.UserId > 0 ? Session.UserId : (object)DBNull.Value),
                    ("@r", Sql.FechaHora(DateTime.Now)));

            // The client row is always updated. With null, both the flag and its date are set to
            // NULL, so Consentimiento then reports "never recorded".
            Sql.Ejecutar(conn, tx,
                "UPDATE Clientes SET acepta_comunicaciones=@a, acepta_comunicaciones_fecha=@f WHERE id=@c",
                ("@a", acepta.HasValue ? (acepta.Value ? 1 : 0) : (object)DBNull.Value),
                ("@f", acepta.HasValue ? Sql.Fecha(hoy) : (object)DBNull.Value),
                ("@c", clienteId));
            tx.Commit();
        }

        /// <summary>
        /// Aviso si se va a mandar comunicación comercial a un cliente que no ha dado o ha retirado su
        /// consentimiento; null si todo está en orden o si el mensaje es informativo.
        /// </summary>
        public string AvisoConsentimiento(int clienteId, bool comercial)
        {
            // Informative messages need no consent, so the database is only read for commercial
            // ones.
            if (!comercial) return null;
            var c = Consentimiento(clienteId);
            if (c.Acepta == true) return null;
            // The two texts distinguish an explicit refusal from the absence of any record. Both
            // end in a question, for a confirmation dialog.
            return c.Acepta == false
                ? "Este cliente NO acepta comunicaciones comerciales. Enviarle publicidad o promociones " +
                  "puede infringir el RGPD y la LSSI.\n\n¿Enviar de todos modos?"
                : "No consta que este cliente haya aceptado recibir comunicaciones comerciales " +
                  "(RGPD/LSSI).\n\n¿Enviar de todos modos?";
        }

        // ------------------------------------------------------------------
        //  Ámbito «envío del propio sistema»
        // ------------------------------------------------------------------

        /// <summary>
        /// Mientras dure el ámbito, <see cref="EnviarEmail"/> y <see cref="EnviarSmsAsync"/> entienden que
        /// el envío lo decide el propio sistema: no exigen el permiso del canal
        /// (<c>comunicaciones.email</c> / <c>comunicaciones.sms</c>).
        /// No se usa desde un formulario ni desde un menú: es para los procesos del sistema —el «aviso a
        /// padres» y el recordatorio de citas entran por aquí— y para los formularios
        /// de los que puede colgar alguno de esos procesos (la ventana de SMS de un cliente concreto; la
        /// ventana de entrega de la notificación). El estado vive en un <see cref="AsyncLocal{T}"/>
        /// contador (no un booleano): aguanta envíos encadenados y, si llega a ejecutarse en un hilo
        /// aparte, no se pierde por el camino.
        /// </summary>
        public static IDisposable EnvioDelSistema()
        {
            // Each open scope adds one to the counter. Example: with two nested scopes the counter
            // is 2, and after the inner one is disposed it is still 1, so sends are still treated
            // as system sends.
            _envioDelSistema.Value++;
            return new AmbitoSistema();
        }

        /// <summary>
        /// AsyncLocal holds a separate value per async flow, so a scope opened in one flow does not
        /// lift the permission check for sends running in another.
        /// </summary>
        static readonly AsyncLocal<int> _envioDelSistema = new AsyncLocal<int>();

        sealed class AmbitoSistema : IDisposable
        {
            bool _liberado;
            public void Dispose()
            {
                // Disposing a scope twice decrements only once, so a repeated Dispose cannot
                // cancel out another open scope.
                if (_liberado) return;
                _liberado = true;
                _envioDelSistema.Value--;
            }
        }

        /// <summary>
        /// Permiso que se exige al enviar por un canal: <paramref name="permiso"/>, salvo que esté activo
        /// un <see cref="EnvioDelSistema"/> (en cuyo caso no se exige).
        /// </summary>
        internal static void ExigirPermisoEnvio(string permiso)
        {
            // Only a counter of zero means "no system scope", and only then is the user's channel
            // permission required.
            if (_envioDelSistema.Value == 0)
                PermisosService.Exigir(permiso);
        }

        // ------------------------------------------------------------------
        //  Envío por email
        // ------------------------------------------------------------------

        /// <summary>
        /// Envía un email y lo registra (también si falla, con el error). <paramref name="comercial"/>
        /// marca el mensaje a efectos del RGPD/LSSI (un mensaje comercial exige consentimiento, que se
        /// consulta antes en la ventana).
        /// </summary>
        public Comunicacion EnviarEmail(int clienteId, string para, string asunto, string cuerpo,
            PlantillaMensaje plantilla = PlantillaMensaje.Libre, bool comercial = false)
        {
            // Permission, licence and client checks all run before the record is built, so a
            // rejected request leaves no history row.
            ExigirPermisoEnvio("comunicaciones.email");
            LicenciaService.ExigirEscritura("enviar comunicaciones");
            if (ClienteRepository.GetById(clienteId) == null)
                throw new ReglaNegocioException("El cliente no existe.");

            // The record is built before sending so the success path and the failure path log the
            // same fields. A null address is stored as an empty string.
            var com = new Comunicacion
            {
                ClienteId = clienteId,
                FechaHora = DateTime.Now,
                Canal = "email",
                Destino = (para ?? "").Trim(),
                Asunto = asunto?.Trim(),
                Mensaje = cuerpo,
                Plantilla = CodigoPlantilla(plantilla),
                Comercial = comercial
            };

            try
            {
                _email.Enviar(para, asunto, cuerpo);
                com.Resultado = "enviado";
            }
            catch (ReglaNegocioException ex) when (!(ex is EnvioCorreoException)) // sube tal cual (ya viene redactado)
            {
                throw;
            }
            catch (Exception ex)
            {
                com.Resultado = "error";
                com.Error = ex.Message;
                Registrar(com);
                throw;
            }

            // Registrar fills com.Id, so the returned object matches the row that was just
            // inserted.
            Registrar(com);
            return com;
        }

        // ------------------------------------------------------------------
        //  WhatsApp y SMS
        // ------------------------------------------------------------------

        /// <summary>
        /// «Envía» un WhatsApp abriendo el chat de WhatsApp con el mensaje ya escrito y lo anota. El
        /// proceso real de abrir el navegador no pertenece a este servicio (mantenemos la capa sin
        /// efectos de escritorio): la ventana abre la URL y registra. <paramref name="comercial"/> marca
        /// el mensaje a efectos del RGPD/LSSI. <paramref name="asunto"/>, si se da, se registra como
        /// asunto del mensaje (el aviso a padres apunta «Aviso a los padres/tutores» para
        /// que en el historial del cliente se lea para qué se mandó, no solo qué texto).
        /// Devuelve el enlace para que la capa de aplicación lo abra.
        /// </summary>
        public string PrepararWhatsApp(int clienteId, string telefono, string texto,
            PlantillaMensaje plantilla = PlantillaMensaje.Libre, bool comercial = false, string asunto = null)
        {
            // Sin el permiso del email, se exige el de SMS (salvo con «envío del sistema» abierto).
            if (!PermisosService.Puede("comunicaciones.email"))
                ExigirPermisoEnvio("comunicaciones.sms");
            // This check runs after the permission logic above. A user who may send email needs no
            // SMS permission to open WhatsApp.
            LicenciaService.ExigirEscritura("enviar comunicaciones");
            if (ClienteRepository.GetById(clienteId) == null)
                throw new ReglaNegocioException("El cliente no existe.");
            // Blank text is rejected before the URL is built, so the link always carries a
            // message.
            if (string.IsNullOrWhiteSpace(texto))
                throw new ReglaNegocioException("Escriba el texto del mensaje.");

            // UrlWhatsApp throws for an invalid phone. This happens before Registrar, so no
            // history row is written for an unusable number.
            var url = UrlWhatsApp(telefono, texto);

            // The entry is logged as "abierto" as soon as the link exists. Whether the user really
            // sends the message in WhatsApp is not known here.
            Registrar(new Comunicacion
            {
                ClienteId = clienteId,
                FechaHora = DateTime.Now,
                Canal = "whatsapp",
                Destino = NormalizarTelefono(telefono, "34"),
                Asunto = string.IsNullOrWhiteSpace(asunto) ? "Mensaje de WhatsApp" : asunto.Trim(),
                Mensaje = texto,
                Plantilla = CodigoPlantilla(plantilla),
                Comercial = comercial,
                Resultado = "abierto"
            });

            return url;
        }

        /// <summary>
        /// Envía un SMS por la pasarela de proveedores: lo manda por el proveedor
        /// de SMS ya configurado y lo registra con su resultado. Si el envío falla, lo anota como error
        /// y vuelve a lanzar la excepción. <paramref name="comercial"/> marca el mensaje a efectos del
        /// RGPD/LSSI.
        /// </summary>
        public async Task<Comunicacion> EnviarSmsAsync(int clienteId, string telefono, string texto,
            PlantillaMensaje plantilla = PlantillaMensaje.Libre, bool comercial = false, string asunto = null,
            CancellationToken ct = default)
        {
            // Same check order as EnviarEmail: permission (lifted inside EnvioDelSistema),
            // licence, then the client.
            ExigirPermisoEnvio("comunicaciones.sms");
            LicenciaService.ExigirEscritura("enviar comunicaciones");
            if (ClienteRepository.GetById(clienteId) == null)
                throw new ReglaNegocioException("El cliente no existe.");

            // Text that is empty after normalisation and trimming is rejected, so no empty SMS
            // reaches the provider.
            texto = ContadorSms.Normalizar(texto).Trim();
            if (texto.Length == 0)
                throw new ReglaNegocioException("Escriba el texto del mensaje.");

            // The destination is normalised before the configuration is checked, and that
            // normalised value is what gets sent and logged.
            var destino = SmsService.NormalizarDestino(telefono);
            var opciones = OpcionesSms();
            // An unusable SMS configuration stops the send with its own explanation before any
            // provider is created.
            var problemaConfig = SmsService.ComprobarConfiguracion(opciones);
            if (problemaConfig != null)
                throw new ReglaNegocioException(problemaConfig);

            // If the factory returns null, the error text is the configuration check run on
            // default options.
            var proveedor = _sms() ?? throw new ReglaNegocioException(SmsService.ComprobarConfiguracion(new OpcionesSms()));
            var com = new Comunicacion
            {
                ClienteId = clienteId,
                FechaHora = DateTime.Now,
                Canal = "sms",
                Destino = destino,
                Asunto = string.IsNullOrWhiteSpace(asunto) ? "SMS" : asunto.Trim(),
                Mensaje = texto,
                Plantilla = CodigoPlantilla(plantilla),
                Comercial = comercial,
                Proveedor = proveedor.Codigo,
                Segmentos = ContadorSms.Contar(texto).Segmentos
            };

            try
            {
                // The cancellation token goes to the provider. A cancellation is not a
                // ReglaNegocioException, so it is logged as "error" and rethrown like any other
                // failure.
                var envio = await proveedor.EnviarAsync(new MensajeSms
                {
                    Destino = destino,
                    Texto = texto,
                    Remitente = opciones.remitente?.Trim()
                }, ct);
                // A simulated send is logged as "simulado", so the history never counts it as
                // delivered.
                com.Resultado = envio.Simulado ? "simulado" : "enviado";
                com.Referencia = envio.Referencia;
                com.Coste = envio.Coste;
                if (envio.Segmentos > 0) com.Segmentos = envio.Segmentos;
            }
            catch (ReglaNegocioException ex) when (!(ex is EnvioSmsException)) // sube tal cual (ya viene redactado)
            {
                throw;
            }
            catch (Exception ex)
            {
                com.Resultado = "error";
                com.Error = ex.Message;
                Registrar(com);
                throw;
            }

            Registrar(com);
            return com;
        }

        // ------------------------------------------------------------------
        //  Registro
        // ------------------------------------------------------------------

        /// <summary>Anota una comunicación en el historial del cliente.</summary>
        public int Registrar(Comunicacion c)
        {
            // Uses its own connection outside any caller's transaction. The insert and
            // last_insert_rowid() run in the same command on the same connection, so the id read
            // is the row just inserted.
            using var conn = Db.Abrir();
            // The new id is stored on the passed object and also returned. The user id is NULL
            // when no user is logged in, and Segmentos becomes NULL when it has no value.
            c.Id = Convert.ToInt32(Sql.Escalar(conn, null,
                @"INSERT INTO Comunicaciones (cliente_id, fecha_hora, canal, destino, asunto, mensaje, plantilla, comercial, resultado, error, usuario_id,
                                                  proveedor, referencia, segmentos, coste)
                      VALUES (@c, @f, @ca, @d, @a, @m, @p, @co, @r, @e, @u, @pr, @re, @se, @cs); SELECT last_insert_rowid();",
                ("@c", c.ClienteId), ("@f", Sql.FechaHora(c.FechaHora)), ("@ca", c.Canal), ("@d", Sql.Nulo(c.Destino)),
                ("@a", Sql.Nulo(c.Asunto)), ("@m", Sql.Nulo(c.Mensaje)), ("@p", Sql.Nulo(c.Plantilla)),
                ("@co", c.Comercial ? 1 : 0), ("@r", c.Resultado), ("@e", Sql.Nulo(c.Error)),
                ("@u", Session.UserId > 0 ? Session.UserId : (object)DBNull.Value),
                ("@pr", Sql.Nulo(c.Proveedor)), ("@re", Sql.Nulo(c.Referencia)),
                ("@se", c.Segmentos.HasValue ? c.Segmentos.Value : (object)DBNull.Value), ("@cs", Sql.Nulo(c.Coste))));
            return c.Id;
        }

        /// <summary>Historial de comunicaciones del cliente (la más reciente primero).</summary>
        public List<Comunicacion> Listar(int clienteId)
        {
            var lista = new List<Comunicacion>();
            using var conn = Db.Abrir();
            // Newest first. id DESC orders entries that share the same timestamp, the later insert
            // first.
            using var cmd = Sql.Cmd(conn, "SELECT * FROM Comunicaciones WHERE cliente_id=@c ORDER BY fecha_hora DESC, id DESC");
            cmd.Parameters.AddWithValue("@c", clienteId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new Comunicacion
                {
                    Id = Sql.Int(rd, "id"),
                    ClienteId = Sql.Int(rd, "cliente_id"),
                    FechaHora = Sql.Fecha(rd, "fecha_hora"),
                    Canal = Sql.Str(rd, "canal"),
                    Destino = Sql.Str(rd, "destino"),
                    Asunto = Sql.Str(rd, "asunto"),
                    Mensaje = Sql.Str(rd, "mensaje"),
                    Plantilla = Sql.Str(rd, "plantilla"),
                    Comercial = Sql.Int(rd, "comercial") != 0,
                    Resultado = Sql.Str(rd, "resultado"),
                    Error = Sql.Str(rd, "error"),
                    UsuarioId = Sql.IntN(rd, "usuario_id"),
                    Proveedor = Sql.Str(rd, "proveedor"),
                    Referencia = Sql.Str(rd, "referencia"),
                    Segmentos = Sql.IntN(rd, "segmentos"),
                    Coste = Sql.Str(rd, "coste")
                });
            return lista;
        }

        /// <summary>Una comunicación registrada.</summary>
        public Comunicacion Obtener(int id) => BuscarPorId(id);

        private Comunicacion BuscarPorId(int id)
        {
            using var conn = Db.Abrir();
            // The owning client is looked up first. No row, or a NULL value, returns null.
            var clienteId = Sql.Escalar(conn, null, "SELECT cliente_id FROM Comunicaciones WHERE id=@i", ("@i", id));
            if (clienteId == null || clienteId == DBNull.Value) return null;
            // Loads that client's whole history and picks the matching id, so the returned object
            // is mapped exactly as Listar maps it.
            return Listar(Convert.ToInt32(clienteId, CultureInfo.InvariantCulture)).FirstOrDefault(c => c.Id == id);
        }
    }
}
