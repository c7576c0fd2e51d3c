/*
 * Shows a saved member's state on the learning platform. Cargar reads the stored user link, the
 * enrolments managed from here and the operation log, and fills two grids. Consultar asks the
 * platform for the linked user's courses and rebuilds the course grid by merging both sources in
 * MostrarCursos. Sincronizar runs the sync and then reloads everything through Cargar. The two
 * async actions share _ocupado so that only one runs at a time, and afterwards each checks that
 * the control still exists and still shows the same member before touching it.
 */
namespace Zalvolin.Views
{
    using System;
    using FontAwesome.Sharp;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Zalvolin.Infrastructure;
    using Zalvolin.Repositories;
    using Zalvolin.Services;
    using Zalvolin.Services.Moodle;

    /// <summary>
    /// Mini-pestaña «Moodle» del cliente: lo que Zalvolin gestiona de él en la plataforma
    /// (trazabilidad) y lo que Moodle dice de él (consulta puntual dirigida).
    /// </summary>
    public class ucMoodleCliente : UserControl
    {
        /// <summary>
        /// Looks up the localized text for a key and falls back to the given Spanish default.
        /// </summary>
        static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        private readonly MoodleRepository _repo = new MoodleRepository();
        private readonly Label lblUsuario;
        private readonly Label lblSinGuardar;
        private readonly DataGridView dgCursos, dgRegistro;
        private readonly IconButton btnPerfil, btnConsultar, btnSincronizar;
        private readonly Panel pnlContenido;
        private int? _clienteId;
        /// <summary>
        /// Platform user id read in Cargar. Zero means the member has no linked user, which keeps
        /// the profile and query buttons off and makes ConsultarMoodle return at once.
        /// </summary>
        private int _moodleUsuarioId;
        /// <summary>
        /// Set while a query or sync is running, so a second click on either button returns at once
        /// instead of overlapping requests.
        /// </summary>
        private bool _ocupado;

        public ucMoodleCliente()
        {
            Dock = DockStyle.Fill;
            // Fills the control instead of pnlContenido while no saved member is loaded, and
            // Cargar keeps exactly one of the two visible.
            lblSinGuardar = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray, Visible = false,
                Text = T("MoodleCliente_GuardeCliente", "Guarde el cliente para ver su estado en Moodle.")
            };
            pnlContenido = new Panel { Dock = DockStyle.Fill };

