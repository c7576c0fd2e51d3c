/*
 * Actividades › Moodle. The «Actividades» tab lists every activity with its linked course and its
 * current enrolments (MoodleRepository.Actividades); a course is linked through DialogoCursoMoodle
 * with the courses the web service user sees, or unlinked, through MoodleService.EnlazarCurso. The
 * «Registro» tab is the sync log (MoodleRepository.Registro), failures in red. The two sync
 * buttons run the full student sync (SincronizacionMoodle) and the teacher sync
 * (SincronizacionProfesoresMoodle): each prepares its plan off the UI thread, shows it for review
 * and only then applies it, with progress, and reports the outcome as MoodleUi does. Moodle is a
 * licence add-on: without it (MoodleService.Contratado) every remote action stays disabled, and
 * the service refuses it anyway.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using FontAwesome.Sharp;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Moodle;

namespace Zalvolin.Views;

/// <summary>
/// Moodle desde Actividades: qué actividad va a qué curso, el registro de lo hecho en Moodle y
/// la sincronización completa de alumnos y profesores.
/// </summary>
public class frmMoodle : FormBase
{
    /// <summary>
    /// Shorthand for IdiomaManager.GetTexto: each caller passes a text key together with the
    /// wording written beside it in the code.
    /// </summary>
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// One permission gates the remote actions: PermisosUi.Aplicar on four toolbar buttons,
    /// PermisosService.Puede in ActualizarBotones, and PermisosUi.Exigir in ComprobarActivo and
    /// QuitarEnlace.
    /// </summary>
    private const string Permiso = "moodle.usar";

    /// <summary>
    /// Source of the activity rows, the sync log and the count of active students shown in the
    /// status line.
    /// </summary>
    private readonly MoodleRepository _repo = new();
    private readonly TabControl tabs;
    private readonly TabPage tabActividades, tabRegistro;
    private readonly DataGridView dgActividades, dgRegistro;
    private readonly Label lblEstado;
    private readonly CheckBox chkSoloErrores;
    private readonly ProgressBar barraProgreso;
    /// <summary>
    /// btnAbrirCurso and btnActualizar stay outside the permission check: ActualizarBotones enables
    /// the first with the licence and a linked row, the second whenever no operation is running.
    /// </summary>
    private readonly IconButton btnEnlazar, btnQuitar, btnAbrirCurso, btnAlumnos, btnProfesores, btnActualizar;

    /// <summary>Los cursos que ve el usuario del servicio web; se piden una vez por ventana.</summary>
    private List<CursoMoodle>? _cursos;

    /// <summary>Mientras se habla con Moodle no se lanza otra operación.</summary>
    private bool _ocupado;

    /// <summary>Actividad pedida antes de que la rejilla tuviera filas.</summary>
    private int? _pendiente;

    public frmMoodle()
    {
        Text = T("Moodle_Titulo", "Moodle");
        ClientSize = new Size(1000, 620);
        MinimumSize = new Size(760, 440);

        var barra = UiKit.BarraHerramientas();
        // The lambdas await the work, so the click handler returns at the first await and the
        // window keeps responding while Moodle answers.
        btnEnlazar = UiKit.BotonBarra(barra, IconChar.GraduationCap, T("Moodle_EnlazarCurso", "Enlazar curso…"), async (s, e) => await EnlazarCurso(), 130);
        btnQuitar = UiKit.BotonBarra(barra, IconChar.Ban, T("Moodle_QuitarEnlace", "Quitar enlace"), (s, e) => QuitarEnlace(), 120);
        btnAbrirCurso = UiKit.BotonBarra(barra, IconChar.ArrowUpRightFromSquare, T("Moodle_AbrirCurso", "Abrir curso"), (s, e) => AbrirCurso(), 115);
        btnAlumnos = UiKit.BotonBarra(barra, IconChar.Sync, T("Moodle_SincronizarAlumnos", "Sincronizar alumnos…"), async (s, e) => await SincronizarAlumnos(), 160);
        btnProfesores = UiKit.BotonBarra(barra, IconChar.ChalkboardTeacher, T("Moodle_SincronizarProfesores", "Sincronizar profesores…"), async (s, e) => await SincronizarProfesores(), 175);
        // Refreshing goes through Cargar, which rereads the status line, both grids and the
        // selected activity.
        btnActualizar = UiKit.BotonBarra(barra, IconChar.Rotate, T("Moodle_Actualizar", "Actualizar"), (s, e) => Cargar(), 105);
        UiKit.BotonBarra(barra, IconChar.Xmark, T("Cerrar", "Cerrar"), (s, e) => Close(), 90);
        // Only these four buttons, the ones that change links or Moodle, go through
        // PermisosUi.Aplicar; opening a course and refreshing are left to ActualizarBotones.
        foreach (var b in new[] { btnEnlazar, btnQuitar, btnAlumnos, btnProfesores })
            PermisosUi.Aplicar(b, Permiso);

        // The fixed height of 48 leaves room for two lines: MostrarEstado may add the last
        // periodic run after a line break, and while a plan is applied Aplicar writes its progress
        // here.
        lblEstado = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 48, Padding = new Padding(8, 6, 8, 0) };
        // Hidden until Aplicar shows it for a plan; Ocupado hides it again both when an operation
        // starts and when it ends.
        barraProgreso = new ProgressBar { Dock = DockStyle.Bottom, Height = 16, Visible = false };

        // ------------------------------------------------------------ actividades
        dgActividades = UiKit.Rejilla(true);
        // Each column is keyed by nameof a FilaActividad property, so assigning a
        // List<FilaActividad> to DataSource fills them and renaming a property carries the column
        // with it.
        dgActividades.Columns.AddRange(
            UiKit.Col(nameof(FilaActividad.Actividad), T("Moodle_ColActividad", "Actividad"), 230),
            UiKit.Col(nameof(FilaActividad.Estado), T("Moodle_ColEstadoActividad", "Estado"), 80),
            UiKit.Col(nameof(FilaActividad.Curso), T("Moodle_ColCurso", "Curso de Moodle"), 280, rellenar: true),
            UiKit.Col(nameof(FilaActividad.CursoId), T("Moodle_ColCursoId", "Id curso"), 70, derecha: true),
            UiKit.Col(nameof(FilaActividad.Matriculas), T("Moodle_ColMatriculas", "Matrículas vigentes"), 120, derecha: true));
        dgActividades.CellFormatting += (s, e) =>
        {
            // RowIndex is -1 for header cells; a row whose CursoId is null has no linked course
            // and is drawn in grey.
            if (e.RowIndex >= 0 && dgActividades.Rows[e.RowIndex].DataBoundItem is FilaActividad f && f.CursoId == null)
                e.CellStyle.ForeColor = Color.DimGray;
        };
        // Double-clicking a data row runs the same path as the «Enlazar curso» button, with its
        // busy, permission and licence checks; header double-clicks (RowIndex -1) are ignored.
        dgActividades.CellDoubleClick += async (s, e) => { if (e.RowIndex >= 0) await EnlazarCurso(); };
        // Any change of current row re-enables or disables the buttons that depend on it.
        dgActividades.SelectionChanged += (s, e) => ActualizarBotones();
        // Retries a selection asked for before the grid had rows: once binding has produced rows,
        // SeleccionarActividad runs again and, as Rows.Count is no longer 0, clears _pendiente.
        dgActividades.DataBindingComplete += (s, e) => { if (_pendiente is int id && dgActividades.Rows.Count > 0) SeleccionarActividad(id); };
        UiKit.SeleccionarConBotonDerecho(dgActividades);
        tabActividades = new TabPage(T("Moodle_TabActividades", "Actividades y cursos")) { Padding = new Padding(4) };
        tabActividades.Controls.Add(dgActividades);

        // ------------------------------------------------------------ registro
        dgRegistro = UiKit.Rejilla(true);
        dgRegistro.Columns.AddRange(
            UiKit.Col(nameof(FilaRegistro.Fecha), T("Moodle_ColFecha", "Fecha"), 120, "dd/MM/yyyy HH:mm"),
            UiKit.Col(nameof(FilaRegistro.Accion), T("Moodle_ColAccion", "Acción"), 150),
            UiKit.Col(nameof(FilaRegistro.Persona), T("Moodle_ColPersona", "Alumno o profesor"), 190),
            UiKit.Col(nameof(FilaRegistro.Curso), T("Moodle_ColCurso", "Curso de Moodle"), 170),
            UiKit.Col(nameof(FilaRegistro.Detalle), T("Moodle_ColDetalle", "Detalle"), 220, rellenar: true),
            UiKit.Col(nameof(FilaRegistro.Resultado), T("Moodle_ColResultado", "Resultado"), 200));
        dgRegistro.RowPrePaint += (s, e) =>
        {
            // Failed log entries are painted red just before each row is drawn; the filter
            // checkbox below can reduce the list to them.
            if (e.RowIndex >= 0 && dgRegistro.Rows[e.RowIndex].DataBoundItem is FilaRegistro f && !f.Correcto)
                dgRegistro.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Firebrick;
        };
        var filtros = UiKit.PanelFiltros();
        chkSoloErrores = UiKit.Fila(filtros, new CheckBox { Text = T("Moodle_SoloErrores", "Solo los errores"), AutoSize = true });
        // Toggling the filter rereads only the log, not the activities.
        chkSoloErrores.CheckedChanged += (s, e) => CargarRegistro();
        tabRegistro = new TabPage(T("Moodle_TabRegistro", "Registro")) { Padding = new Padding(4) };
        tabRegistro.Controls.Add(dgRegistro);
        tabRegistro.Controls.Add(filtros);

        tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(tabActividades);
        tabs.TabPages.Add(tabRegistro);

        // The tabs are added first: with docking the control added first is laid out last, so the
        // tabs fill what the status label, the progress bar and the toolbar leave.
        Controls.Add(tabs);
        Controls.Add(barraProgreso);
        Controls.Add(lblEstado);
        Controls.Add(barra);

        // Closing while idle asks nothing; while busy, declining the question cancels the close.
        // The async methods test IsDisposed after their awaits so their continuations do not touch
        // the closed window.
        FormClosing += (s, e) =>
        {
            // A plan that is being applied finishes on its own; only the window waits for it.
            if (_ocupado && !UiKit.Confirmar(this, T("Moodle_CerrarOcupado", "Hay una operación con Moodle en curso. ¿Cerrar de todos modos? Terminará por su cuenta y quedará en el registro.")))
                e.Cancel = true;
        };

        // Data is loaded last, once every control it fills exists.
        Cargar();
    }

    /// <summary>Deja elegida (y a la vista) la actividad indicada en la pestaña de actividades.</summary>
    public void SeleccionarActividad(int actividadId)
    {
        // Entry point for other windows; switching to the Actividades tab first puts the chosen
        // row in view.
        tabs.SelectedTab = tabActividades;
        // Before the grid is bound (window not shown yet) the choice waits for the binding.
        _pendiente = dgActividades.Rows.Count == 0 ? actividadId : null;
        // When no row carries the id, nothing is selected and the grid keeps its current row.
        foreach (DataGridViewRow r in dgActividades.Rows)
            if (r.DataBoundItem is FilaActividad f && f.ActividadId == actividadId)
            {
                // CurrentCell moves CurrentRow, which is what Actual and the buttons read;
                // Selected alone would only highlight the row.
                dgActividades.CurrentCell = r.Cells[0];
                r.Selected = true;
                // Scrolling happens only once the grid has a window handle and only when the row
                // is off screen, so a visible row does not jump to the top.
                if (dgActividades.IsHandleCreated && !r.Displayed)
                    dgActividades.FirstDisplayedScrollingRowIndex = r.Index;
                break;
            }
        ActualizarBotones();
    }

    // ================================================================ carga

    private void Cargar()
    {
        // The current activity's id is noted before DataSource is replaced, since rebinding resets
        // the current row; it is reselected at the end.
        int? elegida = (dgActividades.CurrentRow?.DataBoundItem as FilaActividad)?.ActividadId;
        // The status is refreshed first and catches its own errors, so a failing status does not
        // stop the grids from loading.
        MostrarEstado();
        try
        {
            // Rows are built for today's date. The Curso column takes three forms: an unlinked
            // activity shows «(sin enlazar)», a linked course with a blank name shows «curso 42»
            // for CursoId 42, and otherwise the stored course name.
            dgActividades.DataSource = _repo.Actividades(DateTime.Today).Select(a => new FilaActividad
            {
                ActividadId = a.ActividadId,
                Actividad = a.Actividad ?? "",
                Estado = a.Activa ? T("Moodle_Activa", "Activa") : T("Moodle_Inactiva", "Inactiva"),
                CursoId = a.CursoId,
                Curso = a.CursoId == null ? T("Moodle_SinEnlazar", "(sin enlazar)")
                    : string.IsNullOrWhiteSpace(a.Curso) ? string.Format(T("Moodle_CursoN", "curso {0}"), a.CursoId) : a.Curso!,
                Matriculas = a.Matriculas
            }).ToList();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
        // The log is reloaded even if the activity query failed; CargarRegistro runs its own query
        // and error handling.
        CargarRegistro();
        // When no row was current before, the grid keeps whatever row the binding made current.
        if (elegida.HasValue) SeleccionarActividad(elegida.Value);
        ActualizarBotones();
    }

    /// <summary>
    /// Fills the «Registro» tab from the repository with the errors-only filter applied; called
    /// from Cargar and whenever the filter changes.
    /// </summary>
    private void CargarRegistro()
    {
        try
        {
            // Course names come from the linked activities; a course no longer linked shows its id.
            var nombres = _repo.Actividades(DateTime.Today).Where(a => a.CursoId.HasValue)
                .GroupBy(a => a.CursoId!.Value).ToDictionary(g => g.Key, g => g.First().Curso);
            // With the checkbox ticked, only entries whose Correcto is false pass; unticked, all
            // pass.
            dgRegistro.DataSource = _repo.Registro()
                .Where(r => !chkSoloErrores.Checked || !r.Correcto)
                .Select(r => new FilaRegistro
                {
                    Fecha = r.FechaHora,
                    Accion = SincronizacionMoodle.TextoCodigo(r.Accion),
                    Persona = r.Profesor != null ? T("Moodle_Profesor", "Profesor") + ": " + r.Profesor : r.Cliente ?? "",
                    Curso = r.CursoId == null ? ""
                        : nombres.TryGetValue(r.CursoId.Value, out var n) && !string.IsNullOrWhiteSpace(n) ? n!
                        : string.Format(T("Moodle_CursoN", "curso {0}"), r.CursoId),
                    Detalle = r.Detalle ?? "",
                    Correcto = r.Correcto,
                    Resultado = r.Correcto ? T("Moodle_Ok", "Correcto") : T("Moodle_Fallo", "Error") + ": " + r.Error
                }).ToList();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>Licencia, configuración, alumnos activos frente al límite y la última pasada automática.</summary>
    private void MostrarEstado()
    {
        try
        {
            // Options are read first because both the configuration check and the URL text need
            // them.
            var o = MoodleService.Opciones();
            // The licence is checked before the configuration: with no licence its message wins
            // and ComprobarConfiguracion is not called; a null result means there is nothing to
            // report.
            string? problema = !MoodleService.Contratado
                ? string.Format(T("Moodle_NoContratado", "El aula virtual (Moodle) no está incluida en su licencia actual ({0})."), Licencias.LicenciaService.Descripcion())
                : MoodleService.ComprobarConfiguracion(o);
            // Red text for either problem, the normal colour otherwise.
            lblEstado.ForeColor = problema != null ? Color.Firebrick : SystemColors.ControlText;
            // Working state: the normalized Moodle URL, then the active-student count set against
            // MoodleService.LimiteAlumnos.
            string texto = problema ?? (MoodleService.NormalizarUrl(o.url) + " · "
                + MoodleService.TextoAlumnosActivos(_repo.ContarAlumnosActivos(), MoodleService.LimiteAlumnos));
            // The last periodic pass goes on a second line only when there is no problem and
            // periodic sync is switched on.
            if (problema == null && o.sincronizacion_periodica)
                texto += "\n" + SincronizacionPeriodica.TextoUltima(o);
            lblEstado.Text = texto;
        }
        catch (Exception ex)
        {
            // Any failure while building the status is shown as red text in the label itself
            // rather than in a dialog.
            lblEstado.ForeColor = Color.Firebrick;
            lblEstado.Text = ex.Message;
        }
    }

    /// <summary>
    /// Item of the grid's current row, or null when the grid is empty.
    /// </summary>
    private FilaActividad? Actual => dgActividades.CurrentRow?.DataBoundItem as FilaActividad;

    private void ActualizarBotones()
    {
        // Buttons that act on Moodle need the permission, the licence and no running operation;
        // «Abrir curso» needs only the licence and a linked row, and «Actualizar» only that
        // nothing is running.
        bool contratado = MoodleService.Contratado;
        bool puede = PermisosService.Puede(Permiso) && contratado && !_ocupado;
        var f = Actual;
        btnEnlazar.Enabled = puede && f != null;
        // Unlinking requires a linked row; linking is allowed on any row, either to set a course
        // or to change it.
        btnQuitar.Enabled = puede && f?.CursoId != null;
        btnAbrirCurso.Enabled = contratado && f?.CursoId != null;
        btnAlumnos.Enabled = btnProfesores.Enabled = puede;
        btnActualizar.Enabled = !_ocupado;
    }

    /// <summary>Moodle contratado y configurado; si no, lo dice y devuelve false.</summary>
    private bool ComprobarActivo(out OpcionesMoodle o)
    {
        // Options are loaded before any check so the out parameter is set on every return path.
        o = MoodleService.Opciones();
        // Checks run in the order permission, licence, configuration; the first that fails shows
        // its own message and the rest are skipped.
        if (!PermisosUi.Exigir(this, Permiso)) return false;
        if (!MoodleService.Contratado)
        {
            LicenciaUi.Exigir(this, "moodle");
            return false;
        }
        string? problema = MoodleService.ComprobarConfiguracion(o);
        // A null result from ComprobarConfiguracion means the settings are usable.
        if (problema == null) return true;
        Avisos.Aviso(this, problema);
        return false;
    }

    private void Ocupado(bool ocupado)
    {
        // The flag is what the handlers and ActualizarBotones test to refuse a second operation.
        _ocupado = ocupado;
        UseWaitCursor = ocupado;
        // The bar is hidden when an operation starts and when it ends; only Aplicar makes it
        // visible in between.
        barraProgreso.Visible = false;
        ActualizarBotones();
    }

    // ================================================================ enlaces

    private async Task EnlazarCurso()
    {
        // The row is captured before any await, so a selection change while courses are fetched
        // does not change which activity gets linked.
        var f = Actual;
        // Refused while busy, without a current row, or when ComprobarActivo fails, which has
        // already told the user why.
        if (_ocupado || f == null || !ComprobarActivo(out var o)) return;
        Ocupado(true);
        try
        {
            // The web service is asked only while _cursos is null, and the fetch runs on a pool
            // thread. A failed fetch leaves the field null, so the next attempt asks again.
            _cursos ??= await Task.Run(() => MoodleService.CrearCliente(o).CursosAsync());
        }
        catch (Exception ex)
        {
            // No error box for a window that was closed during the fetch.
            if (!IsDisposed) UiKit.Error(this, ex);
            return;
        }
        finally { if (!IsDisposed) Ocupado(false); }
        // The busy state ends in the finally before the dialog opens, so it covers only the
        // network call; if the window closed meanwhile, the method stops here.
        if (IsDisposed) return;

        // The dialog receives the cached course list, the activity's name and its current course
        // id.
        using var dlg = new DialogoCursoMoodle(_cursos, f.Actividad, f.CursoId);
        // Cancelling, or accepting with no course chosen, leaves the link as it was.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Elegido == null) return;
        try
        {
            // The message names the chosen course's description and the enrolment count from the
            // grid row, e.g. 14 for an activity with 14 current enrolments.
            MoodleService.EnlazarCurso(f.ActividadId, dlg.Elegido);
            Avisos.Exito(this, string.Format(T("Moodle_Enlazada", "«{0}» queda enlazada con «{1}». Sincronice los alumnos para matricular a sus {2} alumno(s)."),
                f.Actividad, dlg.Elegido.Descripcion, f.Matriculas));
            // Cargar rebuilds the rows; the explicit selection keeps the just-linked activity
            // current.
            Cargar();
            SeleccionarActividad(f.ActividadId);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void QuitarEnlace()
    {
        var f = Actual;
        // Only a linked row can be unlinked; unlike linking, no licence or configuration check is
        // made here, only the permission.
        if (_ocupado || f?.CursoId == null || !PermisosUi.Exigir(this, Permiso)) return;
        if (!UiKit.Confirmar(this, string.Format(T("Moodle_ConfirmarQuitar",
                "¿Quitar el enlace de «{0}» con «{1}»?\n\nEn la próxima sincronización sus alumnos se suspenderán o se desmatricularán de ese curso, según Opciones › Moodle."),
                f.Actividad, f.Curso)))
            return;
        try
        {
            // Passing null as the course clears the activity's link.
            MoodleService.EnlazarCurso(f.ActividadId, null);
            Avisos.Info(this, string.Format(T("Moodle_Desenlazada", "«{0}» ya no está enlazada con Moodle."), f.Actividad));
            Cargar();
            SeleccionarActividad(f.ActividadId);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void AbrirCurso()
    {
        var f = Actual;
        // Needs a linked row; UrlCurso builds the address from the saved options and the course
        // id.
        if (f?.CursoId == null) return;
        var url = MoodleService.UrlCurso(MoodleService.Opciones(), f.CursoId.Value);
        // When UrlCurso gives no address there is nothing to open.
        if (url == null) return;
        // UseShellExecute set to true lets the operating system open the URL with its default
        // handler; on .NET Core the default is false, and a URL cannot then be started as a
        // process.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    // ================================================================ sincronización

    private async Task SincronizarAlumnos()
    {
        // Order of steps: busy and activation checks, refusal while a periodic sync runs, then
        // planning off the UI thread, the plan dialog, applying and reporting.
        if (_ocupado || !ComprobarActivo(out var o)) return;
        // A manual run is refused while SincronizacionPeriodica reports one in progress, before
        // the window is marked busy.
        if (SincronizacionPeriodica.EnCurso)
        {
            Avisos.Aviso(this, T("Moodle_PeriodicaEnCurso", "Hay una sincronización automática en curso: espere a que termine."));
            return;
        }
        Ocupado(true);
        try
        {
            // Built from the options ComprobarActivo has just checked.
            var sinc = SincronizacionMoodle.DeConfiguracion(o);
            // Planning runs on a pool thread; nothing is changed in Moodle until the user accepts
            // the plan.
            var plan = await Task.Run(() => sinc.PrepararAsync());
            // The window closed during planning: return without touching controls; the finally
            // skips its UI work too.
            if (IsDisposed) return;
            // Each planned operation becomes a text row; an absent user, course or reason shows as
            // an empty cell.
            var filas = plan.Operaciones.Select(op => new FilaPlan
            {
                Operacion = op.Descripcion, Persona = op.Cliente, Usuario = op.Usuario ?? "", Curso = op.Curso ?? "", Motivo = op.Motivo ?? ""
            }).ToList();
            // Notes list the students that cannot be synced, as «client: reason», followed by the
            // plan's general warnings.
            var notas = plan.Problemas.Select(p => p.Cliente + ": " + p.Motivo).Concat(plan.Avisos).ToList();
            // A rejected or empty plan ends here; the finally still clears the busy state and
            // reloads.
            if (!RevisarPlan(T("Moodle_PlanAlumnos", "Sincronización de alumnos"), filas, notas)) return;

            // The operation count sizes the progress bar; EjecutarAsync applies the accepted plan
            // and reports progress through the IProgress it is given.
            var resultado = await Aplicar(plan.Operaciones.Count, p => sinc.EjecutarAsync(plan, p));
            if (IsDisposed) return;
            Informar(resultado, T("Moodle_AvisoHecho", "Moodle actualizado: {0} operación(es)."));
        }
        catch (Exception ex) { if (!IsDisposed) UiKit.Error(this, ex); }
        finally
        {
            // Runs after success, rejection or failure alike: the busy state is cleared and both
            // grids reloaded, so enrolment counts and the log show what was done.
            if (!IsDisposed) { Ocupado(false); Cargar(); }
        }
    }

    private async Task SincronizarProfesores()
    {
        if (_ocupado || !ComprobarActivo(out var o)) return;
        // The teacher sync has one more gate than the student one: the teacher option in Opciones
        // › Moodle must be on, checked before the periodic-sync check.
        if (!MoodleService.ProfesoresActivo(o))
        {
            Avisos.Aviso(this, T("Moodle_ProfesoresDesactivado", "La sincronización de profesores está desactivada (Opciones › Moodle)."));
            return;
        }
        if (SincronizacionPeriodica.EnCurso)
        {
            Avisos.Aviso(this, T("Moodle_PeriodicaEnCurso", "Hay una sincronización automática en curso: espere a que termine."));
            return;
        }
        Ocupado(true);
        try
        {
            var sinc = SincronizacionProfesoresMoodle.DeConfiguracion(o);
            var plan = await Task.Run(() => sinc.PrepararAsync());
            if (IsDisposed) return;
            var filas = plan.Operaciones.Select(op => new FilaPlan
            {
                Operacion = op.Descripcion, Persona = op.Profesor, Usuario = op.Usuario ?? "", Curso = op.Curso ?? "", Motivo = op.Motivo ?? ""
            }).ToList();
            // Notes name teachers instead of clients; otherwise they are built as for students.
            var notas = plan.Problemas.Select(p => p.Profesor + ": " + p.Motivo).Concat(plan.Avisos).ToList();
            if (!RevisarPlan(T("Moodle_PlanProfesores", "Sincronización de profesores"), filas, notas)) return;

            var resultado = await Aplicar(plan.Operaciones.Count, p => sinc.EjecutarAsync(plan, p));
            if (IsDisposed) return;
            Informar(resultado, T("Moodle_AvisoHechoProfesores", "Moodle actualizado (profesores): {0} operación(es)."));
        }
        catch (Exception ex) { if (!IsDisposed) UiKit.Error(this, ex); }
        finally
        {
            if (!IsDisposed) { Ocupado(false); Cargar(); }
        }
    }

    /// <summary>Ejecuta el plan fuera del hilo de la pantalla, con la barra de progreso.</summary>
    private async Task<ResultadoSincronizacionMoodle> Aplicar(int total, Func<IProgress<int>, Task<ResultadoSincronizacionMoodle>> ejecutar)
    {
        // The maximum is kept at 1 or more so an empty plan still gives the bar a valid range: a
        // total of 0 gives Maximum 1 and Value 0.
        barraProgreso.Maximum = Math.Max(1, total);
        barraProgreso.Value = 0;
        barraProgreso.Visible = true;
        // Progress<int> created here, on the UI thread, posts each report back to that thread, so
        // the handler can set controls directly.
        var progreso = new Progress<int>(n =>
        {
            if (IsDisposed) return;
            // Reports above the maximum are held at it: with a total of 5, a report of 6 leaves
            // the bar full.
            barraProgreso.Value = Math.Min(n, barraProgreso.Maximum);
            lblEstado.ForeColor = SystemColors.ControlText;
            // The status line is overwritten with the count, e.g. «3 de 10»; the next Cargar
            // restores the normal status.
            lblEstado.Text = string.Format(T("Moodle_Aplicando", "Aplicando en Moodle… {0} de {1}"), n, total);
        });
        // The whole execution runs on a pool thread; its result goes back to the awaiting sync
        // method.
        return await Task.Run(() => ejecutar(progreso));
    }

    /// <summary>El resultado, como en los avisos automáticos; los errores llevan al registro.</summary>
    private void Informar(ResultadoSincronizacionMoodle r, string formatoHecho)
    {
        // Any failed operation makes the report a warning with the error count and the first
        // message, if there is one. Otherwise success reads, for 12 done and 2 skipped, «Moodle
        // actualizado: 12 operación(es). 2 omitida(s).»
        if (r.Errores > 0)
        {
            Avisos.Aviso(this, string.Format(T("Moodle_AvisoErrorVentana", "Moodle: {0} operación(es) con error; el detalle está en el registro."), r.Errores)
                               + (r.MensajesError.Count > 0 ? " " + r.MensajesError[0] : ""));
            // Clearing the filter shows every log entry; if it was ticked, its CheckedChanged
            // handler reloads the log.
            chkSoloErrores.Checked = false;
            // Switches to the log so the failures are in view.
            tabs.SelectedTab = tabRegistro;
        }
        else
            Avisos.Exito(this, string.Format(formatoHecho, r.Correctas)
                               + (r.Omitidas > 0 ? " " + string.Format(T("Moodle_Omitidas", "{0} omitida(s)."), r.Omitidas) : ""));
    }

    /// <summary>
    /// Enseña el plan antes de aplicarlo: las operaciones, y los que no se pueden pasar a Moodle y
    /// por qué. Devuelve true si se acepta; sin operaciones solo informa.
    /// </summary>
    private bool RevisarPlan(string titulo, List<FilaPlan> filas, List<string> notas)
    {
        // With no operations and no notes there is nothing to show: a short message and false.
        if (filas.Count == 0 && notas.Count == 0)
        {
            Avisos.Info(this, T("Moodle_AlDia", "Moodle ya está al día."));
            return false;
        }
        // A fresh modal dialog for each plan, disposed when the method returns.
        using var f = new Form
        {
            Text = titulo,
            Font = Font,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(860, 480),
            MinimumSize = new Size(560, 320)
        };
        // The header counts the operations or, with none, says that only notes follow.
        var lbl = new Label
        {
            Dock = DockStyle.Top, Height = 28, Padding = new Padding(6, 8, 6, 0),
            Text = filas.Count == 0
                ? T("Moodle_PlanVacio", "No hay nada que cambiar en Moodle, pero hay avisos:")
                : string.Format(T("Moodle_PlanResumen", "Se harán {0} operación(es) en Moodle. Revíselas antes de aplicarlas."), filas.Count)
        };
        var dg = UiKit.Rejilla(true);
        dg.Columns.AddRange(
            UiKit.Col(nameof(FilaPlan.Operacion), T("Moodle_ColOperacion", "Operación"), 200),
            UiKit.Col(nameof(FilaPlan.Persona), T("Moodle_ColPersona", "Alumno o profesor"), 190),
            UiKit.Col(nameof(FilaPlan.Usuario), T("Moodle_ColUsuario", "Usuario"), 140),
            UiKit.Col(nameof(FilaPlan.Curso), T("Moodle_ColCurso", "Curso de Moodle"), 160),
            UiKit.Col(nameof(FilaPlan.Motivo), T("Moodle_ColMotivo", "Motivo"), 200, rellenar: true));
        // The rows bind to FilaPlan properties through the same nameof keys as the columns.
        dg.DataSource = filas;
        // The red notes box takes no room when there are no notes.
        var txtNotas = new TextBox
        {
            Dock = DockStyle.Bottom, Height = notas.Count == 0 ? 0 : 100, Visible = notas.Count > 0,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window,
            ForeColor = Color.Firebrick, Text = string.Join("\r\n", notas)
        };
        var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        // With notes but no operations, the cancel button reads «Cerrar» and the apply button is
        // hidden, so the dialog can only inform.
        var btnCancelar = new Button { Text = filas.Count == 0 ? T("Cerrar", "Cerrar") : T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel, AutoSize = true };
        var btnAplicar = new Button { Text = T("Moodle_Aplicar", "Aplicar en Moodle"), DialogResult = DialogResult.OK, AutoSize = true, Visible = filas.Count > 0 };
        pie.Controls.Add(btnCancelar);
        pie.Controls.Add(btnAplicar);
        // Escape closes with Cancel.
        f.CancelButton = btnCancelar;
        // Added first, the grid is laid out last, after the notes, the footer and the header have
        // taken their edges.
        f.Controls.Add(dg);
        f.Controls.Add(txtNotas);
        f.Controls.Add(pie);
        f.Controls.Add(lbl);
        // True only when the user applied and there is at least one operation.
        return f.ShowDialog(this) == DialogResult.OK && filas.Count > 0;
    }

    // ================================================================ filas

    /// <summary>Fila de la rejilla de actividades; los nombres de las columnas son los de sus propiedades.</summary>
    private sealed class FilaActividad
    {
        /// <summary>
        /// Not shown as a column; it identifies the activity for reselection, linking and
        /// unlinking.
        /// </summary>
        public int ActividadId { get; set; }
        public string Actividad { get; set; } = "";
        public string Estado { get; set; } = "";
        /// <summary>
        /// Null means unlinked; drives the grey rows and which buttons are enabled.
        /// </summary>
        public int? CursoId { get; set; }
        public string Curso { get; set; } = "";
        /// <summary>
        /// Current enrolments as of the date Cargar passes, which is today.
        /// </summary>
        public int Matriculas { get; set; }
    }

    /// <summary>
    /// Row of the log grid; the columns bind to its properties by nameof.
    /// </summary>
    private sealed class FilaRegistro
    {
        public DateTime Fecha { get; set; }
        public string Accion { get; set; } = "";
        public string Persona { get; set; } = "";
        public string Curso { get; set; } = "";
        public string Detalle { get; set; } = "";
        public string Resultado { get; set; } = "";
        /// <summary>
        /// Not a column: RowPrePaint reads it to paint failures red.
        /// </summary>
        public bool Correcto { get; set; }
    }

    /// <summary>
    /// Row of the plan dialog's grid; text only, built from the plan's operations.
    /// </summary>
    private sealed class FilaPlan
    {
        public string Operacion { get; set; } = "";
        public string Persona { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string Curso { get; set; } = "";
        public string Motivo { get; set; } = "";
    }
}
