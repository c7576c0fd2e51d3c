/*
 * Keeps one running copy per Windows user by means of a named mutex and a named auto-reset event
 * derived from it. Intentar either takes the mutex, or signals the event so the running copy comes
 * to the front and then waits briefly in case that copy exits. The owner calls
 * MostrarVentanaAlRecibirAviso on the interface thread. That starts a background thread which
 * turns each signal into a BeginInvoke of TraerAlFrente. Dispose stops that thread through _fin
 * and gives back the mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace Zalvolin.Infrastructure
{
    #region Zalvolin - InstanciaUnica
    /*
     * Qué es
     * - Un mutex con nombre por usuario: la primera instancia se lo queda y la
     *   segunda avisa a la primera para que traiga su ventana al frente.
    */
    /// <summary>
    /// Garantiza una única instancia del programa por usuario.
    /// </summary>
    public sealed class InstanciaUnica : IDisposable
    {
        /// <summary>
        /// When this environment variable is "1", Intentar returns an instance with no mutex or
        /// event, so every copy starts and nothing listens.
        /// </summary>
        public const string VariableMultiinstancia = "ZALVOLIN_MULTIINSTANCIA";

        private readonly Mutex _mutex;                 
        private readonly EventWaitHandle _aviso;       
        private Thread _hilo;
        private bool _liberada;

        // Permite que la instancia avisada traiga su ventana al frente.
        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        /// <summary>Se levanta cuando otra instancia avisa.</summary>
        public event Action MostrarSolicitado;

        private InstanciaUnica(Mutex mutex, EventWaitHandle aviso) { _mutex = mutex; _aviso = aviso; }

        // En Linux (Mono) el mutex y el evento con nombre solo valen dentro del proceso: ahí hacen
        // sus veces un bloqueo del sistema sobre un archivo por usuario y otro archivo que la
        // segunda instancia toca y la primera vigila.
        private static bool EsUnix => Environment.OSVersion.Platform == PlatformID.Unix;
        private readonly FileStream _bloqueo;
        private readonly FileSystemWatcher _vigia;

        private InstanciaUnica(FileStream bloqueo, FileSystemWatcher vigia, EventWaitHandle aviso)
        {
            _bloqueo = bloqueo; _vigia = vigia; _aviso = aviso;
        }

        private readonly ManualResetEvent _fin = new ManualResetEvent(false);

        public static string NombreMutex(string sufijo = null)
        {
            string usuario;
            try { usuario = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
            catch { usuario = Environment.UserName; }

            // The user's SID, or the user name if that fails, makes the name per user, and Local\
            // keeps it within the current session; a sufijo gives a separate group of instances.
            return @"Local\Zalvolin-" + usuario + (string.IsNullOrEmpty(sufijo) ? "" : "-" + sufijo);
        }

        /// <summary>
        /// Intenta quedarse el mutex. Si ya hay otra instancia, la avisa y espera hasta
        /// esperaMs a que lo suelte; si no lo suelta, devuelve null.
        /// </summary>
        public static InstanciaUnica Intentar(string sufijo = null, int esperaMs = 3000)
        {
            if (Environment.GetEnvironmentVariable(VariableMultiinstancia) == "1")
                return new InstanciaUnica(null, null);

            string nombre = NombreMutex(sufijo);
            if (EsUnix) return IntentarConArchivo(nombre, esperaMs);
            var mutex = new Mutex(false, nombre);
            // Both copies open the same event, named after the mutex, which is how the second copy
            // reaches the first.
            var aviso = new EventWaitHandle(false, EventResetMode.AutoReset, nombre + "-mostrar");

            // Primera instancia: se queda el mutex.
            if (TomarMutex(mutex, 0)) return new InstanciaUnica(mutex, aviso);

            // Ya hay otra: se la avisa y se espera por si suelta el mutex.
            try { AllowSetForegroundWindow(-1 /* ASFW_ANY */); } catch { }
            aviso.Set();

            // If the first copy releases within esperaMs (for example 3000 ms while it closes),
            // this copy takes over; otherwise it releases its handles and returns null.
            if (TomarMutex(mutex, esperaMs)) return new InstanciaUnica(mutex, aviso);

            mutex.Dispose(); aviso.Dispose();
            return null;
        }

        /// <summary>
        /// Lo mismo que Intentar con archivos en la carpeta temporal: el bloqueo (fcntl) lo suelta
        /// el sistema aunque el proceso muera, y el aviso es una escritura en el archivo «-mostrar».
        /// </summary>
        private static InstanciaUnica IntentarConArchivo(string nombre, int esperaMs)
        {
            string archivo = nombre;
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/' })) archivo = archivo.Replace(c, '_');
            string carpeta = Path.GetTempPath();
            string rutaAviso = Path.Combine(carpeta, archivo + "-mostrar");
            var bloqueo = new FileStream(Path.Combine(carpeta, archivo + ".lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);

            if (TomarArchivo(bloqueo, 0)) return Primera(bloqueo, carpeta, rutaAviso);

            // Ya hay otra: se la avisa y se espera por si suelta el bloqueo.
            try { File.WriteAllText(rutaAviso, DateTime.Now.Ticks.ToString()); } catch (IOException) { }
            if (TomarArchivo(bloqueo, esperaMs)) return Primera(bloqueo, carpeta, rutaAviso);

            bloqueo.Dispose();
            return null;
        }

        // La instancia que se queda el bloqueo vigila el archivo de aviso y lo pasa al evento que
        // espera el hilo de Escuchar.
        private static InstanciaUnica Primera(FileStream bloqueo, string carpeta, string rutaAviso)
        {
            var aviso = new EventWaitHandle(false, EventResetMode.AutoReset);
            var vigia = new FileSystemWatcher(carpeta, Path.GetFileName(rutaAviso))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
            };
            vigia.Changed += (s, e) => aviso.Set();
            vigia.Created += (s, e) => aviso.Set();
            vigia.EnableRaisingEvents = true;
            return new InstanciaUnica(bloqueo, vigia, aviso);
        }

        private static bool TomarArchivo(FileStream bloqueo, int ms)
        {
            // Se reintenta cada 100 ms hasta agotar la espera.
            for (var reloj = System.Diagnostics.Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try { bloqueo.Lock(0, 1); return true; }
                catch (IOException) { if (reloj.ElapsedMilliseconds >= ms) return false; }
            }
        }

        private static bool TomarMutex(Mutex mutex, int ms)
        {
            try { return mutex.WaitOne(ms); }
            // Un mutex abandonado queda en manos de quien lo espera.
            catch (AbandonedMutexException) { return true; }
        }

        /// <summary>Hilo de fondo que escucha los avisos de otras instancias.</summary>
        public void Escuchar()
        {
            if (_aviso == null || _hilo != null) return;

            _hilo = new Thread(() =>
            {
                // Si se señala _fin se deja de escuchar.
                var esperas = new WaitHandle[] { _aviso, _fin }; 

                // WaitAny returns 0 for _aviso and 1 for _fin, so the loop runs the handlers once
                // per signal and ends when _fin is set; handler errors are swallowed so listening
                // goes on.
                try
                {
                    while (WaitHandle.WaitAny(esperas) == 0)
                    {
                        try { MostrarSolicitado?.Invoke(); } catch { }
                    }
                }
                catch (ObjectDisposedException) { } // Dispose ya cerró los handles
            }) { IsBackground = true, Name = "InstanciaUnica" };
            _hilo.Start();
        }

        /// <summary>
        /// Trae al frente la ventana principal cada vez que llega un aviso.
        /// </summary>
        public void MostrarVentanaAlRecibirAviso()
        {
            // Control creado en el hilo de interfaz para pasar el aviso desde el hilo de fondo.
            var sincro = new Control();
            sincro.CreateControl();
            // Reading Handle forces the window handle to exist now, on this thread, so BeginInvoke
            // from the background thread is marshalled to it.
            _ = sincro.Handle;

            MostrarSolicitado += () =>
            {
                // BeginInvoke throws InvalidOperationException when the handle no longer exists,
                // for example during shutdown, and that signal is then ignored.
                try { sincro.BeginInvoke(new Action(TraerAlFrente)); }
                catch (InvalidOperationException) { } 
            };

            Escuchar();
        }

        private static void TraerAlFrente()
        {
            // formulario principal visible; si no, cualquiera visible
            var abiertas = System.Windows.Forms.Application.OpenForms.Cast<Form>()
                .Where(f => f.Owner == null && !f.IsDisposed).ToList();

            // Only top-level forms count. A visible frmPrincipal wins, then any visible form, then
            // a hidden one, which is shown first.
            Form f = abiertas.FirstOrDefault(x => x.Visible && x.GetType().Name == "frmPrincipal")
                  ?? abiertas.FirstOrDefault(x => x.Visible)
                  ?? abiertas.FirstOrDefault();

            if (f == null) return;
            if (!f.Visible) f.Show();
            // user32 solo existe en Windows; en Mono basta con el propio formulario.
            if (f.WindowState == FormWindowState.Minimized)
            {
                if (EsUnix) f.WindowState = FormWindowState.Normal; else ShowWindow(f.Handle, 9 /* SW_RESTORE */);
            }

            f.Activate();
            if (!EsUnix) SetForegroundWindow(f.Handle);
        }

        public void Dispose()
        {
            if (_liberada) return;
            _liberada = true;

            _fin.Set();   // deja de escuchar avisos
            if (_mutex != null)
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that case is ignored and the handle is still disposed.
                try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
                _mutex.Dispose();
            }
            _vigia?.Dispose();
            if (_bloqueo != null)
            {
                try { _bloqueo.Unlock(0, 1); } catch (IOException) { }
                _bloqueo.Dispose();
            }
            _aviso?.Dispose();
            _fin.Dispose();
        }
    }
    #endregion
}