            var barra = UiKit.BarraHerramientas();
            btnPerfil = UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.ArrowUpRightFromSquare, T("MoodleCliente_Perfil", "Abrir su perfil"), (s, e) => AbrirPerfil(), 130);
            btnConsultar = UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Search, T("MoodleCliente_Consultar", "Consultar en Moodle"), async (s, e) => await ConsultarMoodle(), 160);
            btnSincronizar = UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Sync, T("MoodleCliente_Sincronizar", "Sincronizar"), async (s, e) => await Sincronizar(), 120);
            PermisosUi.Aplicar(btnPerfil, "moodle.usar");
            PermisosUi.Aplicar(btnConsultar, "moodle.usar");
            PermisosUi.Aplicar(btnSincronizar, "moodle.usar");

            lblUsuario = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 30, Padding = new Padding(6, 8, 6, 0) };

            dgCursos = UiKit.Rejilla(true);
            dgCursos.Columns.AddRange(
                UiKit.Col("CursoId", T("Moodle_ColCursoId", "Id curso"), 70, null, true),
                UiKit.Col("Curso", T("Moodle_ColCurso", "Curso de Moodle"), 260, null, false, false, true),
                UiKit.Col("Estado", T("MoodleCliente_ColEstado", "Matrícula desde Zalvolin"), 170),
                UiKit.Col("EnMoodle", T("MoodleCliente_ColEnMoodle", "En Moodle"), 110),
                UiKit.Col("Fecha", T("MoodleCliente_ColFecha", "Último cambio"), 120, "dd/MM/yyyy HH:mm"));

            dgRegistro = UiKit.Rejilla(true);
            dgRegistro.Columns.AddRange(
                UiKit.Col("Fecha", T("Moodle_ColFecha", "Fecha"), 120, "dd/MM/yyyy HH:mm"),
                UiKit.Col("Accion", T("Moodle_ColAccion", "Acción"), 150),
                UiKit.Col("Detalle", T("Moodle_ColDetalle", "Detalle"), 260, null, false, false, true),
                UiKit.Col("Resultado", T("Moodle_ColResultado", "Resultado"), 200));
            // Paints failed log entries in red. Only rows bound to a FilaRegistro whose Correcto
            // is false are recoloured.
            dgRegistro.RowPrePaint += (s, e) =>
            {
                if (e.RowIndex >= 0 && dgRegistro.Rows[e.RowIndex].DataBoundItem is FilaRegistro f && !f.Correcto)
                    dgRegistro.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Firebrick;
            };

            // Has four rows: a bold title and a grid for courses, then the same for the log, with
            // the two grids sharing the leftover height 50/50.
            var cuerpo = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4
            };
            cuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            cuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            cuerpo.Controls.Add(new Label
            {
                Text = T("MoodleCliente_Cursos", "Cursos"), AutoSize = true,
                Font = new Font(Font, FontStyle.Bold), Margin = new Padding(6, 8, 3, 3)
            }, 0, 0);
            cuerpo.Controls.Add(dgCursos, 0, 1);
            cuerpo.Controls.Add(new Label
            {
                Text = T("MoodleCliente_Registro", "Registro de operaciones"), AutoSize = true,
                Font = new Font(Font, FontStyle.Bold), Margin = new Padding(6, 8, 3, 3)
            }, 0, 2);
            cuerpo.Controls.Add(dgRegistro, 0, 3);

            // Docked controls are laid out starting from the last one added, so the toolbar ends
            // up on top, the user label under it and the grid table fills the rest.
            pnlContenido.Controls.Add(cuerpo);
            pnlContenido.Controls.Add(lblUsuario);
            pnlContenido.Controls.Add(barra);
            Controls.Add(pnlContenido);
            Controls.Add(lblSinGuardar);
        }

        /// <summary>Carga la trazabilidad local del cliente indicado; null (o nuevo) → aviso de guardar.</summary>
        public void Cargar(int? clienteId)
        {
            // Stored before the validity check, so later queries and reloads work on whatever
            // member was last requested.
            _clienteId = clienteId;
            // A null, zero or negative id means an unsaved member, so only the notice shows and
            // nothing is read.
            bool conCliente = clienteId.HasValue && clienteId.Value > 0;
            lblSinGuardar.Visible = !conCliente;
            pnlContenido.Visible = conCliente;
            if (!conCliente) return;
            try
            {
                var cliente = _repo.Cliente(clienteId.Value);
                // A missing member record is treated like a member without a platform user (id 0).
                _moodleUsuarioId = cliente?.MoodleUsuarioId ?? 0;
                lblUsuario.ForeColor = _moodleUsuarioId > 0 ? SystemColors.ControlText : Color.DimGray;
                // With a linked user the label shows the username (a dash when empty) and the id,
                // for example "(id 42)". Otherwise it explains when the user is created or linked.
                lblUsuario.Text = _moodleUsuarioId > 0
                    ? string.Format(T("MoodleCliente_Usuario", "Usuario de Moodle: {0} (id {1})"),
                        string.IsNullOrEmpty(cliente!.MoodleUsername) ? "—" : cliente.MoodleUsername, _moodleUsuarioId)
                    : T("MoodleCliente_SinUsuario", "Aún no tiene usuario en Moodle: se crea o vincula al matricularlo en una actividad enlazada con un curso.");
                // Profile and query need both a linked user and the permission. Sync is left to
                // its own permission check at click time.
                btnPerfil.Enabled = btnConsultar.Enabled = _moodleUsuarioId > 0 && PermisosService.Puede("moodle.usar");

                // Passing null as the platform list leaves the "En Moodle" column blank, because
                // nothing has been queried yet.
                MostrarCursos(_repo.Gestionadas(clienteId.Value), null);
                // Each log entry becomes a FilaRegistro. A failure shows the localized error word
                // followed by the stored error text, and Correcto drives the red colouring.
                dgRegistro.DataSource = _repo.Registro(clienteId.Value)
                    .Select(r => new FilaRegistro
                    {
                        Fecha = r.FechaHora,
                        Accion = SincronizacionMoodle.TextoCodigo(r.Accion),
                        Detalle = r.Detalle,
                        Correcto = r.Correcto,
                        Resultado = r.Correcto ? T("Moodle_Ok", "Correcto") : T("Moodle_Fallo", "Error") + ": " + r.Error
                    }).ToList();
            }
            catch (Exception ex) { UiKit.Error(FindForm(), ex); }
        }

        /// <summary>
        /// Builds the course rows from the managed enrolments and, when enMoodle is not null, from
        /// the platform answer too. For example, managed courses 5 and 8 with the platform
        /// reporting 8 and 12 give three rows: 5 shows "No figura", 8 shows "Sí", and 12 is
        /// appended as enrolled another way.
        /// </summary>
        private void MostrarCursos(List<MatriculaGestionadaMoodle> gestionadas, List<CursoMoodle>? enMoodle)
        {
            // Nombre del curso lo saca de las actividades guardadas; si Moodle lo dijo, también vale.
            var nombres = _repo.Actividades(DateTime.Today).Where(a => a.CursoId.HasValue)
                .GroupBy(a => a.CursoId!.Value).ToDictionary(g => g.Key, g => g.First().Curso);
            // The name comes from stored activities first, then from the platform description,
            // then from the generic "curso N". When several activities share a course, the
            // grouping keeps the first activity's name.
            var filas = gestionadas.Select(g => new FilaCurso
            {
                CursoId = g.CursoId,
                Curso = nombres.TryGetValue(g.CursoId, out var n) ? n
                    : (enMoodle?.FirstOrDefault(x => x.Id == g.CursoId)?.Descripcion
                       ?? string.Format(T("Moodle_CursoN", "curso {0}"), g.CursoId)),
                Estado = g.Suspendida ? T("MoodleCliente_Suspendida", "Suspendida") : T("MoodleCliente_Activa", "Activa"),
                EnMoodle = enMoodle == null ? "" : (enMoodle.Any(x => x.Id == g.CursoId)
                    ? T("MoodleCliente_Si", "Sí") : T("MoodleCliente_No", "No figura")),
                Fecha = g.FechaHora
            }).ToList();
            // Lo que Moodle sabe de él y Zalvolin no (matriculado a mano en Moodle u otra vía).
            if (enMoodle != null)
                filas.AddRange(enMoodle.Where(x => gestionadas.All(g => g.CursoId != x.Id)).Select(x => new FilaCurso
                {
                    CursoId = x.Id, Curso = x.Descripcion,
                    Estado = T("MoodleCliente_OtraVia", "(matriculado por otra vía)"),
                    EnMoodle = T("MoodleCliente_Si", "Sí")
                }));
            // Rebinding replaces every row. The extra rows from the platform have no date.
            dgCursos.DataSource = filas;
        }

        private void AbrirPerfil()
        {
            // When UrlPerfil gives null, nothing is opened.
            var url = MoodleService.UrlPerfil(MoodleService.Opciones(), _moodleUsuarioId);
            if (url == null) return;
            // UseShellExecute hands the address to the system so it opens in the default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { UiKit.Error(FindForm(), ex); }
        }

        private async Task ConsultarMoodle()
        {
            // Needs a linked user and no other running action. The wait cursor stays on until the
            // request ends.
            if (_ocupado || _clienteId == null || _moodleUsuarioId <= 0) return;
            _ocupado = true;
            UseWaitCursor = true;
            try
            {
                // The member id is captured before awaiting. If another member is loaded
                // meanwhile, _clienteId changes and the stale result is dropped by the next check.
                int cliente = _clienteId.Value;
                var cursos = await MoodleService.CrearCliente(MoodleService.Opciones()).CursosDeUsuarioAsync(_moodleUsuarioId);
                // Also stops if the control was disposed while the request was pending.
                if (IsDisposed || _clienteId != cliente) return;
                // Managed enrolments are read again, so the merge uses the current local state.
                MostrarCursos(_repo.Gestionadas(cliente), cursos);
            }
            catch (Exception ex) { if (!IsDisposed) UiKit.Error(FindForm(), ex); }
            finally { _ocupado = false; if (!IsDisposed) UseWaitCursor = false; }
        }

        private async Task Sincronizar()
        {
            // Unlike the query, this does not need a linked user, and it checks the permission at
            // click time through PermisosUi.Exigir.
            if (_ocupado || _clienteId == null || !PermisosUi.Exigir(this, "moodle.usar")) return;
            _ocupado = true;
            btnSincronizar.Enabled = false;
            try
            {
                int cliente = _clienteId.Value;
                await MoodleUi.SincronizarClienteAsync(this, cliente, true);
                // The full reload refreshes the user label, buttons, courses and log, but only if
                // the same member is still shown.
                if (!IsDisposed && _clienteId == cliente) Cargar(cliente);
            }
            finally
            {
                _ocupado = false;
                // The button is re-enabled from the permission rather than simply set to true, so
                // a user without it keeps the button off.
                if (!IsDisposed) btnSincronizar.Enabled = PermisosService.Puede("moodle.usar");
            }
        }

        /// <summary>
        /// Row for the course grid. Fecha stays null for courses enrolled another way.
        /// </summary>
        private sealed class FilaCurso
        {
            public int CursoId { get; set; }
            public string Curso { get; set; } = "";
            public string Estado { get; set; } = "";
            public string EnMoodle { get; set; } = "";
            public DateTime? Fecha { get; set; }
        }

        /// <summary>
        /// Row for the log grid. Correcto has no column of its own in the list above and only feeds
        /// the red colouring.
        /// </summary>
        private sealed class FilaRegistro
        {
            public DateTime Fecha { get; set; }
            public string Accion { get; set; } = "";
            public string Detalle { get; set; } = "";
            public string Resultado { get; set; } = "";
            public bool Correcto { get; set; }
        }
    }
}
