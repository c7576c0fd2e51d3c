/*
 * Bridges the forms to the Moodle sync engine. Each entry point reads the options and returns
 * quietly unless Moodle is active and syncing is enabled or explicitly forced. It then runs the
 * engine call on a thread-pool thread and turns the returned plan and result into notices. The
 * fire-and-forget wrappers discard the task, so every async method catches its own exceptions and
 * reports them rather than letting them escape. Notices go to the calling control unless it was
 * disposed while the work ran, in which case they go to the main window. The periodic pass runs on
 * two WinForms timers tied to the main form's lifetime.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services.Moodle;

namespace Zalvolin.Views;

/// <summary>
/// Integración de Moodle en los formularios. Dispara la sincronización de un cliente o de los profesores tras cambiar sus
/// datos y convierte el resultado del motor en un aviso en la interfaz. No decide nada: el motor hace el trabajo y aquí solo
/// se avisa. Todo va en segundo plano y comprueba antes que Moodle esté activo: sin ello es del todo inerte.
/// </summary>
public static class MoodleUi
{
	/// <summary>Espera al abrirse la ventana: que la primera comprobación no compita con la carga de la pantalla.</summary>
	private const int RetrasoInicialMs = 20_000;

	/// <summary>Cada cuánto se repite la pasada automática.</summary>
	private const int ComprobacionMs = 10 * 60_000;

	/// <summary>
	/// Shorthand for the localised text lookup; every message here passes its own default text
	/// alongside the key.
	/// </summary>
	private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

	/// <summary>Se llama al cerrar la ventana de altas y bajas. No espera: avisa si hay algo que decir.</summary>
	public static void TrasCambioMatriculas(Control? origen, int clienteId) => _ = SincronizarClienteAsync(origen, clienteId);

	/// <summary>
	/// forzar marks a manual request. Only then are "not configured", "no linked courses" and
	/// "already up to date" reported; automatic calls stay silent in those cases. Any exception,
	/// including one from the engine, ends in a single warning notice.
	/// </summary>
	public static async Task SincronizarClienteAsync(Control? origen, int clienteId, bool forzar = false)
	{
		try
		{
			var opciones = MoodleService.Opciones();

			// "Sincronizar ahora" desde la ficha sí que avisa si la cosa no está activada: quien lo pide quiere el resultado,
			// no que no pase nada en silencio.
			if (forzar && !MoodleService.Activo(opciones))
			{
				Avisos.Aviso(origen, T("Moodle_SinConfigurar", "Moodle no está configurado: indique la dirección y el token en Opciones › Moodle."));
				return;
			}

			// Sin activar, o con la sincronización automática apagada y sin haberla pedido a mano, es del todo inerte.
			if (!MoodleService.Activo(opciones) || (!forzar && !opciones.sincronizar_al_matricular))
				return;

			// Si el cliente no tiene nada que ver con Moodle se descarta aquí, sin llegar a conectar.
			if (!new MoodleRepository().ClienteImplicado(clienteId))
			{
				if (forzar)
					Avisos.Info(origen, T("Moodle_ClienteSinCursos", "El cliente no tiene matrículas en actividades enlazadas con Moodle."));
				return;
			}

			// Toda la operación en un hilo aparte para no bloquear la interfaz.
			var sinc = SincronizacionMoodle.DeConfiguracion(opciones);
			// Awaiting captures the caller's context, so when this is called from the UI thread
			// the notices below are shown back on it.
			var (plan, resultado) = await Task.Run(() => sinc.SincronizarClienteAsync(clienteId));

			// The origin form may have closed during the await, and a disposed control cannot own
			// a notice, so the main window is used instead.
			var ventana = origen is null || origen.IsDisposed ? FormBase.VentanaPrincipal : origen;
			// Sincronizar sin que se hiciera nada: con el aviso la persona sabe que la cosa ha ido.
			if (forzar && plan.Vacio && plan.Problemas.Count == 0)
				Avisos.Info(ventana, T("Moodle_ClienteAlDia", "Moodle ya está al día para este cliente."));
			// Errors and successes are exclusive: if any operation failed, only the error count
			// and the first error message are shown, even if others succeeded. For example, 3
			// correct and 1 error gives just the one-error warning followed by the first message.
			if (resultado.Errores > 0)
				Avisos.Aviso(ventana,
					string.Format(T("Moodle_AvisoError", "Moodle: {0} operación(es) con error. Revise el registro en Actividades › Moodle."), resultado.Errores) +
					" " + (resultado.MensajesError.Count > 0 ? resultado.MensajesError[0] : ""));
			else if (resultado.Correctas > 0)
				Avisos.Info(ventana, string.Format(T("Moodle_AvisoHecho", "Moodle actualizado: {0} operación(es)."), resultado.Correctas));
			// Plan problems are reported separately from the result, and only the first is named,
			// so several problems still produce a single notice.
			if (plan.Problemas.Count > 0)
				Avisos.Aviso(ventana, string.Format(T("Moodle_AvisoProblema", "No se pudo pasar a Moodle: {0}."), plan.Problemas[0].Motivo));
		}
		catch (Exception ex)
		{
			Avisos.Aviso(origen is null || origen.IsDisposed ? FormBase.VentanaPrincipal : origen,
				T("Moodle_AvisoFallo", "No se pudo sincronizar con Moodle: ") + ex.Message);
		}
	}

	/// <summary>Se llama tras cambiar un profesor: sincroniza sus matrículas como profesor en Moodle.</summary>
	public static void TrasCambioProfesor(Control? origen, int profesorId) => _ = SincronizarProfesoresAsync(origen, profesorId);

	/// <summary>
	/// Se llama al cerrar la ventana de profesores: ahí no se sabe a cuál se ha tocado, así que se sincroniza el profesorado
	/// entero.
	/// </summary>
	public static void TrasCambioProfesores(Control? origen) => _ = SincronizarProfesoresAsync(origen, null);

	/// <summary>
	/// Same flow as the client sync but gated on the teacher-sync setting. A null profesorId means
	/// the whole teaching staff and skips the per-teacher relevance check.
	/// </summary>
	public static async Task SincronizarProfesoresAsync(Control? origen, int? profesorId, bool forzar = false)
	{
		try
		{
			var opciones = MoodleService.Opciones();

			if (forzar && !MoodleService.ProfesoresActivo(opciones))
			{
				// When forced, the message tells apart Moodle being unconfigured from only the
				// teacher sync being disabled.
				Avisos.Aviso(origen, MoodleService.Activo(opciones)
					? T("Moodle_ProfesoresDesactivado", "La sincronización de profesores está desactivada (Opciones › Moodle).")
					: T("Moodle_SinConfigurar", "Moodle no está configurado: indique la dirección y el token en Opciones › Moodle."));
				return;
			}
			// Automatic calls reuse the sincronizar_al_matricular switch, so turning it off also
			// silences teacher syncs after edits.
			if (!MoodleService.ProfesoresActivo(opciones) || (!forzar && !opciones.sincronizar_al_matricular))
				return;

			// Only a single teacher is pre-checked here; with null the repository is not consulted
			// and the engine's plan decides.
			if (profesorId is not null && !new MoodleProfesoresRepository().ProfesorImplicado(profesorId.Value, DateTime.Today))
			{
				if (forzar)
					Avisos.Info(origen, T("Moodle_ProfesorSinCursos", "El profesor no imparte ninguna actividad enlazada con Moodle."));
				return;
			}

			var sinc = SincronizacionProfesoresMoodle.DeConfiguracion(opciones);
			// Both branches yield a (plan, result) pair, so the reporting below is shared.
			var (plan, resultado) = await Task.Run(async () =>
			{
				if (profesorId is not null)
					return await sinc.SincronizarProfesorAsync(profesorId.Value);

				// Sin profesor concreto: se prepara y se ejecuta la sincronización de todos.
				var p = await sinc.PrepararAsync(null);
				// An empty plan skips EjecutarAsync and uses a new result object, so nothing is
				// executed when there is nothing to do.
				return (p, p.Vacio ? new ResultadoSincronizacionMoodle() : await sinc.EjecutarAsync(p));
			});

			var ventana = origen is null || origen.IsDisposed ? FormBase.VentanaPrincipal : origen;
			if (forzar && plan.Vacio && plan.Problemas.Count == 0)
				Avisos.Info(ventana, T("Moodle_ProfesorAlDia", "Moodle ya está al día para este profesor."));
			if (resultado.Errores > 0)
				Avisos.Aviso(ventana,
					string.Format(T("Moodle_AvisoError", "Moodle: {0} operación(es) con error. Revise el registro en Actividades › Moodle."), resultado.Errores) +
					" " + (resultado.MensajesError.Count > 0 ? resultado.MensajesError[0] : ""));
			else if (resultado.Correctas > 0)
				Avisos.Info(ventana, string.Format(T("Moodle_AvisoHechoProfesores", "Moodle actualizado (profesores): {0} operación(es)."), resultado.Correctas));
			// The single reported problem is prefixed with its Profesor value, so the notice says
			// which teacher it concerns.
			if (plan.Problemas.Count > 0)
				Avisos.Aviso(ventana, string.Format(T("Moodle_AvisoProblema", "No se pudo pasar a Moodle: {0}."),
					plan.Problemas[0].Profesor + ": " + plan.Problemas[0].Motivo));
		}
		catch (Exception ex)
		{
			Avisos.Aviso(origen is null || origen.IsDisposed ? FormBase.VentanaPrincipal : origen,
				T("Moodle_AvisoFallo", "No se pudo sincronizar con Moodle: ") + ex.Message);
		}
	}

	/// <summary>
	/// Lanza la pasada automática de Moodle al abrirse la aplicación y la repite mientras esté abierta. No espera: corre sola
	/// y avisa a la persona cuando el resultado lo merece.
	/// </summary>
	public static void InstalarPeriodica(Form principal)
	{
		// Created once and captured by every tick, so all passes use the same service instance.
		var servicio = new SincronizacionPeriodica(null, null, null, null, null, null);
		// The first pass runs 20 seconds after startup, then every 10 minutes. Both timers start
		// together, so the periodic one first fires 10 minutes after opening, not 10 minutes after
		// the initial pass.
		var inicial = new System.Windows.Forms.Timer { Interval = RetrasoInicialMs };
		var periodico = new System.Windows.Forms.Timer { Interval = ComprobacionMs };

		// Being async void, nothing awaits it, so the body catches every exception and only logs
		// it; failed ticks show nothing to the user.
		async void Ejecutar()
		{
			try
			{
				var opciones = MoodleService.Opciones();

				// Se mira antes de la pasada: indica si la anterior fue correcta.
				bool anteriorCorrecta = SincronizacionPeriodica.Ultima(opciones) is null || opciones.ultima_sincronizacion_correcta;
				var resultado = await Task.Run(() => servicio.ComprobarAsync());
				// No notice if the main window closed while the pass ran, or if DebeAvisar, given
				// the result and the previous outcome, returns false.
				if (principal.IsDisposed || !SincronizacionPeriodica.DebeAvisar(resultado, anteriorCorrecta))
					return;
				Avisos.Info(principal, string.Format(
					T("MoodlePeriodica_Aviso", "Moodle (sincronización automática): {0}. Revise el registro en Actividades › Moodle."), resultado.Resumen));
			}
			catch (Exception ex)
			{
				Logger.Escribir("Moodle (sincronización periódica): " + ex.Message);
			}
		}

		// The initial timer stops itself before its pass so it fires exactly once.
		inicial.Tick += (_, _) => { inicial.Stop(); Ejecutar(); };
		periodico.Tick += (_, _) => Ejecutar();
		inicial.Start();
		periodico.Start();
		// Both timers are disposed when the main form closes, which also ends further ticks.
		principal.FormClosed += (_, _) => { inicial.Dispose(); periodico.Dispose(); };
	}

	/// <summary>
	/// Anonimiza en Moodle al cliente que se acaba de borrar para el RGPD, si está pendiente de ello. En segundo plano; los
	/// fallos se avisan y no se propagan.
	/// </summary>
	public static async Task AnonimizarClienteAsync(Control? origen, int clienteId)
	{
		try
		{
			// Returns before reading options, so a deleted client with nothing pending produces no
			// notice at all.
			if (!AnonimizacionMoodle.Pendiente(clienteId))
				return;

			var opciones = MoodleService.Opciones();
			if (!MoodleService.Activo(opciones))
			{
				// El usuario de Moodle del cliente existe y no se ha podido anonimizar: la persona tiene que saberlo, para
				// repetirlo cuando Moodle esté operativo.
				Avisos.Aviso(Destino(), T("Moodle_AnonSinConfigurar", "El cliente tenía usuario en Moodle y no se ha anonimizado allí: Moodle no está configurado o su licencia no lo incluye. Repítalo desde su ficha cuando lo esté."));
				return;
			}

			// An incomplete result carries its error text, which is inserted into the pending
			// notice.
			var resultado = await Task.Run(() => AnonimizacionMoodle.DeConfiguracion(opciones).AnonimizarAsync(clienteId));
			if (resultado.Completo)
				Avisos.Exito(Destino(), T("Moodle_AnonHecho", "Su usuario de Moodle queda suspendido y anonimizado."));
			else
				Avisos.Aviso(Destino(), string.Format(T("Moodle_AnonPendiente", "El cliente está anonimizado, pero falta anonimizar su usuario de Moodle. {0} Repítalo desde su ficha (Utilidades) o se hará en la siguiente sincronización automática."), resultado.Error));
		}
		catch (Exception ex)
		{
			// Unexpected failures are both logged with the client id and shown, unlike the
			// periodic pass, which only logs.
			Logger.Escribir("Moodle: anonimización del cliente " + clienteId + ": " + ex.Message);
			Avisos.Aviso(Destino(), T("Moodle_AnonFallo", "No se pudo anonimizar su usuario de Moodle: ") + ex.Message);
		}

		// A local function evaluated at each notice, so the disposed check reflects the state
		// after the await.
		Control Destino() => origen is not null && !origen.IsDisposed ? origen : FormBase.VentanaPrincipal;
	}
}
