/*
 * Carries out an erasure request in Moodle for one client. It first suspends the user, then
 * overwrites the user's identity with placeholder data, and optionally removes managed enrolments.
 * The repository supplies the pending Moodle user and is marked only when every step has
 * succeeded. Any failure leaves the client pending and logs the step that failed.
 * ReintentarPendientesAsync walks the pending clients through the same method and stops at the
 * first failure. Each attempt writes its outcome to the sync log through Registrar.
 */
using System.Globalization;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;

namespace Zalvolin.Services.Moodle;

/// <summary>
/// Resultado de anonimizar a un cliente en Moodle.
/// </summary>
public sealed class ResultadoAnonimizacionMoodle
{
    /// <summary>
    /// The client the attempt refers to, copied from the argument even when nothing was done.
    /// </summary>
    public int ClienteId { get; set; }
    /// <summary>El cliente no tenía ningún usuario esperando ser anonimizado: nada que hacer.</summary>
    public bool NadaQueHacer { get; set; }
    /// <summary>Se ha llegado al final de la operación.</summary>
    public bool Completo { get; set; }
    /// <summary>Usuario suspendido en Moodle.</summary>
    public bool Suspendido { get; set; }
    /// <summary>Matrículas gestionadas que se han quitado (solo con la opción «desmatricular»).</summary>
    public int Desmatriculado { get; set; }
    /// <summary>Lo que pasó si el cliente no ha quedado anonimizado del todo; si no, null.</summary>
    public string? Error { get; set; }
}

/// <summary>Resultado de un reintento en lote.</summary>
public sealed class ResultadoReintentoAnonimizacion
{
    /// <summary>
    /// One line per failed client. The batch stops at the first failure, so it holds at most one
    /// entry.
    /// </summary>
    public List<string> Mensajes { get; } = [];
    public int Correctas { get; set; }
    public int Errores { get; set; }
}

/// <summary>
/// Derecho de supresión (RGPD art. 17) en Moodle: suspender al usuario y sustituir su nombre, correo y DNI
/// por datos que ya no permitan reconocerlo.
/// </summary>
/// <remarks>
/// <para><b>Se anonimiza, no se borra.</b> Borrar el usuario de Moodle borraría también lo que el cliente ha
/// escrito allí; lo que se busca es que nadie pueda reconocer a esa persona.</para>
/// <para>Moodle no admite vacíos en el usuario de acceso, el nombre, los apellidos ni el correo: llevan un texto
/// fijo de anonimizado con el id del usuario como sufijo, de modo que no hay dos iguales.</para>
/// </remarks>
public sealed class AnonimizacionMoodle
{
    /// <summary>
    /// All Moodle writes go through this interface, so tests can substitute it.
    /// </summary>
    private readonly IClienteMoodle _moodle;
    private readonly MoodleRepository _repo;
    private readonly string _alDarDeBaja;
    /// <summary>
    /// The clock only timestamps the log entries.
    /// </summary>
    private readonly Func<DateTime> _ahora;

    /// <summary>
    /// <paramref name="moodle"/>, para poder montarlo en pruebas sin tirar de red. <br/>
    /// <paramref name="alDarDeBaja"/>: «suspender» (por defecto) o «desmatricular».
    /// </summary>
    public AnonimizacionMoodle(IClienteMoodle moodle, string alDarDeBaja = "suspender",
        MoodleRepository? repo = null, Func<DateTime>? ahora = null)
    {
        _moodle = moodle ?? throw new ArgumentNullException(nameof(moodle));
        // Any value other than "desmatricular", including null or different casing, becomes
        // "suspender".
        _alDarDeBaja = alDarDeBaja == "desmatricular"
            ? "desmatricular"
            : "suspender";
        _repo = repo ?? new MoodleRepository();
        _ahora = ahora ?? (() => DateTime.Now);
    }

    /// <summary>Crea el servicio con la configuración y el cliente que corresponden a las opciones.</summary>
    public static AnonimizacionMoodle DeConfiguracion(OpcionesMoodle? o = null)
    {
        // With no options passed, the stored ones are read. The client and the leave action both
        // come from the same options.
        o ??= MoodleService.Opciones();
        return new AnonimizacionMoodle(MoodleService.CrearCliente(o), MoodleService.AccionBaja(o));
    }

    /// <summary>
    /// ¿Hay que anonimizar en Moodle algún usuario de este cliente? Sirve para no poner en marcha el servicio
    /// cuando no hay nada que hacer.
    /// </summary>
    public static bool Pendiente(int clienteId)
        => new MoodleRepository().UsuarioPendienteDeAnonimizar(clienteId) > 0;

    /// <summary>
    /// Los datos con los que quedaría el usuario: suspendido y con un sufijo único por usuario.
    /// </summary>
    public static CambiosUsuarioMoodle DatosAnonimos(int usuarioMoodleId)
    {
        // El id del usuario da un sufijo que no se repite.
        string sufijo = usuarioMoodleId.ToString(CultureInfo.InvariantCulture);

        // Example: user 42 gets username "anonimizado42", first name "Cliente" and surname
        // "anonimizado 42", and the e-mail uses the same suffix. The id makes every field unique
        // per user. IdNumber is emptied, not filled.
        return new CambiosUsuarioMoodle
        {
            Suspendido = true,
            Username = "anonimizado" + sufijo,
            Nombre = "Cliente",
            Apellidos = "anonimizado " + sufijo,
            // Dominio reservado (RFC 2606): no es un correo real ni entrega nada.
            Email = "anonimizado" + sufijo + "@anonimo.invalid",
            IdNumber = "",
        };
    }

