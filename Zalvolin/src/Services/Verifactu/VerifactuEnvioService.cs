/*
 * Reads the sending parameters, checks that sending is allowed, then posts the pending registros
 * to the AEAT in batches and writes each answer back to the repository. EnviarPendientesAsync
 * takes a process-wide flag, and EnviarAsync reads the persisted control row (next allowed send,
 * retry time, consecutive failures, batch size). It loops over the pending registros and either
 * applies each response through Aplicar or records the failure through Fallo. The control row is
 * saved after every call, so waiting times, retry backoff and the adapted batch size carry over
 * between runs. The static helpers that decide timing and match response lines depend only on
 * their arguments, and ConsultarAsync reuses the same parameters and client to page through what
 * the AEAT already holds.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Models;
using Zalvolin.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Zalvolin.Services.Verifactu
{
    /// <summary>
    /// Envío de los registros pendientes a la AEAT (sistema VERI*FACTU), de forma
    /// asíncrona para no bloquear la aplicación.
    ///
    /// Reglas de la Especificación Técnica que se siguen al pie de la letra:
    ///  - Solo se envía en modalidad VERI*FACTU; en No VERI*FACTU no se hace ninguna
    ///    llamada y se trabaja completamente offline (CTR-3).
    ///  - Se respeta la espera que la AEAT indica en TiempoEsperaEnvio entre envíos
    ///    (§4.2, CTR-4): no se lanza otro envío hasta que haya pasado ese tiempo, salvo
    ///    que haya registros suficientes para un lote completo.
    ///  - Máximo 1.000 registros por envío (§7.3.4, límite de tamaño del sistema).
    ///  - Errores de comunicación (sin conexión, timeout, respuesta que no es XML):
    ///    se reintenta solo, con esperas de minutos que crecen con cada fallo seguido.
    ///  - Fallo que aconseja dividir el envío: reintento con un lote más pequeño.
    ///  - Respuesta con estado correcto o aceptado con errores: los registros se marcan
    ///    como enviados; los aceptados con errores no se corrigen en nuestro código (§7.5.4).
    ///  - Un único registro incorrecto no impide confirmar a la AEAT los que sí lo son (§6.4).
    /// </summary>
    public sealed class VerifactuEnvioService
    {
        /// <summary>Tamaño máximo de cada llamada a la AEAT.</summary>
        public const int MaxLote = 1000;

        /// <summary>Techo de la espera entre llamadas fallidas.</summary>
        public static readonly TimeSpan EsperaMaxima = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Máximo de páginas que se piden al consultar los registros de la AEAT. Evita que
        /// una respuesta anómala que no cortara la paginación se quede en bucle.
        /// </summary>
        public const int MaxPaginasConsulta = 20;

        /// <summary>
        /// Shared by every instance in the process: 1 while a send is running, 0 otherwise; it is
        /// only changed through Interlocked, so two callers cannot both start a send.
        /// </summary>
        private static int _enCurso;

        /// <summary>
        /// Se pidió enviar los pendientes. Lo lanza cualquier formulario donde se creen o se
        /// anulen facturas, y la ventana principal lo escucha para hacer el envío (en segundo
        /// plano). Si no hay nadie escuchando, no pasa nada.
        /// </summary>
        public static event Action EnvioSolicitado;

        /// <summary>Se lanza al terminar cada envío, con su resultado.</summary>
        public static event Action<ResultadoEnvioVerifactu> Terminado;

        /// <summary>
        /// Raises EnvioSolicitado for whoever subscribed; an exception thrown by a handler is
        /// logged and not passed back to the form that asked.
        /// </summary>
        public static void SolicitarEnvio()
        {
            try { EnvioSolicitado?.Invoke(); }
            catch (Exception ex) { Logger.Escribir("VERI*FACTU: " + ex.Message); }
        }

        /// <summary>Hay algún envío en curso en este proceso.</summary>
        public static bool EnCurso => Volatile.Read(ref _enCurso) != 0;

        private readonly RegistrosVerifactuRepository _repo = new RegistrosVerifactuRepository();
        /// <summary>
        /// Called at the start of every send or query, so configuration changes are picked up
        /// without creating a new service.
        /// </summary>
        private readonly Func<ParametrosEnvioVerifactu> _parametros;
        /// <summary>
        /// Called once per send or query with the parameters just read; the client it returns is
        /// disposed when that send or query ends.
        /// </summary>
        private readonly Func<ParametrosEnvioVerifactu, IClienteAeat> _crearCliente;
        /// <summary>
        /// Clock used for every timing decision; it is read again before each batch and again after
        /// each response.
        /// </summary>
        private readonly Func<DateTime> _ahora;
        private readonly Action<string> _log;

        /// <summary>
        /// Any dependency left null gets its production default: configuration-based parameters,
        /// the real AEAT client, the system clock and the application logger.
        /// </summary>
        public VerifactuEnvioService(
            Func<ParametrosEnvioVerifactu> parametros = null,
            Func<ParametrosEnvioVerifactu, IClienteAeat> crearCliente = null,
            Func<DateTime> ahora = null,
            Action<string> log = null)
        {
            _parametros = parametros ?? ParametrosDeConfiguracion;
            _crearCliente = crearCliente ?? CrearClienteReal;
            _ahora = ahora ?? (() => DateTime.Now);
            _log = log ?? Logger.Escribir;
        }

        /// <summary>Parámetros de envío a partir de la configuración actual.</summary>
        public static ParametrosEnvioVerifactu ParametrosDeConfiguracion()
        {
            // The configuration is loaded fresh on each call; a blank NIF becomes null, and a
            // blank fiscal name falls back to the commercial name.
            var cfg = ConfigManager.Cargar();
            var v = VerifactuOpciones.De(cfg);
            var p = new ParametrosEnvioVerifactu
            {
                Pruebas            = VerifactuOpciones.EsEntornoPruebas(v),
                Sello              = VerifactuOpciones.EsCertificadoSello(v),
                CertificadoRuta    = v.certificado_ruta,
                PasswordCifrada    = v.certificado_password,
                NifEmisor          = string.IsNullOrWhiteSpace(cfg?.datosCentro?.nif)
                                        ? null : Iban.Limpiar(cfg.datosCentro.nif),
                NombreEmisor       = string.IsNullOrWhiteSpace(cfg?.datosCentro?.nombre_fiscal)
                                        ? cfg?.datosCentro?.nombre_comercial : cfg.datosCentro.nombre_fiscal,
            };

            // Conditions are checked in this order and only the first failing one sets Motivo;
            // Activo and Sistema are set only when the VERI*FACTU mode, a certificate path and the
            // centre NIF are all present.
            if (!VerifactuOpciones.EsModoVerifactu(v))
                p.Motivo = "Modalidad No VERI*FACTU: los registros no se envían.";
            else if (string.IsNullOrWhiteSpace(v.certificado_ruta))
                p.Motivo = "No hay certificado configurado (Opciones › VERI*FACTU).";
            else if (p.NifEmisor == null)
                p.Motivo = "Falta el NIF del centro (Opciones › Datos del centro).";
            else
            {
                p.Activo = true;
                p.Sistema = VerifactuOpciones.Sistema(cfg);
            }
            return p;
        }

        /// <summary>
        /// The stored password is unprotected before the client is built; if
        /// SecretoProtegido.Desproteger gives null, an empty password is passed instead.
        /// </summary>
        private static IClienteAeat CrearClienteReal(ParametrosEnvioVerifactu p)
            => new ClienteAeat(p.CertificadoRuta, SecretoProtegido.Desproteger(p.PasswordCifrada) ?? "", p.Pruebas);

        /// <summary>
        /// Se puede enviar si ha pasado la espera que pidió la AEAT o si hay pendientes
        /// suficientes para un lote completo.
        /// </summary>
        public static bool PuedeEnviar(DateTime ahora, DateTime? proximoEnvio, int pendientes)
            => !proximoEnvio.HasValue || ahora >= proximoEnvio.Value || pendientes >= MaxLote;

        /// <summary>Espera que se deja entre un reintento y el siguiente: minutos y sin tope de veces.</summary>
        public static TimeSpan EsperaReintento(int fallosSeguidos)
        {
            // A zero or negative failure count means no wait, which is what a freshly reset
            // control row produces.
            if (fallosSeguidos <= 0) return TimeSpan.Zero;
            // The exponent is held at 10 so the power cannot grow without bound; for example 1
            // failure gives 2^0 = 1, 3 failures give 2^2 = 4 and 7 failures give 2^6 = 64.
            var minutos = Math.Pow(2, Math.Min(fallosSeguidos - 1, 10)); // 1, 2, 4, … min, hasta EsperaMaxima
            // The value is used as minutes and capped at EsperaMaxima, so from the seventh
            // consecutive failure on every retry waits 60 minutes.
            return TimeSpan.FromMinutes(Math.Min(minutos, EsperaMaxima.TotalMinutes));
        }

        /// <summary>La línea es de un registro que ya constaba en la AEAT (código 3000 o datos de duplicado).</summary>
        public static bool EsDuplicado(LineaRespuestaAeat l)
            => l != null && (l.Duplicado != null || l.CodigoError == "3000");

        /// <summary>Resultado de cada registro a partir del EstadoEnvio y la línea que lo menciona.</summary>
        public static ResultadoRegistroAeat EstadoDeLinea(LineaRespuestaAeat l, string estadoEnvio)
        {
            // With no matching line the EstadoEnvio of the whole send decides: only a send
            // reported as Correcto lets an unmentioned registro count as correct; otherwise it
            // becomes error_comunicacion, which Aplicar treats as unprocessed.
            if (l == null)
                return estadoEnvio == "Correcto"
                    ? new ResultadoRegistroAeat { Estado = "correcto" }
                    : new ResultadoRegistroAeat { Estado = "error_comunicacion",
                                              Descripcion = "La AEAT no devolvió el estado de este registro; se reenviará." };

            switch (l.EstadoRegistro)
            {
                case "Correcto":
                    return new ResultadoRegistroAeat { Estado = "correcto" };

                case "AceptadoConErrores":
                    return new ResultadoRegistroAeat { Estado = "aceptado_errores", Codigo = l.CodigoError, Descripcion = l.DescripcionError };

                // A rejection caused by a duplicate is turned into success, so a registro that
                // already reached the AEAT in an earlier attempt is not sent again.
                case "Incorrecto":
                    // Un registro duplicado ya constaba en la AEAT: se toma como procesado
                    // y no se reenvía.
                    if (EsDuplicado(l))
                    {
                        // Correcto o aceptado con errores según lo que conste en la AEAT; con
                        // errores, el registro guarda su código y la descripción del que ya
                        // constaba.
                        var ya = l.Duplicado?.Estado == "AceptadaConErrores";
                        // The description always says the registro was already there, then adds
                        // the duplicate's state and, only when it was accepted with errors, its
                        // error text; Codigo is set only in that case.
                        return new ResultadoRegistroAeat
                        {
                            Estado = ya ? "aceptado_errores" : "correcto",
                            Codigo = ya ? l.Duplicado.CodigoError : null,
                            Descripcion = "Ya constaba en la AEAT (reenvío de un registro duplicado" +
                                          (string.IsNullOrEmpty(l.Duplicado?.Estado) ? "" : ", estado " + l.Duplicado.Estado) + ")." +
                                          (ya && !string.IsNullOrEmpty(l.Duplicado.DescripcionError)
                                              ? " " + l.Duplicado.DescripcionError : "")
                        };
                    }
                    // Any other Incorrecto line is a real rejection and keeps the AEAT's code and
                    // text, which Subsanar later relies on to allow a correction.
                    return new ResultadoRegistroAeat { Estado = "rechazado", Codigo = l.CodigoError, Descripcion = l.DescripcionError };

                default:
                    // An unknown state is handled like a lost answer: the registro counts as
                    // unprocessed and is not marked as processed.
                    return new ResultadoRegistroAeat { Estado = "error_comunicacion",
                                                   Descripcion = "Estado de la AEAT no reconocido: " + l.EstadoRegistro };
            }
        }

        /// <summary>
        /// Línea de la respuesta que corresponde a un registro: mismo número de serie, misma
        /// fecha de expedición y, si la línea lo indica, mismo tipo de operación. Las líneas
        /// que ya se han emparejado (usadas) no se vuelven a usar.
        /// </summary>
        public static LineaRespuestaAeat BuscarLinea(IEnumerable<LineaRespuestaAeat> lineas, RegistroVerifactu reg,
                                                     ISet<LineaRespuestaAeat> usadas = null)
        {
            // Response lines name the operation as Alta or Anulacion; a line with no TipoOperacion
            // matches either kind.
            string tipo = reg.EsAlta ? "Alta" : "Anulacion";
            foreach (var linea in lineas)
            {
                // Skipping lines already taken lets two registros with the same series number and
                // date each get their own line, in the order of the lote.
                if (usadas != null && usadas.Contains(linea)) continue;
                // Series numbers are compared after trimming both sides and are case-sensitive;
                // the issue date must match exactly as text.
                if (!string.Equals(linea.NumSerie?.Trim(), reg.NumSerie?.Trim(), StringComparison.Ordinal)) continue;
                if (!string.Equals(linea.FechaExpedicion, reg.FechaExpedicion, StringComparison.Ordinal)) continue;
                if (!string.IsNullOrEmpty(linea.TipoOperacion)
                    && !string.Equals(linea.TipoOperacion, tipo, StringComparison.OrdinalIgnoreCase)) continue;

                // A line is claimed only when it is returned, so a search that finds nothing
                // leaves the set unchanged.
                usadas?.Add(linea);
                return linea;
            }
            return null;
        }

        /// <summary>Clave del resultado de una llamada fallida, tal como se guarda con el envío.</summary>
        private static string ClaveResultado(TipoResultadoAeat t)
        {
            // Any result type not listed here is stored as error_red.
            switch (t)
            {
                case TipoResultadoAeat.FalloServidor: return "fallo_servidor";
                case TipoResultadoAeat.RechazoEnvio:  return "rechazo_envio";
                case TipoResultadoAeat.ErrorHttp:     return "error_http";
                default:                              return "error_red";
            }
        }

        /// <summary>Envía lo pendiente. Si ya hay un envío en curso no hace nada: se puede llamar en cualquier momento.</summary>
        public async Task<ResultadoEnvioVerifactu> EnviarPendientesAsync(bool forzar = false, CancellationToken ct = default)
        {
            // Every exit path returns this object; when nothing is sent, MotivoOmitido says why
            // and Ejecutado stays unset.
            var res = new ResultadoEnvioVerifactu();

            ParametrosEnvioVerifactu p;
            // A failure while reading the configuration is reported as a skip reason instead of
            // being thrown.
            try { p = _parametros(); }
            catch (Exception ex) { res.MotivoOmitido = ex.Message; return res; }

            if (p == null || !p.Activo)
            {
                res.MotivoOmitido = p?.Motivo ?? "Envío no configurado.";
                return res;
            }

            // Takes the flag only if it was 0; a second caller, from this or any other instance,
            // gets a skip reason at once instead of waiting.
            if (Interlocked.CompareExchange(ref _enCurso, 1, 0) != 0)
            {
                res.MotivoOmitido = "Ya hay un envío en curso.";
                return res;
            }

            try
            {
                // ConfigureAwait(false) lets the rest of the method, including the Terminado
                // event, continue on a thread-pool thread rather than the UI thread.
                await EnviarAsync(p, forzar, res, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown by the previous catch, so a cancelled send never raises
                // Terminado; any other exception is kept in res.Error and logged in full.
                res.Error = ex.Message;
                _log("VERI*FACTU (envío): " + ex);
            }
            finally
            {
                // The pending count is refreshed even after an error, so listeners always see how
                // many remain; a failure here is only logged.
                try { res.Pendientes = _repo.Contar(p.NifEmisor).Pendientes; }
                catch (Exception ex) { _log("VERI*FACTU: " + ex.Message); }
                // Released only after the final count, so a new send cannot start while this one
                // is still reading the repository.
                Interlocked.Exchange(ref _enCurso, 0);
            }

            // Terminado fires only for sends that passed the active and in-progress checks, and
            // only after the flag is released, so a handler may start another send.
            try { Terminado?.Invoke(res); }
            catch (Exception ex) { _log("VERI*FACTU: " + ex.Message); }

            return res;
        }

        private async Task EnviarAsync(ParametrosEnvioVerifactu p, bool forzar, ResultadoEnvioVerifactu res, CancellationToken ct)
        {
            // Un envío es pruebas o producción, nunca las dos cosas: la cadena no puede
            // saltar de un entorno a otro. Una base de datos sustituida puede traer marcas
            // del entorno anterior.
            var entornoUsado = _repo.EntornoUsado(p.NifEmisor);
            // Only an environment already recorded for this NIF blocks the send; a database with
            // nothing sent yet accepts either environment.
            if (entornoUsado != null && entornoUsado != p.Entorno)
            {
                // The same text goes to both MotivoOmitido and Error, so callers see it as an
                // error and not as a simple skip.
                res.MotivoOmitido = res.Error =
                    "Esta base de datos ya tiene registros enviados al entorno de " +
                    (entornoUsado == "pruebas" ? "pruebas" : "producción") + ": no se envía al otro entorno. " +
                    "Use una base de datos distinta para cada entorno.";
                return;
            }

            // The control row is read once, and this same object is changed and saved after every
            // call in the loop.
            var control = _repo.LeerControl();
            res.ProximoEnvio = control.ProximoEnvio;

            // The count is checked first so that an empty queue returns before the registros are
            // loaded.
            int pendientes = _repo.Contar(p.NifEmisor).Pendientes;
            if (pendientes == 0)
            {
                res.MotivoOmitido = "No hay registros pendientes.";
                return;
            }

            var ahora = _ahora();

            // forzar only skips the retry backoff; the AEAT's own waiting time checked next still
            // applies.
            if (!forzar && control.ProximoReintento.HasValue && ahora < control.ProximoReintento.Value)
            {
                res.MotivoOmitido = $"Reintento previsto a las {control.ProximoReintento.Value:T} (último error: {control.UltimoError}).";
                return;
            }

            // Example: with ProximoEnvio two minutes ahead and 300 pending the send is skipped;
            // with 1,000 pending it goes ahead at once.
            if (!PuedeEnviar(ahora, control.ProximoEnvio, pendientes))
            {
                res.MotivoOmitido = $"La AEAT pide esperar hasta las {control.ProximoEnvio.Value:T} para el siguiente envío.";
                return;
            }

            // The full registros are read here; this list can be empty even when the count was
            // not, so it is checked again.
            var pendientesTanda = VerifactuExportacion.LeerPendientes(p.NifEmisor);

            if (pendientesTanda.Count == 0)
            {
                res.MotivoOmitido = "No hay registros pendientes.";
                return;
            }

            IClienteAeat cliente;
            // A client that cannot be built counts as a failure: it starts the retry backoff and
            // is recorded as a send of 0 registros with the result configuracion.
            try { cliente = _crearCliente(p); }
            catch (Exception ex)
            {
                Fallo(control, ahora, ex.Message, res);
                _repo.RegistrarEnvio(ahora, p.Entorno, 0, "configuracion", null, null, 0, 0, 0, ex.Message);
                return;
            }

            // The client lives for the whole loop and is disposed when the loop ends, whichever
            // way it exits.
            using (cliente)
            {
            int i = 0;
            // A stored size of 0 or less means a full batch; the result is kept between 1 and
            // MaxLote, so a stored 250 starts with batches of 250.
            int tamano = Math.Max(1, Math.Min(MaxLote, control.TamanoLote <= 0 ? MaxLote : control.TamanoLote));
            // Stays false until the first answered batch, so the first batch always goes out once
            // the checks above have passed.
            bool yaEnviado = false;

            while (i < pendientesTanda.Count)
            {
                // Cancellation is checked before each batch; a response already received is always
                // applied before the next check.
                ct.ThrowIfCancellationRequested();

                // CTR-4: la espera entre envíos se respeta también dentro del mismo ciclo:
                // se para y se sigue en el siguiente.
                ahora = _ahora();
                // After an answered batch the new ProximoEnvio applies: the loop stops unless the
                // registros left still fill a full batch, and those left stay pending for a later
                // call.
                if (yaEnviado && !PuedeEnviar(ahora, control.ProximoEnvio, pendientesTanda.Count - i)) break;

                // i only moves forward after an answered batch, so after a split the same
                // registros are retried in a smaller batch.
                var lote = pendientesTanda.Skip(i).Take(tamano).ToList();
                var documento = VerifactuExportacion.ConstruirXml(p.NombreEmisor, p.NifEmisor, p.Sistema, lote);

                var resp = await cliente.LlamarAsync(p.Url, documento.Root, ct).ConfigureAwait(false);
                // AnalizarEnvio turns the raw HTTP result into either an answered send or one of
                // the failure types.
                ResultadoLlamadaAeat r = SoapAeat.AnalizarEnvio(resp);

                // Calls are counted whether they succeed or fail, splits included.
                res.Llamadas++;
                res.Ejecutado = true;

                // The clock is read again after the call so that waits and timestamps start from
                // when the answer arrived.
                ahora = _ahora();

                if (r.Tipo == TipoResultadoAeat.Respuesta)
                {
                    Aplicar(p, lote, r.Respuesta, ahora, res);

                    // La espera la fija la AEAT en cada respuesta (TiempoEsperaEnvio); la realimenta (CTR-4).
                    control.ProximoEnvio         = ahora.AddSeconds(Math.Max(0, r.Respuesta.TiempoEsperaEnvio));
                    // A success clears the failure streak, the retry time and the last error.
                    control.FallosSeguidos       = 0;
                    control.ProximoReintento     = null;
                    control.UltimoError          = null;
                    // The batch size doubles after each success up to MaxLote, so a size cut down
                    // by earlier splits grows back: 250, then 500, then 1000.
                    control.TamanoLote           = tamano = Math.Min(MaxLote, tamano * 2);
                    // Saved after every batch so that the latest wait and size are kept even if
                    // the application stops mid-loop.
                    _repo.GuardarControl(control);
                    res.ProximoEnvio = control.ProximoEnvio;

                    // Los registros que la AEAT no procesó se quedan pendientes y se
                    // incluyen en el siguiente envío (§7.7.5).
                    i += lote.Count;
                    yaEnviado = true;
                    continue;
                }

                // Fallo: no se ha procesado ningún registro del lote. Se guarda igualmente
                // la llamada, para que conste cuántas se hicieron (incluidos los rechazos
                // y los reintentos).
                int envioId = _repo.RegistrarEnvio(ahora, p.Entorno, lote.Count, ClaveResultado(r.Tipo),
                                                   null, null, 0, 0, 0,
                                                   (r.CodigoFault != null ? "[" + r.CodigoFault + "] " : "") + r.Mensaje);

                _log($"VERI*FACTU: envío de {lote.Count} registro(s) sin procesar " +
                     $"({ClaveResultado(r.Tipo)}): {r.Mensaje}");

                // When the AEAT advises splitting and the batch has more than one registro, the
                // size is halved and the same registros are retried in this loop without counting
                // a failure, for example 1000, then 500, then 250.
                if (r.ConvieneDividir && lote.Count > 1)
                {
                    control.TamanoLote = tamano = Math.Max(1, lote.Count / 2);
                    _repo.GuardarControl(control);
                    continue;
                }

                // Otherwise every registro of the batch is marked error_comunicacion with the
                // fault code and message and linked to the failed send.
                foreach (var reg in lote)
                    _repo.ActualizarRegistro(reg.Id, "error_comunicacion", ClaveResultado(r.Tipo),
                        r.CodigoFault, r.Mensaje, null, ahora, p.Entorno, envioId);

                // The loop ends at the first real failure; no further batch is tried until the
                // retry time passes or a send is forced.
                Fallo(control, ahora, r.Mensaje, res);
                return;
            }
            }
        }

        private void Fallo(ControlEnvioVerifactu control, DateTime ahora, string mensaje, ResultadoEnvioVerifactu res)
        {
            // Each failure lengthens the next wait: the second failure in a row waits 2 minutes,
            // the third waits 4.
            control.FallosSeguidos++;
            control.ProximoReintento = ahora + EsperaReintento(control.FallosSeguidos);
            control.UltimoError      = mensaje;
            // The control row is saved here so the backoff survives a restart.
            _repo.GuardarControl(control);
            res.Error = mensaje;
        }

        /// <summary>
        /// Aplica la respuesta de la AEAT a los registros del lote.
        /// Se guarda también el envío con un resumen de la respuesta.
        /// </summary>
        private void Aplicar(ParametrosEnvioVerifactu p, List<RegistroVerifactu> lote,
                             RespuestaEnvioAeat resp, DateTime ahora, ResultadoEnvioVerifactu res)
        {
            // Qué línea de la respuesta corresponde a cada registro, emparejando por número
            // de serie y fecha y sin repetir ninguna línea: la AEAT puede devolver el mismo
            // número de serie varias veces.
            var usadas = new HashSet<LineaRespuestaAeat>();
            // ToList runs the matching exactly once; enumerating the lazy query again would rerun
            // BuscarLinea against an already filled usadas set and find no lines.
            var evaluados = lote.Select(reg =>
            {
                var linea = BuscarLinea(resp.Lineas, reg, usadas);
                return (Reg: reg, Linea: linea, Estado: EstadoDeLinea(linea, resp.EstadoEnvio));
            }).ToList();

            int correctos   = evaluados.Count(e => e.Estado.Estado == "correcto");
            int conErrores  = evaluados.Count(e => e.Estado.Estado == "aceptado_errores");
            int rechazados  = evaluados.Count(e => e.Estado.Estado == "rechazado");

            string resumen = $"{resp.EstadoEnvio}: {correctos} correcto(s), {conErrores} con errores, {rechazados} rechazado(s)";
            // Only the first rejected or accepted-with-errors registro is added to the summary;
            // when there is none, the default tuple has a null Reg.
            var fallo = evaluados.FirstOrDefault(e => e.Estado.Estado == "rechazado" || e.Estado.Estado == "aceptado_errores");
            if (fallo.Reg != null)
                resumen += $". {fallo.Reg.NumSerie}: [{fallo.Estado.Codigo}] {fallo.Estado.Descripcion}";

            // The send is stored before the registros so that each one can point to its envioId; a
            // null EstadoEnvio is stored as Respuesta.
            int envioId = _repo.RegistrarEnvio(ahora, p.Entorno, lote.Count, resp.EstadoEnvio ?? "Respuesta", resp.Csv,
                                               resp.TiempoEsperaEnvio, correctos, conErrores, rechazados, resumen);

            foreach (var (reg, linea, estado) in evaluados)
            {
                // Un registro se considera procesado cuando la AEAT ha devuelto su estado
                // (correcto, con errores o rechazado); los que ni han llegado a
                // procesarse se reenvían en el próximo envío (§7.7.5).
                bool procesado = estado.Estado != "error_comunicacion";

                // The AEAT state kept is the line's own, or the send's state when no line matched;
                // the CSV is kept only for processed registros.
                _repo.ActualizarRegistro(reg.Id,
                    estadoRegistro: estado.Estado,
                    estadoEnAeat:   linea?.EstadoRegistro ?? resp.EstadoEnvio,
                    codigoError:    estado.Codigo,
                    mensajeError:   estado.Descripcion,
                    csv:            procesado ? resp.Csv : null,
                    fechaEnvio:     ahora,
                    entorno:        p.Entorno,
                    envioId:        envioId);

                // El estado de la factura se actualiza con el de su alta, siempre que la
                // AEAT la haya procesado.
                if (reg.EsAlta && procesado)
                    _repo.ActualizarEstadoFactura(reg.FacturaId, estado.Estado);

                // Registros left as error_comunicacion add to none of the counters.
                if (estado.Estado == "correcto")
                    res.Correctos++;
                else if (estado.Estado == "aceptado_errores")
                    res.ConErrores++;
                else if (estado.Estado == "rechazado")
                {
                    res.Rechazados++;
                    res.MensajesRechazo.Add($"{reg.NumSerie}: [{estado.Codigo}] {estado.Descripcion}");
                }
            }

            if (rechazados > 0 || conErrores > 0)
                _log("VERI*FACTU: " + resumen);
        }

        /// <summary>
        /// Olvida los fallos anteriores: el próximo envío no espera al reintento y vuelve
        /// a usar el lote máximo.
        /// </summary>
        public void ReiniciarReintentos()
        {
            // Clears the failure streak and the retry time and restores the full batch, but keeps
            // ProximoEnvio and UltimoError, so the AEAT's waiting time still applies.
            var control = _repo.LeerControl();
            control.FallosSeguidos   = 0;
            control.ProximoReintento = null;
            control.TamanoLote       = MaxLote;
            _repo.GuardarControl(control);
        }

        /// <summary>
        /// Registros que constan en la AEAT para un ejercicio y mes, recorriendo las páginas
        /// de la respuesta (como mucho MaxPaginasConsulta).
        /// </summary>
        public async Task<List<RegistroConsultadoAeat>> ConsultarAsync(int ejercicio, int mes, CancellationToken ct = default)
        {
            // Unlike sending, a missing or inactive configuration here is thrown to the caller as
            // a ReglaNegocioException.
            var p = _parametros();
            if (p == null || !p.Activo)
                throw new ReglaNegocioException(p?.Motivo ?? "Envío no configurado.");

            var lista = new List<RegistroConsultadoAeat>();
            using (var cliente = _crearCliente(p))
            {
                // Null asks for the first page; each answer supplies the key for the next one.
                XElement clavePaginacion = null;
                for (int pagina = 0; pagina < MaxPaginasConsulta; pagina++)
                {
                    var http = await cliente.LlamarAsync(p.Url,
                        SoapAeat.Consulta(p.NombreEmisor, p.NifEmisor, ejercicio, mes, clavePaginacion), ct).ConfigureAwait(false);
                    // Only an HTTP 200 is parsed; any other status, or a body that does not parse,
                    // stops the query with the message that AnalizarEnvio extracts.
                    var consulta = http.CodigoHttp == 200 ? SoapAeat.AnalizarConsulta(http.Cuerpo) : null;
                    if (consulta == null)
                        throw new ReglaNegocioException("La AEAT no ha respondido a la consulta: " + SoapAeat.AnalizarEnvio(http).Mensaje);

                    lista.AddRange(consulta.Registros);
                    // Paging stops when the AEAT reports no more pages, when no key is given, or
                    // after MaxPaginasConsulta pages, so at that limit the list can be incomplete.
                    if (!consulta.HayMasPaginas || consulta.ClavePaginacion == null) break;
                    clavePaginacion = consulta.ClavePaginacion;
                }
            }
            return lista;
        }
    }
}
