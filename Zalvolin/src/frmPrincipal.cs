/*
 * Builds the main window at load time. It translates and themes the quick-access buttons, and
 * wires each button and menu entry to a screen behind a role permission and, for paid modules, a
 * licence check. It also fills the status bar with labels for licence state, centre data, backups,
 * notices, pending fee drafts, possible cancellations, updates and the running version. Several
 * startup steps run in the background and touch the bar only after returning to the UI thread
 * while the form still exists. The load handler's call order matters, because later steps find
 * items that earlier steps created, either by reference or by Name. Update checking, the download
 * with its progress dialog and the hand-off to the installer share the _actualizacion and
 * _actualizando fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FontAwesome.Sharp;
using Zalvolin.Views;
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using Zalvolin.Licencias;
using System.Linq;
using Zalvolin.Helpers;
using Zalvolin.Properties;

namespace Zalvolin
{
    public partial class frmPrincipal : FormBase
    {
        /// <summary>
        /// Status bar link for an available update. It stays hidden until
        /// MostrarActualizacionDisponible fills its text, tooltip and visibility, and a click on it
        /// starts DescargarEInstalar with the stored update.
        /// </summary>
        private ToolStripStatusLabel tsslActualizacion;
        /// <summary>
        /// Last update found by the background or the manual check. While it is null, a click on
        /// the bar link does nothing.
        /// </summary>
        private ActualizacionDisponible _actualizacion;
        /// <summary>
        /// True for the whole run of DescargarEInstalar, so a second click on the button or the bar
        /// link returns at once instead of starting a parallel download or install.
        /// </summary>
        private bool _actualizando = false;

        /// <summary>
        /// Actualizaciones: el botón de la barra y el aviso del pie. Al arrancar 
        /// se comprueban en segundo plano (si hay una nueva versión, aparece en el
        /// pie); también pueden comprobarse a mano con el botón.
        /// </summary>
        private void InstalarActualizaciones()
        {
            btnActualizaciones.Enabled = true;
            btnActualizaciones.Click += async (s, e) => await ComprobarActualizacionesAMano();

            // Created hidden and added to the bar here; only MostrarActualizacionDisponible makes
            // it visible.
            tsslActualizacion = new ToolStripStatusLabel { IsLink = true, Visible = false, LinkColor = Color.SeaGreen };
            tsslActualizacion.Click += async (s, e) =>
            {
                // Guards against a click before any update has been recorded.
                if (_actualizacion != null) await DescargarEInstalar(_actualizacion);
            };
            statusStripBar.Items.Add(tsslActualizacion);

            // Tras una actualización instalada, se le avisa una vez (cuando la 
            // barra ya está lista).
            if (ActualizacionesService.VersionRecienInstalada != null)
            {
                Avisos.Exito(this, string.Format(IdiomaManager.GetTexto("Actualizaciones_Instalada", "Zalvolin se ha actualizado a la versión {0}."),
                    ActualizacionesService.VersionCorta(ActualizacionesService.VersionRecienInstalada)));
            }

            // Not awaited: the method returns at its first await, so loading carries on while the
            // check waits in the background.
            ComprobarEnSegundoPlano();
        }

        private async void ComprobarEnSegundoPlano()
        {
            try
            {
                // Copies that are not installed never check in the background; the manual button
                // explains this to the user instead.
                if (!ActualizacionesService.EstaInstalada) return; // de desarrollo no hay
                // The wait does not block the UI thread. The form may be closed in the meantime,
                // which is why IsDisposed is checked below.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(8)); // que arranque antes
                // An update already left pending from earlier is used first; the online check runs
                // on the thread pool only when there is none. After the await, execution is back
                // on the UI thread, so the label can be set directly.
                var a = ActualizacionesService.Pendiente()
                        ?? await System.Threading.Tasks.Task.Run(() => ActualizacionesService.ComprobarAsync());
                if (a != null && !IsDisposed) MostrarActualizacionDisponible(a);
            }
            catch (Exception ex)
            {
                // Any failure, including a network error, is only logged. The automatic check
                // never shows a message box.
                Logger.Escribir("Comprobación de actualizaciones: " + ex.Message);
            }
        }

        private void MostrarActualizacionDisponible(ActualizacionDisponible a)
        {
            // Kept so that a later click on the bar link can install this same update.
            _actualizacion = a;
            tsslActualizacion.Text = ActualizacionesService.TextoAvisoBarra(a);
            // Release notes are turned into plain text with 400 passed as the limit. When the
            // service returns null, the fixed prompt text is used instead.
            tsslActualizacion.ToolTipText = ActualizacionesService.NotasEnTextoPlano(a.NotasMarkdown, 400)
                ?? "Pulse para descargar e instalar la nueva versión";
            tsslActualizacion.Visible = true;
        }

        private async System.Threading.Tasks.Task ComprobarActualizacionesAMano()
        {
            string titulo = IdiomaManager.GetTexto("Texto_Actualizaciones", "Actualizaciones");
            // A copy that is not installed only gets an informational message showing the running
            // version; nothing is checked or downloaded.
            if (!ActualizacionesService.EstaInstalada)
            {
                MessageBox.Show(this,
                    "Las actualizaciones automáticas solo funcionan en la versión instalada de Zalvolin (con el instalador "
                    + "Zalvolin-win-Setup.exe). Esta copia se está ejecutando sin instalar (por ejemplo, desde la carpeta de "
                    + "compilación).\n\nVersión en ejecución: v" + ActualizacionesService.VersionActual
                    + ".\nInstalador: https://zalvolin.example/actualizaciones/Zalvolin-win-Setup.exe",
                    titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // While a download or install is in progress, the button does nothing.
            if (_actualizando) return;

            // The button is disabled and the wait cursor shown during the check. The finally
            // undoes both on every path, including the error return.
            btnActualizaciones.Enabled = false;
            UseWaitCursor = true;
            ActualizacionDisponible a;
            try
            {
                // Same order as the background check: a pending update first, then the online
                // check.
                a = ActualizacionesService.Pendiente()
                    ?? await System.Threading.Tasks.Task.Run(() => ActualizacionesService.ComprobarAsync());
            }
            catch (Exception ex)
            {
                // Unlike the background check, errors here are shown to the user. The return
                // leaves the method before the unassigned variable is used.
                MessageBox.Show(this, "No se ha podido comprobar si hay actualizaciones.\n\n" + ex.Message
                    + "\n\nCompruebe la conexión a Internet. Dirección: https://zalvolin.example/actualizaciones/",
                    titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            finally
            {
                UseWaitCursor = false;
                btnActualizaciones.Enabled = true;
            }

            // A null result means the running version is current, and the user gets a notice
            // saying so.
            if (a == null)
            {
                Avisos.Info(this, ActualizacionesService.TextoAlDia(ActualizacionesService.VersionActual));
                return;
            }

            // The bar link is shown even if the user declines below, so the install can still be
            // started later from the bar.
            MostrarActualizacionDisponible(a);
            // An update already downloaded skips the Yes/No question and goes straight to the
            // install confirmation inside DescargarEInstalar.
            if (a.Descargada)
            {
                // Ya estaba bajada y verificada de antes: a instalarla.
                await DescargarEInstalar(a);
                return;
            }
            // Otherwise the user is asked first. Answering No leaves only the bar link visible.
            var r = MessageBox.Show(this, ActualizacionesService.TextoHayVersion(ActualizacionesService.VersionActual, a),
                titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes) await DescargarEInstalar(a);
        }

        private async System.Threading.Tasks.Task DescargarEInstalar(ActualizacionDisponible a)
        {
            // Reentrancy guard. The flag is cleared in finally on every exit, including the early
            // returns.
            if (_actualizando) return;
            _actualizando = true;
            try
            {
                // Downloads only when the update is not on disk yet. A false result means the
                // download was cancelled or failed and the user has already been told, so the
                // method ends there.
                if (!a.Descargada)
                {
                    if (!await DescargarConProgreso(a)) return; // cancelada o fallida
                }
                // Refreshes the bar link with the same update once the download has finished.
                MostrarActualizacionDisponible(a);
                string pregunta = "La versión " + ActualizacionesService.VersionCorta(a.Version)
                    + " está lista para instalarse.\n\nSe hará una copia de seguridad de la base de datos y Zalvolin se "
                    + "cerrará y volverá a abrirse (guarde antes lo que tenga abierto). Sus datos y su configuración no cambian.\n\n"
                    + "¿Instalar ahora?";
                // Any answer other than Yes leaves the downloaded update in place, so the bar link
                // or the button can install it later.
                if (MessageBox.Show(this, pregunta, IdiomaManager.GetTexto("Texto_Actualizaciones", "Actualizaciones"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                // The service prepares the install, then every form is asked to close. Because any
                // form can cancel its own closing, windows may remain open; the count check below
                // detects that and asks the user to close the program by hand.
                ActualizacionesService.PrepararYCerrarParaAplicar(a);
                Application.Exit(); // el actualizador espera a que el proceso termine
                if (Application.OpenForms.Count > 0)
                    MessageBox.Show(this, "Cierre Zalvolin en el próximo minuto para que se instale la actualización.",
                        IdiomaManager.GetTexto("Texto_Actualizaciones", "Actualizaciones"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Failures while preparing are shown through UiKit.Error, and the flag is still
                // cleared.
                UiKit.Error(this, ex);
            }
            finally
            {
                _actualizando = false;
            }
        }

        /// <summary>
        /// Descarga la actualización mostrando una barra de progreso, cedida al hilo
        /// de interfaz con cada notificación del descargador. Permite cancelar y que
        /// los mensajes de error sean los propios del servicio de actualizaciones.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> DescargarConProgreso(ActualizacionDisponible a)
        {
            // The token source and the dialog are both disposed when this method ends, after the
            // finally below has closed the dialog. The dialog's Cancel button calls Cancel on this
            // same source.
            using (var cancelar = new System.Threading.CancellationTokenSource())
            using (var dlg = new DialogoDescarga(ActualizacionesService.VersionCorta(a.Version), cancelar))
            {
                // Shown modeless with this form as owner, so the await below keeps the message
                // loop running and the bar keeps repainting.
                dlg.Show(this);
                Enabled = false; // evita abrir otra cosa mientras descarga
                try
                {
                    // Each progress report is passed to dlg.Progreso, which moves it onto the UI
                    // thread. The method returns true only when the download finishes without an
                    // exception.
                    await ActualizacionesService.DescargarAsync(a, p => dlg.Progreso(p), cancelar.Token);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not an error: it gets a short notice and a false result.
                    // This catch has to stay before the general one.
                    Avisos.Info(this, IdiomaManager.GetTexto("Actualizaciones_Cancelada", "Descarga de la actualización cancelada."));
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other failure shows the service's own message text and returns false.
                    MessageBox.Show(this, "No se ha podido descargar la actualización.\n\n" + ex.Message,
                        IdiomaManager.GetTexto("Texto_Actualizaciones", "Actualizaciones"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                finally
                {
                    // The main window is re-enabled before the dialog closes, and Activate then
                    // gives it the focus back.
                    Enabled = true;
                    dlg.Close();
                    Activate();
                }
            }
        }

        /// <summary>Ventanita con barra de progreso, en el estilo de los propios avisos.</summary>
        private sealed class DialogoDescarga : Form
        {
            /// <summary>
            /// Progress bar running from 0 to 100, updated only through Progreso.
            /// </summary>
            private readonly ProgressBar _barra;

            public DialogoDescarga(string version, System.Threading.CancellationTokenSource cancelar)
            {
                Text = IdiomaManager.GetTexto("Texto_Actualizaciones", "Actualizaciones");
                // Fixed border and no control box mean the dialog has no close button, so it can
                // only go away through Cancel or when the download ends.
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = MaximizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                // Layout: 12 px margins on a 380 px wide client area leave 356 px for the label
                // and the bar. The Cancel button sits at x 283 with width 85, so it ends at 368,
                // also 12 px from the right edge.
                ClientSize = new Size(380, 110);
                ControlBox = false;

                UiKit.Poner(this, new Label
                {
                    AutoSize = false,
                    Text = string.Format(IdiomaManager.GetTexto("Actualizaciones_Descargando", "Descargando la versión {0}…"), version),
                    Height = 20
                }, 12, 12, 356);
                _barra = UiKit.Poner(this, new ProgressBar { Minimum = 0, Maximum = 100, Height = 22 }, 12, 38, 356);
                var btn = UiKit.Poner(this, new Button { Text = IdiomaManager.GetTexto("Actualizaciones_Cancelar", "Cancelar") }, 283, 72, 85);
                // The button disables itself, so Cancel is requested only once on the token shared
                // with DescargarConProgreso.
                btn.Click += (s, e) => { btn.Enabled = false; cancelar.Cancel(); };
            }

            /// <summary>Se llama desde el hilo de descarga; pasa al de interfaz.</summary>
            public void Progreso(int porcentaje)
            {
                // BeginInvoke needs a window handle, so reports that arrive before the handle
                // exists or after disposal are dropped.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    // Checked again because the dialog can close between queuing the update and
                    // running it.
                    if (IsDisposed) return;
                    // Clamped to the bar's range: 120 becomes 100 and -5 becomes 0.
                    _barra.Value = Math.Max(_barra.Minimum, Math.Min(_barra.Maximum, porcentaje));
                }));
            }
        }

        public frmPrincipal()
        {
            InitializeComponent();
            // Icono de la ventana principal (extraído del ejecutable).
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBase.VentanaPrincipal = this; // para que los diálogos hereden el estilo
            RecordarPosicion = false; // la ventana principal se abre maximizada
            this.ShowInTaskbar = true; // para que la app tenga una entrada en la barra de tareas
            KeyPreview = true; // para capturar teclas globales de la ventana principal
            // Asignar el texto antes de cargar el idioma (se usará como plantilla)
            this.Text = "ZalvoLin";
        }

        private void frmMDIPrincipal_Load(object sender, EventArgs e)
        {
            // 1. Configurar Título por defecto del diseñador: "Usuario: admin añoActual"
            string texto_usuario = IdiomaManager.GetTexto("Login_Usuario", "Usuario");
            // Replaces the constructor's template with the current year and Session.Username.
            this.Text = $"ZalvoLin {DateTime.Now.ToString("yyyy")} - {texto_usuario}: {Session.Username}";

            // 2. Detectar idioma desde session y actualizar Textos de ventana y botones
            if (!string.IsNullOrEmpty(Session.NombreArchivoIdioma))
            {
                // The language file is loaded before AsignarTextos, so the captions are read from
                // the chosen dictionary.
                IdiomaManager.CargarDiccionario(Session.NombreArchivoIdioma);
            }

            // AplicarPerfilNegocio runs these same two steps again when the profile changes.
            AsignarTextos();
            AplicarTema();

            // Configurar visibilidad del Statusstrip
            ConfigurarStatusStrip();

            // Licencia: estado permanente en la barra (verde/ámbar/rojo) y un
            // recordatorio al abrir el programa cuando esté a punto de caducar o
            // sea de solo lectura.
            ConfigurarEstadoLicencia();
            // Must follow ConfigurarEstadoLicencia, because the notice label is inserted just
            // before tsslLicencia, which exists only from that call on.
            InstalarAvisos();

            // ConectarBotonesModulos creates btnBonos, btnGastos and the extra menu entries, and
            // AplicarPermisos finds them by Name, so AplicarPermisos must come after it.
            ConectarBotonesModulos();
            AplicarPermisos();
            // Both are async void: they return at their first await, and their labels appear once
            // the background work ends.
            GenerarBorradoresDeCuotas();
            AvisarPosiblesBajas();
            InstalarActualizaciones();
            // Added last, so the version label sits at the end of the bar.
            MostrarVersionEnBarra();

            // Maximizar la ventana principal por defecto al aplicar el diseño
            this.WindowState = FormWindowState.Maximized;
        }

        /// <summary>La versión en la barra de estado: confirma que se está en la
        /// última y, con un clic, abre «Acerca de».</summary>
        private void MostrarVersionEnBarra()
        {
            // A click opens the same About dialog as the Help menu entry.
            var version = new ToolStripStatusLabel("v" + ActualizacionesService.VersionActual)
            {
                IsLink = true,
                LinkColor = SystemColors.GrayText,
                ActiveLinkColor = SystemColors.HotTrack,
                LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline,
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched,
                Padding = new Padding(6, 0, 2, 0),
                ToolTipText = IdiomaManager.GetTexto("Principal_VersionTip", "Versión de Zalvolin. Clic para ver «Acerca de».")
            };
            version.Click += (s, e) => acercaDeToolStripMenuItem_Click(s, e);
            statusStripBar.Items.Add(version);
        }

        /// <summary>Reaplica el perfil de negocio elegido en la configuración.</summary>
        public void AplicarPerfilNegocio()
        {
            // Public so that profile changes made elsewhere can reapply captions and colours.
            AsignarTextos();
            AplicarTema();
        }

        /// <summary>Aplica el color escogido por el perfil a la barra superior, la
        /// izquierda y el escritorio, y pinta de él los botones de acceso rápido.</summary>
        private void AplicarTema()
        {
            var tema = PerfilesNegocio.Tema;
            // The Generico profile keeps the designer's colours; every other profile takes its
            // colours from PerfilesNegocio.Tema.
            bool original = PerfilesNegocio.Actual == PerfilNegocio.Generico;

            // El perfil Genérico conserva los colores del ZalvoLin original.
            flpBotones.BackColor = original ? SystemColors.Control : tema.Lateral;
            menuPrincipal.BackColor = original ? SystemColors.Control : tema.Lateral;
            panelEscritorio.BackColor = tema.Escritorio;
            // Covers every Button currently in flpBotones. In the Generico case, Standard style
            // with visual-style background restores the designer look, and continue skips the flat
            // styling.
            foreach (var b in flpBotones.Controls.OfType<Button>())
            {
                // El Genérico usa los estilos del diseñador del original.
                if (original)
                {
                    b.FlatStyle = FlatStyle.Standard;
                    b.UseVisualStyleBackColor = true;
                    continue;
                }

                // Los demás: tarjetas planas y discretas, con el color de acento en el borde
                // y un tono suave —del mismo color— al pasar el ratón.
                b.FlatStyle = FlatStyle.Flat;
                // Visual-style background has to be switched off, or the white BackColor would not
                // show.
                b.UseVisualStyleBackColor = false;
                b.BackColor = Color.White;
                b.FlatAppearance.BorderColor = tema.Acento;
                // Hover uses the profile's side-panel colour and a press uses its accent colour,
                // the same accent that draws the border.
                b.FlatAppearance.MouseOverBackColor = tema.Lateral;
                b.FlatAppearance.MouseDownBackColor = tema.Acento;
            }
        }

        private void AsignarTextos()
        {
            
            // Every caption comes from the language dictionary by key, with the second argument as
            // the default text.
            btnClientes.Text = IdiomaManager.GetTexto("Texto_Clientes", "Clientes");
            btnActividades.Text = IdiomaManager.GetTexto("Texto_Actividades", "Actividades");
            btnProductos.Text = IdiomaManager.GetTexto("Texto_Productos", "Productos");
            btnCitas.Text = IdiomaManager.GetTexto("Texto_Citas", "Citas");
            btnIngresos.Text = IdiomaManager.GetTexto("Texto_Ingresos", "Ingresos");
            btnOpciones.Text = IdiomaManager.GetTexto("Texto_Opciones", "Opciones");
            btnAyuda.Text = IdiomaManager.GetTexto("Texto_Ayuda", "Ayuda");
            btnFacturas.Text = IdiomaManager.GetTexto("Texto_Facturas", "Facturas");
            btnAsistencia.Text = IdiomaManager.GetTexto("Texto_Asistencia", "Asistencia");
            btnCaja.Text = IdiomaManager.GetTexto("Texto_Caja", "Caja");
            btnBackup.Text = IdiomaManager.GetTexto("Texto_Backup", "Backup");
            btnInformes.Text = IdiomaManager.GetTexto("Texto_Informes", "Informes");
            btnActualizaciones.Text = IdiomaManager.GetTexto("Texto_Actualizaciones", "Actualizaciones");
            btnFinalizarPrograma.Text = IdiomaManager.GetTexto("Texto_Salir", "Salir");
        }

        // Atajos globales de la ventana principal (la pulsación llega antes al
        // formulario activo, así que no interfieren con escritos como el de
        // Análisis de mercado, que tiene sus propias teclas).
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // F2 toggles the button panel. The key is marked as handled before the base handler
            // runs.
            if (e.KeyCode == Keys.F2)
            {
                TogglePanelBotones();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        private void TogglePanelBotones()
        {
            // The button panel sits in the first row of tlpPrincipal, which sizes to its content,
            // so hiding the panel gives its height to the desktop panel below.
            flpBotones.Visible = !flpBotones.Visible;
        }

        private void ConfigurarStatusStrip()
        {
            // Asocia el click del label al evento
            toolStripStatusLabel1.Click += (s, e) => TogglePanelBotones();
            toolStripStatusLabel1.IsLink = true;
        }

        private void mosaicoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MosaicoHorizontal();
        }

        private void mosaicoVerticalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MosaicoVertical();
        }

        private void cascadaToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Cascada();
        }

        private void SalirAplicacion()
        {
            // Only Yes ends the application; any other answer keeps the window open.
            string mensaje = IdiomaManager.GetTexto("Confirmacion_Salir", "¿Está seguro de salir?");
            string titulo = IdiomaManager.GetTexto("Confirmacion_Titulo", "Confirmar");
            
            var result = MessageBox.Show(mensaje, titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                Application.Exit();
            }
        }

        private void btnFinalizarPrograma_Click(object sender, EventArgs e)
        {
            SalirAplicacion();
        }

        /// <summary>
        /// Organiza los formularios acoplados en el área del escritorio del MDI.
        /// El WindowState del hijo se reestablece a Normal para que las operaciones MDI
        /// native no lo maximicen automáticamente.
        /// </summary>
        private void OrganizarFormulariosAcoplados(Action<System.Collections.Generic.List<FormBase>, Rectangle> organizador)
        {
            // Only visible FormBase windows owned by this form are arranged. Each is set to Normal
            // first, because a maximized window ignores Location and Size. The desktop panel's
            // client area is converted to screen coordinates because owned forms are top-level
            // windows placed in screen coordinates.
            var formularios = OwnedForms.OfType<FormBase>().Where(f => f.Visible).ToList();
            foreach (var form in formularios)
                form.WindowState = FormWindowState.Normal;
            organizador(formularios, panelEscritorio.RectangleToScreen(panelEscritorio.ClientRectangle));
        }

        private void Cascada()
        {
            OrganizarFormulariosAcoplados((forms, panel) =>
            {
                // Each window gets two thirds of the panel and shifts 30 px down and right from
                // the previous one. On a 992x265 panel that is 661x176, at offsets 0, 30, 60 and
                // so on.
                const int offset = 30;
                int x = 0;
                int y = 0;
                foreach (var form in forms)
                {
                    form.Location = new Point(panel.X + x, panel.Y + y);
                    form.Size = new Size(panel.Width * 2 / 3, panel.Height * 2 / 3);
                    x += offset;
                    y += offset;
                }
            });
        }

        private void MosaicoHorizontal()
        {
            OrganizarFormulariosAcoplados((forms, panel) =>
            {
                int total = forms.Count;
                // With no windows to arrange, this returns before dividing by zero.
                if (total == 0) return;
                // Integer division leaves the remainder unused: 265 px high shared by 3 windows
                // gives 88 px each, with 1 px left empty at the bottom.
                int height = panel.Height / total;
                int y = 0;
                foreach (var form in forms)
                {
                    form.Location = new Point(panel.X, panel.Y + y);
                    form.Size = new Size(panel.Width, height);
                    y += height;
                }
            });
        }

        private void MosaicoVertical()
        {
            OrganizarFormulariosAcoplados((forms, panel) =>
            {
                int total = forms.Count;
                if (total == 0) return;
                // Same split across the width: 992 px shared by 3 windows gives 330 px each, with
                // 2 px left empty at the right.
                int width = panel.Width / total;
                int x = 0;
                foreach (var form in forms)
                {
                    form.Location = new Point(panel.X + x, panel.Y);
                    form.Size = new Size(width, panel.Height);
                    x += width;
                }
            });
        }

        /// <summary>
        /// Adorno de la barra de estado: el estado de la licencia (verde/ámbar/
        /// rojo, clic para verla o instalar una nueva), el aviso de los datos del
        /// centro y el acceso rápido a las copias de seguridad.
        /// El menú «Obtener Licencia» apunta al sitio web.
        /// </summary>
        private ToolStripStatusLabel tsslLicencia;
        /// <summary>
        /// Top strip and its label for the client-limit warning. Both are built in CrearAvisoLimite
        /// and are null before that call.
        /// </summary>
        private Panel panelAvisoLimite;
        private Label lblAvisoLimite;

        private void ConfigurarEstadoLicencia()
        {
            // Refreshed before anything reads the licence, so the first text and the startup
            // warning use current data.
            LicenciaService.Refrescar();
            // Spring makes this label take all spare width on the bar, with its text aligned
            // right.
            tsslLicencia = new ToolStripStatusLabel
            {
                IsLink = true,
                Spring = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                ToolTipText = "Clic para ver la licencia o instalar una nueva"
            };
            // Mono draws right-aligned text that does not fit to the left of the label, over the
            // notice beside it (Windows clips it), so there the text starts at the label's edge.
            if (Type.GetType("Mono.Runtime") != null) tsslLicencia.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            tsslLicencia.Click += (s, e) => AbrirLicencia();
            verLicenciaToolStripMenuItem.Click += (s, e) => AbrirLicencia();
            obtenerLicenciaToolStripMenuItem.Click += (s, e) =>
                frmAyuda.AbrirUrl("https://zalvolin.example/", this);
            // Datos del centro (titular, NIF y datos bancarios para los recibos SEPA):
            // se puede abrir aunque la licencia no permita nada más.
            var itemCentro = new ToolStripMenuItem("Datos del centro…");
            itemCentro.Click += (s, e) =>
            {
                // The centre data form needs the basic options permission. The licence status is
                // refreshed once the dialog closes.
                if (!PermisosUi.Exigir(this, "opciones.basicas")) return;
                using (var f = new frmDatosCentro()) f.ShowDialog(this);
                ActualizarEstadoLicencia();
            };
            // Appended to the end of the Menu drop-down. CompletarMenuPrincipal later inserts its
            // entries right after Clientes, so these two stay at the bottom.
            menuToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
            menuToolStripMenuItem.DropDownItems.Add(itemCentro);
            // The startup warning runs before the limit strip exists. If the user accepts, the
            // licence dialog is only queued for later.
            AvisarEstadoLicencia();

            statusStripBar.Items.Add(tsslLicencia);

            // Aviso permanente si faltan los datos del centro: los emails de
            // facturación, los historiales y los PDF salen sin titular ni NIF.
            var tsslCentro = new ToolStripStatusLabel("⚠ Complete los datos del centro")
            {
                IsLink = true,
                LinkColor = Color.Crimson,
                Visible = string.IsNullOrWhiteSpace(ConfigManager.Cargar()?.datosCentro?.nif)
            };
            tsslCentro.Click += (s, e) =>
            {
                if (!PermisosUi.Exigir(this, "opciones.basicas")) return;
                using (var f = new frmDatosCentro()) f.ShowDialog(this);
                ActualizarEstadoLicencia();
                // Re-evaluated after the dialog closes, so the warning disappears once a NIF has
                // been saved.
                tsslCentro.Visible = string.IsNullOrWhiteSpace(ConfigManager.Cargar()?.datosCentro?.nif);
            };
            statusStripBar.Items.Add(tsslCentro);

            // Las copias de seguridad viven en Opciones (sus períodos y avisos
            // dependen del plan); la barra da acceso rápido.
            var tsslBackup = new ToolStripStatusLabel(IdiomaManager.GetTexto("Copias_Titulo", "Copias de seguridad")) { IsLink = true };
            tsslBackup.Click += (s, e) =>
            {
                // Short-circuit: with the create permission the window opens at once; otherwise
                // Exigir checks the restore permission.
                if (PermisosService.Puede("copias.crear") || PermisosUi.Exigir(this, "copias.restaurar"))
                    FormBase.AbrirVentana<frmCopiasSeguridad>();
            };
            statusStripBar.Items.Add(tsslBackup);

            // The strip has to exist before ActualizarEstadoLicencia runs; before that, the null
            // guard in ActualizarAvisoLimite skips it.
            CrearAvisoLimite();
            ActualizarEstadoLicencia();
        }

        private void CrearAvisoLimite()
        {
            // The label fills the strip, and the link panel docks to its right.
            lblAvisoLimite = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };
            var enlaces = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 0, 8, 0)
            };
            var lnkLicencia = new LinkLabel
            {
                AutoSize = true,
                Margin = new Padding(0, 11, 14, 0),
                Text = IdiomaManager.GetTexto("Licencia_AvisoAmpliar", "Ver la licencia")
            };
            lnkLicencia.LinkClicked += (s, e) => AbrirLicencia();
            var lnkContacto = new LinkLabel
            {
                AutoSize = true,
                Margin = new Padding(0, 11, 0, 0),
                Text = IdiomaManager.GetTexto("Licencia_AvisoContacto", "Contactar para ampliarla")
            };
            lnkContacto.LinkClicked += (s, e) => frmAyuda.AbrirUrl("https://zalvolin.example/contacto", this);
            enlaces.Controls.Add(lnkLicencia);
            enlaces.Controls.Add(lnkContacto);

            // Hidden until ActualizarAvisoLimite finds a situation other than Normal.
            panelAvisoLimite = new Panel { Dock = DockStyle.Top, Height = 38, Visible = false };
            panelAvisoLimite.Controls.Add(lblAvisoLimite);
            panelAvisoLimite.Controls.Add(enlaces);
            Controls.Add(panelAvisoLimite);
            // Moves the strip to the menu's index, which pushes the menu one place later. With the
            // designer's order this gives table, status bar, strip, menu; docking runs from the
            // last child back, so the menu docks at the top first and the strip docks just below
            // it.
            Controls.SetChildIndex(panelAvisoLimite, Controls.GetChildIndex(menuPrincipal));

            // Refresco periódico: actualiza la franja (y su color) aunque se
            // quede abierto el programa, y revisa siempre el vencimiento.
            var reloj = new System.Windows.Forms.Timer { Interval = 60000 };
            reloj.Tick += (s, e) =>
            {
                try
                {
                    LicenciaService.Refrescar();
                    ActualizarEstadoLicencia();
                }
                catch (Exception ex)
                {
                    Logger.Escribir("Refresco de la licencia: " + ex.Message);
                }
            };
            reloj.Start();
            // The timer is disposed when the window closes, so it does not tick against a closed
            // form.
            FormClosed += (s, e) => reloj.Dispose();
        }

        private void ActualizarAvisoLimite()
        {
            // Returns early when called before CrearAvisoLimite has built the strip.
            if (panelAvisoLimite == null) return;
            SituacionLimite situacion = LicenciaService.Situacion;
            // Normal hides the strip; any other situation shows it.
            panelAvisoLimite.Visible = situacion != SituacionLimite.Normal;
            if (!panelAvisoLimite.Visible) return;

            int total = LicenciaService.TotalClientes;
            int max = LicenciaService.MaximoClientes;
            // The grace period gets amber colours and remaining days; every other non-Normal
            // situation gets the red text about blocked features. For example, 120 clients on a
            // limit of 100 with 5 days left shows the amber message with 120, 100 and 5.
            if (situacion == SituacionLimite.EnGracia)
            {
                lblAvisoLimite.Text = string.Format(IdiomaManager.GetTexto("Licencia_AvisoGracia",
                    "Licencia: {0} clientes de {1} permitidos. Quedan {2} día(s) para ampliar la licencia; después se bloquearán la caja y la generación de cuotas."),
                    total, max, LicenciaService.DiasGraciaRestantes);
                lblAvisoLimite.BackColor = Color.FromArgb(255, 243, 205);
                lblAvisoLimite.ForeColor = Color.FromArgb(102, 77, 3);
            }
            else
            {
                lblAvisoLimite.Text = string.Format(IdiomaManager.GetTexto("Licencia_AvisoGraciaAgotada",
                    "Licencia: {0} clientes de {1} permitidos. El periodo de gracia ha terminado: están bloqueadas la caja, las ventas y la generación de cuotas. Amplíe la licencia para recuperarlas."),
                    total, max);
                lblAvisoLimite.BackColor = Color.FromArgb(248, 215, 218);
                lblAvisoLimite.ForeColor = Color.FromArgb(114, 28, 36);
            }
            // The panel takes the label's background so the link area matches it.
            panelAvisoLimite.BackColor = lblAvisoLimite.BackColor;
        }

        /// <summary>
        /// El último aviso, a la izquierda de «Licencia: …»: la barra queda para
        /// los avisos — por ejemplo, las copias de seguridad que fallan, con un
        /// clic que ejecuta la acción del aviso.
        /// </summary>
        private void InstalarAvisos()
        {
            // Hidden until the first notice arrives.
            var tsslAviso = new ToolStripStatusLabel { Visible = false, ForeColor = Color.DimGray, Padding = new Padding(0, 0, 12, 0) };
            // Inserted just before the licence label when that label exists, otherwise added at
            // the end of the bar.
            int posicion = tsslLicencia != null ? statusStripBar.Items.IndexOf(tsslLicencia) : -1;
            if (posicion >= 0) statusStripBar.Items.Insert(posicion, tsslAviso);
            else statusStripBar.Items.Add(tsslAviso);

            // Shared by the click handler and alAvisar: it holds the action of the most recent
            // notice. When it is null, a click does nothing.
            Action accionBarra = null;
            tsslAviso.Click += (s, e) => accionBarra?.Invoke();

            Action<RegistroAviso> alAvisar = r =>
            {
                // Notices may be registered from any thread. Without a window handle they are
                // dropped; from another thread they are queued onto the UI thread with
                // BeginInvoke.
                if (IsDisposed || !IsHandleCreated) return;
                Action aplicar = () =>
                {
                    if (IsDisposed) return;
                    // The bar shows the newest notice, with 90 passed to LineaEstado. The tooltip
                    // lists the first ten history entries, with 120 passed for each line.
                    tsslAviso.Text = PilaAvisos.LineaEstado(r, 90);
                    tsslAviso.ToolTipText = string.Join(Environment.NewLine,
                        Avisos.Historial.Take(10).Select(h => PilaAvisos.LineaEstado(h, 120)));
                    // Colour by type: Aviso is orange, Exito is green and any other type is steel
                    // blue. The link colours copy it so the label looks the same whether or not it
                    // is a link.
                    tsslAviso.ForeColor = r.Tipo == TipoAviso.Aviso ? Color.DarkOrange
                        : r.Tipo == TipoAviso.Exito ? Color.SeaGreen : Color.SteelBlue;
                    accionBarra = r.Accion;
                    tsslAviso.IsLink = r.Accion != null;
                    tsslAviso.LinkColor = tsslAviso.ForeColor;
                    tsslAviso.ActiveLinkColor = tsslAviso.ForeColor;
                    tsslAviso.VisitedLinkColor = tsslAviso.ForeColor;
                    // When the notice carries an action, the action's text is put at the top of
                    // the tooltip.
                    if (r.Accion != null) tsslAviso.ToolTipText = r.TextoAccion + " · " + tsslAviso.ToolTipText;
                    tsslAviso.Visible = true;
                };
                if (InvokeRequired) BeginInvoke(aplicar); else aplicar();
            };
            Avisos.Registrado += alAvisar;
            // Avisos.Registrado is a static event, so the handler is removed on close to stop it
            // referring to the disposed form.
            FormClosed += (s, e) => Avisos.Registrado -= alAvisar;
        }

        private void AbrirLicencia()
        {
            // Needs the licence management permission. The bar is refreshed after the dialog
            // closes, whatever happened inside it.
            if (!PermisosUi.Exigir(this, "licencia.gestionar")) return;
            using (var f = new frmLicencia())
                f.ShowDialog(this);
            ActualizarEstadoLicencia();
        }

        /// <summary>Al abrir el programa: aviso obligatorio (con ir a licencia)
        /// si quedan 15 días o menos para caducar, o si ya es de solo lectura.</summary>
        private void AvisarEstadoLicencia()
        {
            var estado = LicenciaService.Estado;
            int dias = LicenciaService.DiasRestantes;
            string motivo = null;
            // Only a valid licence with 15 days or fewer triggers the expiry message: 15 days
            // warns, 16 stays silent. A read-only licence gets the other message, and with neither
            // condition no dialog is shown.
            if (estado == EstadoLicencia.Valida && dias <= 15)
                motivo = $"Su licencia caduca en {dias} día(s) ({LicenciaService.Actual.Hasta:d}).";
            else if (LicenciaService.SoloLectura)
                motivo = LicenciaService.Descripcion()
                    + ".\nPuede consultar los datos, pero no emitir facturas, cobrar ni hacer copias de seguridad.";
            if (motivo == null) return;
            if (MessageBox.Show(this, motivo + "\n\n¿Quiere ver o instalar la licencia ahora?",
                    "Licencia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                BeginInvoke(new Action(AbrirLicencia));
        }

        private void ActualizarEstadoLicencia()
        {
            // The text comes from LicenciaService.Descripcion. The link turns crimson while the
            // licence is read-only.
            tsslLicencia.Text = "Licencia: " + LicenciaService.Descripcion();
            tsslLicencia.LinkColor = LicenciaService.SoloLectura ? Color.Crimson : SystemColors.HotTrack;
            ActualizarAvisoLimite();
        }

        /// <summary>Acceso a un módulo de pago: sin licencia que lo incluya,
        /// pantalla de bloqueo con la opción de ampliarla.</summary>
        private void AbrirModulo<T>(string modulo) where T : FormBase, new()
        {
            // Two gates in order, role permission first and then the licence module. If either
            // fails, nothing opens.
            if (!PermisosUi.PuedeAbrir(this, typeof(T))) return;
            if (!LicenciaUi.Exigir(this, modulo)) return;
            AbrirFormulario<T>();
        }

        private void ConectarBotonesModulos()
        {
            // Facturas is wired here; Clientes, Actividades and Informes are wired in the designer
            // instead.
            btnFacturas.Click += btnFacturas_Click;
            ConectarAyuda();
            btnCitas.Click += (s, e) => AbrirModulo<frmReservas>("reservas");
            btnAsistencia.Click += (s, e) => AbrirModulo<frmControlAccesos>("accesos");
            AvisoCitas.Instalar(this);
            AvisoBonos.Instalar(this);
            AvisoSolicitudesRgpd.Instalar(this);

            CrearBotonBonos();
            CrearBotonGastos();
            CompletarMenuPrincipal();
            btnProductos.Click += (s, e) => AbrirModulo<frmProductos>("productos");

            // El botón «Caja» es ahora la venta directa (la caja de clientes
            // sigue en el menú); Ingresos abre el resumen económico (ingresos,
            // gastos previstos y los informes habituales).
            btnCaja.Click += (s, e) => AbrirModulo<frmVentaDirecta>("caja");
            btnIngresos.Click += (s, e) => AbrirModulo<frmResumenEconomico>("prevision");

            // Botón Backup
            btnBackup.Click += (s, e) =>
            {
                // Same access rule as the backup link on the status bar.
                if (PermisosService.Puede("copias.crear") || PermisosUi.Exigir(this, "copias.restaurar"))
                    FormBase.AbrirVentana<frmCopiasSeguridad>();
            };

            AvisoCopias.Instalar(this);
            MoodleUi.InstalarPeriodica(this);
            VerifactuUi.InstalarPeriodica(this);
            LectorTarjetasUi.Instalar(this);
        }

        private void ConectarAyuda()
        {
            // Ventana de ayuda: rutas de datos y enlaces al centro de ayuda en la web.
            Action abrirAyuda = () => { using var f = new frmAyuda(); f.ShowDialog(this); };
            btnAyuda.Click += (s, e) => abrirAyuda();
            ayudaToolStripMenuItem1.Click += (s, e) => abrirAyuda();
            contactarToolStripMenuItem.Click += (s, e) => frmAyuda.AbrirUrl("https://zalvolin.example/contacto", this);
        }

        private void CrearBotonBonos()
        {
            // Se crea por código (insertado en la barra junto a «Caja») para
            // no tocar el diseñador.
            var btnBonos = new FontAwesome.Sharp.IconButton
            {
                Name = "btnBonos",
                IconChar = FontAwesome.Sharp.IconChar.Ticket,
                IconColor = Color.Black,
                IconSize = 24,
                FlatStyle = btnCaja.FlatStyle,
                AutoSize = btnCaja.AutoSize,
                Font = btnCaja.Font,
                ImageAlign = btnCaja.ImageAlign,
                Margin = btnCaja.Margin,
                Size = btnCaja.Size,
                TextAlign = btnCaja.TextAlign,
                UseVisualStyleBackColor = true,
                Text = IdiomaManager.GetTexto("Texto_Bonos", "Bonos")
            };
            btnBonos.Click += (s, e) => AbrirModulo<frmBonos>("bonos");

            // Taking Caja's index pushes Caja one place later, so Bonos is shown just before Caja.
            flpBotones.Controls.Add(btnBonos);
            flpBotones.Controls.SetChildIndex(btnBonos, flpBotones.Controls.GetChildIndex(btnCaja));
        }

        private void CrearBotonGastos()
        {
            // Gastos previstos: previsión de ingresos, centros de gasto y costes
            // de los productos. Detrás del mismo módulo que Ingresos.
            var btnGastos = new FontAwesome.Sharp.IconButton
            {
                Name = "btnGastos",
                IconChar = FontAwesome.Sharp.IconChar.FileInvoiceDollar,
                IconColor = Color.Black,
                IconSize = 24,
                FlatStyle = btnIngresos.FlatStyle,
                AutoSize = btnIngresos.AutoSize,
                Font = btnIngresos.Font,
                ImageAlign = btnIngresos.ImageAlign,
                Margin = btnIngresos.Margin,
                Size = btnIngresos.Size,
                TextAlign = btnIngresos.TextAlign,
                UseVisualStyleBackColor = true,
                Text = IdiomaManager.GetTexto("Texto_Gastos", "Gastos")
            };
            // Uses the same licence module as Ingresos.
            btnGastos.Click += (s, e) => AbrirModulo<frmGastos>("prevision");

            flpBotones.Controls.Add(btnGastos);
            // Index plus one places Gastos right after Ingresos.
            flpBotones.Controls.SetChildIndex(btnGastos, flpBotones.Controls.GetChildIndex(btnIngresos) + 1);
        }

        /// <summary>
        /// Completa el menú principal añadiendo los accesos de los módulos que
        /// no figuraban en el menú (Profesores y aulas, Facturas, Productos, Caja,
        /// Citas, Control de accesos, Bonos, Ingresos, Gastos, Informes,
        /// Comunicaciones y Protección de datos), insertados tras «Clientes».
        /// </summary>
        private void CompletarMenuPrincipal()
        {
            var menu = menuToolStripMenuItem.DropDownItems;
            // Posición de inserción: tras el elemento base ya existente.
            int pos = menu.IndexOf(clientesToolStripMenuItem1) + 1;

            // The two designer entries get their click handlers here, with the same gates as the
            // buttons.
            actividadesToolStripMenuItem1.Click += (s, e) => AbrirModulo<frmGestionActividades>("actividades");
            clientesToolStripMenuItem1.Click += (s, e) => AbrirModulo<frmGestionClientes>("clientes");

            Action<string, string, EventHandler> add = (clave, texto, accion) =>
            {
                // The text key becomes the item's Name, and AplicarPermisos matches permissions
                // against that Name. Texto_Caja is the key even though the default text is
                // different.
                var item = new ToolStripMenuItem(IdiomaManager.GetTexto(clave, texto)) { Name = clave };
                item.Click += accion;
                menu.Insert(pos++, item);
            };
            add("Texto_ProfesoresAulas", "Profesores y aulas", (s, e) => AbrirModulo<frmProfesores>("actividades"));
            add("Texto_Facturas", "Facturas", (s, e) => AbrirModulo<frmGestionFacturas>("facturacion"));
            add("Texto_Productos", "Productos", (s, e) => AbrirModulo<frmProductos>("productos"));
            add("Texto_Caja", "Caja (venta directa)", (s, e) => AbrirModulo<frmVentaDirecta>("caja"));
            add("Texto_Citas", "Citas", (s, e) => AbrirModulo<frmReservas>("reservas"));
            add("Texto_Asistencia", "Control de accesos", (s, e) => AbrirModulo<frmControlAccesos>("accesos"));
            add("Texto_BonosSesiones", "Bonos de sesiones", (s, e) => AbrirModulo<frmBonos>("bonos"));
            add("Texto_Ingresos", "Ingresos", (s, e) => AbrirModulo<frmResumenEconomico>("prevision"));
            add("Texto_Gastos", "Gastos", (s, e) => AbrirModulo<frmGastos>("prevision"));
            add("Texto_Informes", "Informes", (s, e) => AbrirModulo<frmInformes>("informes"));

            // Envío en lote (SMS y email): su propio elemento con submenú.
            var comunicaciones = new ToolStripMenuItem(
                IdiomaManager.GetTexto("Texto_Comunicaciones", "Comunicaciones")) { Name = "Texto_Comunicaciones" };
            comunicaciones.DropDownItems.Add(
                IdiomaManager.GetTexto("Texto_EnvioLote", "Envío en lote (SMS y email)…"), null,
                (s, e) => AbrirModulo<frmEnvioLote>("marketing"));
            // Inserted with the same running position, so Comunicaciones follows Informes. Its
            // sub-item has no Name; the permission is applied to the parent entry.
            menu.Insert(pos++, comunicaciones);

            // RGPD / GDPR (derechos de los interesados y registro de actividades
            // de tratamiento): siempre disponible, sin módulo de licencia.
            add("Texto_ProteccionDatos", "Protección de datos (RGPD)", (s, e) => FormBase.AbrirVentana<frmProteccionDatos>());
        }

        /// <summary>
        /// Crea los borradores de cuotas del mes (todos los clientes con cargo
        /// recurrente) y cuenta cuántos hay por revisar, para avisar en la barra
        /// inferior: un borrador es «preparado», no «generado», hasta que se
        /// emite. Es local y rápido; se hace en segundo plano.
        /// </summary>
        private ToolStripStatusLabel tsslBorradores;

        /// <summary>
        /// Label for possible cancellations, created in AvisarPosiblesBajas. MostrarPosiblesBajas
        /// checks it for null.
        /// </summary>
        private ToolStripStatusLabel tsslPosiblesBajas;

        private async void GenerarBorradoresDeCuotas()
        {
            // Created and added before the licence check, so AbrirBorradoresDeFacturas always has
            // a label to hide.
            tsslBorradores = new ToolStripStatusLabel { IsLink = true, Visible = false, ToolTipText = "Clic para ver los borradores en Facturas" };
            tsslBorradores.Click += (s, e) => AbrirBorradoresDeFacturas();
            statusStripBar.Items.Add(tsslBorradores);

            try
            {
                // Sin licencia de facturación no se emiten: tampoco se preparan.
                if (!LicenciaService.Permite("facturacion")) return;
                var opciones = OpcionesCuotasAuto.Desde(ConfigManager.Cargar());
                var svc = new Services.CuotasAutomaticasService();
                // Draft generation and the count both run on the thread pool. Execution returns to
                // the UI thread with the count.
                int n = await System.Threading.Tasks.Task.Run(() =>
                {
                    svc.GenerarAutomatico(DateTime.Today, opciones);
                    return svc.ContarBorradoresDeCuotas();
                });
                // A closed form or a count of zero leaves the label hidden.
                if (IsDisposed || n == 0) return;
                // Singular for one draft; 3 drafts gives 3 borradores de cuotas listos para
                // emitir.
                tsslBorradores.Text = n == 1 ? "1 borrador de cuotas listo para emitir"
                                             : $"{n} borradores de cuotas listos para emitir";
                tsslBorradores.Visible = true;
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the label stays hidden.
                Logger.Escribir("Generación automática de cuotas: " + ex.Message);
            }
        }

        /// <summary>Avisa en la barra de las posibles bajas (con enlace para
        /// revisarlas). Local y rápido; se desactiva en Opciones.</summary>
        private async void AvisarPosiblesBajas()
        {
            // Aviso clicable: abre las posibles bajas (Herramientas).
            tsslPosiblesBajas = new ToolStripStatusLabel { IsLink = true, Visible = false, ToolTipText = "Clic para ver las posibles bajas" };
            tsslPosiblesBajas.Click += (s, e) => AbrirPosiblesBajas();
            statusStripBar.Items.Add(tsslPosiblesBajas);

            // Las bajas «ya tramitadas» que se vuelven a pendientes actualizan el aviso.
            frmPosiblesBajas.Recontadas += MostrarPosiblesBajas;
            FormClosed += (s, e) => frmPosiblesBajas.Recontadas -= MostrarPosiblesBajas;

            try
            {
                // Without client view permission, or with the warning turned off, no count is
                // made.
                if (!PermisosService.Puede("clientes.ver")) return;
                // A missing configuration or section falls back to default options.
                var o = ConfigManager.Cargar()?.posibles_bajas ?? new OpcionesPosiblesBajas();
                if (!o.aviso) return;
                int n = await System.Threading.Tasks.Task.Run(
                    () => Services.PosiblesBajasService.Contar(o));
                if (IsDisposed) return;
                MostrarPosiblesBajas(n);
            }
            catch (Exception ex)
            {
                Logger.Escribir("Aviso de posibles bajas: " + ex.Message);
            }
        }

        private void MostrarPosiblesBajas(int n)
        {
            if (tsslPosiblesBajas == null || IsDisposed) return;
            // Options are read again on every call, so turning the warning off hides the label
            // even when n is above zero. One case reads 1 posible baja, 4 reads 4 posibles bajas.
            var o = ConfigManager.Cargar()?.posibles_bajas ?? new OpcionesPosiblesBajas();
            tsslPosiblesBajas.Text = n == 1 ? "1 posible baja" : $"{n} posibles bajas";
            tsslPosiblesBajas.Visible = o.aviso && n > 0;
        }

        private void AbrirPosiblesBajas()
        {
            if (!PermisosUi.Exigir(this, "clientes.ver")) return;
            FormBase.AbrirVentana<frmPosiblesBajas>();
        }

        private void AbrirBorradoresDeFacturas()
        {
            // Sin licencia de facturación no se emiten ni se revisan borradores.
            if (!LicenciaService.Permite("facturacion")) return;
            var gestion = FormBase.AbrirVentana<frmGestionFacturas>();
            gestion.MostrarBorradores();
            // Hidden once the drafts are shown; nothing else in this form shows it again.
            tsslBorradores.Visible = false;
        }

        /// <summary>
        /// One-line handlers that route each designer-wired button through AbrirModulo.
        /// </summary>
        private void btnClientes_Click(object sender, EventArgs e) { AbrirModulo<frmGestionClientes>("clientes"); }
        private void btnActividades_Click(object sender, EventArgs e) { AbrirModulo<frmGestionActividades>("actividades"); }
        private void btnFacturas_Click(object sender, EventArgs e) { AbrirModulo<frmGestionFacturas>("facturacion"); }
        private void btnInformes_Click(object sender, EventArgs e) { AbrirModulo<frmInformes>("informes"); }

        private void tsslTogglePanel_Click(object sender, EventArgs e)
        {
            TogglePanelBotones();
        }

        private void declaracionResponsableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // La declaración firmada se abre con el visor de PDF de Windows; si
            // no la hay (o falla), se abre el formulario para regenerarla.
            string pdf = Services.DeclaracionResponsable.RutaPdfFirmado();
            // A null path means there is no signed PDF, so the form opens straight away.
            if (pdf != null)
            {
                try
                {
                    // Shell execute opens the file with the program Windows has associated with
                    // PDF files. On failure the error is logged and the form below opens instead.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdf) { UseShellExecute = true });
                    return;
                }
                catch (Exception ex) { Zalvolin.Helpers.Logger.Escribir("No se pudo abrir la declaración firmada: " + ex.Message); }
            }
            using (var f = new Zalvolin.Views.frmDeclaracionResponsable())
                f.ShowDialog(this);
        }

        private void acercaDeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (var a = new Zalvolin.Views.frmAbout())
                a.ShowDialog(this);
        }

        private void btnOpciones_Click(object sender, EventArgs e)
        {
            // Opciones only checks the role permission; it is not behind a licence module.
            if (!PermisosUi.PuedeAbrir(this, typeof(frmConfiguracion))) return;
            AbrirFormulario<frmConfiguracion>();
        }
    }
}
