/*
 * Builds a three-tab window: lists of teachers and of rooms that can be edited and switched
 * between active and inactive, and a settlement tab that totals sessions, hours and amounts over a
 * date range. The settlement tab keeps its last result in _sesiones and _resumen, together with
 * the period and teacher filter it was computed for. AsegurarCalculo checks that saved key before
 * any PDF export, CSV export or expense registration, and recalculates when the pickers or the
 * filter have changed since. All three tabs share one ProfesoresService instance, and every
 * visible string goes through T.
 */
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;
using FontAwesome.Sharp;
using static Zalvolin.Views.UiKit;

namespace Zalvolin;

/// <summary>
/// Profesores y aulas del centro.
/// <para>
/// La pestaña «Horas y liquidación» calcula, a partir de las franjas de Horarios y los
/// festivos, las horas impartidas de cada profesor en un periodo y el importe generado
/// con su tarifa.
/// Es orientativa: los pagos reales se registran como gasto, que además protege ese
/// periodo de recálculos posteriores. Matiz importante: si se cambia de profesor
/// puntualmente en la tarea concreta, esa sesión pasa a contar para el nuevo.
/// </para>
/// </summary>
public class frmProfesores : FormBase
{
    /// <summary>
    /// Only Aulas and Liquidacion are matched explicitly in MostrarPestana; any other value opens
    /// the teachers tab.
    /// </summary>
    public enum Pestana { Profesores, Aulas, Liquidacion }

    /// <summary>
    /// Each label passes a key plus the Spanish text to use by default, so every caption works even
    /// when the key has no entry.
    /// </summary>
    static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// One service instance serves the three tabs and is also handed to the room dialog and the
    /// teacher record dialog.
    /// </summary>
    readonly ProfesoresService _svc = new();
    readonly TabControl tabs;

    // Profesores
    readonly TabPage tabProfesores, tabAulas, tabLiquidacion;
    readonly DataGridView dgProfesores;
    readonly CheckBox chkProfesoresBaja;

    // Aulas
    readonly DataGridView dgAulas;
    readonly CheckBox chkAulasBaja;

    // Liquidación
    readonly DateTimePicker dtpDesde, dtpHasta;
    readonly ComboBox cmbProfesor;
    readonly DataGridView dgResumen, dgDetalle;
    readonly Label lblLiquidacion;
    /// <summary>
    /// Last calculation result; LimpiarLiquidacion replaces both lists with empty ones and Calcular
    /// replaces them, so neither is ever null.
    /// </summary>
    List<SesionImpartida> _sesiones = [];
    List<ResumenProfesor> _resumen = [];
    (DateTime desde, DateTime hasta, int? profesorId)? _calculado;

