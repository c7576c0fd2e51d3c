/*
 * Runs the start-up and shutdown steps for the event log; every failure is logged rather than
 * thrown, so it never stops the application from opening or closing.
 */
using System;
using System.Threading.Tasks;
using Zalvolin.Helpers;

namespace Zalvolin.Services.Verifactu
{
    /// <summary>
    /// Lo que hay que hacer al arrancar y al cerrar la aplicación: registra los eventos
    /// de arranque y de cierre y, en la modalidad No VERI*FACTU, hace en segundo plano
    /// las comprobaciones de arranque y firma los registros pendientes, porque pueden
    /// tardar.
    /// </summary>
    public static class VerifactuUiArranque
    {
        public static void Iniciar()
        {
            try
            {
                RegistroEventosService.AlArrancar();
                // The background task is not awaited, so Iniciar returns at once while the checks
                // and signing run.
                Task.Run(() =>
                {
                    try
                    {
                        var contexto = ContextoSistema.Actual();
                        // The checks and the signing run only when the current context is in No
                        // VERI*FACTU mode.
                        if (!contexto.NoVerifactu) return;
                        RegistroEventosService.ComprobarYRegistrar(contexto);
                        FirmaRegistrosService.FirmarPendientesConfigurado(contexto, true);
                    }
                    catch (Exception ex) { Logger.Escribir("No VERI*FACTU (comprobación de arranque): " + ex.Message); }
                });
            }
            catch (Exception ex) { Logger.Escribir("No VERI*FACTU (arranque): " + ex.Message); }
        }

        public static void Cerrar()
        {
            try { RegistroEventosService.RegistrarFin(); }
            catch (Exception ex) { Logger.Escribir("No VERI*FACTU (cierre): " + ex.Message); }
        }
    }
}