    /// <summary>
    /// Anonimiza en Moodle a <paramref name="clienteId"/> y deja la cola sin pendientes suyos.
    /// </summary>
    /// <remarks>
    /// <para><b>Lo primero es suspender</b>, para que el usuario deje de tener acceso.</para>
    /// <para>Si algún paso falla, o Moodle no está accesible, el usuario queda pendiente y
    /// <see cref="ReintentarPendientesAsync"/> vuelve a él; la operación, anotada en el registro. Cada paso
    /// deja lo hecho hecho: no se vuelve atrás lo ya cambiado en Moodle.</para>
    /// </remarks>
    public async Task<ResultadoAnonimizacionMoodle> AnonimizarAsync(int clienteId, CancellationToken ct = default)
    {
        // The licence check comes before any read or Moodle call, so without write permission
        // nothing changes.
        Licencias.LicenciaService.ExigirEscritura("anonimizar clientes en Moodle");

        var res = new ResultadoAnonimizacionMoodle { ClienteId = clienteId };
        // A value of 0 or less means no user is pending. The result is then both NadaQueHacer and
        // Completo, and nothing is logged.
        int uid = _repo.UsuarioPendienteDeAnonimizar(clienteId);
        if (uid <= 0)
        {
            res.NadaQueHacer = true;
            res.Completo = true;
            return res;
        }

        // Holds the step in progress, so the error text names exactly where the process stopped.
        string paso = "";
        try
        {
            paso = "suspender al usuario";
            // A separate call only suspends the user. Access is cut even if overwriting the data
            // fails afterwards.
            await _moodle.ActualizarUsuarioAsync(uid, new CambiosUsuarioMoodle { Suspendido = true }, ct).ConfigureAwait(false);
            res.Suspendido = true;

            paso = "anonimizar sus datos";
            // Suspension is set again here together with the replacement data.
            await _moodle.ActualizarUsuarioAsync(uid, DatosAnonimos(uid), ct).ConfigureAwait(false);

            // Solo si se ha elegido desmatricular: se quitan las matrículas gestionadas del cliente.
            if (_alDarDeBaja == "desmatricular")
            {
                // Each managed enrolment uses its own Moodle user id when one is recorded, and the
                // pending uid otherwise. Cancellation is checked between courses.
                foreach (var g in _repo.Gestionadas(clienteId))
                {
                    ct.ThrowIfCancellationRequested();
                    paso = "desmatricularlo del curso " + g.CursoId.ToString(CultureInfo.InvariantCulture);
                    await _moodle.DesmatricularAsync(g.MoodleUsuarioId > 0 ? g.MoodleUsuarioId : uid, g.CursoId, ct).ConfigureAwait(false);
                    res.Desmatriculado++;
                }
            }

            // The client is marked only after every step has succeeded. A failure leaves it
            // pending, and the next attempt starts again from suspension.
            _repo.MarcarAnonimizadoEnMoodle(clienteId);
            res.Completo = true;
            Registrar(clienteId, uid, DetalleCorrecto(res), null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Queda pendiente y se reintenta cuando Moodle vuelva a responder.
            res.Error = "No se pudo " + paso + " en Moodle: " + Explicar(ex);
            // The failure is logged with the step that failed. Cancellation is rethrown above
            // without logging and leaves the client pending.
            Registrar(clienteId, uid, "Anonimización en Moodle pendiente: " + paso, Explicar(ex));
        }

        return res;
    }

    /// <summary>
    /// Reintenta los usuarios pendientes de todos los clientes, en el orden que da el repositorio. Se para en
    /// el primero que falla.
    /// </summary>
    public async Task<ResultadoReintentoAnonimizacion> ReintentarPendientesAsync(CancellationToken ct = default)
    {
        var res = new ResultadoReintentoAnonimizacion();

        // Example: with three pending clients where the second fails, the result is Correctas 1
        // and Errores 1, and the third is not attempted.
        foreach (int cliente in _repo.ClientesPendientesDeAnonimizar())
        {
            ct.ThrowIfCancellationRequested();
            var r = await AnonimizarAsync(cliente, ct).ConfigureAwait(false);
            if (r.Completo) res.Correctas++;
            else
            {
                // Si uno falla, lo más probable es que Moodle no responda: no se sigue con los demás.
                res.Errores++;
                res.Mensajes.Add("Cliente " + cliente.ToString(CultureInfo.InvariantCulture) + ": " + r.Error);
                break;
            }
        }

        return res;
    }

    /// <summary>
    /// Example: two enrolments removed adds "; desmatriculado de 2 curso(s)" to the detail.
    /// </summary>
    private static string DetalleCorrecto(ResultadoAnonimizacionMoodle r)
        => "Usuario de Moodle suspendido y anonimizado (derecho de supresión)"
         + (r.Desmatriculado > 0 ? $"; desmatriculado de {r.Desmatriculado} curso(s)" : "");

    /// <summary>
    /// A MoodleException with a code gets that code in brackets before its message. Any other
    /// exception gives its message only.
    /// </summary>
    private static string Explicar(Exception ex)
        => ex is MoodleException me && !string.IsNullOrEmpty(me.Codigo) ? "[" + me.Codigo + "] " + me.Message : ex.Message;

    /// <summary>
    /// Apunta el paso en el registro de sincronización con Moodle.
    /// </summary>
    private void Registrar(int clienteId, int usuarioId, string detalle, string? error)
    {
        // A logging failure goes to the general log and is swallowed, so it does not turn a
        // completed erasure into an error.
        try
        {
            _repo.Registrar(_ahora(), SincronizacionMoodle.Codigo(AccionMoodle.Olvidar),
                            clienteId, usuarioId, detalle: detalle, error: error);
        }
        catch (Exception ex)
        {
            // Anotar no puede tirar abajo lo hecho ya.
            Logger.Escribir("Moodle: no se pudo registrar la anonimización: " + ex.Message);
        }
    }
}
