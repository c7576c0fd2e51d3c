/*
 * Builds a two-tab window that lists the backups on this computer and, when the cloud service is
 * available, the backups held remotely, and runs create, verify, restore, delete and upload
 * actions on them. The local tab is filled at construction from the configured backup folder plus
 * the default folder. The cloud tab is rebuilt into one of three layouts, and its list is fetched
 * only when the tab is first shown or after a change. Every long action goes through OcupadoAsync,
 * which sets a shared busy flag and disables the toolbars; each action returns early while that
 * flag is set. Restores from either tab end in Restaurar, which asks for confirmation and then
 * restarts the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Services;
using Zalvolin.Services.Copias;
using FontAwesome.Sharp;
using static Zalvolin.Infrastructure.IdiomaManager;

namespace Zalvolin.Views
{
    /// <summary>
    /// Centro de copias de seguridad. Dos pestañas: las copias que hay en este equipo y
    /// las que hay en la nube. Desde aquí se hacen, se verifican, se restauran, se borran;
    /// desde "Opciones" se cambia dónde y cuándo se hacen.
    /// </summary>
    public class frmCopiasSeguridad : FormBase
    {
        /// <summary>
        /// Looks up a translated text by key and falls back to the given default.
        /// </summary>
        private static string T(string clave, string defecto)
            => IdiomaManager.GetTexto(clave, defecto);

        private readonly TabControl tabs;
        private readonly TabPage tabLocal;
        private readonly TabPage tabNube;
        private readonly DataGridView dgLocal;
        private readonly Label lblLocal;
        private readonly Panel barra;
        /// <summary>
        /// Assigned only when the cloud tab is built with its grid. It stays null while the
        /// presentation or setup panel is shown, so CargarNube returns early in those states.
        /// </summary>
        private DataGridView dgNube;
        private Label lblNube;
        /// <summary>
        /// True once a cloud listing has been requested for the current cloud layout. ConstruirNube
        /// and the upload and delete actions reset it, so the next tab switch or refresh fetches
        /// the list again.
        /// </summary>
        private bool _nubeCargada;
        /// <summary>
        /// Busy flag set by OcupadoAsync while background work runs. Every action checks it first,
        /// so a second operation cannot start on top of a running one.
        /// </summary>
        private bool _ocupado;

        public frmCopiasSeguridad()
        {
            Text = T("Copias_Titulo", "Copias de seguridad");
            ClientSize = new Size(900, 560);

            barra = UiKit.BarraHerramientas();
            // Buttons wrapped in PermisosUi.Aplicar are tied to a permission key; verify, folder
            // and close are not. Restore and delete also check the permission again when they run.
            PermisosUi.Aplicar(UiKit.BotonBarra(barra, IconChar.Copy, T("Copias_CopiarAhora", "Copiar ahora"),
                async (s, e) => await CopiarAhora(), 130), "copias.crear");
            PermisosUi.Aplicar(UiKit.BotonBarra(barra, IconChar.ArrowRotateLeft, T("Copias_Restaurar", "Restaurar…"),
                async (s, e) => await RestaurarLocal(), 115), "copias.restaurar");
            UiKit.BotonBarra(barra, IconChar.CircleCheck, T("Copias_Verificar", "Verificar"),
                async (s, e) => await VerificarLocal(), 105);
            PermisosUi.Aplicar(UiKit.BotonBarra(barra, IconChar.TrashCan, T("Copias_Borrar", "Borrar"),
                (s, e) => BorrarLocal(), 95), "copias.restaurar");
            // CarpetaSegura yields null instead of throwing when the backup folder cannot be
            // resolved.
            UiKit.BotonBarra(barra, IconChar.FolderOpen, T("Copias_AbrirCarpeta", "Carpeta"),
                (s, e) => Avisos.AbrirCarpeta(CarpetaSegura()), 100);
            PermisosUi.Aplicar(UiKit.BotonBarra(barra, IconChar.Gear, T("Copias_Opciones", "Opciones…"),
                (s, e) => AbrirOpciones(frmOpcionesGenerales.SeccionOpciones.Copias), 110), "opciones.avanzadas");
            UiKit.BotonBarra(barra, IconChar.Xmark, T("Cerrar", "Cerrar"), (s, e) => Close(), 90);

            tabs = new TabControl { Dock = DockStyle.Fill };
            tabLocal = new TabPage(T("Copias_TabLocal", "En este equipo")) { Padding = new Padding(6) };
            tabNube = new TabPage(T("Copias_TabNube", "En la nube")) { Padding = new Padding(6) };
            tabs.TabPages.Add(tabLocal);
            tabs.TabPages.Add(tabNube);

            // Column names match FilaLocal property names, and the formatting handler below finds
            // the verification column by its name "Estado".
            dgLocal = UiKit.Rejilla(true);
            dgLocal.Columns.Add(UiKit.Col("Fecha", T("Copias_Fecha", "Fecha"), 130));
            dgLocal.Columns.Add(UiKit.Col("Tipo", T("Copias_Tipo", "Tipo"), 120));
            dgLocal.Columns.Add(UiKit.Col("Tamano", T("Copias_Tamano", "Tamaño"), 90, null, true));
            dgLocal.Columns.Add(UiKit.Col("Estado", T("Copias_Estado", "Verificación"), 220));
            dgLocal.Columns.Add(UiKit.Col("Archivo", T("Copias_Archivo", "Archivo"), 200, null, false, false, true));
            // Colours only the verification column, using the state of the backup bound to the
            // row. Header cells, which have row index -1, and all other columns are left alone.
            dgLocal.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || dgLocal.Columns[e.ColumnIndex].Name != "Estado") return;
                if (dgLocal.Rows[e.RowIndex].DataBoundItem is FilaLocal fila)
                    e.CellStyle.ForeColor = ColorEstado(fila.Copia.Estado);
            };
            // Double-clicking a data row verifies the current backup.
            dgLocal.CellDoubleClick += async (s, e) => { if (e.RowIndex >= 0) await VerificarLocal(); };
            UiKit.SeleccionarConBotonDerecho(dgLocal);

            // Two-line information label at the bottom of the local tab, filled by CargarLocal.
            lblLocal = new Label { Dock = DockStyle.Bottom, Height = 40, ForeColor = Color.DimGray, Padding = new Padding(2, 6, 2, 0) };
            tabLocal.Controls.Add(dgLocal);
            tabLocal.Controls.Add(lblLocal);

            // The cloud list is fetched lazily, the first time the cloud tab is selected after
            // each rebuild of that tab.
            tabs.SelectedIndexChanged += async (s, e) =>
            {
                if (tabs.SelectedTab == tabNube && !_nubeCargada) await CargarNube();
            };

            Controls.Add(tabs);
            Controls.Add(barra);
            // Both tabs are filled only after all controls exist: the cloud tab gets its layout
            // and the local grid gets its rows.
            ConstruirNube();
            CargarLocal();
        }

        // ---------------------------------------------------------------- local

        private void CargarLocal(string seleccionar = null)
        {
            // Lists backups from the configured folder and, when that folder differs from the
            // default one (compared ignoring case), from the default folder too. Any failure
            // becomes the label text instead of an exception.
            try
            {
                var opciones = ConfigManager.Cargar().copias;
                var carpeta = BackupService.CarpetaDe(opciones);
                var lista = BackupService.Listar(carpeta).Select(c => new FilaLocal { Copia = c }).ToList();

                if (!string.Equals(carpeta, BackupService.CarpetaPorDefecto, StringComparison.OrdinalIgnoreCase))
                    lista.AddRange(BackupService.Listar(BackupService.CarpetaPorDefecto).Select(c => new FilaLocal { Copia = c }));

                // Sorting after the merge interleaves entries from both folders by date, newest
                // first.
                lista = lista.OrderByDescending(f => f.Copia.Fecha).ToList();
                dgLocal.DataSource = lista;

                // When a path is given, the matching row is selected and made current, so
                // LocalSeleccionada returns that backup. The path comparison is exact and ordinal.
                if (seleccionar != null)
                    foreach (DataGridViewRow fila in dgLocal.Rows)
                        if (((FilaLocal)fila.DataBoundItem).Copia.Ruta == seleccionar)
                        {
                            fila.Selected = true;
                            dgLocal.CurrentCell = fila.Cells[0];
                            break;
                        }

                // The label's second line shows either the date of the last correct backup or a
                // no-backups message, followed by the number of listed rows.
                var ultima = BackupService.UltimaCopiaCorrecta(opciones);
                lblLocal.Text = T("Copias_CarpetaEn", "Carpeta:") + " " + carpeta + Environment.NewLine +
                                (ultima == null
                                    ? T("Copias_SinCopias", "Todavía no hay ninguna copia verificada.")
                                    : T("Copias_UltimaCorrecta", "Última copia correcta:") + " " + ultima.Value.ToString("dd/MM/yyyy HH:mm")) +
                                "   ·   " + lista.Count + " " + T("Copias_Copias", "copias");
            }
            catch (Exception ex)
            {
                lblLocal.Text = ex.Message;
            }
        }

        /// <summary>
        /// The current row, not the multi-selection, decides which backup an action uses. The
        /// result is null when no row is current.
        /// </summary>
        private CopiaLocal LocalSeleccionada() =>
            (dgLocal.CurrentRow?.DataBoundItem as FilaLocal)?.Copia;

        private async Task CopiarAhora()
        {
            if (_ocupado) return;
            try
            {
                // The licence check runs first; if it throws, the catch shows the error and no
                // backup is created.
                LicenciaService.ExigirEscritura(T("Copias_HacerCopias", "hacer copias de seguridad"));
                // Creation runs off the UI thread. The result carries the new file path and an
                // optional warning.
                var r = await Ocupado(() => BackupService.Crear(TipoCopia.Manual));
                // Reloading with the new path selects the fresh backup in the grid.
                CargarLocal(r.Ruta);
                AvisoCopias.Refrescar();
                if (r.Aviso != null) Avisos.Aviso(this, r.Aviso);
                Avisos.ExitoArchivo(this, T("Copias_Creada", "Copia de seguridad creada y verificada.") + "\n" + r.Ruta, r.Ruta);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private async Task VerificarLocal()
        {
            var copia = LocalSeleccionada();
            if (copia == null || _ocupado) return;
            try
            {
                // Verification runs in the background. A failed check shows the returned message
                // as a warning, not as an error.
                var v = await Ocupado(() => BackupService.Verificar(copia.Ruta));
                if (v.Correcta)
                    Avisos.Exito(this, T("Copias_VerificadaOk", "La copia está bien:") + " " + copia.Nombre);
                else
                    MessageBox.Show(this, T("Copias_VerificadaMal", "La copia NO supera la verificación:") + "\n\n" + v.Mensaje, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private async Task RestaurarLocal()
        {
            var copia = LocalSeleccionada();
            if (copia == null || _ocupado) return;
            // The permission is checked again at run time, not only when the button was set up.
            if (!PermisosUi.Exigir(this, "copias.restaurar")) return;
            await Restaurar(copia.Ruta, copia.Fecha);
        }

        private async Task Restaurar(string rutaZip, DateTime fecha)
        {
            // The confirmation shows the backup date as day/month/year hour:minute. The default
            // button is No, so pressing Enter cancels.
            var pregunta = string.Format(T("Copias_ConfirmarRestaurar",
                "Se sustituirán TODOS los datos actuales por los de la copia del {0:dd/MM/yyyy HH:mm}.\n\n" +
                "Antes se guardará una copia de los datos actuales, por si hay que volver atrás. " +
                "Los demás puestos deben cerrar Zalvolin. Al terminar, el programa se reiniciará.\n\n¿Restaurar la copia?"), fecha);
            if (MessageBox.Show(this, pregunta, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                // BackupService.Restaurar returns where the data in place before the restore was
                // saved, and that location is shown to the user.
                var previa = await Ocupado(() => BackupService.Restaurar(rutaZip));
                MessageBox.Show(this,
                    T("Copias_Restaurada", "Copia restaurada. Los datos que había antes se han guardado en:") + "\n" + previa + "\n\n" +
                    T("Copias_Reiniciar", "Zalvolin se reiniciará ahora."),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Restarts the application once the user acknowledges the message.
                Application.Restart();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void BorrarLocal()
        {
            var copia = LocalSeleccionada();
            if (copia == null || _ocupado) return;
            if (!PermisosUi.Exigir(this, "copias.restaurar")) return;
            // Deletion needs an explicit confirmation that shows the file name. On success the
            // list is reloaded without any row selected.
            if (!UiKit.Confirmar(this, T("Copias_ConfirmarBorrar", "¿Borrar definitivamente esta copia? No se puede deshacer.") + "\n\n" + copia.Nombre))
                return;
            try
            {
                BackupService.Borrar(copia.Ruta);
                CargarLocal();
                Avisos.Exito(this, T("Copias_Borrada", "Copia borrada."));
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private static string CarpetaSegura()
        {
            // Only InvalidOperationException is absorbed; any other exception from
            // BackupService.Carpeta propagates to the button handler.
            try { return BackupService.Carpeta; } catch (InvalidOperationException) { return null; }
        }

        // ---------------------------------------------------------------- nube

        private void ConstruirNube()
        {
            // Rebuilds the cloud tab from scratch into one of three layouts. When the service is
            // not contracted it shows a presentation panel; when the token or the key is missing
            // it shows a setup panel; otherwise it shows a toolbar, a grid and an information
            // label. It also marks the list as not loaded, so it is fetched again.
            foreach (var c in tabNube.Controls.Cast<Control>().ToList()) c.Dispose();
            tabNube.Controls.Clear();
            dgNube = null;
            lblNube = null;
            _nubeCargada = false;
            var opciones = ConfigManager.Cargar().copias;

            if (!CopiaNubeService.Contratada)
            {
                PanelPresentacion();
                return;
            }
            if (!CopiaNubeService.TieneToken(opciones) || !CopiaNubeService.TieneClave(opciones))
            {
                PanelSinConfigurar();
                return;
            }

            var barraNube = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(0, 4, 0, 0) };
            // Local helper that creates an auto-sized button wired to an async action and appends
            // it to the cloud toolbar in call order.
            Button Boton(string texto, Func<Task> accion)
            {
                var b = new Button { Text = texto, AutoSize = true, Height = 30, Margin = new Padding(0, 0, 6, 0) };
                b.Click += async (s, e) => await accion();
                barraNube.Controls.Add(b);
                return b;
            }
            Boton(T("Nube_SubirAhora", "Subir la última copia"), SubirAhora);
            Boton(T("Nube_Actualizar", "Actualizar lista"), CargarNube);
            Boton(T("Nube_DescargarRestaurar", "Descargar y restaurar…"), DescargarYRestaurar);
            Boton(T("Nube_Borrar", "Borrar de la nube"), BorrarNube);

            dgNube = UiKit.Rejilla(true);
            dgNube.Columns.Add(UiKit.Col("Fecha", T("Copias_Fecha", "Fecha"), 130));
            dgNube.Columns.Add(UiKit.Col("Tipo", T("Copias_Tipo", "Tipo"), 120));
            dgNube.Columns.Add(UiKit.Col("Tamano", T("Copias_Tamano", "Tamaño"), 90, null, true));
            dgNube.Columns.Add(UiKit.Col("Archivo", T("Copias_Archivo", "Archivo"), 200, null, false, false, true));
            // The label notes local encryption. When the options hold a last-upload value, it adds
            // that value on a second line.
            lblNube = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                ForeColor = Color.DimGray,
                Padding = new Padding(2, 6, 2, 0),
                Text = T("Nube_Cifradas", "Las copias se cifran en este equipo (AES-256) antes de subirlas: el servidor no puede leerlas.") +
                       (string.IsNullOrEmpty(opciones.nube_ultima_subida) ? "" :
                        Environment.NewLine + T("Nube_UltimaSubida", "Última subida desde este equipo:") + " " + opciones.nube_ultima_subida)
            };
            // Order matters for docking: the fill grid is added first, so the toolbar (top) and
            // the label (bottom), added after it, claim their edges before the grid fills what is
            // left.
            tabNube.Controls.Add(dgNube);
            tabNube.Controls.Add(lblNube);
            tabNube.Controls.Add(barraNube);
        }

        /// <summary>Lo que ve quien todavía no tiene la copia en la nube: presentación y contratación.</summary>
        private void PanelPresentacion()
        {
            // Panel shown when the service is not contracted. Its title is also kept in
            // _tituloNube so that EstiloTitulo can size its font.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(24) };
            var icono = new FontAwesome.Sharp.IconPictureBox { IconChar = IconChar.Cloud, IconColor = Color.FromArgb(0, 120, 212), IconSize = 48, Size = new Size(52, 52), Location = new Point(24, 24) };
            _tituloNube = new Label { Text = T("Nube_PresentacionTitulo", "Copia de seguridad en la nube"), AutoSize = true };
            var titulo = _tituloNube;
            var texto = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(720, 0),
                Text = T("Nube_PresentacionTexto",
                    "Un servicio adicional para que sus datos estén a salvo aunque el ordenador se estropee, se pierda o lo ataque un virus:\n\n" +
                    "•  Cada día, después de la copia local, Zalvolin sube una copia a los servidores de servicio-copias.example.\n" +
                    "•  Se cifra en su equipo con una frase que solo usted conoce: nadie más puede leer sus datos.\n" +
                    "•  Se guardan copias de los últimos días, semanas y meses, y puede restaurar cualquiera desde otro ordenador.\n\n" +
                    "Su licencia actual no incluye este servicio. Si ya lo ha contratado, instale la licencia nueva que le enviamos (Ayuda › Ver licencia).")
            };
            var contratar = new Button
            {
                Text = T("Nube_Contratar", "Contratar"),
                Size = new Size(140, 34),
                BackColor = Color.FromArgb(0, 120, 212),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false
            };
            contratar.FlatAppearance.BorderSize = 0;
            contratar.Click += (s, e) => frmAyuda.AbrirUrl("https://servicio-copias.example/copia-en-la-nube/", this);

            panel.Controls.AddRange(new Control[] { icono, titulo, texto, contratar });
            // Auto-sized labels know their size only at layout time, so positions are computed
            // here. The title goes to the right of the icon, the text below the title and the
            // button below the text, all sharing the title's left edge.
            panel.Layout += (s, e) =>
            {
                titulo.Location = new Point(icono.Right + 16, icono.Top + 4);
                texto.Location = new Point(titulo.Left, titulo.Bottom + 14);
                contratar.Location = new Point(titulo.Left, texto.Bottom + 18);
            };
            // Setting the title font now changes its size, which runs the layout handler above
            // again.
            EstiloTitulo();
            tabNube.Controls.Add(panel);
        }

        /// <summary>Servicio contratado pero sin token o sin frase: se manda a configurar.</summary>
        private void PanelSinConfigurar()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            var texto = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(720, 0),
                Location = new Point(24, 24),
                Text = T("Nube_SinConfigurar", "El servicio de copia en la nube está contratado, pero falta configurarlo: escriba el token de servicio que le enviamos y elija la frase de recuperación.")
            };
            var configurar = new Button { Text = T("Nube_Configurar", "Configurar…"), AutoSize = true, Height = 32 };
            // When the options dialog is accepted, AbrirOpciones rebuilds this tab so that the new
            // token and key take effect.
            configurar.Click += (s, e) => AbrirOpciones(frmOpcionesGenerales.SeccionOpciones.Nube);
            panel.Controls.Add(texto);
            panel.Controls.Add(configurar);
            // Same approach as the presentation panel: the button sits 14 pixels below the wrapped
            // text, whatever height the text takes.
            panel.Layout += (s, e) => configurar.Location = new Point(24, texto.Bottom + 14);
            tabNube.Controls.Add(panel);
        }

        private async Task CargarNube()
        {
            if (dgNube == null || _ocupado) return;
            // Marked as loaded before the request, so a failed fetch is not retried on the next
            // tab switch. The refresh button, or a later upload or delete, fetches the list again.
            _nubeCargada = true;
            try
            {
                var opciones = ConfigManager.Cargar().copias;
                var lista = await OcupadoAsync(async () =>
                {
                    // A destination is created for this call and disposed when the lambda ends.
                    // The cast gives OcupadoAsync a single result type to infer.
                    using var destino = CopiaNubeService.CrearDestino(opciones);
                    return (IReadOnlyList<CopiaRemota>)await destino.ListarAsync();
                });
                // Each remote entry is wrapped in FilaRemota so the grid shows formatted columns.
                dgNube.DataSource = lista.Select(c => new FilaRemota { Copia = c }).ToList();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private async Task SubirAhora()
        {
            if (_ocupado) return;
            try
            {
                // These options serve both the fallback backup and the upload. Only the configured
                // folder is searched for a candidate, never the default folder, and pre-restore
                // copies are skipped.
                var opciones = ConfigManager.Cargar().copias;
                // Se sube la última correcta; si no hay, se crea una copia ahora mismo.
                var ruta = BackupService.Listar(BackupService.CarpetaDe(opciones))
                    .FirstOrDefault(c => c.Estado == EstadoCopia.Verificada && c.Tipo != TipoCopia.Previa)?.Ruta;
                if (ruta == null)
                {
                    var r = await Ocupado(() => BackupService.Crear(TipoCopia.Manual, opciones));
                    ruta = r.Ruta;
                }

                // The upload uses a fresh destination wrapped in the service and returns an
                // identifier, which is shown to the user.
                var id = await OcupadoAsync(async () =>
                {
                    using var destino = CopiaNubeService.CrearDestino(opciones);
                    var servicio = new CopiaNubeService(destino);
                    return await servicio.SubirAsync(ruta, opciones);
                });

                // Only the last-upload field is copied from the options used for the upload onto a
                // freshly loaded configuration, which is then saved.
                var cfg = ConfigManager.Cargar();
                cfg.copias.nube_ultima_subida = opciones.nube_ultima_subida;
                ConfigManager.Guardar(cfg);
                Avisos.Exito(this, T("Nube_Subida", "Copia subida a la nube:") + " " + id);
                // Cleared so that CargarNube fetches the list again.
                _nubeCargada = false;
                await CargarNube();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private async Task DescargarYRestaurar()
        {
            var fila = dgNube?.CurrentRow?.DataBoundItem as FilaRemota;
            if (fila?.Copia == null || _ocupado) return;
            if (!PermisosUi.Exigir(this, "copias.restaurar")) return;

            // The download goes to the temp folder under the remote name with its extension
            // replaced by .zip; for example "copia.bin" becomes "copia.zip".
            var zip = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(fila.Copia.Nombre) + ".zip");
            var opciones = ConfigManager.Cargar().copias;
            // Starts as null, so the first attempt uses whatever key source ProveedorClave gives
            // without a phrase.
            string frase = null;
            // Retries until the download succeeds, the user cancels the phrase prompt, or an
            // unrelated error ends it. A missing or rejected phrase triggers a prompt. Once a
            // phrase has already been tried, the error message is shown first so the user knows
            // that phrase failed.
            while (true)
            {
                try
                {
                    await OcupadoAsync(async () =>
                    {
                        using var destino = CopiaNubeService.CrearDestino(opciones);
                        var servicio = new CopiaNubeService(destino);
                        await servicio.DescargarAsync(fila.Copia.Nombre, zip, CopiaNubeService.ProveedorClave(opciones, frase));
                        return true;
                    });
                    break;
                }
                catch (Exception ex) when (ex is CopiaNubeService.FraseNecesariaException or CifradoCopias.CopiaCifradaException)
                {
                    if (frase != null)
                        MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // A null result means the prompt was cancelled, and that ends the operation.
                    frase = frmFraseRecuperacion.Pedir(this, false);
                    if (frase == null) return;
                }
                catch (Exception ex) { UiKit.Error(this, ex); return; }
            }

            // The temporary zip is deleted whether the restore succeeds, fails or is declined; an
            // IOException during the delete is ignored.
            try
            {
                await Restaurar(zip, fila.Copia.Fecha);
            }
            finally
            {
                try { File.Delete(zip); } catch (IOException) { }
            }
        }

        private async Task BorrarNube()
        {
            var fila = dgNube?.CurrentRow?.DataBoundItem as FilaRemota;
            if (fila?.Copia == null || _ocupado) return;
            // Deleting from the cloud requires the same permission key as restoring.
            if (!PermisosUi.Exigir(this, "copias.restaurar")) return;
            if (!UiKit.Confirmar(this, T("Nube_ConfirmarBorrar", "¿Borrar esta copia de la nube? No se puede deshacer.") + "\n\n" + fila.Copia.Nombre))
                return;
            try
            {
                var opciones = ConfigManager.Cargar().copias;
                // Deletion uses the remote file name. Afterwards the loaded flag is cleared and
                // the list is fetched again.
                await OcupadoAsync(async () =>
                {
                    using var destino = CopiaNubeService.CrearDestino(opciones);
                    await destino.BorrarAsync(fila.Copia.Nombre);
                    return true;
                });
                Avisos.Exito(this, T("Copias_Borrada", "Copia borrada."));
                _nubeCargada = false;
                await CargarNube();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        // ------------------------------------------------------- utilidades

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // After base loading, the cloud title font is recalculated from the form's current
            // font.
            EstiloTitulo();
        }

        /// <summary>Título de la pestaña Nube: el tamaño sale del tipo de letra de la ventana, no de puntos fijos.</summary>
        private Label _tituloNube;

        private void EstiloTitulo()
        {
            // Skips when the presentation panel was never built or its title label has been
            // disposed.
            if (_tituloNube == null || _tituloNube.IsDisposed) return;
            // The size is the form's font size plus 4 points, in bold; for example, a 9 pt form
            // font gives a 13 pt title.
            _tituloNube.Font = new Font(Font.FontFamily, Font.Size + 4f, FontStyle.Bold);
            // Forcing the parent's layout moves the text and the button to fit the new title
            // height.
            _tituloNube.Parent?.PerformLayout();
        }

        private void AbrirOpciones(frmOpcionesGenerales.SeccionOpciones seccion)
        {
            // The dialog is disposed right after it closes. Cancelling leaves this window
            // untouched.
            using (var f = new frmOpcionesGenerales(seccion))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
            }
            // After the options are accepted, both tabs are reloaded and the backup warning is
            // refreshed. The cloud list is fetched again when its tab is showing.
            ConstruirNube();
            CargarLocal();
            AvisoCopias.Refrescar();
            if (tabs.SelectedTab == tabNube) CargarNube();
        }

        /// <summary>
        /// Ejecuta un trabajo fuera del hilo de la interfaz. Mientras tanto se desactiva la barra y
        /// las operaciones de copia se deshabilitan: una copia no se interrumpe a la mitad.
        /// </summary>
        private Task<TR> Ocupado<TR>(Func<TR> trabajo) => OcupadoAsync(() => Task.Run(trabajo));

        private async Task<TR> OcupadoAsync<TR>(Func<Task<TR>> trabajo)
        {
            // Sets the busy state, disables the main toolbar and the whole cloud tab, and runs the
            // work on the thread pool. The finally block restores everything even when the work
            // throws, and the exception then reaches the caller's catch.
            _ocupado = true;
            UseWaitCursor = true;
            barra.Enabled = false;
            tabNube.Enabled = false;
            try { return await Task.Run(trabajo); }
            finally
            {
                _ocupado = false;
                UseWaitCursor = false;
                barra.Enabled = true;
                tabNube.Enabled = true;
            }
        }

        // -------------------------------------------------------- presentacion

        /// <summary>Nombres para la columna "Tipo".</summary>
        private static string TextoTipo(TipoCopia t) => t switch
        {
            TipoCopia.Automatica => T("Copias_TipoAuto", "Automática"),
            TipoCopia.Cierre => T("Copias_TipoCierre", "Al cerrar"),
            TipoCopia.Previa => T("Copias_TipoPrevia", "Antes de restaurar"),
            TipoCopia.Antigua => T("Copias_TipoAntigua", "Versión anterior (.db)"),
            _ => T("Copias_TipoManual", "Manual")
        };

        /// <summary>
        /// Verification text with a check or cross mark. The error state appends the stored detail
        /// when there is one, and any unlisted state reads as unverified.
        /// </summary>
        private static string TextoEstado(CopiaLocal c) => c.Estado switch
        {
            EstadoCopia.Verificada => "✓ " + T("Copias_EstadoOk", "Verificada (integridad correcta)"),
            EstadoCopia.ConErrores => "✗ " + T("Copias_EstadoErrores", "Errores de integridad") + (c.Detalle == null ? "" : ": " + c.Detalle),
            EstadoCopia.Danada => "✗ " + T("Copias_EstadoDanada", "Dañada o ilegible"),
            _ => T("Copias_EstadoSinVerificar", "Sin verificar")
        };

        /// <summary>
        /// Green for verified, grey for unverified and crimson for every other state.
        /// </summary>
        private static Color ColorEstado(EstadoCopia e) => e switch
        {
            EstadoCopia.Verificada => Color.SeaGreen,
            EstadoCopia.SinVerificar => Color.DimGray,
            _ => Color.Crimson
        };

        /// <summary>
        /// Uses 1024-based units, with one decimal up to MB and two for GB. For example, 1023 gives
        /// "1023 B", 1536 gives 1536/1024 = 1.5, shown as "1.5 KB", and 5,242,880 gives "5 MB"
        /// because the "0.#" format drops a zero decimal. The decimal separator follows the current
        /// culture.
        /// </summary>
        public static string TextoTamano(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024d).ToString("0.#") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024d * 1024)).ToString("0.#") + " MB";
            return (bytes / (1024d * 1024 * 1024)).ToString("0.##") + " GB";
        }

        // --------------------------------------------------------- filas

        private sealed class FilaLocal
        {
            /// <summary>
            /// Grid row for a local backup. The grid shows its read-only string properties, while
            /// this field keeps the backup itself for the actions and the cell colouring.
            /// </summary>
            public CopiaLocal Copia;
            public string Fecha => Copia.Fecha.ToString("dd/MM/yyyy HH:mm");
            public string Tipo => TextoTipo(Copia.Tipo);
            public string Tamano => frmCopiasSeguridad.TextoTamano(Copia.Tamano);
            public string Estado => TextoEstado(Copia);
            public string Archivo => Copia.Nombre;
        }

        private sealed class FilaRemota
        {
            public CopiaRemota Copia;
            public string Fecha => Copia.Fecha.ToString("dd/MM/yyyy HH:mm");
            /// <summary>
            /// The type is read from the remote file name through NombreCopia.
            /// </summary>
            public string Tipo => TextoTipo(NombreCopia.Tipo(Copia.Nombre));
            public string Tamano => frmCopiasSeguridad.TextoTamano(Copia.Tamano);
            public string Archivo => Copia.Nombre;
        }
    }
}
