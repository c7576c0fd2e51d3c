/*
 * Runs the program's startup in a fixed order, stopping early at each stage that fails. Velopack's
 * hook runs first and may end the process, and a single-instance guard stops second copies.
 * Windows Forms is then configured and the database is prepared, and a failure there shows a
 * message and exits. Only after all of that does the login form run the message loop. The restart
 * callback hands the updated version to the rest of the app through the static
 * ActualizacionesService.VersionRecienInstalada, which later screens can read.
 */
using System.IO;
using System.Windows.Forms;
using Velopack;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Verifactu;

namespace Zalvolin;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Velopack DEBE ser lo primero del Main: durante la instalación/actualización se arranca
        // el ejecutable de la app con argumentos concretos (install/updated/...) que el SDK intercepta
        // aquí para limpiar, configurar accesos directos y terminar el proceso antes de mostrar
        // nada. SetAutoApplyOnStartup(false): es nuestra propia app quien decide cuándo reiniciar.
        // OnRestarted se dispara justo después de que la actualización se aplique y la app
        // reencienda: ahí marcamos "acaba de actualizarse" para que el login lo anuncie.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnRestarted(v =>
            {
                // The version argument may be null, and the null-conditional call then stores null
                // instead of throwing.
                ActualizacionesService.VersionRecienInstalada = v?.ToString();
            }).Run();

        // Instancia única viva toda la sesión (la suelta al salir): una segunda ejecución avisa a
        // ésta para que se traiga la ventana al frente y se cierra sin más.
        using var instanciaUnica = InstanciaUnica.Intentar();
        // Returning here skips database setup entirely, so a second copy never opens the database.
        if (instanciaUnica == null) return;

        // This has to run before InicializarBaseDatos, because that method can already show a
        // MessageBox.
        ApplicationConfiguration.Initialize();

        // The user has already seen the error, and returning still disposes instanciaUnica through
        // the using, which releases the lock.
        if (!InicializarBaseDatos()) return;

        instanciaUnica.MostrarVentanaAlRecibirAviso();
        VerifactuUiArranque.Iniciar();     // aviso único de Verifactu si hay envíos bloqueados
        // Application.Run blocks until the login form's message loop ends, so the next line runs
        // only when the app exits.
        Application.Run(new frmLogin());
        VerifactuUiArranque.Cerrar();      // drena lo que quede y cierra el reporte al SALIR (no entre ventanas)
    }

    /// <summary>
    /// Resuelve la ruta de la BD (en la nube si hay config) y crea el esquema si falta. Devuelve
    /// false si no se puede abrir o conectar (en ese caso ya ha avisado al usuario).
    /// </summary>
    private static bool InicializarBaseDatos()
    {
        // Declared outside the try so the catch can show the path; if it is still null, the
        // failure came before path resolution and the message ends with "." instead.
        string? ruta = null;
        try
        {
            Preinstalacion.AplicarSiHay();   // si venía en una carpeta con la preinstalación, la aplica (sin pisar una config ya guardada)
            // Loaded after the preinstallation step so that a configuration it just applied is the
            // one read.
            var cfg = ConfigManager.Cargar();
            ruta = Db.ResolverRuta(cfg?.config?.rutaBD);
            PerfilesNegocio.Aplicar(cfg);    // /nube arranca siempre en red: quitar lo de uso personal si estaba
            VerifactuOpciones.Aplicar(cfg);  // estado del envío a la AEAT (activo / en pruebas)
            var rutaPlantilla = Path.Combine(AppContext.BaseDirectory, "Data", "zalvolin.db");
            // The template database sits next to the executable under Data, and the resolved path
            // must exist before this call.
            Db.Inicializar(ruta, rutaPlantilla);
            // Runs after Db.Inicializar so that it works on an initialised database.
            UsuariosRepository.HashearPasswordsEnClaro();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo abrir la base de datos" + (ruta != null ? ":\n" + ruta : ".") + "\n\n" + ex.Message,
                "Zalvolin", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
