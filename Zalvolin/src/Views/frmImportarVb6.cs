/*
 * Explains the import from the old program and launches a separate migration executable, then
 * reports its outcome. The constructor checks the licence and locates the executable, and it
 * enables the open button only when both are available. AbrirAsistente starts the process with a
 * result-file path, waits for it asynchronously, reads that file, and shows whether the invoice
 * and payment totals match. OfrecerUsar then offers to switch to the imported database and
 * restarts the application. The _abierto flag is shared with the FormClosing handler, so the
 * dialog cannot close while the external program runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Services;

namespace Zalvolin.Views
{
    /// <summary>
    /// Importa los datos del Zalvolin antiguo (Visual Basic 6 + Access) desde el menú
    /// «Herramientas». El trabajo lo hace un programa aparte (ZalvolinMigrador.exe, en
    /// 32 bits) para poder leer el formato de Access: este formulario lo abre, espera a
    /// que termine y ofrece usar la base de datos resultante.
    /// </summary>
    public class frmImportarVb6 : Form
    {
        private readonly Label lblEstado;
        private readonly Button btnAbrir;
        /// <summary>
        /// Path to the migration executable, or null when it is not found; set once in the
        /// constructor.
        /// </summary>
        private readonly string _migrador;
        /// <summary>
        /// True only between a successful process start and that process's exit.
        /// </summary>
        private bool _abierto;

        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        public frmImportarVb6()
        {
            Text = T("ImportarVb6_Titulo", "Importar datos del Zalvolin antiguo (VB6)");
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            var tabla = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(20, 16, 20, 8), AutoSize = true
            };

            // Each call adds a new row to the single-column table; MaximumSize width 560 with
            // height 0 wraps text at the table width, which is 600 minus 40 of padding.
            Label Etiqueta(string texto, Color? color = null, Font fuente = null)
            {
                var lbl = new Label
                {
                    Text = texto, AutoSize = true, MaximumSize = new Size(560, 0),
                    Margin = new Padding(0, 0, 0, 10), ForeColor = color ?? SystemColors.ControlText
                };
                if (fuente != null) lbl.Font = fuente;
                tabla.Controls.Add(lbl);
                return lbl;
            }

            Etiqueta(T("ImportarVb6_Titulo", "Importar datos del Zalvolin antiguo (VB6)"), null, new Font("Segoe UI Semibold", 12F));
            Etiqueta(T("ImportarVb6_Explicacion",
                "Copia los datos del programa anterior (la base de datos «db.mdb» de Access) a una base de datos NUEVA de este "
                + "programa: datos del centro, clientes, actividades, matrículas, cuotas, facturas, cobros, productos, gastos y usuarios. Las "
                + "contraseñas de los usuarios se guardan cifradas. La base de datos que usa ahora no se modifica."));
            Etiqueta(T("ImportarVb6_Pasos",
                "1. Copie el archivo db.mdb del programa antiguo a este ordenador (por ejemplo, al escritorio).\n"
                + "2. Pulse «Abrir el asistente», elija el archivo y pulse «Migrar». Al terminar, el informe dice si los totales de facturas y "
                + "cobros cuadran al céntimo.\n"
                + "3. Cierre el asistente: Zalvolin le ofrecerá trabajar con los datos importados y se reiniciará."));
            Etiqueta(T("ImportarVb6_Nota",
                "El asistente es un programa aparte de 32 bits porque el formato de Access antiguo solo se puede leer en 32 bits. Se instala con "
                + "Zalvolin, en la carpeta «migrador»."), ColorAyuda);
            // Starts empty; it receives the availability message below and is rewritten after each
            // run.
            lblEstado = Etiqueta("", ColorAyuda);

            _migrador = ImportacionVb6Service.BuscarMigrador(null, null);
            var permitido = ImportacionVb6Service.Permitido;
            // The licence is checked first, so the licence message wins even when the executable
            // is also missing.
            if (!permitido)
            {
                lblEstado.Text = string.Format(T("ImportarVb6_SinModulo",
                    "Su licencia no incluye el módulo «{0}» ({1}). Pida una licencia que lo incluya para importar los datos."),
                    LicenciaUi.Nombre("importar"), LicenciaService.Descripcion());
                lblEstado.ForeColor = Color.Crimson;
            }
            else if (_migrador == null)
            {
                lblEstado.Text = T("ImportarVb6_NoEncontrado",
                    "No se encuentra el asistente de importación (ZalvolinMigrador.exe) en la carpeta «migrador» del programa. Actualice Zalvolin "
                    + "a la última versión, que lo incluye, o pídalo al soporte técnico y cópielo en esa carpeta.");
                lblEstado.ForeColor = Color.FromArgb(160, 90, 0);
            }
            else
            {
                lblEstado.Text = T("ImportarVb6_Encontrado", "Asistente:") + " " + _migrador;
            }

            var pie = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 52,
                Padding = new Padding(12, 10, 12, 10)
            };
            var btnCerrar = new Button
            {
                Text = T("ImportarVb6_Cerrar", "Cerrar"), Size = new Size(100, 30), DialogResult = DialogResult.Cancel
            };
            btnAbrir = new Button
            {
                Text = T("ImportarVb6_Abrir", "Abrir el asistente"), AutoSize = true, MinimumSize = new Size(170, 30),
                BackColor = ColorAcento, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
                Enabled = permitido && _migrador != null
            };
            btnAbrir.FlatAppearance.BorderSize = 0;
            // A flat button with a custom BackColor does not grey itself out when disabled, so
            // PintarBoton repaints it on every Enabled change. It is also called once directly,
            // because the initial Enabled value was set before the handler existed.
            btnAbrir.EnabledChanged += (s, e) => PintarBoton();
            PintarBoton();
            btnAbrir.Click += async (s, e) => await AbrirAsistente();
            // With RightToLeft flow, the first control added (Cerrar) sits rightmost and Abrir
            // sits to its left.
            pie.Controls.Add(btnCerrar);
            pie.Controls.Add(btnAbrir);

            CancelButton = btnCerrar;
            Controls.Add(tabla);
            Controls.Add(pie);
            // Height is the table's preferred height at width 600, plus the footer, plus an
            // 8-pixel margin, so the dialog fits however long the current language's texts are.
            ClientSize = new Size(600, tabla.GetPreferredSize(new Size(600, 0)).Height + pie.Height + 8);

            FormClosing += (s, e) =>
            {
                if (_abierto)
                {
                    // Blocks every way of closing, including Cerrar and Esc, while the external
                    // program is still running.
                    e.Cancel = true;
                    Avisos.Aviso(this, T("ImportarVb6_CierreAsistente", "Cierre primero el asistente de importación."));
                }
            };
        }

        private static readonly Color ColorAcento = Color.FromArgb(0, 120, 212);
        private static readonly Color ColorAyuda = Color.FromArgb(105, 105, 105);

        private void PintarBoton()
        {
            btnAbrir.BackColor = btnAbrir.Enabled ? ColorAcento : Color.FromArgb(190, 196, 204);
        }

        private async Task AbrirAsistente()
        {
            // The same path is passed to the launch settings and read back after exit, linking
            // this run to its result.
            var resultado = ImportacionVb6Service.NuevoArchivoResultado();
            Process proceso;
            // A start failure is shown through UiKit.Error and no state is changed; when
            // Process.Start returns null, the method returns silently.
            try { proceso = Process.Start(ImportacionVb6Service.Arranque(_migrador, resultado)); }
            catch (Exception ex) { UiKit.Error(this, ex); return; }
            if (proceso == null) return;

            // State changes only after a successful start, which disables the button and blocks
            // closing.
            _abierto = true;
            btnAbrir.Enabled = false;
            lblEstado.ForeColor = ColorAyuda;
            lblEstado.Text = T("ImportarVb6_EnCurso",
                "Asistente abierto. Cuando termine la migración, ciérrelo para volver aquí.");
            try
            {
                // The Process object is disposed after exit, and the finally block resets the flag
                // and button even if the wait throws.
                using (proceso)
                    await proceso.WaitForExitAsync();
            }
            finally
            {
                _abierto = false;
                // The form may be disposed while the external program runs, so controls are
                // touched only if it still exists.
                if (!IsDisposed) btnAbrir.Enabled = true;
            }

            if (IsDisposed) return;

            // Null means the external program exited without completing a migration.
            var r = ImportacionVb6Service.LeerResultado(resultado);
            if (r == null)
            {
                lblEstado.Text = T("ImportarVb6_SinMigrar", "El asistente se ha cerrado sin terminar ninguna migración.");
                return;
            }
            lblEstado.ForeColor = r.TotalesCuadran ? Color.SeaGreen : Color.Crimson;
            // Three messages are possible: billing not imported, whatever the totals; totals
            // matching; or totals differing. The destination path follows on a new line.
            lblEstado.Text = (r.FacturacionImportada
                ? (r.TotalesCuadran
                    ? T("ImportarVb6_Correcta", "Migración correcta: los totales cuadran al céntimo.")
                    : T("ImportarVb6_Diferencias", "La migración ha terminado con diferencias: revise el informe antes de usarla."))
                : T("ImportarVb6_SinFacturacion", "Migración terminada sin la facturación (no hay totales que cuadrar): revise el informe.")) + "\n" + r.Destino;

            OfrecerUsar(r);
        }

        private void OfrecerUsar(ResultadoMigracionVb6 r)
        {
            var pregunta = string.Format(T("ImportarVb6_Usar",
                "¿Trabajar ya con la base de datos importada?\n\n{0}\n\nZalvolin se reiniciará y la abrirá. La base de datos que usa ahora no se borra: puede volver a ella "
                + "cambiando la ruta en Opciones › Base de datos."), r.Destino);
            // When the totals differ, a warning is prepended and the default button becomes No, so
            // pressing Enter does not accept mismatched data.
            if (!r.TotalesCuadran)
                pregunta = T("ImportarVb6_UsarConDiferencias", "ATENCIÓN: los totales de la migración NO cuadran con los del programa antiguo.") + "\n\n" + pregunta;

            if (MessageBox.Show(this, pregunta, Text, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    r.TotalesCuadran ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                // The new database is switched in before the restart, so the restarted process
                // opens it; if switching throws, there is no restart and the error is shown.
                ImportacionVb6Service.UsarBaseDatos(r.Destino);
                // Under Mono, Restart ends only the innermost message loop, so from a modal window
                // the old copy would stay alive holding the single-instance lock. The modal windows
                // are closed first (a disabled owner only once the dialog above it has ended), and
                // when none is left the restart runs from the main loop, as the restore in
                // frmCopiasSeguridad (not modal) does.
                var espera = new System.Windows.Forms.Timer { Interval = 100 };
                espera.Tick += (s, e) =>
                {
                    var modales = Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList();
                    modales.ForEach(f => f.Close());
                    if (modales.Count > 0) return;
                    espera.Dispose();
                    Application.Restart();
                };
                espera.Start();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }
    }
}