    /// <summary>
    /// Builds each tab's toolbar, grid and events, then loads teachers and rooms; the settlement
    /// tab starts empty until Calcular runs.
    /// </summary>
    public frmProfesores()
    {
        Text = T("Profesores_Titulo", "Profesores y aulas");
        ClientSize = new Size(1000, 620);

        tabs = new TabControl { Dock = DockStyle.Fill };
        tabProfesores = new TabPage(T("Profesores_TabProfesores", "Profesores"));
        tabAulas = new TabPage(T("Profesores_TabAulas", "Aulas y salas"));
        tabLiquidacion = new TabPage(T("Profesores_TabLiquidacion", "Horas y liquidación"));
        tabs.TabPages.AddRange([tabProfesores, tabAulas, tabLiquidacion]);
        Controls.Add(tabs);

        // ---------- Pestaña Profesores ----------
        var barraP = BarraHerramientas();
        BotonBarra(barraP, IconChar.UserPlus, T("Profesores_Nuevo", "Nuevo"), (_, _) => EditarProfesor(null), 95);
        BotonBarra(barraP, IconChar.PenToSquare, T("Profesores_Editar", "Editar"), (_, _) => EditarProfesor(ProfesorSeleccionado), 95);
        BotonBarra(barraP, IconChar.UserSlash, T("Profesores_BajaAlta", "Baja / alta"), (_, _) => AlternarProfesor(), 115);
        BotonBarra(barraP, IconChar.Stopwatch, T("Profesores_VerHoras", "Ver horas"), (_, _) => VerHorasDe(ProfesorSeleccionado), 110);
        BotonBarra(barraP, IconChar.Xmark, T("Cerrar", "Cerrar"), (_, _) => Close(), 90);
        chkProfesoresBaja = new CheckBox { Text = T("Profesores_VerBajas", "Ver de baja"), ForeColor = Color.White, AutoSize = true };
        // Placed 12 pixels to the right of the rightmost button already on the bar, so it must be
        // created after every BotonBarra call for that bar.
        chkProfesoresBaja.Location = new Point(barraP.Controls.OfType<Control>().Max(c => c.Right) + 12, 16);
        chkProfesoresBaja.CheckedChanged += (_, _) => CargarProfesores();
        barraP.Controls.Add(chkProfesoresBaja);

        // The first, unbound "color" column is only a swatch painted in CellFormatting; because of
        // it, CargarProfesores focuses cell 1 instead of cell 0.
        dgProfesores = Rejilla(soloLectura: true);
        dgProfesores.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "color", HeaderText = "", Width = 14, SortMode = DataGridViewColumnSortMode.NotSortable });
        dgProfesores.Columns.Add(Col(nameof(Profesor.NombreCompleto), T("Profesores_ColNombre", "Nombre"), 210));
        dgProfesores.Columns.Add(Col(nameof(Profesor.Nif), "NIF", 90));
        dgProfesores.Columns.Add(Col(nameof(Profesor.Telefono), T("Profesores_ColTelefono", "Teléfono"), 100));
        dgProfesores.Columns.Add(Col(nameof(Profesor.Email), "Email", 170));
        dgProfesores.Columns.Add(Col(nameof(Profesor.Actividades), T("Profesores_ColActividades", "Actividades que imparte"), 200, rellenar: true));
        dgProfesores.Columns.Add(Col(nameof(Profesor.TextoTarifa), T("Profesores_ColTarifa", "Tarifa"), 110));
        dgProfesores.Columns.Add(Col(nameof(Profesor.Activo), T("Profesores_ColEstado", "Estado"), 80));
        dgProfesores.CellFormatting += (_, e) =>
        {
            // Header rows have index -1 and rows not bound to a Profesor have nothing to format,
            // so both are skipped.
            if (e.RowIndex < 0 || dgProfesores.Rows[e.RowIndex].DataBoundItem is not Profesor p) return;
            if (dgProfesores.Columns[e.ColumnIndex].Name == "color")
            {
                // An empty or unreadable colour becomes white; setting the selection background
                // too keeps the swatch visible while the row is selected.
                var c = ColorDe(p.Color, Color.White);
                e.CellStyle!.BackColor = c;
                e.CellStyle.SelectionBackColor = c;
            }
            else if (dgProfesores.Columns[e.ColumnIndex].Name == nameof(Profesor.Activo))
            {
                // Replaces the raw boolean with localized text; FormattingApplied stops the grid
                // from formatting the value again.
                e.Value = p.Activo ? T("Profesores_Activo", "Activo") : T("Profesores_DeBaja", "De baja");
                e.FormattingApplied = true;
            }
        };
        dgProfesores.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex < 0 || dgProfesores.Rows[e.RowIndex].DataBoundItem is not Profesor p) return;
            // Inactive teachers stay listed when "Ver de baja" is checked but are greyed out.
            dgProfesores.Rows[e.RowIndex].DefaultCellStyle.ForeColor = p.Activo ? SystemColors.ControlText : Color.Gray;
        };
        dgProfesores.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarProfesor(ProfesorSeleccionado); };
        tabProfesores.Controls.Add(dgProfesores);
        // Adding the bar after the fill-docked grid lets the layout place the bar first, so the
        // grid fills only the space left over.
        tabProfesores.Controls.Add(barraP);

        // ---------- Pestaña Aulas ----------
        var barraA = BarraHerramientas();
        BotonBarra(barraA, IconChar.Plus, T("Profesores_NuevaAula", "Nueva"), (_, _) => EditarAula(null), 95);
        BotonBarra(barraA, IconChar.PenToSquare, T("Profesores_Editar", "Editar"), (_, _) => EditarAula(AulaSeleccionada), 95);
        BotonBarra(barraA, IconChar.Ban, T("Profesores_BajaAlta", "Baja / alta"), (_, _) => AlternarAula(), 115);
        BotonBarra(barraA, IconChar.Xmark, T("Cerrar", "Cerrar"), (_, _) => Close(), 90);
        chkAulasBaja = new CheckBox { Text = T("Profesores_VerBajas", "Ver de baja"), ForeColor = Color.White, AutoSize = true };
        chkAulasBaja.Location = new Point(barraA.Controls.OfType<Control>().Max(c => c.Right) + 12, 16);
        chkAulasBaja.CheckedChanged += (_, _) => CargarAulas();
        barraA.Controls.Add(chkAulasBaja);

        dgAulas = Rejilla(soloLectura: true);
        dgAulas.Columns.Add(Col(nameof(Aula.Nombre), T("Profesores_ColAula", "Aula / sala"), 220));
        dgAulas.Columns.Add(Col(nameof(Aula.Aforo), T("Profesores_ColAforo", "Aforo"), 80, null, true));
        dgAulas.Columns.Add(Col(nameof(Aula.Notas), T("Profesores_ColNotas", "Notas"), 300, rellenar: true));
        dgAulas.Columns.Add(Col(nameof(Aula.Activa), T("Profesores_ColEstado", "Estado"), 80));
        dgAulas.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || dgAulas.Rows[e.RowIndex].DataBoundItem is not Aula a) return;
            switch (dgAulas.Columns[e.ColumnIndex].Name)
            {
                case nameof(Aula.Activa):
                    e.Value = a.Activa ? T("Profesores_Activa", "Activa") : T("Profesores_DeBaja", "De baja");
                    e.FormattingApplied = true;
                    break;
                // The when guard sends only rooms without a capacity limit here; numeric
                // capacities fall through and keep the column's normal formatting.
                case nameof(Aula.Aforo) when a.Aforo is null:
                    e.Value = T("Profesores_SinLimite", "Sin límite");
                    e.FormattingApplied = true;
                    break;
            }
        };
        dgAulas.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex < 0 || dgAulas.Rows[e.RowIndex].DataBoundItem is not Aula a) return;
            dgAulas.Rows[e.RowIndex].DefaultCellStyle.ForeColor = a.Activa ? SystemColors.ControlText : Color.Gray;
        };
        dgAulas.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarAula(AulaSeleccionada); };
        tabAulas.Controls.Add(dgAulas);
        tabAulas.Controls.Add(barraA);

        // ---------- Pestaña Liquidación ----------
        var barraL = BarraHerramientas();
        BotonBarra(barraL, IconChar.Rotate, T("Profesores_Calcular", "Calcular"), (_, _) => Calcular(), 105);
        BotonBarra(barraL, IconChar.FilePdf, "PDF", (_, _) => ExportarPdf(), 85);
        // The CSV button gets no direct action; its click opens a menu just below it that chooses
        // between the summary export and the session-detail export.
        var btnCsv = BotonBarra(barraL, IconChar.FileCsv, "CSV", null, 85);
        var menuCsv = new ContextMenuStrip();
        menuCsv.Items.Add(T("Profesores_CsvResumen", "Resumen por profesor"), null, (_, _) => ExportarCsv(true));
        menuCsv.Items.Add(T("Profesores_CsvDetalle", "Detalle de sesiones"), null, (_, _) => ExportarCsv(false));
        btnCsv.Click += (_, _) => menuCsv.Show(btnCsv, new Point(0, btnCsv.Height));
        BotonBarra(barraL, IconChar.MoneyBillWave, T("Profesores_RegistrarGasto", "Registrar como gasto"), (_, _) => RegistrarGasto(), 185);
        BotonBarra(barraL, IconChar.Xmark, T("Cerrar", "Cerrar"), (_, _) => Close(), 90);

        var filtro = new Panel { Dock = DockStyle.Top, Height = 40 };
        Etiqueta(filtro, T("Profesores_Desde", "Desde"), 8, 10);
        dtpDesde = Poner(filtro, new DateTimePicker { Format = DateTimePickerFormat.Short }, 55, 10, 105);
        Etiqueta(filtro, T("Profesores_Hasta", "Hasta"), 172, 10);
        dtpHasta = Poner(filtro, new DateTimePicker { Format = DateTimePickerFormat.Short }, 215, 10, 105);
        var btnMesAnt = Poner(filtro, new Button { Text = T("Profesores_MesAnterior", "Mes anterior") }, 330, 9, 100);
        var btnMes = Poner(filtro, new Button { Text = T("Profesores_EsteMes", "Este mes") }, 434, 9, 80);
        Etiqueta(filtro, T("Profesores_Profesor", "Profesor"), 530, 10);
        cmbProfesor = Poner(filtro, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 590, 10, 240);
        btnMesAnt.Click += (_, _) =>
        {
            // Going back one month from today and then to day 1 gives the previous month's start;
            // adding one month and removing one day always lands on its last day, whether that is
            // the 28th, 29th, 30th or 31st.
            var p = DateTime.Today.AddMonths(-1);
            var ini = new DateTime(p.Year, p.Month, 1);
            FijarPeriodo(ini, ini.AddMonths(1).AddDays(-1));
        };
        btnMes.Click += (_, _) =>
        {
            var ini = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            FijarPeriodo(ini, ini.AddMonths(1).AddDays(-1));
        };
        // Por defecto, el mes anterior (el caso habitual al liquidar).
        var anterior = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        // Default period: AddMonths on day 1 of the current month never needs day clamping, and
        // the end date is that month's last day, worked out as in the buttons above.
        dtpDesde.Value = anterior;
        dtpHasta.Value = anterior.AddMonths(1).AddDays(-1);

        dgResumen = Rejilla(soloLectura: true);
        dgResumen.Columns.Add(Col(nameof(ResumenProfesor.Profesor), T("Profesores_Profesor", "Profesor"), 220, rellenar: true));
        dgResumen.Columns.Add(Col(nameof(ResumenProfesor.Sesiones), T("Profesores_ColSesiones", "Sesiones"), 80, null, true));
        dgResumen.Columns.Add(Col(nameof(ResumenProfesor.Horas), T("Profesores_ColHoras", "Horas"), 80, "0.##", true));
        dgResumen.Columns.Add(Col(nameof(ResumenProfesor.TextoTarifa), T("Profesores_ColTarifa", "Tarifa"), 120));
        dgResumen.Columns.Add(Col(nameof(ResumenProfesor.Importe), T("Profesores_ColImporte", "Importe"), 100, "N2", true));
        dgResumen.Columns.Add(Col(nameof(ResumenProfesor.Liquidado), T("Profesores_ColLiquidado", "Ya liquidado"), 190));
        dgResumen.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex < 0 || dgResumen.Rows[e.RowIndex].DataBoundItem is not ResumenProfesor r) return;
            // Orange marks the row that gathers sessions without a teacher (no ProfesorId), grey
            // marks teachers already settled for the period, and every other row keeps the normal
            // colour.
            dgResumen.Rows[e.RowIndex].DefaultCellStyle.ForeColor = !r.ProfesorId.HasValue ? Color.DarkOrange
                : r.Liquidado != null ? Color.Gray : SystemColors.ControlText;
        };
        // Double-clicking a teacher narrows the filter to that teacher and recalculates, so the
        // detail grid shows only that teacher's sessions; the unassigned row has no id and does
        // nothing.
        dgResumen.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || dgResumen.Rows[e.RowIndex].DataBoundItem is not ResumenProfesor r) return;
            if (r.ProfesorId is int id)
            {
                SeleccionarProfesorFiltro(id);
                Calcular();
            }
        };

        dgDetalle = Rejilla(soloLectura: true);
        dgDetalle.Columns.Add(Col(nameof(SesionImpartida.Fecha), T("Profesores_ColFecha", "Fecha"), 95, "ddd dd/MM/yy"));
        dgDetalle.Columns.Add(Col(nameof(SesionImpartida.Franja), T("Profesores_ColHora", "Hora"), 95));
        dgDetalle.Columns.Add(Col(nameof(SesionImpartida.Actividad), T("Profesores_ColActividad", "Actividad"), 200, rellenar: true));
        dgDetalle.Columns.Add(Col(nameof(SesionImpartida.Aula), T("Profesores_ColAula", "Aula / sala"), 120));
        dgDetalle.Columns.Add(Col(nameof(SesionImpartida.Profesor), T("Profesores_Profesor", "Profesor"), 170));
        dgDetalle.Columns.Add(Col(nameof(SesionImpartida.Horas), T("Profesores_ColHoras", "Horas"), 60, "0.##", true));
        dgDetalle.Columns.Add(Col(nameof(SesionImpartida.Asistentes), T("Profesores_ColAsistentes", "Asistentes"), 80, null, true));
        dgDetalle.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || dgDetalle.Columns[e.ColumnIndex].Name != nameof(SesionImpartida.Profesor)) return;
            if (dgDetalle.Rows[e.RowIndex].DataBoundItem is not SesionImpartida s) return;
            // Sessions with no teacher show a placeholder, and one-off substitutions get the ⇄
            // mark that the legend in lblLiquidacion explains.
            e.Value = s.Profesor == null
                ? T("Profesores_SinAsignar", "(sin asignar)")
                : s.Profesor + (s.Sustitucion ? " ⇄" : "");
            e.FormattingApplied = true;
        };

        // 200 is only the starting value; the Shown handler resizes the splitter once the real
        // height is known.
        var division = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 200
        };
        division.Panel1.Controls.Add(dgResumen);
        division.Panel2.Controls.Add(dgDetalle);
        lblLiquidacion = new Label { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(6, 4, 0, 0), ForeColor = Color.DimGray };
        // Controls added later are docked first: the bar and the filter panel take the top, the
        // label takes the bottom, and the split container fills what is left.
        tabLiquidacion.Controls.Add(division);
        tabLiquidacion.Controls.Add(lblLiquidacion);
        tabLiquidacion.Controls.Add(filtro);
        tabLiquidacion.Controls.Add(barraL);
        Shown += (_, _) =>
        {
            // One third of the real height, with a floor of 120: a 600-pixel container gives 200
            // and a 300-pixel one gives 120. If the assignment throws InvalidOperationException,
            // the previous distance stays.
            try { division.SplitterDistance = Math.Max(120, division.Height / 3); }
            catch (InvalidOperationException) { }
        };

        CargarProfesores();
        CargarAulas();
        // Starts the settlement tab empty with _calculado null, so the first export or
        // registration triggers a calculation.
        LimpiarLiquidacion(T("Profesores_PulseCalcular", "Elija el periodo y pulse «Calcular». Cuentan las sesiones de la agenda (franjas de Horarios), menos las anuladas."));
    }

    // ---------- Acceso directo ----------

    /// <summary>Muestra una pestaña concreta.</summary>
    public void MostrarPestana(Pestana p) => tabs.SelectedTab = p switch
    {
        Pestana.Aulas => tabAulas,
        Pestana.Liquidacion => tabLiquidacion,
        _ => tabProfesores
    };

    /// <summary>
    /// Also reachable from outside the class. Blank input returns the default without parsing, and
    /// any exception from ColorTranslator.FromHtml, such as text that is not a colour, also falls
    /// back to the default.
    /// </summary>
    internal static Color ColorDe(string? html, Color porDefecto)
    {
        if (string.IsNullOrWhiteSpace(html)) return porDefecto;
        try { return ColorTranslator.FromHtml(html); }
        catch (Exception) { return porDefecto; }
    }

    // ===================== Profesores =====================

    Profesor? ProfesorSeleccionado => dgProfesores.CurrentRow?.DataBoundItem as Profesor;

    /// <summary>
    /// Remembers the requested id, or failing that the current row's id, rebinds the grid and
    /// reselects that teacher if still listed. A teacher hidden by the inactive filter simply ends
    /// up unselected.
    /// </summary>
    void CargarProfesores(int? seleccionar = null)
    {
        try
        {
            int? id = seleccionar ?? ProfesorSeleccionado?.Id;
            // With "Ver de baja" unchecked only active teachers are requested.
            var lista = _svc.Listar(soloActivos: !chkProfesoresBaja.Checked);
            dgProfesores.DataSource = lista;
            var fila = dgProfesores.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(r => r.DataBoundItem is Profesor p && p.Id == id);
            // Cell 1 is the name column, because cell 0 is the colour swatch.
            if (fila != null) { dgProfesores.ClearSelection(); fila.Selected = true; dgProfesores.CurrentCell = fila.Cells[1]; }
            // The filter combo is rebuilt on every reload, so new, renamed or reactivated teachers
            // show up there too.
            CargarComboProfesores();
        }
        catch (Exception ex) { Error(this, ex); }
    }

    void CargarComboProfesores()
    {
        // The current filter choice is saved before Items.Clear wipes it.
        int? anterior = (cmbProfesor.SelectedItem as Item<int?>)?.Valor;
        cmbProfesor.Items.Clear();
        cmbProfesor.Items.Add(new Item<int?>(T("Profesores_Todos", "(todos)"), null));
        // Always includes inactive teachers so past periods can still be filtered by them. Sorting
        // on !Activo puts false, the active teachers, first; within each group the order is by
        // name.
        foreach (var p in _svc.Listar(false).OrderBy(p => !p.Activo).ThenBy(p => p.NombreCompleto))
            cmbProfesor.Items.Add(new Item<int?>(p.NombreCompleto + (p.Activo ? "" : " (baja)"), p.Id));
        cmbProfesor.SelectedIndex = 0;
        if (anterior != null) SeleccionarProfesorFiltro(anterior.Value);
    }

    void SeleccionarProfesorFiltro(int id)
    {
        // Looks up by id; when no item matches, the current selection is left unchanged.
        var item = cmbProfesor.Items.OfType<Item<int?>>().FirstOrDefault(i => i.Valor == id);
        if (item != null) cmbProfesor.SelectedItem = item;
    }

    void EditarProfesor(Profesor? p)
    {
        try
        {
            // An existing teacher is reloaded from the service before editing. A null result stops
            // here without opening the dialog, and a new teacher starts with today as its start
            // date.
            var prof = p != null ? _svc.Obtener(p.Id) : new Profesor { FechaAlta = DateTime.Today };
            if (prof == null) return;
            using var dlg = new Views.frmFichaProfesor(_svc, prof);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // prof.Id is read after the dialog returns OK, so the saved record is the one
                // reselected.
                CargarProfesores(prof.Id);
                Avisos.Exito(this, string.Format(T("Profesores_Guardado", "Profesor «{0}» guardado."), prof.NombreCompleto));
                // After a successful save, the teacher's id is passed on to TrasCambioProfesor.
                Views.MoodleUi.TrasCambioProfesor(this, prof.Id);
            }
        }
        catch (Exception ex) { Error(this, ex); }
    }

    void AlternarProfesor()
    {
        var p = ProfesorSeleccionado;
        if (p == null) { MessageBox.Show(this, T("Profesores_ElijaProfesor", "Seleccione un profesor de la lista."), Text); return; }
        try
        {
            // Confirmation is asked only when deactivating; reactivating happens straight away.
            if (p.Activo && !Confirmar(this, string.Format(T("Profesores_ConfirmarBaja", "¿Dar de baja a {0}? Se conserva su histórico de sesiones y liquidaciones."), p.NombreCompleto))) return;
            if (p.Activo)
            {
                // When deactivating, CambiarActivo returns how many schedule slots still name this
                // teacher; any count above zero becomes a warning instead of a success message.
                int franjas = _svc.CambiarActivo(p.Id, false);
                if (franjas > 0)
                    Avisos.Aviso(this, string.Format(T("Profesores_BajaConFranjas", "{0} sigue asignado a {1} franja(s) de Horarios: cámbielas para que no queden a su nombre."), p.NombreCompleto, franjas));
                else
                    Avisos.Exito(this, string.Format(T("Profesores_DadoDeBaja", "{0} dado de baja."), p.NombreCompleto));
            }
            else
            {
                // On reactivation the returned count is not used.
                _svc.CambiarActivo(p.Id, true);
                Avisos.Exito(this, string.Format(T("Profesores_Reactivado", "{0} reactivado."), p.NombreCompleto));
            }
            CargarProfesores(p.Id);
            Views.MoodleUi.TrasCambioProfesor(this, p.Id);
        }
        catch (Exception ex) { Error(this, ex); }
    }

    /// <summary>
    /// A null teacher keeps whatever filter is set; the calculation then uses the current dates.
    /// </summary>
    void VerHorasDe(Profesor? p)
    {
        if (p != null) SeleccionarProfesorFiltro(p.Id);
        tabs.SelectedTab = tabLiquidacion;
        Calcular();
    }

    // ===================== Aulas =====================

    Aula? AulaSeleccionada => dgAulas.CurrentRow?.DataBoundItem as Aula;

    void CargarAulas(int? seleccionar = null)
    {
        try
        {
            // Same reselection scheme as CargarProfesores, except focus goes to cell 0, the room
            // name.
            int? id = seleccionar ?? AulaSeleccionada?.Id;
            dgAulas.DataSource = _svc.ListarAulas(soloActivas: !chkAulasBaja.Checked);
            var fila = dgAulas.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(r => r.DataBoundItem is Aula a && a.Id == id);
            if (fila != null) { dgAulas.ClearSelection(); fila.Selected = true; dgAulas.CurrentCell = fila.Cells[0]; }
        }
        catch (Exception ex) { Error(this, ex); }
    }

    void EditarAula(Aula? a)
    {
        // Edits work on a copy, so a cancelled or failed save leaves the bound grid object
        // unchanged. A new Aula has Id 0, which gives the dialog its "new" title.
        var copia = a != null
            ? new Aula { Id = a.Id, Nombre = a.Nombre, Aforo = a.Aforo, Activa = a.Activa, Notas = a.Notas }
            : new Aula();
        if (!DialogoAula(this, _svc, copia)) return;
        CargarAulas(copia.Id);
        Avisos.Exito(this, string.Format(T("Profesores_AulaGuardada", "Aula «{0}» guardada."), copia.Nombre));
    }

    /// <summary>Diálogo nombre + aforo + notas + activa.</summary>
    internal static bool DialogoAula(IWin32Window? owner, ProfesoresService svc, Aula a)
    {
        // Builds the form in code. Returns true only when GuardarAula succeeded, and the finally
        // block disposes the form on every path.
        var dlg = new Form
        {
            Text = a.Id == 0 ? T("Profesores_NuevaAulaTitulo", "Nueva aula") : T("Profesores_EditarAulaTitulo", "Editar aula"),
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(400, 220)
        };
        try
        {
            Etiqueta(dlg, T("Profesores_ColAula", "Aula / sala"), 12, 14);
            var txtNombre = Poner(dlg, new TextBox { Text = a.Nombre ?? "", MaxLength = 60 }, 110, 14, 270);
            Etiqueta(dlg, T("Profesores_ColAforo", "Aforo"), 12, 46);
            var chkLimite = Poner(dlg, new CheckBox { Text = T("Profesores_ConLimite", "Limitado a"), AutoSize = true, Checked = a.Aforo != null }, 110, 48, 90);
            // Starts at 10 when there is no limit; the control stays disabled until "Limitado a"
            // is checked, and Minimum 1 rules out a limit of zero.
            var nudAforo = Poner(dlg, new NumericUpDown { Minimum = 1, Maximum = 9999, Value = a.Aforo ?? 10, Enabled = a.Aforo != null }, 205, 45, 70);
            Poner(dlg, new Label { Text = T("Profesores_Personas", "personas"), AutoSize = true }, 280, 49, 80);
            chkLimite.CheckedChanged += (_, _) => nudAforo.Enabled = chkLimite.Checked;
            Etiqueta(dlg, T("Profesores_ColNotas", "Notas"), 12, 78);
            var txtNotas = Poner(dlg, new TextBox { Text = a.Notas ?? "", Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical }, 110, 78, 270);
            var chkActiva = Poner(dlg, new CheckBox { Text = T("Profesores_Activa", "Activa"), AutoSize = true, Checked = a.Activa }, 110, 146, 100);
            // Guardar sets no DialogResult of its own, so a failed save leaves the dialog open for
            // correction; Enter runs the same handler through AcceptButton.
            var btnGuardar = Poner(dlg, new Button { Text = T("Texto_Guardar", "Guardar") }, 214, 180, 80);
            var btnCancelar = Poner(dlg, new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel }, 300, 180, 80);
            dlg.AcceptButton = btnGuardar;
            dlg.CancelButton = btnCancelar;
            bool guardada = false;
            btnGuardar.Click += (_, _) =>
            {
                // The values are written into the Aula passed in before saving, so a failed save
                // still leaves that object changed; EditarAula passes a copy for this reason.
                a.Nombre = txtNombre.Text;
                // Unchecking the limit stores null, which the grid shows as "Sin límite".
                a.Aforo = chkLimite.Checked ? (int)nudAforo.Value : null;
                a.Notas = txtNotas.Text;
                a.Activa = chkActiva.Checked;
                try
                {
                    svc.GuardarAula(a);
                    guardada = true;
                    dlg.DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { Error(dlg, ex); }
            };
            dlg.ShowDialog(owner);
            // The return value is the saved flag rather than the result of ShowDialog.
            return guardada;
        }
        finally { dlg.Dispose(); }
    }

    void AlternarAula()
    {
        var a = AulaSeleccionada;
        if (a == null) { MessageBox.Show(this, T("Profesores_ElijaAula", "Seleccione un aula de la lista."), Text); return; }
        try
        {
            // Flips the bound object itself before saving; if saving throws, the catch reloads the
            // grid so it shows the stored state again.
            a.Activa = !a.Activa;
            _svc.GuardarAula(a);
            // Slots are counted only when the room was just deactivated; a reactivated room always
            // gets the success message.
            int franjas = a.Activa ? 0 : _svc.Aulas.ContarFranjas(a.Id);
            if (franjas > 0)
                Avisos.Aviso(this, string.Format(T("Profesores_AulaBajaConFranjas", "El aula «{0}» sigue asignada a {1} franja(s) de Horarios."), a.Nombre, franjas));
            else
                Avisos.Exito(this, string.Format(a.Activa ? T("Profesores_AulaReactivada", "Aula «{0}» reactivada.") : T("Profesores_AulaDadaDeBaja", "Aula «{0}» dada de baja."), a.Nombre));
            CargarAulas(a.Id);
        }
        catch (Exception ex) { Error(this, ex); CargarAulas(); }
    }

    // ===================== Liquidación =====================

    void FijarPeriodo(DateTime desde, DateTime hasta)
    {
        dtpDesde.Value = desde;
        dtpHasta.Value = hasta;
    }

    int? ProfesorFiltro => (cmbProfesor.SelectedItem as Item<int?>)?.Valor;

    /// <summary>
    /// Clearing _calculado as well as the lists forces AsegurarCalculo to recalculate before any
    /// export.
    /// </summary>
    void LimpiarLiquidacion(string texto)
    {
        _calculado = null;
        _sesiones = [];
        _resumen = [];
        dgResumen.DataSource = null;
        dgDetalle.DataSource = null;
        lblLiquidacion.Text = texto;
    }

    /// <summary>
    /// Only the date part of the pickers is used, so the time they carry does not affect the period
    /// or the cached key.
    /// </summary>
    void Calcular()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            var desde = dtpDesde.Value.Date;
            var hasta = dtpHasta.Value.Date;

            HorarioCentro? horario = null;
            // If the centre schedule cannot be loaded, the calculation still runs and the service
            // receives null.
            try { horario = HorarioCentroService.Cargar(); } catch (Exception) { }

            _calculado = null;
            _sesiones = _svc.SesionesImpartidas(desde, hasta, ProfesorFiltro, horario);
            // The summary is built from the sessions already filtered, so with a teacher selected
            // it holds only that teacher.
            _resumen = _svc.Resumen(_sesiones, desde, hasta);
            // The key is recorded only after both service calls return, using the same filter
            // value passed to SesionesImpartidas.
            _calculado = (desde, hasta, ProfesorFiltro);

            dgResumen.DataSource = _resumen;
            dgDetalle.DataSource = _sesiones;

            // Teachers without a tariff have a null Importe and add nothing to the total;
            // sinTarifa counts them separately.
            var total = _resumen.Sum(r => r.Importe ?? 0);
            var sinProf = _sesiones.Count(s => s.ProfesorId == null);
            var sinTarifa = _resumen.Count(r => r.ProfesorId != null && r.Importe == null);
            // Hours come from the summed minutes: three 90-minute sessions give 270 / 60 = 4.5 h.
            // The notes about unassigned sessions and missing tariffs are added only when their
            // counts are above zero.
            lblLiquidacion.Text = string.Format(T("Profesores_ResumenLiq", "{0} sesión(es) · {1} h · importe a liquidar {2:N2}"), _sesiones.Count, Math.Round(_sesiones.Sum(s => s.Minutos) / 60m, 2), total)
                + (sinProf > 0 ? " · " + string.Format(T("Profesores_SesionesSinProfesor", "{0} sin profesor asignado (asígnelo en Horarios)"), sinProf) : "")
                + (sinTarifa > 0 ? " · " + string.Format(T("Profesores_ProfesoresSinTarifa", "{0} profesor(es) sin tarifa"), sinTarifa) : "")
                + "\n" + T("Profesores_NotaSustitucion", "⇄ = sustitución puntual (se cambia en Citas › Profesor). Cuentan las sesiones con o sin reservas; las anuladas, no.");
        }
        catch (Exception ex) { Error(this, ex); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Recalcula si el resultado no corresponde al periodo/profesor mostrados, para que
    /// exportar o registrar nunca use datos viejos. Devuelve false si no hay nada que mostrar.
    /// </summary>
    bool AsegurarCalculo()
    {
        // Recalculates when there is no result yet, or when the dates or the teacher filter differ
        // from those the stored result was computed with.
        if (_calculado == null || _calculado.Value.desde != dtpDesde.Value.Date
            || _calculado.Value.hasta != dtpHasta.Value.Date
            || _calculado.Value.profesorId != ProfesorFiltro)
            Calcular();
        // A null _calculado here means nothing has been calculated successfully, so the caller
        // stops.
        if (_calculado == null) return false;
        // An empty result produces a message and blocks export or registration, even though the
        // calculation itself succeeded.
        if (_sesiones.Count == 0)
        {
            MessageBox.Show(this, T("Profesores_SinSesiones", "No hay sesiones en ese periodo."), Text);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Filled in only when one teacher is filtered; it is passed to the detail report along with
    /// the sessions.
    /// </summary>
    string? NombreProfesorFiltro => ProfesorFiltro == null
        ? null
        : (cmbProfesor.SelectedItem as Item<int?>)?.Texto;

    /// <summary>
    /// Creates the reports folder if needed, proposes a file name built from the report title and
    /// extension, and returns null when the user cancels.
    /// </summary>
    string? PedirRuta(string nombre, string filtro, string ext)
    {
        Directory.CreateDirectory(ImpresionInformes.CarpetaPdf);
        using var dlg = new SaveFileDialog
        {
            Filter = filtro,
            DefaultExt = ext,
            AddExtension = true,
            InitialDirectory = ImpresionInformes.CarpetaPdf,
            FileName = Path.GetFileName(ImpresionInformes.RutaPorDefecto(nombre, "." + ext))
        };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    void ExportarPdf()
    {
        if (!AsegurarCalculo()) return;
        try
        {
            // Uses the dates stored with the result; after AsegurarCalculo they match the pickers.
            var (desde, hasta, _) = _calculado!.Value;
            // The PDF holds both reports, summary first; the summary's title names the suggested
            // file.
            List<Informe> informes = [ProfesoresService.InformeResumen(_resumen, desde, hasta),
                ProfesoresService.InformeDetalle(_sesiones, desde, hasta, NombreProfesorFiltro)];
            var ruta = PedirRuta(informes[0].Titulo, "PDF (*.pdf)|*.pdf", "pdf");
            if (ruta == null) return;
            // The wait cursor is set only after the save dialog closes; finally resets it even
            // when the user cancels.
            Cursor = Cursors.WaitCursor;
            // If ConfigManager.Cargar returns null, the ?. operator passes null centre data to the
            // generator; the finished file is then opened.
            ImpresionInformes.GenerarInformes(informes, ConfigManager.Cargar()?.datosCentro, ruta);
            ImpresionFacturas.Abrir(ruta);
        }
        catch (Exception ex) { Error(this, ex); }
        finally { Cursor = Cursors.Default; }
    }

    void ExportarCsv(bool resumen)
    {
        if (!AsegurarCalculo()) return;
        try
        {
            var (desde, hasta, _) = _calculado!.Value;
            // The menu choice decides which of the two reports goes into the CSV.
            var informe = resumen
                ? ProfesoresService.InformeResumen(_resumen, desde, hasta)
                : ProfesoresService.InformeDetalle(_sesiones, desde, hasta, NombreProfesorFiltro);
            var ruta = PedirRuta(informe.Titulo, "CSV para Excel (*.csv)|*.csv", "csv");
            if (ruta == null) return;
            informe.GuardarCsv(ruta);
            Avisos.ExitoArchivo(this, T("Profesores_CsvGuardado", "Archivo guardado:") + "\n" + ruta, ruta);
        }
        catch (Exception ex) { Error(this, ex); }
    }

    /// <summary>
    /// Convierte el cálculo del periodo en gastos por profesor y marca ese periodo como
    /// liquidado (los gastos quedan protegidos de recálculos). Registra un gasto por
    /// profesor con importe &gt; 0 que aún no esté liquidado.
    /// </summary>
    void RegistrarGasto()
    {
        if (!AsegurarCalculo()) return;
        var (desde, hasta, _) = _calculado!.Value;
        // Eligible rows have a teacher, an amount above zero (the pattern excludes null) and no
        // earlier settlement, so the unassigned row and teachers without a tariff are never
        // charged.
        var apuntables = _resumen.Where(r => r.ProfesorId.HasValue
                                             && r.Importe is > 0m && r.Liquidado == null).ToList();
        if (apuntables.Count == 0)
        {
            MessageBox.Show(this, T("Profesores_NadaQueLiquidar", "No hay importes pendientes de liquidar en este periodo (profesores sin tarifa, importe cero o ya liquidados)."), Text);
            return;
        }
        // One line per teacher with amount, sessions and hours, shown in the confirmation before
        // anything is written.
        var detalle = string.Join("\n", apuntables.Select(r => $"  · {r.Profesor}: {r.Importe:N2} ({r.Sesiones} ses., {r.Horas:0.##} h)"));
        if (!Confirmar(this, string.Format(T("Profesores_ConfirmarGasto", "Se registrará un gasto por profesor (categoría «Profesores», sin IVA y pendiente de pago) del {0:dd/MM/yyyy} al {1:dd/MM/yyyy}:\n\n{2}\n\nTotal: {3:N2}. Puede ajustarlos en Ingresos › Gastos; si borra un gasto, ese periodo se puede volver a liquidar. ¿Continuar?"), desde, hasta, detalle, apuntables.Sum(r => r.Importe ?? 0))))
            return;
        try
        {
            // Recalculating straight after registration refreshes Liquidado, so the rows just
            // settled turn grey and a second click finds nothing to register.
            var resultado = _svc.RegistrarLiquidacion(apuntables, desde, hasta);
            Calcular();
            var msg = string.Format(T("Profesores_GastosRegistrados", "{0} gasto(s) registrado(s) por {1:N2}."), resultado.Gastos, resultado.Total);
            // Entries that RegistrarLiquidacion reports as skipped turn the message into a warning
            // and are listed under the totals.
            if (resultado.Omitidos.Count > 0)
                Avisos.Aviso(this, msg + "\n" + string.Join("\n", resultado.Omitidos));
            else
                Avisos.Exito(this, msg);
        }
        catch (Exception ex) { Error(this, ex); }
    }
}
