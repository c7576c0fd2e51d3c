/*
 * The general options window: a list of sections on the left and, on the right, the page of the
 * selected one. Each page is built the first time it is shown, from the configuration loaded when
 * the window opened; only built pages take part in the save. Guardar reloads the configuration,
 * lets every built page write its own fields into it (each validates before writing, and the first
 * failure selects its page and stops the save), then runs the saves that live outside the file
 * (RGPD data in the database), writes the file through ConfigManager and finally runs what must
 * follow a save (business profile, card reader). The dialog closes with OK only when all of that
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Infrastructure.Pcsc;
using Zalvolin.Licencias;
using Zalvolin.Services;
using Zalvolin.Services.Copias;
using Zalvolin.Services.Moodle;
using Zalvolin.Services.Sms;

namespace Zalvolin.Views
{
    /// <summary>
    /// Opciones generales del programa, por secciones: cada tarjeta de Configuración (y los botones
    /// «Opciones…» de otras ventanas) abre esta misma ventana con su sección ya elegida.
    /// </summary>
    public class frmOpcionesGenerales : Form
    {
        /// <summary>Secciones de la ventana; <see cref="General"/> es la que abre el constructor sin argumentos.</summary>
        public enum SeccionOpciones
        {
            /// <summary>
            /// The sections callers can ask for; the order in the list comes from the Anadir calls
            /// in the constructor, not from this enum.
            /// </summary>
            General, Horario, Recordatorios, ControlAcceso, ProteccionDatos, Sms, Moodle,
            ImpresoraTickets, Copias, Nube, Sistema
        }

        /// <summary>
        /// Shorthand for IdiomaManager.GetTexto, each call with its key and the text written next
        /// to it.
        /// </summary>
        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        /// <summary>Una sección: su página (null hasta que se muestra) y lo que hace al guardar.</summary>
        private sealed class Seccion
        {
            /// <summary>
            /// Id matches the section a caller asked for; Permiso is tested in the constructor;
            /// Construir builds the page the first time it is shown.
            /// </summary>
            public SeccionOpciones Id;
            public string Titulo = "";
            public string Permiso = "";
            /// <summary>
            /// Set by Anadir for each section; null! only satisfies the compiler until then.
            /// </summary>
            public Action<Hoja> Construir = null!;
            /// <summary>
            /// Null until Mostrar has built the page; Guardar involves only sections where it is
            /// set.
            /// </summary>
            public Hoja? Hoja;
            /// <summary>Vuelca los controles a la configuración (valida antes de escribir).</summary>
            public Action<ConfiguracionApp>? Volcar;
            /// <summary>Guardados fuera del archivo de configuración (base de datos).</summary>
            public Action? GuardarAparte;
            /// <summary>Lo que se aplica una vez guardado el archivo.</summary>
            public Action<ConfiguracionApp>? TrasGuardar;
            /// <summary>
            /// The list draws items through ToString, so the title is what the user sees.
            /// </summary>
            public override string ToString() => Titulo;
        }

        /// <summary>Página de una sección: controles colocados de arriba abajo con una «y» que avanza.</summary>
        private sealed class Hoja
        {
            /// <summary>
            /// Column layout: labels at X, fields at XCampo, and full-width items (titles, notes,
            /// checkboxes) get Ancho.
            /// </summary>
            public const int X = 16, XCampo = 240, Ancho = 580;
            /// <summary>
            /// Hidden until Mostrar makes it the visible page; AutoScroll lets long pages scroll.
            /// </summary>
            public readonly Panel Panel = new() { Dock = DockStyle.Fill, AutoScroll = true, Visible = false };
            /// <summary>
            /// Next free row: each placing method puts its control at Y and moves Y below it.
            /// </summary>
            public int Y = 14;

            public void Titulo(string texto)
            {
                // Panel.Poner places the control at the given position and width and returns it,
                // so the font can be set afterwards.
                var l = Panel.Poner(new Label { Text = texto, AutoSize = true }, X, Y, Ancho);
                // The title is bold and three points larger than the panel font.
                l.Font = new Font(Panel.Font.FontFamily, Panel.Font.Size + 3f, FontStyle.Bold);
                // Y advances by the label's preferred height plus 14.
                Y += l.PreferredHeight + 14;
            }

            public void Apartado(string texto)
            {
                // A 6 px gap above a subsection heading and 8 px below it.
                Y += 6;
                var l = Panel.Poner(new Label { Text = texto, AutoSize = true }, X, Y, Ancho);
                l.Font = new Font(Panel.Font, FontStyle.Bold);
                Y += l.PreferredHeight + 8;
            }

            public TC Campo<TC>(string etiqueta, TC control, int ancho = 280) where TC : Control
            {
                // Label at X and control at XCampo on the same row.
                Panel.Etiqueta(etiqueta, X, Y);
                Panel.Poner(control, XCampo, Y, ancho);
                // The row step is at least 30 px: a single-line box gets 30, a 150 px multiline
                // box gets 158.
                Y += Math.Max(30, control.Height + 8);
                return control;
            }

            public CheckBox Casilla(string texto, bool valor)
            {
                var c = Panel.Poner(new CheckBox { Text = texto, Checked = valor, AutoSize = true }, X, Y, Ancho);
                // A fixed 28 px step per checkbox.
                Y += 28;
                return c;
            }

            public Label Nota(string texto, Color? color = null)
            {
                // Alto fijo al del texto envuelto en el ancho de la página.
                var l = Panel.Poner(new Label { Text = texto, AutoSize = false, ForeColor = color ?? Color.DimGray }, X, Y, Ancho);
                // Height of the text wrapped at Ancho; a height of 0 in the proposed size sets no
                // limit.
                l.Height = l.GetPreferredSize(new Size(Ancho, 0)).Height;
                Y += l.Height + 10;
                return l;
            }

            /// <summary>Botón en la fila actual; con <paramref name="avanzar"/> la siguiente va debajo.</summary>
            public Button Boton(string texto, EventHandler click, int x = X, bool avanzar = true)
            {
                // Width starts at 120 and, with GrowOnly, can widen for longer texts but not
                // shrink.
                var b = Panel.Poner(new Button { Text = texto, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly }, x, Y, 120);
                b.Click += click;
                // With avanzar false the next button goes on the same row at its own x, as on the
                // SMS and access pages.
                if (avanzar) Y += b.Height + 10;
                return b;
            }
        }

        /// <summary>
        /// Clave guardada protegida (API, token): la caja empieza vacía y solo cambia lo guardado si se
        /// escribe algo o se pulsa «Quitar».
        /// </summary>
        private sealed class CampoSecreto
        {
            /// <summary>
            /// Masked box that starts empty: the saved secret is not loaded into it.
            /// </summary>
            private readonly TextBox _caja = new() { UseSystemPasswordChar = true };
            /// <summary>
            /// Set by «Quitar»; tells Aplicar to clear the saved secret when nothing is typed.
            /// </summary>
            private bool _quitar;

            public CampoSecreto(Hoja h, string etiqueta, bool guardada)
            {
                // The row is noted before Campo advances Y, so the state label and «Quitar» line
                // up with the box.
                int y = h.Y;
                h.Campo(etiqueta, _caja, 220);
                // State text to the right of «Quitar»: saved or empty, and after «Quitar», to be
                // removed.
                var estado = h.Panel.Poner(new Label { AutoSize = true, ForeColor = Color.DimGray,
                    Text = guardada ? T("Opciones_SecretoGuardado", "(guardado)") : T("Opciones_SecretoVacio", "(vacío)") },
                    Hoja.XCampo + 310, y + 3, 200);
                // «Quitar» is enabled only when a secret is saved; it sits right after the 220 px
                // box.
                var quitar = h.Panel.Poner(new Button { Text = T("Opciones_Quitar", "Quitar"), Enabled = guardada }, Hoja.XCampo + 226, y - 1, 78);
                quitar.Click += (s, e) =>
                {
                    // Also empties the box; anything typed afterwards still wins, since Aplicar
                    // checks the text first.
                    _quitar = true; _caja.Clear();
                    estado.Text = T("Opciones_SecretoSeQuita", "(se quitará)");
                };
            }

            /// <summary>Pasa el valor escrito, null si se ha quitado; sin cambios, no llama.</summary>
            public void Aplicar(Action<string?> establecer)
            {
                // Three outcomes: typed text, trimmed, replaces the secret; an empty box after
                // «Quitar» passes null; an empty box otherwise makes no call and the saved secret
                // stays.
                if (_caja.Text.Trim().Length > 0) establecer(_caja.Text.Trim());
                else if (_quitar) establecer(null);
            }
        }

        /// <summary>
        /// Sections in list order after the permission filter; the list box holds these same
        /// objects.
        /// </summary>
        private readonly List<Seccion> _secciones = new();
        private readonly ListBox lstSecciones;
        private readonly Panel pnlPaginas;
        /// <summary>La configuración con la que se rellenan las páginas.</summary>
        private readonly ConfiguracionApp _cfg = ConfigManager.Cargar();

        /// <summary>
        /// Opens on the General section.
        /// </summary>
        public frmOpcionesGenerales() : this(SeccionOpciones.General) { }

        public frmOpcionesGenerales(SeccionOpciones seccion)
        {
            Text = T("Opciones_Titulo", "Opciones");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 620);

            // Las secciones que el usuario no puede tocar no salen; la pedida sale siempre (quien
            // abre la ventana ya ha comprobado su permiso).
            Anadir(SeccionOpciones.General, T("Opciones_SecGeneral", "General y base de datos"), "opciones.avanzadas", General);
            Anadir(SeccionOpciones.Horario, T("Opciones_SecHorario", "Horario del centro"), "opciones.basicas", Horario);
            Anadir(SeccionOpciones.Recordatorios, T("Opciones_SecRecordatorios", "Recordatorios de citas"), "opciones.basicas", Recordatorios);
            Anadir(SeccionOpciones.ControlAcceso, T("Opciones_SecAccesos", "Control de accesos"), "opciones.basicas", ControlAcceso);
            Anadir(SeccionOpciones.ProteccionDatos, T("Opciones_SecRgpd", "Protección de datos"), "rgpd.gestionar", ProteccionDatos);
            Anadir(SeccionOpciones.Sms, T("Opciones_SecSms", "SMS"), "opciones.basicas", Sms);
            Anadir(SeccionOpciones.Moodle, T("Opciones_SecMoodle", "Moodle"), "moodle.usar", Moodle);
            Anadir(SeccionOpciones.ImpresoraTickets, T("Opciones_SecTickets", "Impresora de tickets"), "opciones.basicas", ImpresoraTicketsSec);
            Anadir(SeccionOpciones.Copias, T("Opciones_SecCopias", "Copias de seguridad"), "opciones.avanzadas", Copias);
            Anadir(SeccionOpciones.Nube, T("Opciones_SecNube", "Copia en la nube"), "opciones.avanzadas", Nube);
            Anadir(SeccionOpciones.Sistema, T("Opciones_SecSistema", "Sistema e información"), "opciones.avanzadas", Sistema);
            // A section the user has no permission for is dropped unless it is the one requested.
            _secciones.RemoveAll(s => s.Id != seccion && !PermisosService.Puede(s.Permiso));

            // Owner-drawn so items can be indented and vertically centred in 24 px rows.
            lstSecciones = new ListBox { Dock = DockStyle.Left, Width = 210, IntegralHeight = false, ItemHeight = 24,
                                         DrawMode = DrawMode.OwnerDrawFixed, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(243, 244, 246) };
            lstSecciones.DrawItem += (s, e) =>
            {
                // Index is -1 when there is nothing to draw.
                if (e.Index < 0) return;
                e.DrawBackground();
                // Text starts 10 px in, is vertically centred and ends in an ellipsis when too
                // long.
                TextRenderer.DrawText(e.Graphics, lstSecciones.Items[e.Index].ToString(), e.Font,
                    new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height), e.ForeColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            };
            lstSecciones.Items.AddRange(_secciones.Cast<object>().ToArray());
            // Choosing a section builds its page on first use and shows it.
            lstSecciones.SelectedIndexChanged += (s, e) => Mostrar(lstSecciones.SelectedItem as Seccion);

            pnlPaginas = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };
            // De derecha a izquierda: Cancelar queda en la esquina y Guardar a su izquierda.
            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft,
                                            Padding = new Padding(0, 10, 8, 0) };
            var btnCancelar = pie.Poner(new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel }, 0, 0, 85);
            var btnGuardar = pie.Poner(new Button { Text = T("Texto_Guardar", "Guardar") }, 0, 0, 85);
            // The button has no DialogResult, so a failed save keeps the window open; Guardar sets
            // OK itself on success.
            btnGuardar.Click += (s, e) => Guardar();
            // Sin AcceptButton: Intro salta de línea en los textos largos.
            CancelButton = btnCancelar;

            Controls.Add(pnlPaginas);
            Controls.Add(lstSecciones);
            Controls.Add(pie);
            // Delante: se maqueta la última y ocupa lo que dejan la lista y el pie.
            pnlPaginas.BringToFront();

            // Selecting the requested section fires SelectedIndexChanged, which builds and shows
            // its page; it survived the permission filter, so First finds it.
            lstSecciones.SelectedItem = _secciones.First(s => s.Id == seccion);
        }

        private void Anadir(SeccionOpciones id, string titulo, string permiso, Action<Hoja> construir)
            => _secciones.Add(new Seccion { Id = id, Titulo = titulo, Permiso = permiso, Construir = construir });

        /// <summary>La sección que se está construyendo: las páginas registran en ella lo que hacen al guardar.</summary>
        private Seccion _actual = null!;

        private void Mostrar(Seccion? s)
        {
            // Null when the selection is cleared.
            if (s == null) return;
            // A page is built once; later selections only switch visibility.
            if (s.Hoja == null)
            {
                var hoja = new Hoja();
                // Set before Construir so the builder's assignments to _actual.Volcar,
                // GuardarAparte and TrasGuardar land on this section.
                _actual = s;
                try
                {
                    // The section title goes at the top, then the builder fills the rest.
                    hoja.Titulo(s.Titulo);
                    s.Construir(hoja);
                }
                catch (Exception ex)
                {
                    // Sin página no se guarda nada de ella: se puede volver a intentar al elegirla.
                    s.Volcar = null; s.GuardarAparte = null; s.TrasGuardar = null;
                    // The half-built panel is discarded and Hoja stays null, so choosing the
                    // section again retries the build.
                    hoja.Panel.Dispose();
                    UiKit.Error(this, ex);
                    return;
                }
                s.Hoja = hoja;
                // Added to the page area only after a complete build.
                pnlPaginas.Controls.Add(hoja.Panel);
            }
            // Only the chosen page is visible; sections not yet built have no panel.
            foreach (var o in _secciones.Where(o => o.Hoja != null))
                o.Hoja!.Panel.Visible = o == s;
        }

        private void Guardar()
        {
            // Only sections whose page was built take part; the others keep whatever the file
            // already holds.
            var construidas = _secciones.Where(s => s.Hoja != null).ToList();
            try
            {
                // Primero todo en memoria: un dato que no vale detiene el guardado sin haber escrito nada.
                var cfg = ConfigManager.Cargar();
                foreach (var s in construidas)
                {
                    // A failing Volcar selects its section's page and rethrows to the outer catch,
                    // which shows the error and leaves the window open; the file is not written.
                    try { s.Volcar?.Invoke(cfg); }
                    catch { lstSecciones.SelectedItem = s; throw; }
                }
                foreach (var s in construidas)
                {
                    // Database saves run only after every Volcar has succeeded and before the file
                    // is written; a failure stops the save there, after earlier sections have
                    // already run theirs.
                    try { s.GuardarAparte?.Invoke(); }
                    catch { lstSecciones.SelectedItem = s; throw; }
                }
                // The file is written once, with all sections applied.
                ConfigManager.Guardar(cfg);
                // Post-save actions run with the file already on disk; an exception here is shown
                // and the window stays open.
                foreach (var s in construidas) s.TrasGuardar?.Invoke(cfg);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        // ------------------------------------------------------------------
        //  Piezas comunes
        // ------------------------------------------------------------------

        private static NumericUpDown Num(decimal min, decimal max, decimal valor, int decimales = 0)
            => new() { Minimum = min, Maximum = max, DecimalPlaces = decimales, Value = Math.Min(max, Math.Max(min, valor)) };

        private static ComboBox Combo<TV>(IEnumerable<(TV Valor, string Texto)> opciones, TV actual)
        {
            // DropDownList, so only listed values can be chosen.
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Each option is wrapped in UiKit.Item with its text and value; Valor reads the value
            // back.
            foreach (var (v, t) in opciones) c.Items.Add(new UiKit.Item<TV>(t, v));
            // The item whose value Equals the current one is selected.
            c.SelectedItem = c.Items.Cast<UiKit.Item<TV>>().FirstOrDefault(i => Equals(i.Valor, actual));
            // When none matches, as with a stored value no longer offered, the first option is
            // selected and saving writes that.
            if (c.SelectedIndex < 0 && c.Items.Count > 0) c.SelectedIndex = 0;
            return c;
        }

        /// <summary>
        /// Selected value, or the type's default (null for strings, false, 0) when nothing is
        /// selected.
        /// </summary>
        private static TV Valor<TV>(ComboBox c) => c.SelectedItem is UiKit.Item<TV> i ? i.Valor : default!;

        /// <summary>
        /// Multiline text is normalized to CRLF for the TextBox: "a\r\nb\nc" becomes "a\nb\nc" and
        /// then "a\r\nb\r\nc", with no doubled breaks.
        /// </summary>
        private static TextBox Texto(string? valor, bool multilinea = false, int alto = 0)
            => multilinea
                ? new TextBox { Text = (valor ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true,
                                ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Height = alto }
                : new TextBox { Text = valor ?? "" };

        /// <summary>Texto recortado, o null si está en blanco.</summary>
        private static string? Nulo(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();

        /// <summary>Lo que hace falta para avisar mientras corre algo en segundo plano (prueba de envío, conexión).</summary>
        private async Task Ocupado(Func<Task> trabajo)
        {
            // Wait cursor and the whole form disabled while the task runs, so no second click
            // starts another; errors are shown and the form is re-enabled in the finally.
            UseWaitCursor = true; Enabled = false;
            try { await trabajo(); }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { UseWaitCursor = false; Enabled = true; }
        }

        // ------------------------------------------------------------------
        //  General: moneda, IVA, cuotas, bonos, perfil y base de datos
        // ------------------------------------------------------------------

        private void General(Hoja h)
        {
            // An absent config section falls back to defaults for display only; saving writes
            // through cfg in Volcar.
            var c = _cfg.config ?? new Config();
            h.Apartado(T("Opciones_Negocio", "Negocio"));
            // Profile at opening, compared at save to decide whether colours and vocabulary must
            // be reapplied.
            var perfilActual = PerfilesNegocio.Actual;
            // One entry per PerfilNegocio value, with NombrePerfil giving its text.
            var cmbPerfil = h.Campo(T("Opciones_Perfil", "Tipo de negocio"), Combo(
                Enum.GetValues(typeof(PerfilNegocio)).Cast<PerfilNegocio>().Select(p => (p, NombrePerfil(p))), perfilActual), 220);
            h.Nota(T("Opciones_PerfilInfo", "Cambia los colores de las ventanas y el vocabulario de los textos (alumno, socio, cliente…)."));
            var txtMoneda = h.Campo(T("Opciones_Moneda", "Moneda"), Texto(OpcionesService.Moneda(_cfg)), 70);
            // VAT from 0 to 100 with two decimals. Num sets Minimum and Maximum before Value and
            // clamps the value into range first, since NumericUpDown throws for a value outside
            // it: Num(0, 60, 75) shows 60.
            var numIva = h.Campo(T("Opciones_Iva", "IVA por defecto (%)"), Num(0, 100, OpcionesService.IvaPorDefecto(_cfg), 2), 80);

            h.Apartado(T("Opciones_CuotasAuto", "Cuotas automáticas"));
            var auto = OpcionesCuotasAuto.Desde(_cfg);
            var chkAuto = h.Casilla(T("Opciones_CuotasAutoActiva", "Generar borradores de cuotas al iniciar y al matricular"), auto.Activa);
            var numAntelacion = h.Campo(T("Opciones_CuotasAntelacion", "Antelación (días)"), Num(0, 60, auto.DiasAntelacion), 70);
            var numRetro = h.Campo(T("Opciones_CuotasRetro", "Meses atrasados que se generan"), Num(0, 24, auto.MesesRetroactivos), 70);

            h.Apartado(T("Opciones_Bonos", "Avisos de bonos"));
            // Negative stored values show as 0.
            var numBonoDias = h.Campo(T("Opciones_BonosDias", "Avisar cuando falten (días)"), Num(0, 365, Math.Max(0, c.bonos_dias_aviso)), 70);
            var numBonoSaldo = h.Campo(T("Opciones_BonosSaldo", "Avisar cuando queden (usos)"), Num(0, 1000, Math.Max(0, c.bonos_saldo_aviso)), 70);

            h.Apartado(T("Opciones_BaseDatos", "Base de datos"));
            // The row is noted before Campo moves Y, so «Examinar…» sits beside the path box, 256
            // px after XCampo.
            int y = h.Y;
            var txtRuta = h.Campo(T("Opciones_RutaBd", "Archivo o carpeta"), Texto(c.rutaBD), 250);
            h.Panel.Poner(new Button { Text = T("Opciones_Examinar", "Examinar…") }, Hoja.XCampo + 256, y - 1, 90).Click += (s, e) =>
            {
                // A save dialog lets a file that does not exist yet be chosen; with
                // OverwritePrompt off, picking an existing database asks nothing.
                using var dlg = new SaveFileDialog { Filter = T("Opciones_FiltroBd", "Base de datos|*.db|Todos los archivos|*.*"),
                                                     OverwritePrompt = false, CheckFileExists = false, FileName = "zalvolin.db" };
                if (dlg.ShowDialog(this) == DialogResult.OK) txtRuta.Text = dlg.FileName;
            };
            // Shows the path used when the box is empty and the path in use now.
            h.Nota(string.Format(T("Opciones_RutaBdInfo", "Vacío = {0}\nEn uso ahora: {1}\nEl cambio se aplica al reiniciar el programa."),
                Db.ResolverRuta(null), Db.RutaBaseDatos ?? "-"));
            h.Boton(T("Configuracion_ImportarVb6", "Importar datos del Zalvolin antiguo (VB6)…"), (s, e) =>
            {
                using var f = new frmImportarVb6();
                f.ShowDialog(this);
            });

            // Set by Volcar and read by TrasGuardar through the closure; Guardar runs every Volcar
            // before any TrasGuardar.
            bool rutaCambiada = false, perfilCambiado = false;
            _actual.Volcar = cfg =>
            {
                // AplicarGenerales writes currency, VAT and path, and returns whether the database
                // path changed.
                rutaCambiada = OpcionesService.AplicarGenerales(cfg, txtMoneda.Text, numIva.Value, txtRuta.Text);
                var perfil = Valor<PerfilNegocio>(cmbPerfil);
                perfilCambiado = perfil != perfilActual;
                // Stored as the profile's id from PerfilesNegocio.Id.
                cfg.config.perfil_negocio = PerfilesNegocio.Id(perfil);
                cfg.config.generar_borradores_cuotas = chkAuto.Checked;
                cfg.config.dias_antelacion_cuotas = (int)numAntelacion.Value;
                cfg.config.meses_retroactivos_cuotas = (int)numRetro.Value;
                cfg.config.bonos_dias_aviso = (int)numBonoDias.Value;
                cfg.config.bonos_saldo_aviso = (int)numBonoSaldo.Value;
            };
            _actual.TrasGuardar = cfg =>
            {
                // Only a changed profile triggers reapplying.
                if (perfilCambiado)
                {
                    // Colores y vocabulario nuevos en la ventana principal, sin reiniciar.
                    PerfilesNegocio.Aplicar(cfg);
                    // After the profile is applied, texts are reloaded, then each open main window
                    // restyles itself.
                    IdiomaManager.RecargarPerfil();
                    // ToList copies the set of open main windows before calling into them.
                    foreach (var p in Application.OpenForms.OfType<frmPrincipal>().ToList())
                        p.AplicarPerfilNegocio();
                }
                // A changed path is only announced; the database in use stays until the next
                // start.
                if (rutaCambiada)
                    MessageBox.Show(this, T("Opciones_RutaBdReiniciar", "La nueva base de datos se abrirá la próxima vez que inicie Zalvolin."),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
        }

        /// <summary>
        /// Values not listed here get the generic name.
        /// </summary>
        private static string NombrePerfil(PerfilNegocio p) => p switch
        {
            PerfilNegocio.Academia => T("Perfil_Academia", "Academia"),
            PerfilNegocio.Gimnasio => T("Perfil_Gimnasio", "Gimnasio"),
            PerfilNegocio.Peluqueria => T("Perfil_Peluqueria", "Peluquería"),
            PerfilNegocio.Escuela => T("Perfil_Escuela", "Escuela"),
            _ => T("Perfil_Generico", "Genérico"),
        };

        // ------------------------------------------------------------------
        //  Horario del centro
        // ------------------------------------------------------------------

        private void Horario(Hoja h)
        {
            // The page reads from the opening snapshot; Volcar builds a whole new HorarioCentro
            // from the controls.
            var horario = HorarioCentroService.De(_cfg);
            var chkActivo = h.Casilla(T("Horario_Activo", "Aplicar el horario del centro (las citas y clases deben caber en él)"), horario.Activo);
            h.Nota(T("Horario_Info", "Horas en formato HH:mm. Un día partido abre de mañana y de tarde."));

            // One tuple per day, indexes 0 to 6 named by Semana.Nombre, read back in the same
            // order at save.
            var filas = new List<(CheckBox Abre, TextBox Ap, TextBox Ci, CheckBox Partido, TextBox ApT, TextBox CiT)>();
            for (int d = 0; d < 7; d++)
            {
                var dia = horario.Dias[d];
                int y = h.Y;
                h.Panel.Etiqueta(Semana.Nombre(d), Hoja.X, y);
                // Day row: open checkbox, morning opening and closing, afternoon checkbox,
                // afternoon opening and closing, at fixed x positions.
                var abre = h.Panel.Poner(new CheckBox { Text = T("Horario_Abre", "Abre"), Checked = dia.Abierto }, 110, y, 70);
                var ap = h.Panel.Poner(Texto(dia.Apertura), 185, y, 55);
                var ci = h.Panel.Poner(Texto(dia.Cierre), 250, y, 55);
                var partido = h.Panel.Poner(new CheckBox { Text = T("Horario_Partido", "Tarde"), Checked = dia.Partido }, 320, y, 70);
                var apT = h.Panel.Poner(Texto(dia.AperturaTarde), 395, y, 55);
                var ciT = h.Panel.Poner(Texto(dia.CierreTarde), 460, y, 55);
                // Morning times and the afternoon checkbox need «Abre»; afternoon times need both
                // «Abre» and «Tarde». It runs once below for the loaded state.
                void Estado()
                {
                    ap.Enabled = ci.Enabled = partido.Enabled = abre.Checked;
                    apT.Enabled = ciT.Enabled = abre.Checked && partido.Checked;
                }
                abre.CheckedChanged += (s, e) => Estado();
                partido.CheckedChanged += (s, e) => Estado();
                Estado();
                filas.Add((abre, ap, ci, partido, apT, ciT));
                // A fixed 30 px step per day row, since the controls are placed directly rather
                // than through Campo.
                h.Y += 30;
            }

            h.Apartado(T("Horario_Festivos", "Días cerrados (festivos, vacaciones)"));
            // Rejilla sin enlazar y con botones: la de Mono falla al añadir filas a una lista enlazada.
            // Las fechas se ven como se escriben (dd/mm/aaaa); al guardar quedan en aaaa-mm-dd.
            var dtpFestivo = h.Panel.Poner(new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy" }, Hoja.X, h.Y, 110);
            var txtMotivo = h.Panel.Poner(new TextBox(), Hoja.X + 116, h.Y, 230);
            var btnAnadir = h.Panel.Poner(new Button { Text = T("Horario_Anadir", "Añadir") }, Hoja.X + 352, h.Y - 1, 80);
            var btnQuitar = h.Panel.Poner(new Button { Text = T("Horario_Quitar", "Quitar") }, Hoja.X + 438, h.Y - 1, 80);
            h.Y += 32;
            // Editable grid positioned by hand: rows are added and removed through the buttons,
            // and cells can be edited in place.
            var dg = UiKit.Rejilla(soloLectura: false);
            dg.Dock = DockStyle.None;
            dg.Columns.Add(UiKit.Col(nameof(FestivoCentro.Fecha), T("Horario_Fecha", "Fecha (dd/mm/aaaa)"), 140));
            dg.Columns.Add(UiKit.Col(nameof(FestivoCentro.Motivo), T("Horario_Motivo", "Motivo"), 300, rellenar: true));
            // A stored date that parsed (Dia) shows as dd/MM/yyyy in the invariant culture;
            // otherwise the raw Fecha text shows as stored.
            foreach (var f in horario.Festivos)
                dg.Rows.Add(f.Dia?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? f.Fecha, f.Motivo);
            // 150 px high; Y moves 158 to clear it.
            h.Panel.Poner(dg, Hoja.X, h.Y, 520).Height = 150;
            h.Y += 158;
            btnAnadir.Click += (s, e) =>
            {
                // Row from the picker's date and the trimmed reason; the reason box is cleared for
                // the next one.
                dg.Rows.Add(dtpFestivo.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), txtMotivo.Text.Trim());
                txtMotivo.Clear();
            };
            btnQuitar.Click += (s, e) =>
            {
                // Selected rows are copied to a list before removal, as removing changes the
                // collection being read.
                foreach (var r in dg.SelectedRows.Cast<DataGridViewRow>().ToList()) dg.Rows.Remove(r);
            };

            _actual.Volcar = cfg =>
            {
                // Commits a cell still being edited, so its value is in the rows read below.
                dg.EndEdit();
                var nuevo = new HorarioCentro { Activo = chkActivo.Checked };
                foreach (var f in filas)
                    nuevo.Dias.Add(new DiaCentro
                    {
                        Abierto = f.Abre.Checked, Apertura = f.Ap.Text.Trim(), Cierre = f.Ci.Text.Trim(),
                        Partido = f.Partido.Checked, AperturaTarde = f.ApT.Text.Trim(), CierreTarde = f.CiT.Text.Trim(),
                    });
                // Cell values are read as strings and trimmed; a row with both cells blank, such
                // as an empty new row, is left out.
                nuevo.Festivos = dg.Rows.Cast<DataGridViewRow>()
                                   .Select(r => new FestivoCentro { Fecha = (r.Cells[0].Value as string)?.Trim(), Motivo = (r.Cells[1].Value as string)?.Trim() })
                                   .Where(f => !string.IsNullOrWhiteSpace(f.Fecha) || !string.IsNullOrWhiteSpace(f.Motivo)).ToList();
                // HorarioCentroService.Aplicar writes the schedule into cfg.
                HorarioCentroService.Aplicar(cfg, nuevo);
            };
        }

        // ------------------------------------------------------------------
        //  Recordatorios de citas
        // ------------------------------------------------------------------

        private void Recordatorios(Hoja h)
        {
            var o = _cfg.citas ?? new OpcionesCitas();
            // A blank stored text shows the factory text instead.
            string ODefecto(string? guardado, string defecto) => string.IsNullOrWhiteSpace(guardado) ? defecto : guardado!;
            // The marker list joins the reminder markers with the batch-send ones.
            h.Nota(T("Recordatorios_Info", "Textos con los que se avisa a los clientes de sus citas de mañana. Marcadores:") + "\n" +
                   string.Join("  ", RecordatorioCitasService.Marcadores.Select(m => m.Marcador)
                                     .Concat(EnvioLoteService.Marcadores.Select(m => m.Marcador))));
            var txtAsunto = h.Campo(T("Recordatorios_Asunto", "Asunto del email"), Texto(ODefecto(o.asunto_email, RecordatorioCitasService.AsuntoEmailPorDefecto)), 330);
            var txtEmail = h.Campo(T("Recordatorios_Email", "Texto del email"),
                Texto(ODefecto(o.texto_email, RecordatorioCitasService.TextoEmailPorDefecto), true, 150), 330);
            var txtSms = h.Campo(T("Recordatorios_Sms", "Texto del SMS"),
                Texto(ODefecto(o.texto_sms, RecordatorioCitasService.TextoSmsPorDefecto), true, 80), 330);
            // Counter label just under the SMS box, refreshed as it changes.
            var lblCuenta = h.Panel.Poner(new Label { AutoSize = true, ForeColor = Color.DimGray }, Hoja.XCampo, h.Y - 4, 330);
            void Contar()
            {
                // Counts characters and SMS segments of the text as typed, before markers are
                // replaced.
                var r = ContadorSms.Contar(txtSms.Text);
                lblCuenta.Text = string.Format(T("Recordatorios_Cuenta", "{0} caracteres · {1} SMS (antes de poner los marcadores)"), r.Caracteres, r.Segmentos);
            }
            txtSms.TextChanged += (s, e) => Contar();
            Contar();
            // Leaves room for the counter label before the next note.
            h.Y += 24;
            h.Nota(T("Recordatorios_Defecto", "Si deja un texto en blanco se usa el de fábrica."));

            // Lo que coincide con el texto de fábrica se guarda vacío: así sigue al programa si cambia.
            string? Guardable(TextBox t, string defecto)
            {
                // Trimmed text with line breaks turned back to \n; blank or equal to the factory
                // text it is stored as null, so an unchanged subject saves null.
                var v = Nulo(t)?.Replace("\r\n", "\n");
                return v == null || v == defecto ? null : v;
            }
            _actual.Volcar = cfg =>
            {
                // Creates the section when the file has none.
                cfg.citas ??= new OpcionesCitas();
                cfg.citas.asunto_email = Guardable(txtAsunto, RecordatorioCitasService.AsuntoEmailPorDefecto);
                cfg.citas.texto_email = Guardable(txtEmail, RecordatorioCitasService.TextoEmailPorDefecto);
                cfg.citas.texto_sms = Guardable(txtSms, RecordatorioCitasService.TextoSmsPorDefecto);
            };
        }

        // ------------------------------------------------------------------
        //  Control de accesos y lector de tarjetas
        // ------------------------------------------------------------------

        private void ControlAcceso(Hoja h)
        {
            var c = _cfg.config ?? new Config();
            var op = OpcionesAcceso.Desde(_cfg);
            // Without the licence only a red note is added; the page stays editable and its rules
            // are saved.
            if (!LicenciaService.Permite("accesos"))
                h.Nota(T("Accesos_SinLicencia", "Su licencia no incluye el control de accesos: las reglas se guardan, pero el lector no se activa."), Color.Firebrick);

            h.Apartado(T("Accesos_Reglas", "Reglas de entrada"));
            var chkMatricula = h.Casilla(T("Accesos_ExigirMatricula", "Exigir una matrícula en vigor"), op.ExigirMatricula);
            var chkHorario = h.Casilla(T("Accesos_ExigirHorario", "Comprobar que la entrada cae en el horario de su actividad"), op.ExigirHorario);
            var numAntes = h.Campo(T("Accesos_MinAntes", "Margen antes del inicio (min)"), Num(0, 240, op.MinutosAntes), 70);
            var numDespues = h.Campo(T("Accesos_MinDespues", "Margen tras el final (min)"), Num(0, 240, op.MinutosDespues), 70);
            var chkDeuda = h.Casilla(T("Accesos_Deuda", "Tener en cuenta la deuda del socio"), op.ControlarDeuda);
            var chkVencida = h.Casilla(T("Accesos_DeudaVencida", "Solo la deuda ya vencida"), op.DeudaSoloVencida);
            var chkUnaDia = h.Casilla(T("Accesos_UnaDia", "Una sola entrada al día"), op.UnaEntradaAlDia);
            var numRepeticion = h.Campo(T("Accesos_Repeticion", "Ignorar la misma tarjeta durante (s)"), Num(0, 600, op.SegundosRepeticion), 70);
            // false alternates entry and exit, true makes each reading an entry.
            var cmbModo = h.Campo(T("Accesos_Modo", "Modo de lectura"), Combo(new[]
            {
                (false, T("Accesos_Alternar", "Entrada y salida alternas")),
                (true, T("Accesos_SoloEntrada", "Cada lectura es una entrada")),
            }, op.SoloEntrada), 250);

            h.Apartado(T("Accesos_Lector", "Lector de tarjetas de este equipo"));
            var chkLector = h.Casilla(T("Accesos_LectorActivo", "Usar el lector de tarjetas"), c.acceso_lector_tarjetas);
            var cmbFuncion = h.Campo(T("Accesos_Funcion", "Función del lector"), Combo(new[]
            {
                (PuntosAcceso.FuncionAcceso, T("Accesos_FuncionAcceso", "Control de acceso (registra la entrada)")),
                (PuntosAcceso.FuncionRecepcion, T("Accesos_FuncionRecepcion", "Recepción (abre la ficha del socio)")),
            }, PuntosAcceso.NormalizarFuncion(c.acceso_funcion_lector)), 280);
            var chkFoto = h.Casilla(T("Accesos_Foto", "Mostrar la foto del socio al pasar la tarjeta"), c.acceso_foto_al_pasar);
            // Empty until Lectores fills it.
            var lblLectores = h.Nota("");
            void Lectores()
            {
                // Lists the connected readers into the note; runs once now and again from «Volver
                // a buscar lectores».
                List<string> lista;
                // Sin la biblioteca PC/SC del sistema no hay lectores que listar.
                try { lista = PcscLector.ListarLectores(); } catch (Exception) { lista = new List<string>(); }
                lblLectores.Text = lista.Count == 0
                    ? T("Accesos_SinLectores", "No se detecta ningún lector de tarjetas conectado.")
                    : T("Accesos_Lectores", "Lectores conectados:") + " " + string.Join(", ", lista);
            }
            Lectores();
            // Working copy of the configured access points; replaced by the dialog and written at
            // save.
            var puntos = (c.acceso_puntos ?? new List<PuntoAcceso>()).ToList();
            // Counter label on the row of the «Lectores y relés…» button.
            var lblPuntos = h.Panel.Poner(new Label { AutoSize = true, ForeColor = Color.DimGray }, Hoja.X + 360, h.Y + 5, 220);
            void Puntos() => lblPuntos.Text = string.Format(T("Accesos_NumPuntos", "{0} punto(s) configurado(s)"), puntos.Count);
            Puntos();
            // Accepting the dialog replaces the working list and updates the count; nothing is
            // written until Guardar.
            h.Boton(T("Accesos_Puntos", "Lectores y relés…"), (s, e) =>
            {
                using var dlg = new DialogoPuntosAcceso(puntos);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                puntos = dlg.Puntos;
                Puntos();
            }, avanzar: false);
            // Second button on the same row, 160 px in; then the row advances.
            h.Boton(T("Accesos_Detectar", "Volver a buscar lectores"), (s, e) => Lectores(), Hoja.X + 160);

            _actual.Volcar = cfg =>
            {
                // Access rules go through OpcionesAcceso.AplicarA; the reader settings are written
                // straight into cfg.config.
                new OpcionesAcceso
                {
                    ExigirMatricula = chkMatricula.Checked, ExigirHorario = chkHorario.Checked,
                    ControlarDeuda = chkDeuda.Checked, DeudaSoloVencida = chkVencida.Checked,
                    MinutosAntes = (int)numAntes.Value, MinutosDespues = (int)numDespues.Value,
                    SegundosRepeticion = (int)numRepeticion.Value, SoloEntrada = Valor<bool>(cmbModo),
                    UnaEntradaAlDia = chkUnaDia.Checked,
                }.AplicarA(cfg);
                cfg.config.acceso_lector_tarjetas = chkLector.Checked;
                cfg.config.acceso_funcion_lector = Valor<string>(cmbFuncion);
                cfg.config.acceso_foto_al_pasar = chkFoto.Checked;
                cfg.config.acceso_puntos = puntos;
            };
            // Enciende, apaga o reinicia el lector con lo recién guardado.
            _actual.TrasGuardar = cfg => LectorTarjetasUi.Aplicar();
        }

        // ------------------------------------------------------------------
        //  Protección de datos (Kit RGPD): responsable, consentimientos y textos
        // ------------------------------------------------------------------

        private void ProteccionDatos(Hoja h)
        {
            // Without the RGPD licence the page shows only the presentation panel and registers no
            // save actions, so this section writes nothing.
            if (!RgpdService.Contratado)
            {
                var p = KitRgpdUi.Presentacion(this);
                p.Dock = DockStyle.None;
                // The panel is 60 px wider than Ancho and 420 px high.
                h.Panel.Poner(p, Hoja.X, h.Y, Hoja.Ancho + 60).Height = 420;
                return;
            }
            // One service instance shared by the page and its save closure.
            var svc = new RgpdService();
            var r = svc.ResponsableGuardado();
            h.Nota(T("Rgpd_OpcionesInfo", "Lo que quede en blanco se toma de los datos del centro."));
            h.Apartado(T("Rgpd_Responsable", "Responsable del tratamiento"));
            var txtNombre = h.Campo(T("Rgpd_Nombre", "Nombre o razón social"), Texto(r.Nombre), 300);
            var txtNif = h.Campo(T("Rgpd_Nif", "NIF"), Texto(r.Nif), 120);
            var txtDireccion = h.Campo(T("Rgpd_Direccion", "Dirección"), Texto(r.Direccion), 300);
            var txtEmail = h.Campo(T("Rgpd_Email", "Email para ejercer los derechos"), Texto(r.Email), 250);
            var txtTelefono = h.Campo(T("Rgpd_Telefono", "Teléfono"), Texto(r.Telefono), 120);
            h.Apartado(T("Rgpd_Dpd", "Delegado de protección de datos (si lo hay)"));
            var txtDpdNombre = h.Campo(T("Rgpd_DpdNombre", "Nombre"), Texto(r.DpdNombre), 300);
            var txtDpdEmail = h.Campo(T("Rgpd_DpdEmail", "Email"), Texto(r.DpdEmail), 250);
            var txtDpdTelefono = h.Campo(T("Rgpd_DpdTelefono", "Teléfono"), Texto(r.DpdTelefono), 120);

            h.Apartado(T("Rgpd_Pedidos", "Consentimientos que se piden en la ficha"));
            var pedidos = svc.TiposPedidos();
            var lst = new CheckedListBox { CheckOnClick = true, Height = 100, IntegralHeight = false };
            foreach (var t in TipoConsentimiento.Todos)
                lst.Items.Add(new UiKit.Item<string>(TipoConsentimiento.Nombre(t), t), pedidos.Contains(t));
            // El de tratamiento es la base del formulario: no se puede quitar.
            lst.ItemCheck += (s, e) =>
            {
                // ItemCheck fires before the change; forcing NewValue back to Checked keeps the
                // processing consent ticked.
                if (((UiKit.Item<string>)lst.Items[e.Index]).Valor == TipoConsentimiento.Tratamiento) e.NewValue = CheckState.Checked;
            };
            h.Panel.Poner(lst, Hoja.X, h.Y, 420);
            h.Y += lst.Height + 10;

            h.Apartado(T("Rgpd_Textos", "Textos (cada cambio guarda una versión nueva)"));
            // Edited texts by key, kept while switching texts in the combo and saved together.
            var editados = new Dictionary<string, string>();
            // Starts on the clause text.
            var cmbTexto = h.Campo(T("Rgpd_Texto", "Texto"), Combo(RgpdTextos.Claves.Select(k => (k, RgpdTextos.Nombre(k))), RgpdTextos.Clausula), 330);
            var txtTexto = h.Panel.Poner(Texto("", true, 170), Hoja.X, h.Y, Hoja.Ancho);
            h.Y += txtTexto.Height + 6;
            var lblVersion = h.Nota("");
            h.Nota(T("Rgpd_Marcadores", "Marcadores:") + " " + string.Join("  ", RgpdTextos.Marcadores.Select(m => m.Item1)));
            // Key whose text is in the box; null before the first MostrarTexto.
            string? claveMostrada = null;
            void MostrarTexto()
            {
                // The text being left is stored first, so switching does not lose edits.
                if (claveMostrada != null) editados[claveMostrada] = txtTexto.Text;
                claveMostrada = Valor<string>(cmbTexto);
                var vigente = svc.TextoVigente(claveMostrada);
                // Shows the edited text if there is one, else the text of the version in force, in
                // CRLF form.
                txtTexto.Text = (editados.TryGetValue(claveMostrada, out var t) ? t : vigente.Texto ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
                // Version number and date of the text in force.
                lblVersion.Text = string.Format(T("Rgpd_Version", "Versión vigente: {0}, del {1:d}"), vigente.Version, vigente.FechaHora);
            }
            cmbTexto.SelectedIndexChanged += (s, e) => MostrarTexto();
            MostrarTexto();

            // Writes the responsible party with blank fields as null, the requested consent types
            // and each text visited in the combo.
            _actual.GuardarAparte = () =>
            {
                svc.GuardarResponsable(new DatosResponsable
                {
                    Nombre = Nulo(txtNombre), Nif = Nulo(txtNif), Direccion = Nulo(txtDireccion), Email = Nulo(txtEmail),
                    Telefono = Nulo(txtTelefono), DpdNombre = Nulo(txtDpdNombre), DpdEmail = Nulo(txtDpdEmail), DpdTelefono = Nulo(txtDpdTelefono),
                });
                svc.GuardarTiposPedidos(lst.CheckedItems.Cast<UiKit.Item<string>>().Select(i => i.Valor));
                // The text on screen has not been stored by a switch yet, so it is stored here.
                if (claveMostrada != null) editados[claveMostrada] = txtTexto.Text;
                // Guardar lo mismo que lo vigente no crea versión.
                foreach (var e in editados) svc.GuardarTexto(e.Key, e.Value);
            };
        }

        // ------------------------------------------------------------------
        //  SMS
        // ------------------------------------------------------------------

        private void Sms(Hoja h)
        {
            var o = _cfg.sms ?? new OpcionesSms();
            // The combo uses provider codes as values and names as texts; SmsService.Proveedor(o)
            // gives the current code.
            var cmbProveedor = h.Campo(T("Sms_Proveedor", "Proveedor"), Combo(SmsService.Proveedores.Select(p => (p.Codigo, p.Nombre)), SmsService.Proveedor(o)), 280);
            var txtUsuario = h.Campo(T("Sms_Usuario", "Usuario de la cuenta"), Texto(o.usuario), 250);
            var token = new CampoSecreto(h, T("Sms_Token", "Token de la API"), SmsService.TieneToken(o));
            var txtRemitente = h.Campo(T("Sms_Remitente", "Remitente"), Texto(o.remitente), 140);
            h.Nota(string.Format(T("Sms_RemitenteInfo", "Hasta {0} letras sin tildes o hasta 16 cifras; vacío = el de la cuenta."), SmsService.MaxRemitente));
            var chkPrueba = h.Casilla(T("Sms_ModoPrueba", "Modo de prueba del proveedor (valida el envío pero no llega al móvil)"), o.modo_prueba);
            h.Boton(T("Sms_Probar", "Enviar SMS de prueba…"), async (s, e) => await ProbarSms(), avanzar: false);
            h.Boton(T("Sms_Saldo", "Consultar saldo"), async (s, e) => await SaldoSms(), Hoja.X + 190);
            h.Nota(T("Sms_PruebaInfo", "La prueba y el saldo usan los datos de esta pantalla aunque aún no estén guardados."));

            void volcar(ConfiguracionApp cfg)
            {
                // The sender is validated before anything is written; the exception stops Guardar
                // with its message.
                var error = SmsService.ValidarRemitente(txtRemitente.Text);
                if (error != null) throw new ReglaNegocioException(error);
                cfg.sms ??= new OpcionesSms();
                cfg.sms.proveedor = Valor<string>(cmbProveedor);
                cfg.sms.usuario = Nulo(txtUsuario);
                // The token changes only if one was typed or «Quitar» was pressed.
                token.Aplicar(t => SmsService.EstablecerToken(cfg.sms, t));
                cfg.sms.remitente = Nulo(txtRemitente);
                cfg.sms.modo_prueba = chkPrueba.Checked;
            }
            // The same function serves saving and the test buttons.
            _actual.Volcar = volcar;

            OpcionesSms EnPantalla()
            {
                // Screen values are applied to a freshly loaded configuration in memory; nothing
                // is written, so the tests can use unsaved data.
                var cfg = ConfigManager.Cargar();
                volcar(cfg);
                return cfg.sms;
            }
            async Task ProbarSms()
            {
                OpcionesSms op;
                // Configuration errors are shown before any phone number is asked for.
                try
                {
                    op = EnPantalla();
                    var error = SmsService.ComprobarConfiguracion(op);
                    if (error != null) throw new ReglaNegocioException(error);
                }
                catch (Exception ex) { UiKit.Error(this, ex); return; }
                var telefono = UiKit.PedirTexto(this, T("Sms_Probar", "Enviar SMS de prueba…"), T("Sms_ProbarA", "Teléfono al que enviar la prueba:"));
                // A blank or cancelled answer ends the test.
                if (string.IsNullOrWhiteSpace(telefono)) return;
                // The send runs inside Ocupado, which disables the window and shows any error.
                await Ocupado(async () =>
                {
                    var r = await SmsService.EnviarPruebaAsync(op, telefono!);
                    // The message says whether the send was simulated, then adds the provider's
                    // message and cost when given.
                    MessageBox.Show(this, (r.Simulado
                            ? T("Sms_PruebaSimulada", "Envío simulado correcto (no llega al móvil).")
                            : string.Format(T("Sms_PruebaEnviada", "SMS de prueba enviado a {0}."), telefono))
                        + (string.IsNullOrWhiteSpace(r.Mensaje) ? "" : "\n" + r.Mensaje)
                        + (string.IsNullOrWhiteSpace(r.Coste) ? "" : "\n" + T("Sms_Coste", "Coste:") + " " + r.Coste),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }
            async Task SaldoSms()
            {
                // Here the validation also runs inside Ocupado, so its errors appear through
                // Ocupado's handler.
                await Ocupado(async () =>
                {
                    var op = EnPantalla();
                    var error = SmsService.ComprobarConfiguracion(op);
                    if (error != null) throw new ReglaNegocioException(error);
                    var proveedor = SmsService.CrearProveedor(op)!;
                    // A provider that cannot report a balance gives null, and the message says so.
                    var saldo = proveedor.TieneSaldo ? await proveedor.SaldoAsync() : null;
                    MessageBox.Show(this, saldo == null
                            ? string.Format(T("Sms_SinSaldo", "{0} no permite consultar el saldo."), proveedor.Nombre)
                            : string.Format(T("Sms_SaldoEs", "Saldo disponible en {0}: {1}"), proveedor.Nombre, saldo),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }
        }

        // ------------------------------------------------------------------
        //  Moodle
        // ------------------------------------------------------------------

        private void Moodle(Hoja h)
        {
            var o = _cfg.moodle ?? new OpcionesMoodle();
            // Without the licence only a red note is added; the settings still save.
            if (!MoodleService.Contratado)
                h.Nota(T("Moodle_SinLicencia", "Su licencia no incluye Moodle: la configuración se guarda, pero no se sincroniza nada."), Color.Firebrick);
            var txtUrl = h.Campo(T("Moodle_Url", "Dirección del Moodle"), Texto(o.url), 330);
            var token = new CampoSecreto(h, T("Moodle_Token", "Token del servicio web"), MoodleService.TieneToken(o));
            var cmbFormato = h.Campo(T("Moodle_Formato", "Usuario del socio en Moodle"), Combo(MoodleService.Formatos.Select(f => (f.codigo, f.texto)), MoodleService.Formato(o)), 250);
            // Role id between 1 and 1000.
            var numRol = h.Campo(T("Moodle_RolId", "Id del rol de los socios"), Num(1, 1000, MoodleService.Rol(o)), 70);
            var cmbBaja = h.Campo(T("Moodle_Baja", "Al dar de baja una matrícula"), Combo(MoodleService.AccionesBaja.Select(a => (a.codigo, a.texto)), MoodleService.AccionBaja(o)), 330);
            var chkMatricular = h.Casilla(T("Moodle_AlMatricular", "Sincronizar al matricular o dar de baja"), o.sincronizar_al_matricular);
            var chkDeuda = h.Casilla(T("Moodle_Deuda", "Suspender en Moodle a los socios con deuda"), o.suspender_con_deuda);

            h.Apartado(T("Moodle_Profesores", "Profesores"));
            var chkProfesores = h.Casilla(T("Moodle_SincProfesores", "Matricular a los profesores en los cursos de sus actividades"), o.sincronizar_profesores);
            var cmbRolProfesor = h.Campo(T("Moodle_RolProfesor", "Rol de los profesores"), Combo(MoodleService.RolesProfesor.Select(r => (r.codigo, r.texto)), MoodleService.RolProfesor(o)), 200);
            var numRolEditor = h.Campo(T("Moodle_RolEditorId", "Id del rol «Profesor»"), Num(1, 1000, MoodleService.RolProfesorEditorDe(o)), 70);
            var numRolSinEdicion = h.Campo(T("Moodle_RolSinEdicionId", "Id del rol «Profesor sin edición»"), Num(1, 1000, MoodleService.RolProfesorSinEdicionDe(o)), 70);

            h.Apartado(T("Moodle_Periodica", "Sincronización automática"));
            var chkPeriodica = h.Casilla(T("Moodle_PeriodicaActiva", "Sincronizar todo periódicamente"), o.sincronizacion_periodica);
            // The interval limits come from SincronizacionPeriodica.
            var numIntervalo = h.Campo(T("Moodle_Intervalo", "Cada (horas)"),
                Num(SincronizacionPeriodica.IntervaloMinimo, SincronizacionPeriodica.IntervaloMaximo, SincronizacionPeriodica.IntervaloHoras(o)), 70);
            // Shows the last periodic pass.
            h.Nota(SincronizacionPeriodica.TextoUltima(o));
            h.Boton(T("Moodle_Probar", "Probar conexión"), async (s, e) => await Probar());

            void volcar(ConfiguracionApp cfg)
            {
                var m = cfg.moodle ??= new OpcionesMoodle();
                // The URL is normalized; when NormalizarUrl gives null the trimmed text is kept,
                // or null if blank.
                m.url = MoodleService.NormalizarUrl(txtUrl.Text) ?? Nulo(txtUrl);
                token.Aplicar(t => MoodleService.EstablecerToken(m, t));
                m.formato_usuario = Valor<string>(cmbFormato);
                m.rol_id = (int)numRol.Value;
                m.al_dar_de_baja = Valor<string>(cmbBaja);
                m.sincronizar_al_matricular = chkMatricular.Checked;
                m.suspender_con_deuda = chkDeuda.Checked;
                m.sincronizar_profesores = chkProfesores.Checked;
                m.rol_profesor = Valor<string>(cmbRolProfesor);
                m.rol_profesor_id = (int)numRolEditor.Value;
                m.rol_profesor_sin_edicion_id = (int)numRolSinEdicion.Value;
                m.sincronizacion_periodica = chkPeriodica.Checked;
                m.intervalo_horas = (int)numIntervalo.Value;
                // Validated after every field is set, so ValidarOpciones sees the whole result; an
                // error stops the save with nothing written.
                var error = MoodleService.ValidarOpciones(m);
                if (error != null) throw new ReglaNegocioException(error);
            }
            _actual.Volcar = volcar;

            async Task Probar() => await Ocupado(async () =>
            {
                // The test uses the screen values on a fresh configuration, in memory only.
                var cfg = ConfigManager.Cargar();
                volcar(cfg);
                var cliente = MoodleService.CrearCliente(cfg.moodle);
                try
                {
                    var r = await MoodleService.ProbarConexionAsync(cliente);
                    // Warning icon when r.FaltanObligatorias is true, information otherwise.
                    MessageBox.Show(this, MoodleService.Informe(r), Text, MessageBoxButtons.OK,
                        r.FaltanObligatorias ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                finally { (cliente as IDisposable)?.Dispose(); }
            });
        }

        // ------------------------------------------------------------------
        //  Impresora de tickets
        // ------------------------------------------------------------------

        private void ImpresoraTicketsSec(Hoja h)
        {
            var o = _cfg.ticket ?? new OpcionesTicket();
            // DropDown rather than DropDownList, so a printer name not in the installed list can
            // be typed.
            var cmbImpresora = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
            cmbImpresora.Items.AddRange(ImpresoraTickets.Instaladas().Cast<object>().ToArray());
            // The saved name goes in as text whether or not it is installed.
            cmbImpresora.Text = o.impresora ?? "";
            h.Campo(T("Tickets_Impresora", "Impresora"), cmbImpresora, 300);
            h.Nota(T("Tickets_ImpresoraInfo", "Vacío = sin impresora de tickets: el ticket sale en PDF."));
            var cmbPerfil = h.Campo(T("Tickets_Perfil", "Lenguaje de la impresora"),
                Combo(PerfilesImpresora.Todos.Select(p => (p, PerfilesImpresora.Nombre(p))), TicketEscPos.Perfil(o)), 300);
            // Al elegir otra impresora se marca el lenguaje que sugiere su modelo (si lo sugiere).
            cmbImpresora.SelectedIndexChanged += (s, e) =>
            {
                // The combo changes only when Sugerir returns a profile; First expects that
                // profile among the listed ones.
                if (PerfilesImpresora.Sugerir(cmbImpresora.Text) is { } sugerido)
                    cmbPerfil.SelectedItem = cmbPerfil.Items.Cast<UiKit.Item<string>>().First(i => i.Valor == sugerido);
            };
            // 80 or 58 mm; any other saved width shows as the first option.
            var cmbAncho = h.Campo(T("Tickets_Ancho", "Ancho del papel"), Combo(new[] { (80, "80 mm"), (58, "58 mm") }, o.ancho_mm), 100);
            var cmbPagina = h.Campo(T("Tickets_Pagina", "Página de códigos"),
                Combo(PaginaCodigosEscPos.Todas.Select(p => (p.Clave, p.Nombre)), PaginaCodigosEscPos.De(o.pagina_codigos).Clave), 300);
            var cmbQr = h.Campo(T("Tickets_Qr", "Código QR de la factura"), Combo(new[]
            {
                (TicketEscPos.QrNativo, T("Tickets_QrNativo", "Nativo de la impresora")),
                (TicketEscPos.QrImagen, T("Tickets_QrImagen", "Como imagen")),
                (TicketEscPos.QrNinguno, T("Tickets_QrNinguno", "Sin QR")),
            }, o.qr is TicketEscPos.QrImagen or TicketEscPos.QrNinguno ? o.qr : TicketEscPos.QrNativo), 200);
            var chkCajon = h.Casilla(T("Tickets_Cajon", "Abrir el cajón portamonedas en los cobros en efectivo"), o.abrir_cajon_efectivo);
            var chkAlCobrar = h.Casilla(T("Tickets_AlCobrar", "Imprimir el ticket al cobrar (marcado por defecto)"), o.imprimir_al_cobrar);
            var chkLogo = h.Casilla(T("Tickets_Logo", "Imprimir el logotipo del centro"), o.imprimir_logotipo);
            h.Boton(T("Tickets_Prueba", "Imprimir página de prueba"), (s, e) =>
            {
                try
                {
                    // The test page uses the screen values through volcar on a fresh
                    // configuration; volcar is a local function declared below, callable before
                    // its declaration.
                    var cfg = ConfigManager.Cargar();
                    volcar(cfg);
                    ImpresoraTickets.ImprimirPrueba(cfg.ticket);
                    Avisos.Exito(this, T("Tickets_PruebaEnviada", "Página de prueba enviada a la impresora."));
                }
                catch (Exception ex) { UiKit.Error(this, ex); }
            });

            void volcar(ConfiguracionApp cfg)
            {
                var t = cfg.ticket ??= new OpcionesTicket();
                // A blank printer saves null, which the page note describes as the ticket going to
                // PDF.
                t.impresora = string.IsNullOrWhiteSpace(cmbImpresora.Text) ? null : cmbImpresora.Text.Trim();
                t.perfil = Valor<string>(cmbPerfil);
                t.ancho_mm = Valor<int>(cmbAncho);
                t.pagina_codigos = Valor<string>(cmbPagina);
                t.qr = Valor<string>(cmbQr);
                t.abrir_cajon_efectivo = chkCajon.Checked;
                t.imprimir_al_cobrar = chkAlCobrar.Checked;
                t.imprimir_logotipo = chkLogo.Checked;
            }
            _actual.Volcar = volcar;
        }

        // ------------------------------------------------------------------
        //  Copias de seguridad locales
        // ------------------------------------------------------------------

        private void Copias(Hoja h)
        {
            var o = _cfg.copias ?? new OpcionesCopias();
            // The row is noted for placing «Examinar…» beside the folder box.
            int y = h.Y;
            var txtCarpeta = h.Campo(T("Copias_Carpeta", "Carpeta de las copias"), Texto(o.carpeta), 250);
            h.Panel.Poner(new Button { Text = T("Opciones_Examinar", "Examinar…") }, Hoja.XCampo + 256, y - 1, 90).Click += (s, e) =>
            {
                // The dialog starts at the folder typed.
                using var dlg = new FolderBrowserDialog { SelectedPath = txtCarpeta.Text };
                if (dlg.ShowDialog(this) == DialogResult.OK) txtCarpeta.Text = dlg.SelectedPath;
            };
            h.Nota(string.Format(T("Copias_CarpetaInfo", "Vacío = {0}"), BackupService.CarpetaPorDefecto));
            // Una carpeta de OneDrive, Dropbox o Google Drive sube sola las copias a la nube.
            var sincronizadas = CarpetasSincronizadas.Detectar();
            // Offered only when at least one synced folder is detected; the combo starts on the
            // first.
            if (sincronizadas.Count > 0)
            {
                y = h.Y;
                var cmbSinc = h.Campo(T("Copias_Sincronizadas", "Carpeta en la nube del equipo"),
                    Combo(sincronizadas.Select(x => (x.Ruta, x.Servicio + " · " + x.Ruta)), sincronizadas[0].Ruta), 250);
                // «Usar» copies the chosen path into the folder box; Guardar writes it.
                h.Panel.Poner(new Button { Text = T("Copias_Usar", "Usar") }, Hoja.XCampo + 256, y - 1, 90)
                    .Click += (s, e) => txtCarpeta.Text = Valor<string>(cmbSinc);
            }
            var chkDiaria = h.Casilla(T("Copias_Diaria", "Copia automática una vez al día"), o.automatica_diaria);
            var chkCierre = h.Casilla(T("Copias_AlCerrar", "Copia al cerrar el programa"), o.al_cerrar);
            var numAviso = h.Campo(T("Copias_Aviso", "Avisar tras días sin copia (0 = nunca)"), Num(0, 365, o.aviso_dias), 70);
            h.Apartado(T("Copias_Conservar", "Copias que se conservan"));
            var numDiarias = h.Campo(T("Copias_Diarias", "Diarias"), Num(0, 365, o.conservar_diarias), 70);
            var numSemanales = h.Campo(T("Copias_Semanales", "Semanales"), Num(0, 104, o.conservar_semanales), 70);
            var numMensuales = h.Campo(T("Copias_Mensuales", "Mensuales"), Num(0, 120, o.conservar_mensuales), 70);

            _actual.Volcar = cfg =>
            {
                var c = cfg.copias ??= new OpcionesCopias();
                // A blank folder saves null.
                c.carpeta = Nulo(txtCarpeta);
                c.automatica_diaria = chkDiaria.Checked;
                c.al_cerrar = chkCierre.Checked;
                c.aviso_dias = (int)numAviso.Value;
                c.conservar_diarias = (int)numDiarias.Value;
                c.conservar_semanales = (int)numSemanales.Value;
                c.conservar_mensuales = (int)numMensuales.Value;
            };
        }

        // ------------------------------------------------------------------
        //  Copia en la nube
        // ------------------------------------------------------------------

        private void Nube(Hoja h)
        {
            // Shares cfg.copias with the Copias page; each page writes only its own fields.
            var o = _cfg.copias ?? new OpcionesCopias();
            if (!CopiaNubeService.Contratada)
                h.Nota(T("Nube_SinLicencia", "Su licencia no incluye la copia en la nube: puede dejarla preparada, pero no se sube nada."), Color.Firebrick);
            var chkActiva = h.Casilla(T("Nube_Activa", "Subir cada día una copia cifrada a la nube"), o.nube_activa);
            var token = new CampoSecreto(h, T("Nube_Token", "Token del servicio"), CopiaNubeService.TieneToken(o));
            // A new recovery phrase is held in memory until the save.
            string? frase = null;
            // The note reflects whether a phrase is already stored.
            var lblFrase = h.Nota(CopiaNubeService.TieneClave(o)
                ? T("Nube_FraseFijada", "La frase de recuperación está fijada.")
                : T("Nube_SinFrase", "Falta la frase de recuperación: sin ella no se sube nada."));
            h.Boton(T("Nube_FijarFrase", "Fijar la frase de recuperación…"), (s, e) =>
            {
                // Pedir returns null when cancelled, and the stored phrase stays.
                var nueva = frmFraseRecuperacion.Pedir(this, true);
                if (nueva == null) return;
                frase = nueva;
                lblFrase.Text = T("Nube_FraseNueva", "Frase nueva: se fija al guardar. Las copias ya subidas siguen pidiendo la suya.");
            });
            h.Apartado(T("Nube_Conservar", "Copias que se conservan en la nube"));
            var numDiarias = h.Campo(T("Copias_Diarias", "Diarias"), Num(0, 365, o.nube_conservar_diarias), 70);
            var numSemanales = h.Campo(T("Copias_Semanales", "Semanales"), Num(0, 104, o.nube_conservar_semanales), 70);
            var numMensuales = h.Campo(T("Copias_Mensuales", "Mensuales"), Num(0, 120, o.nube_conservar_mensuales), 70);

            _actual.Volcar = cfg =>
            {
                var c = cfg.copias ??= new OpcionesCopias();
                // The token is replaced or cleared as CampoSecreto.Aplicar decides.
                token.Aplicar(t => CopiaNubeService.EstablecerToken(c, t!));
                // Only a newly chosen phrase is written.
                if (frase != null) CopiaNubeService.EstablecerFrase(c, frase);
                // Checked after applying token and phrase, so ones set in this same save count;
                // activating without both stops the save.
                if (chkActiva.Checked && (!CopiaNubeService.TieneToken(c) || !CopiaNubeService.TieneClave(c)))
                    throw new ReglaNegocioException(T("Nube_Incompleta", "Para activar la copia en la nube hacen falta el token y la frase de recuperación."));
                c.nube_activa = chkActiva.Checked;
                c.nube_conservar_diarias = (int)numDiarias.Value;
                c.nube_conservar_semanales = (int)numSemanales.Value;
                c.nube_conservar_mensuales = (int)numMensuales.Value;
            };
        }

        // ------------------------------------------------------------------
        //  Sistema e información
        // ------------------------------------------------------------------

        private void Sistema(Hoja h)
        {
            // The version falls back to Application.ProductVersion when VersionActual is null.
            h.Campo(T("Sistema_Version", "Versión"), new TextBox { ReadOnly = true, Text = ActualizacionesService.VersionActual ?? Application.ProductVersion }, 200);
            h.Campo(T("Sistema_Licencia", "Licencia"), new TextBox { ReadOnly = true, Text = LicenciaService.Descripcion() }, 330);
            h.Apartado(T("Sistema_Carpetas", "Carpetas"));
            // One read-only row per path from frmAyuda.RutasSistema, with a button that opens the
            // folder.
            foreach (var ruta in frmAyuda.RutasSistema())
            {
                // The row is noted so the button sits beside its path box.
                int y = h.Y;
                h.Campo(ruta.Etiqueta, new TextBox { ReadOnly = true, Text = ruta.Ruta }, 250);
                h.Panel.Poner(new Button { Text = T("Ayuda_AbrirCarpeta", "Abrir carpeta") }, Hoja.XCampo + 256, y - 1, 110)
                    .Click += (s, e) => Avisos.AbrirCarpeta(ruta.Ruta);
            }
            h.Apartado(T("Sistema_Registro", "Registro de incidencias"));
            // 0 to 102400 KB; a negative stored value or an absent config section shows 0.
            var numLog = h.Campo(T("Sistema_TamanoLog", "Tamaño máximo (KB, 0 = 1024)"), Num(0, 102400, Math.Max(0, _cfg.config?.tamano_archivo_log ?? 0)), 90);
            // The log size is the only setting this page writes.
            _actual.Volcar = cfg => cfg.config.tamano_archivo_log = (int)numLog.Value;
        }
    }
}
