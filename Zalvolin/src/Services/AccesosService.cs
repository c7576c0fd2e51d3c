/*
 * Decides whether a client may enter or leave and writes each outcome, allowed or denied, as an
 * access record through AccesosRepository. A reader's read or a manual call first has to identify
 * exactly one client. ProcesarInterno then picks the direction from the day's last movement and
 * drops repeated reads. For entries, Validar runs its checks in a fixed order: inactive, one entry
 * a day, enrolment, schedule and debt. Anotar inserts the record, sets RegistroId and raises the
 * static Cambiado event, after which a known card can be linked to that record. The same class
 * also builds, describes and filters the member cards shown on screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services
{
    public class AccesosService
    {
        private readonly AccesosRepository _repo;
        /// <summary>
        /// Called again at every validation and card load, so a change to the stored options
        /// applies without rebuilding the service.
        /// </summary>
        private readonly Func<OpcionesAcceso> _opciones;
        /// <summary>
        /// Read twice in different roles: to offer forcing on a denied entry, and as a hard gate in
        /// Forzar.
        /// </summary>
        private readonly Func<bool> _puedeForzar;
        /// <summary>
        /// Only used to write who authorised a forced entry; a null user name is written as "?".
        /// </summary>
        private readonly Func<string> _usuario;

        // Tarjetas de acceso, para reconocer las dadas de baja y asociarlas al acceso anotado.
        private readonly TarjetasAccesoRepository _tarjetas = new TarjetasAccesoRepository();

        // Horarios de las actividades (validación de horario) y bonos (fichas de socios).
        private readonly HorariosRepository _horarios = new HorariosRepository();
        private readonly BonosRepository _bonos = new BonosRepository();

        // Lectores a los que sigue este servicio (uno por puerto) y el manejador que
        // le engancha a cada uno, para poder enchufarlos y desenchufarlos después.
        private readonly Dictionary<IDispositivoAcceso, Action<string>> _conectados =
            new Dictionary<IDispositivoAcceso, Action<string>>();

        /// <summary>Se dispara cada vez que se anota un acceso (permitido o denegado),
        /// para que las pantallas puedan refrescarse sin esperar.</summary>
        public static event Action Cambiado;

        /// <summary>
        /// Every argument is optional, and each null one falls back to its default: a new
        /// repository, OpcionesAcceso.Cargar, the asistencia.forzar permission check or the session
        /// user name.
        /// </summary>
        public AccesosService(
            AccesosRepository repo = null,
            Func<OpcionesAcceso> opciones = null,
            Func<bool> puedeForzar = null,
            Func<string> usuario = null)
        {
            _repo = repo ?? new AccesosRepository();
            _opciones = opciones ?? OpcionesAcceso.Cargar;
            _puedeForzar = puedeForzar ?? (() => PermisosService.Puede("asistencia.forzar"));
            _usuario = usuario ?? (() => Session.Username);
        }

        /// <summary>El repositorio en sí, para las consultas que no pasan por la validación.</summary>
        public AccesosRepository Repositorio => _repo;

        /// <summary>Si el usuario actual puede forzar accesos.</summary>
        public bool PuedeForzarAccesos => _puedeForzar();

        #region Listados (lectura)

        /// <summary>Entradas y salidas entre dos fechas (ambas incluidas).</summary>
        public List<RegistroAcceso> Listar(
            DateTime desde, DateTime hasta, int? clienteId = null, bool incluirDenegados = true, int? limite = null)
            => _repo.Listar(desde.Date, hasta.Date, clienteId, incluirDenegados, limite);

        /// <summary>
        /// Same query as Listar, with one day as both bounds, no client filter and denials
        /// included.
        /// </summary>
        public List<RegistroAcceso> DelDia(DateTime dia, int? limite = null)
            => _repo.Listar(dia.Date, dia.Date, null, true, limite);

        /// <summary>
        /// Only the date part is passed on, so any moment of the day asks for the same set.
        /// </summary>
        public List<RegistroAcceso> Presentes(DateTime dia) => _repo.Presentes(dia.Date);

        public List<AsistenciasMes> PorMes(int anio, int? clienteId = null)
            => _repo.PorMes(anio, clienteId);

        /// <summary>Clientes que coinciden con el identificador indicado.</summary>
        public List<ClienteAcceso> BuscarClientes(string identificador)
            => _repo.Buscar(identificador);

        #endregion

        #region Fichas de socios

        /// <summary>
        /// Fichas de todos los socios con su deuda, bonos activos, presencia y última
        /// entrada, calculadas en <paramref name="ahora"/> (en blanco, ahora).
        /// </summary>
        public List<FichaSocio> Fichas(DateTime? ahora = null)
            => CargarFichas(ahora ?? DateTime.Now, null);

        /// <summary>La ficha de un socio (null si no existe).</summary>
        public FichaSocio Ficha(int clienteId, DateTime? ahora = null)
            => CargarFichas(ahora ?? DateTime.Now, clienteId).FirstOrDefault();

        /// <summary>
        /// Debt comes from the repository, computed at the date of ahora. Vouchers, presence and
        /// the search key are then added in memory before Describir builds the texts. The same
        /// clienteId, or null for everybody, goes to both the card query and the voucher query.
        /// </summary>
        private List<FichaSocio> CargarFichas(DateTime ahora, int? clienteId)
        {
            // Read once, so the whole load uses one value of DeudaSoloVencida.
            var o = _opciones();
            // Only vouchers whose state on this date is Activo are kept. Several per client are
            // merged: Activos counts them and Sesiones adds up their Saldo.
            var fichas = _repo.FichasSocios(ahora.Date, o.DeudaSoloVencida, clienteId);

            // Bonos activos en la fecha: cuántos tiene cada uno y cuántas sesiones le quedan entre todos.
            var bonos = _bonos.Listar(clienteId)
                .Where(b => b.EstadoA(ahora.Date) == EstadoBono.Activo)
                .GroupBy(b => b.ClienteId)
                .ToDictionary(g => g.Key, g => (Activos: g.Count(), Sesiones: g.Sum(b => b.Saldo)));

            // Records without a ClienteId are skipped, so only identified clients can appear as
            // inside.
            var dentro = new HashSet<int>(
                _repo.Presentes(ahora.Date).Where(p => p.ClienteId.HasValue).Select(p => p.ClienteId.Value));

            foreach (var f in fichas)
            {
                // Clients with no active voucher are missing from the dictionary and keep the
                // voucher values the repository loaded.
                if (bonos.TryGetValue(f.Id, out var bono))
                {
                    f.BonosActivos = bono.Activos;
                    f.SesionesBono = bono.Sesiones;
                }
                f.Dentro = dentro.Contains(f.Id);
                // Stored on the card so Filtrar can reuse it instead of rebuilding it for every
                // keystroke.
                f.ClaveBusqueda = ClaveDe(f);
                Describir(f, ahora);
            }
            return fichas;
        }

        /// <summary>Estado de la cuenta según la deuda del día y su máximo:
        /// «Al corriente», «Con deuda» o «Deuda excedida» (este último solo si tiene tope).</summary>
        public static EstadoCuentaSocio EstadoCuenta(decimal deuda, decimal? deudaMaxima)
        {
            // Zero or negative debt counts as up to date, even when a maximum is set.
            if (deuda <= 0m) return EstadoCuentaSocio.AlCorriente;
            // The maximum is rounded with CalculadoraFactura.Redondear, and only a strictly
            // greater debt exceeds it. With a maximum of 50, a debt of exactly 50 stays ConDeuda;
            // without a maximum, any positive debt is ConDeuda.
            if (deudaMaxima.HasValue && deuda > CalculadoraFactura.Redondear(deudaMaxima.Value))
                return EstadoCuentaSocio.DeudaExcedida;
            return EstadoCuentaSocio.ConDeuda;
        }

        /// <summary>Resume la ficha en los textos de pantalla (deuda, bono y última entrada).</summary>
        public static void Describir(FichaSocio f, DateTime ahora)
        {
            // Every text comes from Deuda, DeudaMaxima, Activo, BonosActivos, SesionesBono, Dentro
            // and UltimaEntrada, so those must be set first. ActualizarPresencia calls this again
            // after changing presence.
            f.EstadoCuenta = EstadoCuenta(f.Deuda, f.DeudaMaxima);
            string cuenta;
            switch (f.EstadoCuenta)
            {
                case EstadoCuentaSocio.AlCorriente:
                    cuenta = "Al corriente";
                    break;
                case EstadoCuentaSocio.DeudaExcedida:
                    // EstadoCuenta only returns DeudaExcedida when DeudaMaxima has a value, so
                    // GetValueOrDefault here always reads the real maximum.
                    cuenta = $"Debe {Formatear(f.Deuda)} (máx. {Formatear(f.DeudaMaxima.GetValueOrDefault())})";
                    break;
                default:
                    cuenta = "Debe " + Formatear(f.Deuda);
                    break;
            }
            // Inactive members get a prefix on whatever the account state is, for example "De baja
            // · Al corriente".
            f.EstadoTexto = (f.Activo ? "" : "De baja · ") + cuenta;
            // SesionesBono is the sum over all active vouchers, so two vouchers with 3 and 2
            // sessions left read "Bono activo · 5 sesiones"; exactly 1 uses the singular.
            f.BonoTexto = f.BonosActivos == 0
                ? "Sin bono"
                : "Bono activo · " + f.SesionesBono + (f.SesionesBono == 1 ? " sesión" : " sesiones");
            f.PresenciaTexto = f.Dentro ? "Dentro" : "Fuera";
            f.UltimaEntradaTexto = TextoUltimaEntrada(f.UltimaEntrada, ahora);
        }

        /// <summary>Cuándo entró por última vez: «hoy 18:02», «ayer 18:10»,
        /// «21/11 12:30», «12/01/2024» o «Sin entradas».</summary>
        public static string TextoUltimaEntrada(DateTime? ultima, DateTime ahora)
        {
            // The checks go from most to least recent, each comparing calendar dates. The day
            // before still reads "ayer" even across a year change, because that check comes before
            // the year one.
            if (!ultima.HasValue) return "Sin entradas";

            var d = ultima.Value;
            // Invariant culture keeps the same digits and separators whatever the machine's
            // regional settings are.
            var inv = CultureInfo.InvariantCulture;
            if (d.Date == ahora.Date) return "hoy " + d.ToString("HH:mm", inv);
            if (d.Date == ahora.Date.AddDays(-1)) return "ayer " + d.ToString("HH:mm", inv);
            if (d.Year == ahora.Year) return d.ToString("dd/MM HH:mm", inv);
            return d.ToString("dd/MM/yyyy", inv);
        }

        /// <summary>
        /// Texto en el que buscan los filtros: nombre, apellidos, código, NIF (tal cual y
        /// sin signos) y número de socio, sin tildes.
        /// </summary>
        public static string ClaveDe(FichaSocio f)
        {
            // The NIF goes in twice, as stored and normalised, so a search typed with or without
            // separators can match. The member number is added in invariant culture so it is plain
            // digits.
            return AccesosRepository.SinTildes(
                $"{f.Nombre} {f.Apellidos} {f.Codigo} {f.Nif} {NormalizarNif(f.Nif)} {f.Id.ToString(CultureInfo.InvariantCulture)}");
        }

        /// <summary>Pasa a mayúsculas y quita espacios, guiones y puntos, para comparar NIF.</summary>
        private static string NormalizarNif(string s)
            => (s ?? "").ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace(".", "");

        /// <summary>
        /// Filtra las fichas por el texto del buscador. Cada palabra debe aparecer en la
        /// clave de búsqueda de la ficha, tal cual o sin signos. Los socios de baja no se
        /// tienen en cuenta salvo que <paramref name="incluirBajas"/> lo pida, y con
        /// <paramref name="soloDentro"/> solo se buscan entre los que están dentro. Van
        /// primero las fichas cuyo número de socio, código o NIF es la búsqueda, después
        /// las que empiezan por la primera palabra (apellidos o nombre) y al final el resto.
        /// </summary>
        public static List<FichaSocio> Filtrar(
            IEnumerable<FichaSocio> socios, string texto, bool incluirBajas = false, bool soloDentro = false)
        {
            var original = (texto ?? "").Trim();
            var limpio = AccesosRepository.SinTildes(original);
            // Splitting on spaces and commas makes "garcía, ana" two words, and each of them must
            // appear in the key.
            var palabras = limpio.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Built from the whole typed text, not from single words, and used only for the
            // exact-NIF ranking.
            var nifBuscado = NormalizarNif(original);
            // NumberStyles.None accepts digits only, so "-5" or "1.000" never count as a member
            // number.
            bool esCodigo = int.TryParse(original, NumberStyles.None,
                CultureInfo.InvariantCulture, out int codigoBuscado);
            var inicio = palabras.Length > 0 ? palabras[0] : "";
            // Cada palabra, escrita con signos o sin ellos, por si el NIF está guardado así.
            var sinSignos = palabras.Distinct().ToDictionary(p => p, p => NormalizarNif(p).ToLowerInvariant());
            var resultado = new List<(FichaSocio Ficha, int Orden, string Apellidos)>();

            foreach (var f in socios ?? Enumerable.Empty<FichaSocio>())
            {
                if (!incluirBajas && !f.Activo) continue;
                if (soloDentro && !f.Dentro) continue;

                // Cards that did not come from CargarFichas get their key built here, and it is
                // cached on the card.
                var clave = f.ClaveBusqueda ?? (f.ClaveBusqueda = ClaveDe(f));
                // A card passes only if every word is in its key, either as typed or in its
                // sign-free form. The length check stops a word made only of dots, hyphens or
                // spaces from matching every card. With no words at all, every card passes.
                bool coincide = !palabras.Any(p => !clave.Contains(p)
                                                   && !(sinSignos.TryGetValue(p, out var s) && s.Length > 0 && clave.Contains(s)));
                if (!coincide) continue;

                var apellidos = AccesosRepository.SinTildes(f.NombreListado);
                int orden = 2; // solo contiene la búsqueda en algún campo
                if (palabras.Length > 0)
                {
                    // Rank 0 means an exact identity: the whole text parses to the member number,
                    // equals the code ignoring case, or equals the NIF once both are normalised.
                    // For example, typing "12.345.678-z" puts first the card stored as 12345678Z.
                    if ((esCodigo && f.Id == codigoBuscado)
                        || string.Equals((f.Codigo ?? "").Trim(), original, StringComparison.OrdinalIgnoreCase)
                        || (nifBuscado.Length > 0 && NormalizarNif(f.Nif) == nifBuscado))
                        orden = 0; // la búsqueda es su número de socio, su código o su NIF
                    else if (apellidos.StartsWith(inicio, StringComparison.Ordinal)
                             || AccesosRepository.SinTildes(f.Nombre).StartsWith(inicio, StringComparison.Ordinal))
                        orden = 1; // por el principio de sus apellidos o de su nombre
                }
                resultado.Add((f, orden, apellidos));
            }

            // Ties in rank are ordered by accent-free list name, compared ordinally, and then by
            // Id, so equal names keep a fixed order.
            return resultado
                .OrderBy(r => r.Orden)
                .ThenBy(r => r.Apellidos, StringComparer.Ordinal)
                .ThenBy(r => r.Ficha.Id)
                .Select(r => r.Ficha)
                .ToList();
        }

        /// <summary>
        /// Recalcula la presencia (<see cref="FichaSocio.Dentro"/>) y la última entrada de
        /// fichas ya cargadas a partir de los registros dados: <paramref name="presentes"/>
        /// son los presentes del día y <paramref name="delDia"/> los accesos del día.
        /// </summary>
        public static void ActualizarPresencia(
            IEnumerable<FichaSocio> fichas,
            IEnumerable<RegistroAcceso> presentes,
            IEnumerable<RegistroAcceso> delDia,
            DateTime ahora)
        {
            // Refreshes presence and texts without reloading debt or vouchers. Presence is
            // replaced outright, so a member missing from presentes becomes "Fuera".
            var dentro = new HashSet<int>(
                (presentes ?? Enumerable.Empty<RegistroAcceso>())
                .Where(p => p.ClienteId.HasValue).Select(p => p.ClienteId.Value));
            // Only entries with a client count, and each client keeps the latest time of the day.
            var ultimaEntrada = (delDia ?? Enumerable.Empty<RegistroAcceso>())
                .Where(a => a.Tipo == "entrada" && a.ClienteId.HasValue)
                .GroupBy(a => a.ClienteId.Value)
                .ToDictionary(g => g.Key, g => g.Max(a => a.FechaHora));

            foreach (var f in fichas ?? Enumerable.Empty<FichaSocio>())
            {
                f.Dentro = dentro.Contains(f.Id);
                // UltimaEntrada only moves forward. A day's entry earlier than the stored value
                // leaves it unchanged.
                if (ultimaEntrada.TryGetValue(f.Id, out var entrada)
                    && (!f.UltimaEntrada.HasValue || entrada > f.UltimaEntrada.Value))
                    f.UltimaEntrada = entrada;
                Describir(f, ahora);
            }
        }

        #endregion

        #region Lectores

        /// <summary>
        /// Enchufa un lector a este servicio: cada identificador que lea se valida y se
        /// avisa al lector del resultado. Conectar varias veces el mismo lector no hace nada.
        /// </summary>
        public void Conectar(IDispositivoAcceso dispositivo)
        {
            if (dispositivo == null) throw new ArgumentNullException(nameof(dispositivo));
            // Without this check a second call would hook a second handler, and every read would
            // be validated and written twice.
            if (_conectados.ContainsKey(dispositivo)) return;

            // The local function captures the reader so the result can be sent back to it. It is
            // stored because only this same delegate instance can later be unhooked in
            // Desconectar.
            void alLeer(string id) => AlLeer(dispositivo, id);
            _conectados[dispositivo] = alLeer;
            dispositivo.IdentificadorLeido += alLeer;
            dispositivo.Iniciar();
        }

        /// <summary>Desengancha el lector y para la escucha.</summary>
        public void Desconectar(IDispositivoAcceso dispositivo)
        {
            // A null reader, or one that was never connected, is ignored without an exception.
            if (dispositivo == null || !_conectados.TryGetValue(dispositivo, out var alLeer)) return;
            dispositivo.IdentificadorLeido -= alLeer;
            _conectados.Remove(dispositivo);
            dispositivo.Detener();
        }

        private void AlLeer(IDispositivoAcceso dispositivo, string identificador)
        {
            // Every failure is only logged, including rule exceptions such as a blank identifier
            // or a licence block. The reader is then not notified, and no exception reaches the
            // code that raised the read event.
            try
            {
                var resultado = ValidarYRegistrar(identificador, dispositivo: dispositivo.Nombre);
                dispositivo.Notificar(resultado);
            }
            catch (Exception ex)
            {
                Helpers.Logger.Escribir($"Control de accesos ({dispositivo.Nombre}): {ex.Message}");
            }
        }

        #endregion

        #region Control de accesos (escritura)

        /// <summary>
        /// Procesa la lectura de un lector: identifica al cliente por lo que haya leído
        /// (código, NIF, número de socio o nombre), decide si le deja pasar y lo deja
        /// anotado. <paramref name="tipo"/> en blanco lo decide solo (si consta dentro es
        /// salida y si no, entrada; en modo «solo entradas», todas son entradas).
        /// </summary>
        public ResultadoAcceso ValidarYRegistrar(string identificador, string tipo = null,
                                                 string dispositivo = "manual", DateTime? ahora = null)
        {
            // Repeated reads and "welcome back" entries write nothing and leave RegistroId empty,
            // so no card is linked to them.
            var resultado = ValidarYRegistrarSinTarjeta(identificador, tipo, dispositivo, ahora);

            // Si lo leído es una tarjeta conocida (activa o dada de baja), queda asociada
            // al acceso anotado.
            var codigo = TarjetasAccesoService.Normalizar(identificador);
            // A card is linked only to a written record, and only when the code is valid and
            // belongs to a card that is active or was retired.
            if (resultado?.RegistroId is int registroId
                && TarjetasAccesoService.EsCodigoValido(codigo))
            {
                // A failure here is only logged. The access stays written and the result is
                // returned unchanged.
                try
                {
                    if (_tarjetas.ObtenerActiva(codigo) != null || _tarjetas.ObtenerUltimaBaja(codigo) != null)
                        _repo.AsignarTarjeta(registroId, codigo);
                }
                catch (Exception ex)
                {
                    Helpers.Logger.Escribir("Tarjeta del acceso: " + ex.Message);
                }
            }
            return resultado;
        }

        private ResultadoAcceso ValidarYRegistrarSinTarjeta(string identificador, string tipo,
                                                            string dispositivo, DateTime? ahora)
        {
            if (string.IsNullOrWhiteSpace(identificador))
                throw new ReglaNegocioException("Indique el código, NIF, número de socio o nombre del cliente.");
            // The direction is checked before the licence, and both before any lookup, so bad
            // input never writes a record.
            ComprobarTipo(tipo);
            LicenciaService.ExigirEscritura("registrar accesos");

            var momento = ahora ?? DateTime.Now;
            var candidatos = _repo.Buscar(identificador);

            // With no match, the text is then tried as a retired card. A retired card code that
            // also matches a client goes through that client instead.
            if (candidatos.Count == 0)
            {
                // ¿Es una tarjeta dada de baja?
                var perdida = _tarjetas.ObtenerUltimaBaja(TarjetasAccesoService.Normalizar(identificador));
                if (perdida != null)
                {
                    var dueno = string.IsNullOrWhiteSpace(perdida.Cliente) ? "" : " (era de " + perdida.Cliente + ")";
                    // Without an explicit direction, denials are written as entries. The card's
                    // former owner, when known, is put on the record.
                    var res = Rechazar(tipo ?? "entrada", MotivoAcceso.TarjetaDeBaja,
                        "Tarjeta dada de baja" + dueno + ".", dispositivo, momento,
                        "Tarjeta dada de baja: " + perdida.Codigo, perdida.ClienteId, perdida.Cliente);
                    res.Identificador = identificador.Trim();
                    return res;
                }
                var sin = Rechazar(tipo ?? "entrada", MotivoAcceso.ClienteNoEncontrado,
                    "No hay ningún cliente con «" + identificador.Trim() + "».", dispositivo, momento,
                    "Identificador desconocido: " + identificador.Trim());
                sin.Identificador = identificador.Trim();
                return sin;
            }

            // Ambiguous reads are written as denials with no client, and at most the first ten
            // candidates go back so the screen can offer a choice.
            if (candidatos.Count > 1)
            {
                var amb = Rechazar(tipo ?? "entrada", MotivoAcceso.IdentificacionAmbigua,
                    $"«{identificador.Trim()}» coincide con {candidatos.Count} clientes: use el código, el NIF o el número de socio.",
                    dispositivo, momento, "Identificación ambigua: " + identificador.Trim());
                amb.Candidatos.AddRange(candidatos.Take(10));
                return amb;
            }

            return Procesar(candidatos[0], tipo, dispositivo, momento, false, null);
        }

        /// <summary>Registro manual desde ficha: el recepcionista elige al cliente y el tipo.</summary>
        public ResultadoAcceso ValidarYRegistrar(int clienteId, string tipo = null,
                                                 string dispositivo = "manual", DateTime? ahora = null, string nota = null)
        {
            ComprobarTipo(tipo);
            LicenciaService.ExigirEscritura("registrar accesos");
            // Goes straight to Procesar, skipping identification, because the client is chosen by
            // id.
            var c = _repo.ObtenerCliente(clienteId) ?? throw new ReglaNegocioException("El cliente no existe.");
            return Procesar(c, tipo, dispositivo, ahora ?? DateTime.Now, false, null, nota);
        }

        /// <summary>
        /// Deja pasar aunque la validación diga que no (sin matrícula activa, fuera de
        /// horario, deuda por encima del máximo o ya entró hoy). Queda marcado en el
        /// registro y lleva el motivo explicado. Requiere el permiso de forzar accesos.
        /// </summary>
        public ResultadoAcceso Forzar(int clienteId, string motivo, string dispositivo = "manual",
                                      DateTime? ahora = null, string nota = null)
        {
            // The checks run in order: permission first, then a motive of at least three
            // characters after trimming (so "ok" is refused), then the licence.
            if (!_puedeForzar())
                throw new ReglaNegocioException(
                    "No tiene permiso para forzar accesos: pida a un gestor o administrador que lo autorice.");
            if ((motivo ?? "").Trim().Length < 3)
                throw new ReglaNegocioException("Indique el motivo por el que se fuerza el acceso.");
            LicenciaService.ExigirEscritura("registrar accesos");

            var c = _repo.ObtenerCliente(clienteId) ?? throw new ReglaNegocioException("El cliente no existe.");
            // Always an entry with forzar set, which also skips the repeated-read filter.
            return Procesar(c, "entrada", dispositivo, ahora ?? DateTime.Now, true, motivo.Trim(), nota);
        }

        /// <summary>
        /// Registro manual de una entrada o una salida de cualquier cliente y en cualquier
        /// momento no futuro (ahora por defecto), con la misma validación que el lector.
        /// Si además se indica un bono, la entrada consume una de sus sesiones.
        /// </summary>
        public ResultadoAcceso RegistrarManual(
            int clienteId, string tipo, DateTime? cuando = null, string nota = null, int? bonoId = null,
            BonosService bonos = null)
        {
            // Unlike the other overloads, the direction is mandatory here.
            if (tipo != "entrada" && tipo != "salida")
                throw new ReglaNegocioException("Indique si es una entrada o una salida.");
            var fecha = cuando ?? DateTime.Now;
            // Up to five minutes ahead of the clock is accepted. Any past moment is allowed, and
            // its day's movements are what the validation looks at.
            if (fecha > DateTime.Now.AddMinutes(5))
                throw new ReglaNegocioException("No se puede registrar un acceso en el futuro.");

            var r = ValidarYRegistrar(clienteId, tipo, "manual", fecha, nota);
            // A session is only taken for a written, allowed entry, so denials and repeated reads
            // leave the voucher untouched.
            if (bonoId.HasValue && tipo == "entrada" && r.Permitido && r.Registrado)
            {
                try
                {
                    // The activity found by validation goes with the consumption, and a new
                    // BonosService is used when none is passed.
                    r.ConsumoBonoId = (bonos ?? new BonosService(null, null)).Consumir(
                        bonoId.Value, fecha, null, "Entrada registrada a mano" + (string.IsNullOrWhiteSpace(nota) ? "" : ": " + nota.Trim()),
                        r.ActividadId);
                }
                catch (ReglaNegocioException ex)
                {
                    // Only rule exceptions become a warning on the already written entry; any
                    // other exception propagates after the record exists.
                    r.Avisos.Add("No se descontó la sesión del bono: " + ex.Message);
                }
            }
            return r;
        }

        /// <summary>
        /// Último movimiento (entrada o salida) del cliente en el día, o null si no hay ninguno.
        /// </summary>
        public RegistroAcceso UltimoMovimiento(int clienteId, DateTime? ahora = null)
            => _repo.UltimoMovimientoDelDia(clienteId, (ahora ?? DateTime.Now).Date);

        private static void ComprobarTipo(string tipo)
        {
            // Null is allowed and means the direction is decided automatically.
            if (tipo != null && tipo != "entrada" && tipo != "salida")
                throw new ReglaNegocioException("El tipo de acceso debe ser entrada o salida.");
        }

        private ResultadoAcceso Procesar(ClienteAcceso c, string tipo, string dispositivo,
                                         DateTime ahora, bool forzar, string motivoForzado, string nota = null)
        {
            var r = ProcesarInterno(c, tipo, dispositivo, ahora, forzar, motivoForzado, nota);
            // Set on every result, including repeated reads that write no record.
            if (r != null) r.Dispositivo = dispositivo;
            return r;
        }

        private ResultadoAcceso ProcesarInterno(ClienteAcceso c, string tipo, string dispositivo,
                                         DateTime ahora, bool forzar, string motivoForzado, string nota = null)
        {
            var o = _opciones();
            var ultimo = _repo.UltimoMovimientoDelDia(c.Id, ahora);
            // A client is inside when today's last movement is an entry.
            bool estaDentro = ultimo != null && ultimo.Tipo == "entrada";
            // Solo-entradas sin tipo: siempre es entrada (¿repetida? se avisa abajo).
            bool entradaImplicita = o.SoloEntrada && tipo == null; // el lector no dice sentido: entrada
            // An explicit direction always wins. Otherwise, with SoloEntrada off and a last entry
            // today, it is an exit; with SoloEntrada on it is always an entry.
            var sentido = tipo ?? (entradaImplicita || !estaDentro ? "entrada" : "salida");

            // Lectura repetida: el último paso por el torno fue hace muy poco.
            if (!forzar && o.SegundosRepeticion > 0 && ultimo != null)
            {
                // Applies within SegundosRepeticion seconds of today's last movement, in the same
                // direction or with no direction given. With 10 seconds set, an entry read 8
                // seconds after an entry returns LecturaRepetida and writes nothing. The
                // non-negative check keeps a back-dated manual record from counting as a repeat.
                var transcurrido = (ahora - ultimo.FechaHora).TotalSeconds;
                if (transcurrido >= 0 && transcurrido < o.SegundosRepeticion
                    && (tipo == null || tipo == ultimo.Tipo))
                {
                    // The result reports the earlier movement's direction and activity, not the
                    // computed one, and Permitido stays unset.
                    var rep = Base(c, ultimo.Tipo, ahora);
                    rep.Motivo = MotivoAcceso.LecturaRepetida;
                    rep.ActividadId = ultimo.ActividadId;
                    rep.Actividad = ultimo.Actividad;
                    rep.Mensaje = $"{c.NombreCompleto}: ya se registró su {ultimo.Tipo} a las {ultimo.FechaHora:HH:mm:ss}.";
                    return rep;
                }
            }

            // ---- Salida ----
            if (sentido == "salida")
            {
                // Exits are never validated. They are always allowed and carry the activity of
                // today's last movement.
                var sal = Base(c, "salida", ahora);
                sal.Permitido = true;
                sal.ActividadId = ultimo?.ActividadId;
                sal.Actividad = ultimo?.Actividad;
                // Only reached with an explicit exit, because the automatic choice picks an exit
                // only when the client is inside.
                if (!estaDentro) sal.Avisos.Add("No constaba como presente hoy.");
                sal.Mensaje = "Salida de " + c.NombreCompleto + ".";
                Anotar(sal, "salida", sal.Actividad, ConNota(string.Join(" ", sal.Avisos), nota), dispositivo, ahora);
                return sal;
            }

            // ---- Entrada: filtros ----
            var entrada = Base(c, "entrada", ahora);
            // While checking, Validar can fill in the message, activity and debt on this same
            // result.
            var bloqueo = Validar(c, o, ahora, entrada);

            if (bloqueo != null)
            {
                entrada.Motivo = bloqueo.Value;
                if (!forzar)
                {
                    // Forcing is offered only for motives in Forzables and only to users with the
                    // permission; an inactive client is never forcible.
                    entrada.PuedeForzarse = Array.IndexOf(Forzables, bloqueo.Value) >= 0 && _puedeForzar();
                    entrada.Mensaje = entrada.Mensaje ?? Texto(bloqueo.Value);
                    // Denials are written with type "denegado" and the message as concept, so
                    // every refused attempt leaves a trace.
                    Anotar(entrada, "denegado", entrada.Mensaje,
                        ConNota(c.NombreCompleto + ": " + entrada.Mensaje, nota), dispositivo, ahora);
                    return entrada;
                }
                // Forcing a block outside Forzables throws before anything is written.
                if (Array.IndexOf(Forzables, bloqueo.Value) < 0)
                    throw new ReglaNegocioException("Este acceso no se puede forzar: " + Texto(bloqueo.Value));

                entrada.Forzado = true;
                var causa = entrada.Mensaje ?? Texto(bloqueo.Value);
                entrada.Mensaje = "Acceso FORZADO de " + c.NombreCompleto + ": " + causa;
                // The description keeps the original cause, the motive and the user who authorised
                // it, so the forced entry can be audited later.
                Anotar(entrada, "entrada", "Acceso forzado",
                    ConNota($"{causa} · Motivo: {motivoForzado} · Autoriza: {_usuario() ?? "?"}", nota), dispositivo, ahora);
                entrada.Permitido = true;
                return entrada;
            }

            entrada.Permitido = true;

            // Aviso (la entrada se deja pasar igualmente):
            if (entradaImplicita && ultimo != null)
            {
                entrada.Avisos.Add($"Ya constaba su entrada de hoy a las {ultimo.FechaHora:HH:mm}; no se registra otra.");
                entrada.Mensaje = "Bienvenido/a de nuevo, " + c.NombreCompleto + ".";
                return entrada;
            }
            // An explicit entry while already inside is still written, with a warning.
            if (estaDentro)
                entrada.Avisos.Add("Ya constaba dentro; se anota una nueva entrada.");

            entrada.Mensaje = "Bienvenido/a, " + c.NombreCompleto
                + (entrada.Actividad != null ? " · " + entrada.Actividad : "") + ".";
            Anotar(entrada, "entrada", entrada.Actividad,
                ConNota(string.Join(" ", entrada.Avisos), nota), dispositivo, ahora);
            return entrada;
        }

        /// <summary>Aplica las opciones; devuelve el motivo del primer bloqueo o null si se puede pasar.</summary>
        private MotivoAcceso? Validar(ClienteAcceso c, OpcionesAcceso o, DateTime ahora, ResultadoAcceso r)
        {
            RegistroAcceso yaEntro;

            // The first failing check decides the motive, so an inactive client who is also in
            // debt gets ClienteDeBaja, which cannot be forced.
            if (!c.Activo)
            {
                r.Mensaje = "Cliente de baja.";
                return MotivoAcceso.ClienteDeBaja;
            }
            // yaEntro is only assigned when the query actually runs, and only read when it found
            // an entry.
            if (o.UnaEntradaAlDia && !o.SoloEntrada        // en «solo entradas» el lector no lo decide
                && (yaEntro = _repo.PrimeraEntradaDelDia(c.Id, ahora)) != null)
            {
                r.Mensaje = $"Ya entró hoy a las {yaEntro.FechaHora:HH:mm}: solo se permite una entrada al día. Pase por recepción.";
                return MotivoAcceso.YaEntroHoy;
            }

            // Enrolments are only queried when an option needs them; otherwise the list stays
            // empty and no activity gets attached.
            var matriculas = (o.ExigirMatricula || o.ExigirHorario)
                ? _repo.MatriculasVigentes(c.Id, ahora.Date)
                : new List<MatriculaVigente>();

            if (o.ExigirMatricula && matriculas.Count == 0)
            {
                r.Mensaje = "No tiene ninguna matrícula activa.";
                return MotivoAcceso.SinMatriculaActiva;
            }

            // The schedule is only checked with at least one enrolment. With ExigirHorario on and
            // ExigirMatricula off, a client with no enrolment passes.
            if (o.ExigirHorario && matriculas.Count > 0)
            {
                var (dentroHorario, matricula, detalle) = ComprobarHorario(matriculas, o, ahora);
                if (!dentroHorario)
                {
                    r.Mensaje = detalle;
                    return MotivoAcceso.FueraDeHorario;
                }
                r.ActividadId = matricula.ActividadId;
                r.Actividad = matricula.Actividad;
            }
            else if (matriculas.Count > 0)
            {
                // Without a schedule check, the first enrolment simply labels the entry.
                r.ActividadId = matriculas[0].ActividadId;
                r.Actividad = matriculas[0].Actividad;
            }

            // Debt is only checked for clients with a maximum, and Deuda stays unset otherwise.
            // The maximum is rounded and only a strictly greater debt blocks.
            if (o.ControlarDeuda && c.DeudaMaxima.HasValue)
            {
                decimal deuda = _repo.DeudaPendiente(c.Id, ahora.Date, o.DeudaSoloVencida);
                r.Deuda = deuda;
                if (deuda > CalculadoraFactura.Redondear(c.DeudaMaxima.Value))
                {
                    r.Mensaje = $"Deuda pendiente de {Formatear(deuda)}, por encima de su máximo de {Formatear(c.DeudaMaxima.Value)}.";
                    return MotivoAcceso.DeudaExcedida;
                }
            }
            return null;
        }

        private (bool Dentro, MatriculaVigente Matricula, string Detalle) ComprobarHorario(
            List<MatriculaVigente> matriculas, OpcionesAcceso o, DateTime ahora)
        {
            // The day number compared with each slot's DiaSemana.
            int dia = Semana.DiaDe(ahora);
            var hora = ahora.TimeOfDay;
            MatriculaVigente candidata = null;
            var detalles = new List<string>();
            foreach (var m in matriculas)
            {
                var horarios = _horarios.Listar(m.ActividadId, true);
                // Sin horarios definidos para la actividad no hay nada que comprobar:
                // no se puede prohibir el acceso por un horario que nadie ha fijado.
                if (horarios.Count == 0)
                {
                    // An activity with no slots is accepted, but only after every enrolment is
                    // tried. A matching slot in another activity returns first and labels the
                    // entry instead.
                    candidata = candidata ?? m;
                    continue;
                }
                foreach (var h in horarios)
                {
                    // A slot counts only on its weekday and, when set, within its start and end
                    // dates, both inclusive.
                    if (h.DiaSemana != dia) continue;
                    if (h.FechaInicio.HasValue && ahora.Date < h.FechaInicio.Value.Date) continue;
                    if (h.FechaFin.HasValue && ahora.Date > h.FechaFin.Value.Date) continue;
                    // A slot whose hours do not parse is skipped rather than failing the whole
                    // check.
                    if (!TimeSpan.TryParse(h.HoraInicio, CultureInfo.InvariantCulture, out var ini)) continue;
                    if (!TimeSpan.TryParse(h.HoraFin, CultureInfo.InvariantCulture, out var fin)) continue;
                    // The window is widened by MinutosAntes before the start and MinutosDespues
                    // after the end. A 18:00–19:00 slot with 15 and 10 admits from 17:45 to 19:10,
                    // both ends inclusive.
                    if (hora >= ini - TimeSpan.FromMinutes(o.MinutosAntes)
                        && hora <= fin + TimeSpan.FromMinutes(o.MinutosDespues))
                        return (true, m, null);
                }
                // Each enrolment that fails adds its own part of the message: today's slots, or
                // "sin clase hoy" when it has none today.
                var paraHoy = horarios.Where(x => x.DiaSemana == dia).Select(x => x.Franja).ToList();
                detalles.Add(m.Actividad + (paraHoy.Count > 0
                    ? " (hoy " + string.Join(", ", paraHoy) + ")"
                    : " (sin clase hoy)"));
            }
            if (candidata != null) return (true, candidata, null);
            return (false, null, "Fuera de horario: " + string.Join("; ", detalles) + ".");
        }

        /// <summary>
        /// Permitido is left false and Motivo unset; callers fill those in.
        /// </summary>
        private static ResultadoAcceso Base(ClienteAcceso c, string tipo, DateTime ahora)
            => new ResultadoAcceso { ClienteId = c.Id, Cliente = c.NombreCompleto, Tipo = tipo, FechaHora = ahora };

        private ResultadoAcceso Rechazar(string tipo, MotivoAcceso motivo, string mensaje,
                                         string dispositivo, DateTime ahora, string descripcion,
                                         int? clienteId = null, string cliente = null)
        {
            // The client is optional here, so unidentified reads are written without one.
            var r = new ResultadoAcceso
            {
                Tipo = tipo, Motivo = motivo, Mensaje = mensaje, FechaHora = ahora,
                ClienteId = clienteId, Cliente = cliente
            };
            Anotar(r, "denegado", mensaje, descripcion, dispositivo, ahora);
            return r;
        }

        private void Anotar(ResultadoAcceso r, string tipoApunte, string concepto,
                            string descripcion, string dispositivo, DateTime ahora)
        {
            // Every written access goes through here, whatever its type, so RegistroId, Registrado
            // and the event always move together.
            r.RegistroId = _repo.Insertar(new RegistroAcceso
            {
                ClienteId = r.ClienteId,
                ActividadId = r.ActividadId,
                FechaHora = ahora,
                Tipo = tipoApunte,
                Concepto = Limitar(concepto, 200),
                Dispositivo = string.IsNullOrWhiteSpace(dispositivo) ? "manual" : dispositivo,
                Descripcion = Limitar(descripcion, 500)
            });
            // Stays false on paths that return without writing, and RegistrarManual relies on
            // that.
            r.Registrado = true;
            // Static, so a write from any instance notifies every subscriber. Subscribers run
            // synchronously on the writing thread, after the insert.
            Cambiado?.Invoke();
        }

        /// <summary>Añade la anotación opcional del recepcionista a la descripción, si la hay.</summary>
        private static string ConNota(string descripcion, string nota)
        {
            nota = nota?.Trim();
            if (string.IsNullOrEmpty(nota)) return descripcion;
            // A blank description with the note " ok " gives "Nota: ok"; otherwise the note is
            // appended after " · ".
            return string.IsNullOrWhiteSpace(descripcion) ? "Nota: " + nota : descripcion.Trim() + " · Nota: " + nota;
        }

        private static string Limitar(string s, int max)
            => string.IsNullOrEmpty(s) ? null : (s.Length <= max ? s : s.Substring(0, max));

        private static string Formatear(decimal importe)
            => OpcionesService.Formatear(importe, "€");

        private static string Formatear(double importe) => Formatear((decimal)importe);

        /// <summary>Texto breve de cada motivo por el que se deniega un acceso.</summary>
        public static string Texto(MotivoAcceso m)
        {
            // Motives not listed here give an empty text.
            switch (m)
            {
                case MotivoAcceso.ClienteNoEncontrado:      return "Cliente no encontrado.";
                case MotivoAcceso.IdentificacionAmbigua:    return "Identificación ambigua.";
                case MotivoAcceso.ClienteDeBaja:            return "Cliente de baja.";
                case MotivoAcceso.SinMatriculaActiva:       return "No tiene ninguna matrícula activa.";
                case MotivoAcceso.FueraDeHorario:           return "Fuera del horario de su actividad.";
                case MotivoAcceso.DeudaExcedida:            return "Deuda pendiente por encima de su máximo.";
                case MotivoAcceso.LecturaRepetida:          return "Lectura repetida.";
                case MotivoAcceso.YaEntroHoy:               return "Ya entró hoy.";
                default:                                    return "";
            }
        }

        /// <summary>
        /// ClienteDeBaja is absent, so an inactive client can never be forced in. Unknown and
        /// ambiguous reads never reach Procesar at all.
        /// </summary>
        private static readonly MotivoAcceso[] Forzables =
        {
            MotivoAcceso.SinMatriculaActiva, MotivoAcceso.FueraDeHorario,
            MotivoAcceso.DeudaExcedida, MotivoAcceso.YaEntroHoy
        };

        #endregion
    }
}
