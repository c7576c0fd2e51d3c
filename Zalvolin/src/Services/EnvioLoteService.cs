/*
 * Selects clients for a batch message, shows who would get it and why the rest are left out, then
 * sends it and reports the result. Candidatos reads clients from SQLite and attaches their pending
 * invoices (CargarDeuda) and pass alerts (CargarBonos). VistaPrevia runs each candidate through
 * Excluir, fills the template with ValoresMarcadores and SustituirMarcadores, and drops texts
 * already sent today. CrearLote turns that preview into a LoteEnvio in which excluded clients stay
 * as Omitido rows. EnviarAsync sends the pending items one by one through a rate limiter, and
 * EnviarUnoAsync records each one; InformeResultado lays out the final state. Configuration, the
 * SMS provider and the clock are factories or interfaces, so each call reads the current settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Services.Sms;

namespace Zalvolin.Services
{
    /// <summary>
    /// Comunicaciones por lote: recordatorios de deuda, avisos de bonos por caducar o
    /// mensajes libres a grupos de clientes, por email o por SMS.
    ///
    /// <para>Buscar candidatos y calcular la vista previa no envían nada ni registran nada.
    /// El envío es una operación aparte: manda los mensajes a un ritmo regular y registra
    /// cada uno.</para>
    /// </summary>
    public class EnvioLoteService
    {
        /// <summary>Envíos por segundo cuando no hay otro ritmo configurado.</summary>
        public const double RitmoPorDefecto = 2.0;

        /// <summary>Por debajo de esto casi no se manda nada: al menos un aviso cada 5 segundos.</summary>
        public const double RitmoMinimo = 0.2;

        /// <summary>Ritmo máximo admitido (envíos por segundo).</summary>
        public const double RitmoMaximo = 10.0;

        /// <summary>Fallos seguidos tras los que se detiene el envío; los que no han salido quedan pendientes.</summary>
        public const int MaxFallosSeguidos = 5;

        /// <summary>
        /// Fixed culture for the dd/MM/yyyy dates written into messages, so the "/" separator does
        /// not follow the machine's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Es = System.Globalization.CultureInfo.GetCultureInfo("es-ES");

        /// <summary>Los marcadores que se sustituyen, con lo que significan.</summary>
        public static readonly (string Marcador, string Texto)[] Marcadores = new[]
        {
            ("{socio}", "Nombre de pila del cliente"),
            ("{nombre_completo}", "Nombre y apellidos"),
            ("{apellidos}", "Apellidos"),
            ("{codigo}", "Código del cliente"),
            ("{deuda}", "Importe pendiente de pago"),
            ("{facturas}", "Número de facturas pendientes"),
            ("{detalle_deuda}", "Facturas pendientes con su importe"),
            ("{bonos}", "Bonos por caducar o agotados"),
            ("{centro}", "Nombre del centro"),
            ("{telefono_centro}", "Teléfono del centro"),
            ("{email_centro}", "Email del centro"),
            ("{fecha}", "Fecha de hoy (dd/mm/aaaa)")
        };

        /// <summary>
        /// Matches a name made only of ASCII letters and underscores between braces, and group 1
        /// holds the bare name. "{deuda}" matches, but "{ deuda }" or "{deuda2}" do not, so they
        /// stay as literal text and are not listed as unknown either.
        /// </summary>
        private static readonly Regex MarcadorRegex = new Regex(@"\{([A-Za-z_]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Provides the email configuration check, the email sender and the recording of each sent
        /// message.
        /// </summary>
        private readonly ComunicacionesService _com;
        /// <summary>
        /// Called each time a setting is needed rather than once, so settings saved between calls
        /// are picked up; every use tolerates a null result through ?. chains.
        /// </summary>
        private readonly System.Func<ConfiguracionApp> _config;
        /// <summary>
        /// Builds the SMS provider on demand; the balance query, the preview's simulated flag and
        /// the send each get a provider from it.
        /// </summary>
        private readonly System.Func<Sms.IProveedorSms> _sms;
        /// <summary>
        /// Only passed to the rate limiter; the times recorded on messages use DateTime.Now
        /// instead.
        /// </summary>
        private readonly IReloj _reloj;

        /// <summary>
        /// Production wiring: configuration is loaded through ConfigManager, and the SMS provider
        /// and clock take the defaults of the other constructor.
        /// </summary>
        public EnvioLoteService()
            : this(new ComunicacionesService(), ConfigManager.Cargar, null, null)
        {
        }

        /// <summary>
        /// Only comunicaciones is required. A null config factory yields a fresh default
        /// ConfiguracionApp, a null SMS factory builds the provider from the configured SMS
        /// options, and a null clock means the system clock.
        /// </summary>
        public EnvioLoteService(ComunicacionesService comunicaciones, System.Func<ConfiguracionApp> config,
            System.Func<Sms.IProveedorSms>? sms = null, IReloj? reloj = null)
        {
            _com = comunicaciones ?? throw new System.ArgumentNullException(nameof(comunicaciones));
            _config = config ?? (() => new ConfiguracionApp());
            // The lambda reads _config when it runs, not at construction, so the provider always
            // reflects the SMS options current at that moment.
            _sms = sms ?? (() => Sms.SmsService.CrearProveedor(_config()?.sms, null));
            _reloj = reloj ?? new RelojSistema();
        }

        // ----- presentación (pura) -----

        /// <summary>Por qué se excluye a un destinatario, en el texto que ven en pantalla.</summary>
        public static string TextoMotivo(MotivoExclusion m)
        {
            // Ninguno and any value not listed get an empty label, which is what the summary would
            // show for them.
            switch (m)
            {
                case MotivoExclusion.Anonimizado:       return "Anonimizado (derecho de supresión)";
                case MotivoExclusion.DeBaja:            return "De baja";
                case MotivoExclusion.RechazaComerciales: return "No acepta comunicaciones comerciales";
                case MotivoExclusion.ComercialNoConsta: return "No consta que acepte comunicaciones comerciales";
                case MotivoExclusion.SoloFijo:          return "Solo tiene teléfono fijo (no recibe SMS)";
                case MotivoExclusion.SinMovil:          return "Sin móvil válido";
                case MotivoExclusion.SinEmail:          return "Sin email válido";
                case MotivoExclusion.SinDeuda:          return "No tiene deuda pendiente";
                case MotivoExclusion.SinBonos:          return "No tiene bonos por caducar ni agotados";
                case MotivoExclusion.MensajeVacio:      return "El mensaje queda vacío";
                case MotivoExclusion.YaEnviadoHoy:      return "Ya se le envió hoy este mismo mensaje";
                default: return "";
            }
        }

        /// <summary>Nombre del canal.</summary>
        public static string TextoCanal(CanalLote c) => c == CanalLote.Email ? "Email" : "SMS";

        // ----- parámetros -----

        /// <summary>El ritmo configurado, ya acotado a un valor admitido.</summary>
        public double RitmoConfigurado()
        {
            // A missing sms section or rate reads as 0, which AjustarRitmo turns into the default
            // rate.
            double v = _config()?.sms?.lote_por_segundo ?? 0;
            return AjustarRitmo(v);
        }

        /// <summary>
        /// Deja el ritmo en un valor aceptable: entre <see cref="RitmoMinimo"/> y
        /// <see cref="RitmoMaximo"/>, y el de siempre si el valor no vale (0, negativo o NaN).
        /// </summary>
        public static double AjustarRitmo(double porSegundo)
        {
            // NaN needs its own test: every comparison with NaN is false, and Math.Max/Min would
            // pass it through. Examples: NaN, 0 or -3 give 2.0; 0.05 gives 0.2; 25 gives 10; 3.5
            // stays 3.5.
            if (double.IsNaN(porSegundo) || porSegundo <= 0) return RitmoPorDefecto;
            return System.Math.Max(RitmoMinimo, System.Math.Min(RitmoMaximo, porSegundo));
        }

        /// <summary>Guarda el ritmo en la configuración. No guarda los parámetros del proveedor.</summary>
        public static void GuardarRitmo(double porSegundo)
        {
            // Reloads the whole configuration instead of using an instance factory, so this static
            // method needs no service. It creates the sms section if it is missing, changes only
            // the rate (already clamped), and saves everything back.
            ConfiguracionApp c = ConfigManager.Cargar();
            c.sms = c.sms ?? new OpcionesSms();
            c.sms.lote_por_segundo = AjustarRitmo(porSegundo);
            ConfigManager.Guardar(c);
        }

        /// <summary>
        /// El saldo de la cuenta de SMS, si el proveedor lo sabe. Si el canal no está
        /// configurado o el proveedor no informa del saldo, devuelve <see langword="null"/>
        /// en ambos valores; si la consulta falla, devuelve el mensaje de error.
        /// </summary>
        public async System.Threading.Tasks.Task<(SaldoSms? Saldo, string? Error)> ConsultarSaldoAsync(
            System.Threading.CancellationToken ct = default)
        {
            // Any configuration message means SMS is not usable; that gives (null, null), the same
            // as a provider with no balance, not an error text.
            if (ComprobarConfiguracion(CanalLote.Sms) != null)
                return (null, null);
            Sms.IProveedorSms p = _sms();
            // A missing provider and one that cannot report a balance are treated alike.
            if (p == null || !p.TieneSaldo)
                return (null, null);
            try
            {
                // Only business-rule and HTTP failures become error text; cancellation and any
                // other exception reach the caller.
                return (await p.SaldoAsync(ct).ConfigureAwait(false), null);
            }
            catch (ReglaNegocioException ex) { return (null, ex.Message); }
            catch (HttpRequestException ex) { return (null, ex.Message); }
        }

        /// <summary>
        /// Comprueba que el canal puede usarse. Devuelve el texto para el usuario o
        /// <see langword="null"/> si está todo bien.
        /// </summary>
        public string? ComprobarConfiguracion(CanalLote canal)
        {
            // Email uses the email service's own check. SMS checks the configured options, or an
            // empty OpcionesSms when the section is missing, so the check always gets an object.
            return canal == CanalLote.Email
                ? _com.Email.ComprobarConfiguracion()
                : Zalvolin.Services.Sms.SmsService.ComprobarConfiguracion(_config()?.sms ?? new OpcionesSms());
        }

        // ----- candidatos -----

        /// <summary>
        /// Busca los clientes que encajan con los criterios. El filtrado es solo de
        /// criterio: que un cliente cumpla no significa que se le vaya a mandar el mensaje
        /// (va al informe de exclusiones al calcular la vista previa).
        /// </summary>
        public List<CandidatoLote> Candidatos(CriteriosLote criterios)
        {
            // Null criteria mean the defaults. The reference day has its time stripped; it decides
            // which invoices are overdue and what state each pass is in.
            criterios = criterios ?? new CriteriosLote();
            DateTime hoy = (criterios.Referencia ?? DateTime.Today).Date;
            var lista = new List<CandidatoLote>();

            // "WHERE 1=1" lets each optional condition below be appended as a plain "AND ...".
            string sql = @"SELECT c.id, c.codigo, c.nombre, c.apellidos, c.telefono1, c.telefono2, c.email, c.activo,
                                  c.anonimizado_fecha, c.acepta_comunicaciones
                           FROM Clientes c WHERE 1=1";
            // Only the Activos filter restricts to active clients in SQL; the other filters also
            // load inactive ones, who are left out later by Excluir unless incluirBajas is set.
            if (criterios.Filtro == FiltroLote.Activos)
                sql += " AND c.activo = 1";
            if (criterios.Filtro == FiltroLote.Actividad)
            {
                // The activity filter cannot run without an activity, so this fails as a business
                // rule before any query.
                if (!criterios.ActividadId.HasValue)
                    throw new ReglaNegocioException("Elija la actividad.");
                // Only enrolments in state 'activa' count. EXISTS returns each client once even if
                // they hold several matching enrolments, which the per-client dictionaries later
                // rely on.
                sql += " AND EXISTS (SELECT 1 FROM Matriculas m WHERE m.cliente_id = c.id AND m.actividad_id = @a AND m.estado = 'activa')";
            }
            // Case-insensitive order by surname and then name, with id as the last key so clients
            // with equal names keep a stable order.
            sql += " ORDER BY c.apellidos COLLATE NOCASE, c.nombre COLLATE NOCASE, c.id";

            using (SQLiteConnection con = Db.Abrir())
            using (SQLiteCommand cmd = Sql.Cmd(con, sql))
            {
                // The parameter is bound whenever an id is present, whichever filter is chosen.
                if (criterios.ActividadId.HasValue) cmd.Parameters.AddWithValue("@a", criterios.ActividadId.Value);
                using SQLiteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Consent has three states: NULL stays null (not recorded), 0 is false,
                    // anything else is true. Excluir reports null and false under different
                    // reasons.
                    int? acepta = Sql.IntN(r, "acepta_comunicaciones");
                    // A NULL activo counts as active, and any non-empty anonimizado_fecha marks
                    // the client as anonymised.
                    lista.Add(new CandidatoLote
                    {
                        ClienteId      = Sql.Int(r, "id"),
                        Codigo         = Sql.Str(r, "codigo"),
                        Nombre         = Sql.Str(r, "nombre"),
                        Apellidos      = Sql.Str(r, "apellidos"),
                        Telefono1      = Sql.Str(r, "telefono1"),
                        Telefono2      = Sql.Str(r, "telefono2"),
                        Email          = Sql.Str(r, "email"),
                        Activo         = (Sql.IntN(r, "activo") ?? 1) != 0,
                        Anonimizado    = !string.IsNullOrEmpty(Sql.Str(r, "anonimizado_fecha")),
                        AceptaComercial = acepta is null ? (bool?)null : acepta.Value != 0
                    });
                }
            }

            // An explicit id list narrows the query result in memory. Ids the query did not return
            // are ignored, and an empty list leaves no candidates; a null list means no narrowing.
            if (criterios.ClienteIds != null)
            {
                // Duplicate ids in the list collapse in the set, so no client appears twice.
                var ids = new System.Collections.Generic.HashSet<int>(criterios.ClienteIds);
                lista = lista.Where(c => ids.Contains(c.ClienteId)).ToList();
            }

            // Debt and passes are loaded for every filter because any template may use {deuda} or
            // {bonos}; only Morosos with SoloVencidas limits the debt to overdue invoices.
            CargarDeuda(lista, soloVencidas: criterios.Filtro == FiltroLote.Morosos && criterios.SoloVencidas, hoy);
            CargarBonos(lista, hoy);

            // Los filtros que dependen de la deuda o de los bonos se aplican aquí; las bajas,
            // el destino y la plantilla se comprueban al calcular la vista previa.
            switch (criterios.Filtro)
            {
                // The minimum is never below 0.01, so a client with no debt never passes even when
                // ImporteMinimo is 0 or negative. Example: ImporteMinimo 0 becomes 0.01, so a debt
                // of 45.50 passes and 0 does not. The largest debts come first, then by surname.
                case FiltroLote.Morosos:
                    decimal minimo = System.Math.Max(0.01m, criterios.ImporteMinimo);
                    lista = lista.Where(c => c.Deuda >= minimo).OrderByDescending(c => c.Deuda)
                                 .ThenBy(c => c.Apellidos, System.StringComparer.CurrentCultureIgnoreCase).ToList();
                    break;
                // Pass alerts are trimmed to the kinds asked for, and clients with none left are
                // dropped. Example: with only BonosAgotados checked, a client whose only alert is
                // an expiring pass disappears.
                case FiltroLote.Bonos:
                    // At least one kind must be chosen, or every client would be filtered out.
                    if (!criterios.BonosPorCaducar && !criterios.BonosAgotados)
                        throw new ReglaNegocioException("Marque bonos por caducar, agotados o ambos.");
                    // The predicate removes an exhausted alert when exhausted passes are not
                    // wanted, and any other alert when expiring passes are not wanted.
                    foreach (CandidatoLote c in lista)
                        c.Bonos.RemoveAll(b => b.Agotado ? !criterios.BonosAgotados : !criterios.BonosPorCaducar);
                    lista = lista.Where(c => c.Bonos.Count > 0).ToList();
                    break;
            }

            // Activos, Actividad and any other filter return the list in the SQL order, narrowed
            // only by the id list.
            return lista;
        }

        /// <summary>Añade a cada cliente lo que debe, sumando sus facturas pendientes.</summary>
        private static void CargarDeuda(List<CandidatoLote> lista, bool soloVencidas, DateTime hoy)
        {
            // An empty list skips the database. ToDictionary needs unique client ids, which the
            // candidate query gives.
            if (lista.Count == 0) return;
            var porCliente = lista.ToDictionary(c => c.ClienteId);
            // Only issued invoices with a pending amount and a client are read. With soloVencidas
            // the due date must be before the reference day, or the issue date when there is no
            // due date. Issue-date order makes Facturas, and so {detalle_deuda}, list the oldest
            // invoice first.
            string sql = @"SELECT v.cliente_id, v.numero_completo, v.fecha_expedicion, v.pendiente_cent
                           FROM v_facturas_estado v
                           WHERE v.estado = 'emitida' AND v.pendiente_cent > 0 AND v.cliente_id IS NOT NULL"
                         + (soloVencidas ? " AND COALESCE(v.fecha_vencimiento, v.fecha_expedicion) < @ref" : "")
                         + " ORDER BY v.fecha_expedicion, v.id";
            using (SQLiteConnection con = Db.Abrir())
            using (SQLiteCommand cmd = Sql.Cmd(con, sql))
            {
                // The reference day is bound as yyyy-MM-dd text with the invariant culture, so it
                // compares as text against the stored dates. It is bound even when the overdue
                // condition is not in the SQL.
                cmd.Parameters.AddWithValue("@ref", hoy.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                using SQLiteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The query returns the invoices of every client; those whose client is not a
                    // candidate are skipped here.
                    if (!porCliente.TryGetValue(Sql.Int(r, "cliente_id"), out CandidatoLote? c)) continue;
                    DateTime? fecha = null;
                    // An issue date that cannot be parsed leaves the date empty instead of
                    // stopping the whole load; the email detail then omits its " del ..." part.
                    try { fecha = Sql.FechaN(r, "fecha_expedicion"); } catch (System.FormatException) { }
                    // Each invoice adds its pending amount to Deuda, so Deuda is always the sum of
                    // the invoices in Facturas.
                    decimal importe = Sql.DeCent(r, "pendiente_cent");
                    c.Facturas.Add((Sql.Str(r, "numero_completo"), fecha, importe));
                    c.Deuda += importe;
                }
            }
        }

        /// <summary>Añade los bonos por caducar o agotados de cada cliente.</summary>
        private static void CargarBonos(List<CandidatoLote> lista, DateTime hoy)
        {
            // Like CargarDeuda, nothing is read for an empty list, and the dictionary maps each
            // candidate by id.
            if (lista.Count == 0) return;
            var porCliente = lista.ToDictionary(c => c.ClienteId);
            (int diasAviso, int sesionesAviso) = BonosService.UmbralesAviso();
            // All passes are read through a BonosService built with null arguments, of which only
            // Bonos() is used here, and grouped by client.
            var origen = new BonosService(null!, null!).Bonos();
            foreach (var grupo in origen.GroupBy(b => b.ClienteId))
            {
                // Passes of clients who are not candidates are ignored.
                if (!porCliente.TryGetValue(grupo.Key, out CandidatoLote? c)) continue;
                // The configured day and session thresholds decide which passes are about to
                // expire or have few sessions left.
                BonosService.AvisosBonos avisos = BonosService.CalcularAvisos(grupo, hoy, diasAviso, sesionesAviso);
                // A pass that is both about to expire and low on sessions appears in both lists;
                // grouping by Id adds it only once.
                foreach (Bono b in avisos.PorCaducar.Concat(avisos.SaldoBajo).GroupBy(b => b.Id).Select(g => g.First()))
                    c.Bonos.Add(new AvisoBonoLote { Nombre = b.Nombre, Saldo = b.Saldo, FechaCaducidad = b.FechaCaducidad });

                // Informa de uno agotado solo si no le queda ninguno vigente: quien tiene uno
                // agotado y otro que caduca mañana no necesita que le avisen del primero.
                bool hayVigente = grupo.Any(b => b.EstadoA(hoy) == EstadoBono.Activo);
                // When no active pass is left, only the most recently bought exhausted pass is
                // reported, with the higher Id breaking a tie, so older exhausted passes add no
                // extra lines.
                if (!hayVigente)
                {
                    Bono? ultimo = grupo.Where(b => b.EstadoA(hoy) == EstadoBono.Agotado)
                                        .OrderByDescending(b => b.FechaCompra).ThenByDescending(b => b.Id).FirstOrDefault();
                    if (ultimo != null)
                        c.Bonos.Add(new AvisoBonoLote { Nombre = ultimo.Nombre, Agotado = true, FechaCaducidad = ultimo.FechaCaducidad });
                }
            }
        }

        // ----- plantillas -----

        /// <summary>
        /// Sustituye los marcadores del texto por los valores que correspondan. Los marcadores
        /// que no se reconocen se dejan tal cual: es mejor un mensaje con un <c>{algo}</c> a
        /// la vista, que uno donde ha desaparecido sin más.
        /// </summary>
        public static string SustituirMarcadores(string? texto, System.Collections.Generic.IReadOnlyDictionary<string, string> valores)
        {
            // Null gives "" and an empty text is returned as is. The name is lowercased, so
            // {Socio} and {SOCIO} both use the "socio" key. A null value becomes "", and a null
            // dictionary or unknown name keeps the placeholder: "Hola {Socio} {xyz}" with socio =
            // Ana gives "Hola Ana {xyz}".
            if (string.IsNullOrEmpty(texto)) return texto ?? "";
            return MarcadorRegex.Replace(texto, m =>
            {
                string clave = m.Groups[1].Value.ToLowerInvariant();
                return valores != null && valores.TryGetValue(clave, out string? v) ? v ?? "" : m.Value;
            });
        }

        /// <summary>Los marcadores <c>{algo}</c> que aparecen en los textos y no se reconocen.</summary>
        public static List<string> BuscarMarcadoresDesconocidos(params string?[] textos)
        {
            // Known names are the entries of Marcadores without braces. Found names are
            // lowercased, as SustituirMarcadores does, so "{Foo} y {foo}" gives the single result
            // "{foo}". Null or empty texts are skipped, and results keep the order of first
            // appearance.
            var conocidos = new System.Collections.Generic.HashSet<string>(Marcadores.Select(x => x.Marcador.Trim('{', '}')));
            return textos.Where(t => !string.IsNullOrEmpty(t))
                .SelectMany(t => MarcadorRegex.Matches(t!).Cast<Match>())
                .Select(m => m.Groups[1].Value.ToLowerInvariant())
                .Where(n => !conocidos.Contains(n))
                .Distinct()
                .Select(n => "{" + n + "}")
                .ToList();
        }

        // ----- valores del cliente -----

        private string NombreCentro()
        {
            // The trade name comes first, then the fiscal name, and the literal "el centro" when
            // both are blank or the centre data is missing.
            DatosCentro? d = _config()?.datosCentro;
            string? nombre = !string.IsNullOrWhiteSpace(d?.nombre_comercial) ? d!.nombre_comercial : d?.nombre_fiscal;
            return !string.IsNullOrWhiteSpace(nombre) ? nombre!.Trim() : "el centro";
        }

        private string Moneda()
        {
            // The configured currency symbol, trimmed, or the euro sign when none is set.
            string? m = _config()?.config?.moneda;
            return !string.IsNullOrWhiteSpace(m) ? m!.Trim() : "€";
        }

        /// <summary>
        /// Los valores que se sustituyen al personalizar el mensaje. El nombre de pila es el
        /// nombre del cliente; si no lo tiene, el nombre completo.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> ValoresMarcadores(CandidatoLote c, CanalLote canal, DateTime? hoy = null)
        {
            // socio is the trimmed first name, or NombreCompleto when the first name is blank.
            DatosCentro? d = _config()?.datosCentro;
            string moneda = Moneda();
            bool sms = canal == CanalLote.Sms;
            string socio = !string.IsNullOrWhiteSpace(c.Nombre) ? c.Nombre.Trim() : c.NombreCompleto;
            // SMS gets a short form, "factura F-12" for one invoice or "3 facturas" otherwise
            // (including "0 facturas"). Email gets one line per invoice with its date, when known,
            // and its amount.
            string detalle = sms
                ? (c.Facturas.Count == 1 ? "factura " + c.Facturas[0].Numero : c.Facturas.Count + " facturas")
                : string.Join("\n", c.Facturas.Select(f => "  · " + f.Numero + (f.Fecha.HasValue ? " del " + f.Fecha.Value.ToString("dd/MM/yyyy", Es) : "") + ": " + OpcionesService.Formatear(f.Importe, moneda)));
            // SMS joins the pass alerts on one line with "; "; email puts each on its own bullet
            // line ending in a full stop.
            string bonos = sms
                ? string.Join("; ", c.Bonos.Select(b => b.Texto(false)))
                : string.Join("\n", c.Bonos.Select(b => "  · " + b.Texto(true) + "."));
            // Keys are lowercase and have no braces, which is the form SustituirMarcadores looks
            // up. When no day is given, the date is today.
            return new System.Collections.Generic.Dictionary<string, string>
            {
                ["socio"] = socio,
                ["nombre_completo"] = (c.Nombre + " " + c.Apellidos).Trim(),
                ["apellidos"] = c.Apellidos?.Trim() ?? "",
                ["codigo"] = c.Codigo?.Trim() ?? "",
                ["deuda"] = OpcionesService.Formatear(c.Deuda, moneda),
                ["facturas"] = c.Facturas.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["detalle_deuda"] = detalle,
                ["bonos"] = bonos,
                ["centro"] = NombreCentro(),
                ["telefono_centro"] = d?.telefono?.Trim() ?? "",
                ["email_centro"] = d?.email?.Trim() ?? "",
                ["fecha"] = (hoy ?? DateTime.Today).ToString("dd/MM/yyyy", Es)
            };
        }

        /// <summary>
        /// El texto de partida de cada tipo de mensaje. Son ejemplos sin sustituir, pensados
        /// para que el responsable del centro los repase y los cambie.
        /// </summary>
        public static PlantillaLote PlantillaPredefinida(PlantillaMensaje tipo, CanalLote canal)
        {
            // Each message type has an SMS and an email version; the SMS ones are single short
            // paragraphs.
            bool sms = canal == CanalLote.Sms;
            switch (tipo)
            {
                case PlantillaMensaje.RecordatorioDeuda:
                    return new PlantillaLote
                    {
                        Tipo = tipo,
                        Asunto = "Recordatorio de pago pendiente ({deuda})",
                        Texto = sms
                            ? "Hola {socio}: le recordamos que tiene pendiente de pago {deuda} ({detalle_deuda}). Puede abonarlo en recepción o por transferencia. Si ya lo ha pagado, no tenga en cuenta este mensaje. {centro}"
                            : "Hola {socio}:\n\nLe recordamos que tiene pendiente de pago un importe de {deuda}, correspondiente a:\n{detalle_deuda}\n\nPuede abonarlo en recepción o por transferencia. Si ya lo ha pagado, por favor, no tenga en cuenta este mensaje.\n\nUn saludo,\n{centro}"
                    };
                case PlantillaMensaje.Bienvenida:
                    return new PlantillaLote
                    {
                        Tipo = tipo,
                        Asunto = "Bienvenido/a a {centro}",
                        Texto = sms
                            ? "Hola {socio}: le damos la bienvenida a {centro}. Estamos a su disposición para cualquier duda."
                            : "Hola {socio}:\n\nLe damos la bienvenida a {centro}. Nos alegra mucho contar con usted.\n\nPara cualquier duda o cambio, estamos a su disposición.\n\nUn saludo,\n{centro}"
                    };
                case PlantillaMensaje.BonoPorCaducar:
                    return new PlantillaLote
                    {
                        Tipo = tipo,
                        Asunto = "Su bono está a punto de terminar",
                        Texto = sms
                            ? "Hola {socio}: {bonos}. Si quiere renovarlo, pregúntenos en recepción. {centro}"
                            : "Hola {socio}:\n\nLe escribimos para recordarle el estado de su bono:\n{bonos}\n\nAproveche sus sesiones antes de que caduquen. Si quiere renovarlo, pregúntenos en recepción.\n\nUn saludo,\n{centro}"
                    };
                // Libre and any other value get a free template marked as commercial, so only
                // clients who accepted commercial messages receive it. Its subject is empty, so an
                // email preview requires the user to write one.
                default:
                    return new PlantillaLote
                    {
                        Tipo = PlantillaMensaje.Libre,
                        Asunto = "",
                        Comercial = true,
                        Texto = sms ? "Hola {socio}: " : "Hola {socio}:\n\n\n\nUn saludo,\n{centro}"
                    };
            }
        }

        // ----- destino -----

        /// <summary>
        /// La dirección o el número al que se le manda a un cliente. Devuelve también por qué
        /// no lo tiene, para que la exclusión diga lo de verdad y no «sin email o sin móvil»
        /// cuando el problema es que solo tiene fijo o que la dirección no es válida.
        /// </summary>
        public static (string? Destino, MotivoExclusion Motivo) Destino(CandidatoLote c, CanalLote canal)
        {
            // The destination decides both the address used and the exclusion reason, and Excluir
            // uses its result as it stands.
            if (canal == CanalLote.Email)
            {
                // Sin una dirección válida se queda fuera.
                string? e = c.Email?.Trim();
                // The trimmed address must pass ConfigSmtp.EsEmail; otherwise the reason is
                // SinEmail, whether the field was blank or malformed.
                return !string.IsNullOrEmpty(e) && ConfigSmtp.EsEmail(e) ? (e, MotivoExclusion.Ninguno) : ((string?)null, MotivoExclusion.SinEmail);
            }
            // Both phone fields are parsed, each of which may hold several numbers, and only valid
            // numbers are kept, those of Telefono1 first. A mobile number is preferred, then an
            // international one, and the normalised form is returned. Valid numbers of neither
            // kind give SoloFijo, and no valid number gives SinMovil.
            var aptos = new[] { c.Telefono1, c.Telefono2 }.SelectMany(t => Telefonos.AnalizarTodos(t, "34")).Where(t => t.Valido).ToList();
            TelefonoAnalizado? movil = aptos.FirstOrDefault(t => t.Tipo == TipoTelefono.Movil)
                                    ?? aptos.FirstOrDefault(t => t.Tipo == TipoTelefono.Internacional);
            return movil != null ? (movil.Normalizado, MotivoExclusion.Ninguno)
                 : ((string?)null, aptos.Count > 0 ? MotivoExclusion.SoloFijo : MotivoExclusion.SinMovil);
        }

        // ----- vista previa -----

        /// <summary>
        /// Calcula la vista previa: qué se enviará, a quién y por qué se descartará lo demás.
        /// No envía nada; solo lee la base de datos para mirar si se le envió ya ese mensaje hoy.
        /// </summary>
        public VistaPreviaLote VistaPrevia(System.Collections.Generic.IEnumerable<CandidatoLote> candidatos,
            CanalLote canal, PlantillaLote plantilla, bool incluirBajas = false, DateTime? hoy = null,
            System.Collections.Generic.ISet<(int ClienteId, string Texto)>? yaEnviados = null)
        {
            // The template and its text are required, and email also needs a subject; these fail
            // before any work is done.
            if (plantilla == null) throw new System.ArgumentNullException(nameof(plantilla));
            if (string.IsNullOrWhiteSpace(plantilla.Texto))
                throw new ReglaNegocioException("Escriba el texto del mensaje.");
            if (canal == CanalLote.Email && string.IsNullOrWhiteSpace(plantilla.Asunto))
                throw new ReglaNegocioException("Escriba el asunto del email.");

            DateTime hoyD = (hoy ?? DateTime.Today).Date;
            // A configuration problem is stored as a warning and does not stop the preview, so the
            // user still sees who would receive the message. For SMS with a valid configuration,
            // the provider's simulated flag is also noted.
            var v = new VistaPreviaLote { Canal = canal, Plantilla = plantilla, AvisoConfiguracion = ComprobarConfiguracion(canal) };
            // Con un proveedor simulado no se entrega nada: la vista previa lo avisa.
            if (canal == CanalLote.Sms && v.AvisoConfiguracion == null)
                v.Simulado = _sms()?.Simulado ?? false;
            // Unknown placeholders from both subject and text go to the summary, which warns that
            // they will be sent as written.
            v.MarcadoresDesconocidos.AddRange(BuscarMarcadoresDesconocidos(plantilla.Asunto, plantilla.Texto));
            // A caller may pass the set of texts already sent. Otherwise it is read from the log:
            // with a real provider only real sends block a repeat, and with a simulated one
            // earlier simulated sends do too.
            yaEnviados = yaEnviados ?? EnviadosHoy(canal, hoyD, v.Simulado);

            // A null candidate list gives an empty preview.
            foreach (CandidatoLote c in candidatos ?? System.Linq.Enumerable.Empty<CandidatoLote>())
            {
                // Excluir sets the destination only when it returns Ninguno, so excluded clients
                // keep a null destination.
                var d = new DestinatarioLote { Candidato = c, Motivo = Excluir(c, canal, plantilla, out string? destino, incluirBajas) };
                d.Destino = destino;
                if (d.Valido)
                {
                    // Only clients still valid after Excluir get personalised text. An SMS keeps a
                    // subject only if the template has one; it is used as the subject in the log.
                    IReadOnlyDictionary<string, string> marcadores = ValoresMarcadores(c, canal, hoyD);
                    // Los espacios que sobran al principio o al final tras sustituir no se mandan.
                    d.Asunto = canal == CanalLote.Email
                        ? SustituirMarcadores(plantilla.Asunto, marcadores).Trim()
                        : string.IsNullOrWhiteSpace(plantilla.Asunto) ? null : SustituirMarcadores(plantilla.Asunto, marcadores).Trim();
                    // The same Normalizar and Trim are applied to logged messages in EnviadosHoy,
                    // so the duplicate check compares texts in the same form. GSM-7 adaptation
                    // runs before the segment count, so the count matches the text that will be
                    // sent.
                    string texto = ContadorSms.Normalizar(SustituirMarcadores(plantilla.Texto, marcadores)).Trim();
                    if (canal == CanalLote.Sms && plantilla.AdaptarGsm7)
                        texto = ContadorSms.AdaptarAGsm7(texto);
                    d.Texto = texto;
                    if (canal == CanalLote.Sms) d.Segmentos = ContadorSms.Contar(texto).Segmentos;
                    // A text that ends up empty is excluded, for example a Libre template of only
                    // "{bonos}" for a client without alerts. The same client and exact text
                    // already sent today is excluded as a repeat.
                    if (texto.Length == 0) d.Motivo = MotivoExclusion.MensajeVacio;
                    else if (yaEnviados.Contains((c.ClienteId, texto))) d.Motivo = MotivoExclusion.YaEnviadoHoy;
                }
                (d.Valido ? v.Validos : v.Excluidos).Add(d);
            }
            // Every candidate ends up in exactly one of the two lists.
            return v;
        }

        /// <summary>
        /// Comprueba un cliente contra el canal y la plantilla elegidos: si se le puede escribir,
        /// por esa vía y con ese tipo de mensaje, o qué lo deja fuera. Es la misma lógica que
        /// aplica la vista previa.
        /// </summary>
        public static MotivoExclusion Excluir(CandidatoLote c, CanalLote canal, PlantillaLote plantilla, out string? destino, bool incluirBajas = false)
        {
            // The order of the checks decides which single reason is shown: anonymised, then
            // inactive, then consent, then destination, then the template-specific checks.
            // Example: an inactive client with no email is reported as DeBaja, not SinEmail.
            destino = null;
            if (c.Anonimizado) return MotivoExclusion.Anonimizado;
            if (!c.Activo && !incluirBajas) return MotivoExclusion.DeBaja;
            // Consent is checked only for commercial templates; debt reminders and pass alerts go
            // out regardless of it.
            if (plantilla.Comercial)
            {
                // Un mensaje comercial solo le llega a quien ha aceptado recibirlos. Si no
                // consta (dato en blanco), no se asume que acepta.
                if (c.AceptaComercial != true)
                    return c.AceptaComercial == false ? MotivoExclusion.RechazaComerciales : MotivoExclusion.ComercialNoConsta;
            }
            (string? dst, MotivoExclusion mot) = Destino(c, canal);
            if (mot != MotivoExclusion.Ninguno) return mot;
            // Debt and passes matter only to their own template types; a welcome or free message
            // needs only a destination.
            if (plantilla.Tipo == PlantillaMensaje.RecordatorioDeuda && c.Deuda <= 0) return MotivoExclusion.SinDeuda;
            if (plantilla.Tipo == PlantillaMensaje.BonoPorCaducar && c.Bonos.Count == 0) return MotivoExclusion.SinBonos;
            // The destination is assigned only on success, so the out value is null for every
            // exclusion.
            destino = dst;
            return MotivoExclusion.Ninguno;
        }

        /// <summary>
        /// Los mensajes ya enviados hoy a los clientes del canal. Si ya se le envió ese mismo
        /// mensaje (cliente y texto iguales), el cliente salta para no doblarle el aviso.
        /// </summary>
        private static System.Collections.Generic.HashSet<(int ClienteId, string Texto)> EnviadosHoy(CanalLote canal, DateTime hoy, bool simulado)
        {
            // Only logged sends count, plus simulated ones when the provider is simulated; failed
            // attempts never block a new try.
            var set = new System.Collections.Generic.HashSet<(int, string)>();
            // The status list is built from fixed literals chosen by the flag, not from input.
            string estados = simulado ? "'enviado','simulado'" : "'enviado'";
            using (SQLiteConnection con = Db.Abrir())
            using (SQLiteCommand cmd = Sql.Cmd(con,
                "SELECT cliente_id, mensaje FROM Comunicaciones WHERE canal = @c AND fecha_hora >= @d AND resultado IN (" + estados + ")"))
            {
                // The day parameter is the start of the day as yyyy-MM-dd text, so every log entry
                // from that day on is included.
                cmd.Parameters.AddWithValue("@c", canal == CanalLote.Sms ? "sms" : "email");
                cmd.Parameters.AddWithValue("@d", hoy.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                using SQLiteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                    set.Add((Sql.Int(r, "cliente_id"), ContadorSms.Normalizar(Sql.Str(r, "mensaje")).Trim()));
            }
            return set;
        }

        /// <summary>Resumen de la vista previa en texto llano, para mostrarlo en la pantalla.</summary>
        public static string Resumen(VistaPreviaLote v, SaldoSms? saldo = null, string? errorSaldo = null)
        {
            // The first line gives the valid count, the SMS total for SMS and the excluded count,
            // followed by one line per exclusion reason.
            var sb = new System.Text.StringBuilder();
            sb.Append($"{v.Validos.Count} destinatario(s) recibirán el {TextoCanal(v.Canal)}");
            if (v.Canal == CanalLote.Sms) sb.Append($" · {v.TotalSegmentos} SMS en total");
            sb.Append($" · {v.Excluidos.Count} excluido(s).");
            foreach ((MotivoExclusion m, int cuantos) in v.ExcluidosPorMotivo)
                sb.Append($"\n   – {TextoMotivo(m)}: {cuantos}");
            if (v.Canal == CanalLote.Sms)
            {
                // The balance warning compares total segments with the balance value: 120 segments
                // against a balance of 100 gives the "puede no bastar" note.
                if (saldo != null)
                {
                    sb.Append($"\nSaldo del proveedor: {saldo}.");
                    if (v.TotalSegmentos > saldo.Valor) sb.Append(" Puede no bastar para este envío.");
                }
                else if (!string.IsNullOrEmpty(errorSaldo)) sb.Append("\nNo se pudo consultar el saldo: " + errorSaldo);
                if (v.Simulado) sb.Append("\nProveedor simulado o en modo de prueba: no se entregará ningún SMS.");
            }
            // The consent note, unknown placeholders and configuration warning are added for both
            // channels.
            if (v.Plantilla?.Comercial == true) sb.Append("\nComunicación comercial: solo la reciben quienes la han aceptado.");
            if (v.MarcadoresDesconocidos.Count > 0)
                sb.Append("\nMarcadores no reconocidos (se enviarán tal cual): " + string.Join(", ", v.MarcadoresDesconocidos));
            if (v.AvisoConfiguracion != null) sb.Append("\n" + v.AvisoConfiguracion);
            return sb.ToString();
        }

        // ----- envío -----

        /// <summary>Texto con el que se muestra el estado en la columna de la pantalla.</summary>
        public static string TextoEstado(EstadoElementoLote e)
        {
            // Pendiente and any value not listed show as "Pendiente".
            switch (e)
            {
                case EstadoElementoLote.Enviado:  return "Enviado";
                case EstadoElementoLote.Simulado: return "Simulado (no enviado)";
                case EstadoElementoLote.Error:    return "Fallido";
                case EstadoElementoLote.Omitido:  return "Omitido";
                default:                          return "Pendiente";
            }
        }

        /// <summary>
        /// Crea un lote a partir de una vista previa. Incluye también las exclusiones: el
        /// informe final muestra a todo el mundo y no solo a quien se le envió.
        /// </summary>
        public static LoteEnvio CrearLote(VistaPreviaLote vista)
        {
            // Valid recipients become Pendiente items with their text, subject and segments.
            // Excluded ones become Omitido items with only their reason, so EnviarAsync, which
            // sends only Pendiente items, never sends them. Valid items always have a destination
            // because Excluir sets one whenever it returns Ninguno.
            if (vista == null) throw new System.ArgumentNullException(nameof(vista));
            var lote = new LoteEnvio { Canal = vista.Canal, Plantilla = vista.Plantilla };
            foreach (DestinatarioLote d in vista.Validos)
                lote.Elementos.Add(new ElementoLote
                {
                    ClienteId = d.Candidato.ClienteId,
                    Cliente = d.Candidato.NombreCompleto,
                    Destino = d.Destino!,
                    Asunto = d.Asunto,
                    Texto = d.Texto,
                    Segmentos = d.Segmentos,
                    Estado = EstadoElementoLote.Pendiente
                });
            foreach (DestinatarioLote d in vista.Excluidos)
                lote.Elementos.Add(new ElementoLote
                {
                    ClienteId = d.Candidato.ClienteId,
                    Cliente = d.Candidato.NombreCompleto,
                    Destino = d.Destino,
                    Estado = EstadoElementoLote.Omitido,
                    Motivo = d.MotivoMostrar
                });
            return lote;
        }

        /// <summary>
        /// Envía los mensajes pendientes respetando el ritmo. Cada envío se registra: en el
        /// resultado simulado también, porque no es lo mismo «el proveedor aceptó el mensaje»
        /// que «el proveedor fingió aceptarlo».
        ///
        /// <para>Antes de empezar exige el permiso de la licencia y que el canal esté
        /// configurado.</para>
        /// </summary>
        public async System.Threading.Tasks.Task<ResumenEnvioLote> EnviarAsync(LoteEnvio lote,
            System.IProgress<ProgresoLote>? progreso = null, System.Threading.CancellationToken ct = default,
            bool reintentarFallidos = false, double? porSegundo = null)
        {
            // All the checks run before any message goes out: the lote, the send permission, the
            // write licence and then the channel configuration.
            if (lote == null) throw new System.ArgumentNullException(nameof(lote));
            // Son envíos reales a clientes: se frenan con la licencia en modo consulta o caducada.
            ComunicacionesService.ExigirPermisoEnvio("comunicaciones.lote");
            Zalvolin.Licencias.LicenciaService.ExigirEscritura("enviar comunicaciones");

            // Sin el canal configurado no se envía nada.
            string? problema = ComprobarConfiguracion(lote.Canal);
            if (problema != null)
                throw new ReglaNegocioException(problema);

            Sms.IProveedorSms? proveedor = null;
            string? remitente = null;
            if (lote.Canal == CanalLote.Sms)
            {
                // A missing provider becomes a business error whose text comes from checking an
                // empty SMS configuration.
                proveedor = _sms() ?? throw new ReglaNegocioException(Zalvolin.Services.Sms.SmsService.ComprobarConfiguracion(new OpcionesSms())!);
                // The sender name is trimmed and may be null.
                remitente = _config()?.sms?.remitente?.Trim();
            }

            // A retry puts failed items back to Pendiente and clears their reason; Omitido and
            // already sent items are not touched.
            if (reintentarFallidos)
                foreach (ElementoLote e in lote.Elementos.Where(e => e.Estado == EstadoElementoLote.Error))
                {
                    e.Estado = EstadoElementoLote.Pendiente;
                    e.Motivo = null;
                }

            // The queue is a snapshot of the items pending at this point.
            List<ElementoLote> cola = lote.Elementos.Where(e => e.Estado == EstadoElementoLote.Pendiente).ToList();
            // An explicit rate goes to the limiter without AjustarRitmo; only the configured rate
            // is clamped.
            var limitador = new LimitadorRitmo(porSegundo ?? RitmoConfigurado(), _reloj);
            var resumen = new ResumenEnvioLote();
            int hechos = 0, seguidos = 0;
            // A first report with zero done lets the screen show the total before the first wait.
            progreso?.Report(new ProgresoLote { Hechos = 0, Total = cola.Count });

            foreach (ElementoLote e in cola)
            {
                // Cancellation is checked before each item and during the wait, never in the
                // middle of a send, so an item already started is always completed and recorded.
                if (ct.IsCancellationRequested) { resumen.Cancelado = true; break; }
                try { await limitador.EsperarTurnoAsync(ct).ConfigureAwait(false); }
                catch (System.OperationCanceledException) { resumen.Cancelado = true; break; }

                await EnviarUnoAsync(lote, e, proveedor, remitente).ConfigureAwait(false);
                hechos++;

                // Any sent or simulated item resets the count of consecutive failures.
                if (e.Estado == EstadoElementoLote.Error) { seguidos++; resumen.UltimoError = e.Motivo; }
                else seguidos = 0;

                progreso?.Report(new ProgresoLote { Hechos = hechos, Total = cola.Count, Ultimo = e });
                // The run stops only if items are still pending. Example: 8 items, the first 5
                // fail, so the run stops and 3 stay Pendiente; if the fifth failure is the last
                // item, the run simply ends without DetenidoPorFallos.
                if (seguidos >= MaxFallosSeguidos && cola.Any(x => x.Estado == EstadoElementoLote.Pendiente))
                {
                    resumen.DetenidoPorFallos = true;
                    break;
                }
            }

            // The counts cover the whole lote, including Omitido items and results from earlier
            // runs, not just this run.
            resumen.Enviados = lote.Enviados;
            resumen.Simulados = lote.Simulados;
            resumen.Fallidos = lote.Fallidos;
            resumen.Omitidos = lote.Omitidos;
            resumen.Pendientes = lote.Pendientes;
            // Cancellation is reported only while something is actually left unsent.
            if (resumen.Pendientes == 0) resumen.Cancelado = false;
            return resumen;
        }

        /// <summary>Manda un único elemento y lo deja registrado.</summary>
        private async System.Threading.Tasks.Task EnviarUnoAsync(LoteEnvio lote, ElementoLote e, Sms.IProveedorSms? proveedor, string? remitente)
        {
            // The log entry is built before sending, with the current local time, the template
            // code and the commercial flag.
            var com = new Comunicacion
            {
                ClienteId = e.ClienteId,
                FechaHora = DateTime.Now,
                Destino = e.Destino,
                Mensaje = e.Texto,
                Plantilla = ComunicacionesService.CodigoPlantilla(lote.Plantilla?.Tipo ?? PlantillaMensaje.Libre),
                Comercial = lote.Plantilla?.Comercial ?? false
            };
            // Only a business-rule exception that is not an SMS or email send failure clears this
            // flag.
            bool registrar = true;
            try
            {
                if (lote.Canal == CanalLote.Sms)
                {
                    com.Canal = "sms";
                    // An SMS without a subject is logged under a fixed label.
                    com.Asunto = string.IsNullOrWhiteSpace(e.Asunto) ? "SMS (envío en lote)" : e.Asunto;
                    com.Proveedor = proveedor!.Codigo;
                    com.Segmentos = e.Segmentos;
                    // An empty token makes a started send finish even if the batch is cancelled.
                    ResultadoEnvioSms r = await proveedor!.EnviarAsync(new MensajeSms { Destino = e.Destino, Texto = e.Texto, Remitente = remitente }, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    com.Resultado = r.Simulado ? "simulado" : "enviado";
                    com.Referencia = r.Referencia;
                    com.Coste = r.Coste;
                    // A segment count reported by the provider replaces the estimate from the
                    // preview, both in the log and in the item.
                    if (r.Segmentos > 0) com.Segmentos = e.Segmentos = r.Segmentos;
                }
                else
                {
                    com.Canal = "email";
                    com.Asunto = e.Asunto;
                    // The email goes out synchronously; any exception it throws lands in one of
                    // the catches below.
                    _com.Email.Enviar(e.Destino, e.Asunto!, e.Texto);
                    com.Resultado = "enviado";
                }
                // The item's state follows the logged result, so a simulated SMS shows as
                // Simulado, not Enviado.
                e.Estado = com.Resultado == "simulado" ? EstadoElementoLote.Simulado : EstadoElementoLote.Enviado;
                e.Referencia = com.Referencia;
                e.Motivo = null;
            }
            catch (ReglaNegocioException ex) when (ex is not Zalvolin.Services.Sms.EnvioSmsException && ex is not EnvioCorreoException)
            {
                // Una regla de negocio que no es un fallo del envío: no se registra.
                e.Estado = EstadoElementoLote.Error;
                // The item is marked failed with the message so a retry picks it up, but nothing
                // is written to the log.
                e.Motivo = ex.Message;
                registrar = false;
            }
            catch (System.Exception ex)
            {
                // Fallo del envío: se registra como error.
                com.Resultado = "error";
                // SMS and email send exceptions also land here, so every delivery failure is
                // logged with result "error".
                com.Error = ex.Message;
                e.Estado = EstadoElementoLote.Error;
                e.Motivo = ex.Message;
            }

            // The time is set whatever the outcome.
            e.FechaHora = com.FechaHora;
            if (registrar)
            {
                // A logging failure is only written to the log file: the item keeps its send
                // outcome, and ComunicacionId stays unset.
                try { e.ComunicacionId = _com.Registrar(com); }
                catch (System.Exception ex) { Logger.Escribir("Envío en lote: no se pudo registrar la comunicación: " + ex.Message); }
            }
        }

        // ----- informes -----

        /// <summary>Informe del resultado de un envío en lote, con las exclusiones incluidas.</summary>
        public static Informe InformeResultado(LoteEnvio lote, DateTime? fecha = null)
        {
            // The header shows the date and time and the sent, failed and omitted counts; pending
            // appears only when above zero, and simulated sends get a note further down.
            var inf = new Informe
            {
                Titulo = "Envío en lote por " + TextoCanal(lote.Canal),
                Filtros = (fecha ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm") +
                          $" · Enviados: {lote.Enviados} · Fallidos: {lote.Fallidos} · Omitidos: {lote.Omitidos}" +
                          (lote.Pendientes > 0 ? $" · Pendientes: {lote.Pendientes}" : "")
            };
            // These six columns match the six values of each row below, in the same order.
            inf.Columnas.AddRange(new[] {
                new InformeColumna("Cliente", false, 2.6f), new InformeColumna("Destino", false, 1.8f),
                new InformeColumna("Estado", false, 1.2f), new InformeColumna("Motivo", false, 3.0f),
                new InformeColumna("SMS", true, 0.5f), new InformeColumna("Referencia", false, 1.2f),
            });
            // Rows go by state rank (failures first, then pending, then sent or simulated, then
            // the rest) and within each rank by client name, ignoring case. The segment column is
            // filled only for SMS items with a count above zero.
            foreach (ElementoLote e in lote.Elementos.OrderBy(e => Orden(e.Estado)).ThenBy(e => e.Cliente, System.StringComparer.CurrentCultureIgnoreCase))
                inf.Filas.Add(new object?[] {
                    e.Cliente, e.Destino, e.EstadoMostrar, e.Motivo,
                    lote.Canal == CanalLote.Sms && e.Segmentos > 0 ? (object)e.Segmentos : null,
                    e.Referencia
                });
            // The total segments sent is noted only for SMS batches.
            if (lote.Canal == CanalLote.Sms)
                inf.Notas.Add($"SMS enviados: {lote.SegmentosEnviados}.");
            if (lote.Simulados > 0)
                inf.Notas.Add("Los simulados no se han entregado (proveedor simulado o modo de prueba).");
            return inf;
        }

        /// <summary>
        /// Omitido and any other unlisted state rank last (3), so skipped clients close the report.
        /// </summary>
        private static int Orden(EstadoElementoLote e)
        {
            switch (e)
            {
                case EstadoElementoLote.Error:     return 0;
                case EstadoElementoLote.Pendiente: return 1;
                case EstadoElementoLote.Enviado:
                case EstadoElementoLote.Simulado:  return 2;
                default:                           return 3;
            }
        }
    }
}
