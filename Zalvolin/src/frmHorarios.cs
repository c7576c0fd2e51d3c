/*
 * Manages the weekly slots of the one activity picked in the toolbar combo. Changing that
 * selection runs Cargar. Cargar refreshes the default teacher and room combos, reloads the active
 * slots into _franjas, and rebuilds both the hour-by-day grid and the bound slot list from that
 * same list. Add, edit and double-click actions all go through Dialogo. Dialogo builds a candidate
 * slot, checks it against the centre's opening hours and the service's validation and warnings,
 * saves it, and then calls Cargar again. Delete and the defaults panel follow the same pattern:
 * they call the service or repository first and reload afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin
{
    /// <summary>Horario semanal de UNA actividad (la selecciona arriba): la rejilla muestra\nlos días (columnas) × las horas (filas) y cada franja sale como una\netiqueta con su aula y profesor. En «Franjas» se ven los mismos datos como\nlista —con la vigencia—, útil cuando una franja varía en el tiempo.\nDoble clic en una celda vacía crea una franja en ese día y a esa hora; la\nficha permite acotar la vigencia con dos fechas (verano, curso concreto…).\nUna franja con sesiones o reservas no se borra: se da de baja.</summary>
    public class frmHorarios : FormBase
    {
        /// <summary>
        /// Looks up the translated text for the key and falls back to the given default text.
        /// </summary>
        static string T(string clave, string defecto)
            => IdiomaManager.GetTexto(clave, defecto);

        /// <summary>
        /// Together with UltimaHora this sets the grid rows, hours 6 to 23 inclusive, which is 18
        /// rows. Row index r stands for hour PrimeraHora + r, and SemanaDobleClic depends on that
        /// mapping.
        /// </summary>
        private const int PrimeraHora = 6;
        private const int UltimaHora = 23;

        /// <summary>
        /// Validates, warns about, saves and deletes slots; its Repositorio is what lists them.
        /// </summary>
        private readonly HorariosService _svc = new HorariosService();
        /// <summary>
        /// Supplies the teachers and rooms for every combo, and is handed to the new-room dialog.
        /// </summary>
        private readonly ProfesoresService _profesores = new ProfesoresService();
        private readonly ComboBox cmbActividad;
        private readonly ComboBox cmbProfesorDefecto;
        private readonly ComboBox cmbAulaDefecto;
        private readonly Label lblAviso;
        private readonly DataGridView dgSemana;
        private readonly DataGridView dgFranjas;
        /// <summary>
        /// The active slots of the current activity, replaced on every Cargar. The grid's
        /// double-click looks slots up here, so it must be the same list the grid was built from.
        /// </summary>
        private List<Horario> _franjas = new List<Horario>();

        public frmHorarios()
        {
            Text = "Horarios";
            ClientSize = new Size(960, 640);

            var bar = UiKit.BarraHerramientas();
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Plus, "Añadir", (s, e) => Añadir(), 95);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.PenToSquare, "Editar", (s, e) => Editar(FranjaSeleccionada()), 95);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.TrashCan, "Quitar", (s, e) => Quitar(), 95);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.ChalkboardUser, T("Horarios_Profesores", "Profesores"), (s, e) => AbrirProfesores(), 115);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Xmark, "Cerrar", (s, e) => Close(), 90);
            var lblAct = new Label { Text = "Actividad:", ForeColor = Color.White, AutoSize = true, Location = new Point(540, 17) };
            cmbActividad = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(610, 14), Width = 260 };
            // This also fires when the constructor sets SelectedIndex to 0, which is where the
            // first load happens.
            cmbActividad.SelectedIndexChanged += (s, e) => Cargar();
            bar.Controls.Add(lblAct);
            bar.Controls.Add(cmbActividad);

            // Shared message line: it shows the missing-activities notice or the not-reservable
            // notice, and Cargar resets it.
            lblAviso = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = Color.DarkOrange,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };

            // Por defecto de la actividad: los usa toda franja a la que no se le haya
            // puesto profesor/aula propios. Se elige desde aquí y se guarda con el
            // botón «Aplicar».
            var panelDefecto = UiKit.PanelFiltros(DockStyle.Top);
            UiKit.Fila(panelDefecto, new Label { Text = T("Horarios_ProfesorDefecto", "Profesor por defecto") });
            cmbProfesorDefecto = UiKit.Fila(panelDefecto, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 220);
            UiKit.Fila(panelDefecto, new Label { Text = T("Horarios_AulaDefecto", "Aula por defecto") });
            cmbAulaDefecto = UiKit.Fila(panelDefecto, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 180);
            var btnAplicarDefecto = UiKit.Fila(panelDefecto, new Button { Text = T("Horarios_AplicarDefecto", "Aplicar") }, 80);
            UiKit.Fila(panelDefecto, new Label
            {
                Text = T("Horarios_DefectoAyuda", "(para las franjas sin profesor o aula propios)"),
                ForeColor = Color.DimGray
            });
            btnAplicarDefecto.Click += (s, e) => AplicarDefecto();

            // Column 0 holds the hour label, and columns 1 to 7 are days 0 to 6, so a cell's
            // column index minus one gives the day index.
            dgSemana = UiKit.Rejilla(true);
            dgSemana.RowTemplate.Height = 36;
            dgSemana.ColumnHeadersHeight = 28;
            dgSemana.SelectionMode = DataGridViewSelectionMode.CellSelect;
            dgSemana.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "hora", HeaderText = "Hora", Width = 60,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            for (int d = 0; d < 7; d++)
            {
                dgSemana.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "d" + d, HeaderText = Semana.Nombre(d),
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            // Wrapping lets several slots that start in the same hour, joined with newlines, all
            // show in one cell.
            dgSemana.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            dgSemana.CellDoubleClick += SemanaDobleClic;

            dgFranjas = UiKit.Rejilla(true);
            dgFranjas.Dock = DockStyle.Bottom;
            dgFranjas.Height = 190;
            dgFranjas.Columns.Add(UiKit.Col("Dia", "Día", 100));
            dgFranjas.Columns.Add(UiKit.Col("Franja", "Franja", 110));
            dgFranjas.Columns.Add(UiKit.Col("Aula", "Aula", 170));
            dgFranjas.Columns.Add(UiKit.Col("Profesor", T("Horarios_ColProfesor", "Profesor"), 200));
            dgFranjas.Columns.Add(UiKit.Col("Capacidad", "Plazas", 150));
            dgFranjas.Columns.Add(UiKit.Col("Vigencia", "Vigencia", 230, rellenar: true));
            // Row index -1 is the header, so double-clicking a header does not open the editor.
            dgFranjas.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(FranjaSeleccionada()); };

            // Docked controls are laid out from the last added to the first. The toolbar therefore
            // ends up on top, above the defaults panel and the warning label, the slot list sits
            // at the bottom, and the week grid, added first, is laid out last.
            Controls.Add(dgSemana);
            Controls.Add(dgFranjas);
            Controls.Add(lblAviso);
            Controls.Add(panelDefecto);
            Controls.Add(bar);

            // Only active activities, sorted by name, each wrapped so the combo shows the name and
            // keeps the object.
            foreach (var a in ActividadesRepository.GetAll(soloActivas: true).OrderBy(a => a.Nombre))
                cmbActividad.Items.Add(new UiKit.Item<Actividad>(a.Nombre, a));
            // Setting the index raises SelectedIndexChanged and so runs Cargar. With no activities
            // Cargar never runs and both grids stay empty.
            if (cmbActividad.Items.Count > 0) cmbActividad.SelectedIndex = 0;
            else lblAviso.Text = "No hay actividades: créelas primero en el módulo de Actividades.";
        }

        /// <summary>Selecciona la actividad dada, para editar sus horarios sin tener que
        /// buscarla en la lista.</summary>
        public void SeleccionarActividad(int actividadId)
        {
            // Matches by Id. If the activity is not in the list, for instance because it is
            // inactive, the selection stays as it was and nothing is reported.
            var item = cmbActividad.Items.OfType<UiKit.Item<Actividad>>()
                .FirstOrDefault(i => i.Valor.Id == actividadId);
            if (item != null) cmbActividad.SelectedItem = item;
        }

        /// <summary>
        /// Null whenever nothing is selected, which is why every action checks it first.
        /// </summary>
        private Actividad Actividad => (cmbActividad.SelectedItem as UiKit.Item<Actividad>)?.Valor;

        private void Cargar()
        {
            var act = Actividad;
            if (act == null) return;
            // Written on every load, so a reservable activity clears any earlier notice.
            lblAviso.Text = act.Reservable
                ? ""
                : "Esta actividad no está marcada como reservable: sus franjas se muestran pero no admiten reservas.";
            CargarDefecto(act);

            // Only active slots, so a slot that was deactivated instead of deleted disappears from
            // both views.
            _franjas = _svc.Repositorio.Listar(act.Id, soloActivos: true);

            // ── Rejilla semanal: fila por hora entera, columna por día ──────────
            dgSemana.Rows.Clear();
            // Each hour gets one row: the label and then, for each day, every slot whose clamped
            // start hour equals h. For example, a day-0 slot starting at 09:30 goes in the 09:00
            // row, column 1, and one starting at 05:00 is clamped into the 06:00 row.
            for (int h = PrimeraHora; h <= UltimaHora; h++)
            {
                var celdas = new object[8];
                celdas[0] = $"{h:00}:00";
                for (int d = 0; d < 7; d++)
                {
                    celdas[d + 1] = string.Join("\n", _franjas
                        .Where(f => f.DiaSemana == d && HoraDe(f) == h)
                        .Select(f => f.Franja
                            + (string.IsNullOrEmpty(f.Aula) ? "" : " · " + f.Aula)
                            + (string.IsNullOrEmpty(f.Profesor) ? "" : " · " + f.Profesor)));
                }
                dgSemana.Rows.Add(celdas);
            }
            // A second pass paints only the non-empty day cells in the activity colour. Clearing
            // the rows earlier has already dropped the previous activity's styles.
            var color = ColorActividad(act);
            foreach (DataGridViewRow fila in dgSemana.Rows)
                for (int d = 0; d < 7; d++)
                {
                    var celda = fila.Cells[d + 1];
                    if (!string.IsNullOrEmpty(celda.Value as string))
                    {
                        celda.Style.BackColor = color;
                        celda.Style.ForeColor = Color.White;
                    }
                }
            // Stops the grid from showing its first cell as selected after the rebuild.
            dgSemana.ClearSelection();

            // ── Lista de franjas (misma información que las etiquetas) ──────────
            var filas = _franjas.Select(f => new FilaFranja
            {
                Horario = f,
                Dia = Semana.Nombre(f.DiaSemana),
                Franja = f.Franja,
                Aula = f.Aula + (f.AulaId == null && !string.IsNullOrEmpty(f.Aula)
                    ? " " + T("Horarios_DeLaActividad", "(de la actividad)") : ""),
                Profesor = f.Profesor + (f.ProfesorId == null && !string.IsNullOrEmpty(f.Profesor)
                    ? " " + T("Horarios_DeLaActividad", "(de la actividad)") : ""),
                Capacidad = f.Capacidad == null ? $"{Math.Max(1, act.ReservasPorHora)} (de la actividad)" : f.Capacidad + " plazas",
                Vigencia = Vigencia(f)
            }).ToList();
            // Rebinding replaces every row, so any earlier selection in the list is lost.
            dgFranjas.DataSource = filas;
        }

        /// <summary>Hora en que empieza la franja, acotada a las horas de la rejilla.</summary>
        private static int HoraDe(Horario f)
            => int.TryParse(f.HoraInicio.Substring(0, 2), out int h)
                ? Math.Min(UltimaHora, Math.Max(PrimeraHora, h))
                : PrimeraHora;

        /// <summary>
        /// Neither date gives "Siempre", both give a range, and only one gives "Desde" or "Hasta".
        /// Dates use the current culture's short format.
        /// </summary>
        private static string Vigencia(Horario f)
        {
            if (f.FechaInicio == null && f.FechaFin == null) return "Siempre";
            if (f.FechaInicio != null && f.FechaFin != null)
                return $"{f.FechaInicio:d} a {f.FechaFin:d}";
            return f.FechaInicio != null ? $"Desde {f.FechaInicio:d}" : $"Hasta {f.FechaFin:d}";
        }

        /// <summary>
        /// Reads the activity colour in HTML notation, using the fixed blue when none is set. A
        /// value that cannot be parsed falls back to SteelBlue instead of throwing.
        /// </summary>
        private static Color ColorActividad(Actividad a)
        {
            try { return ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(a.Color) ? "#3498db" : a.Color); }
            catch { return Color.SteelBlue; }
        }

        /// <summary>
        /// Null when the list has no current row; the callers answer that with a message.
        /// </summary>
        private Horario FranjaSeleccionada()
            => (dgFranjas.CurrentRow?.DataBoundItem as FilaFranja)?.Horario;

        /// <summary>Doble clic en una celda de la semana: la edita si ya tiene franja; si
        /// está vacía, ofrece crear una en ese día y a esa hora.</summary>
        private void SemanaDobleClic(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores the header row, the hour column, and clicks made when no activity is
            // selected.
            if (e.RowIndex < 0 || e.ColumnIndex < 1 || Actividad == null) return;
            int dia = e.ColumnIndex - 1;
            // For example, row 3 and column 2 give day 1 at hour 9.
            int hora = PrimeraHora + e.RowIndex;
            // When several slots share the hour, only the first one found is edited.
            var existente = _franjas.FirstOrDefault(f => f.DiaSemana == dia && HoraDe(f) == hora);
            if (existente != null) Editar(existente);
            else Añadir(dia, hora);
        }

        /// <summary>
        /// The toolbar calls this with day 0 at 10:00. The end is one hour later but clamped, so a
        /// start at 23 gives 23:00 to 23:00.
        /// </summary>
        private void Añadir(int dia = 0, int hora = 10)
        {
            if (Actividad == null) return;
            // Id stays 0, which is how the dialog knows this is a new slot.
            Dialogo(new Horario
            {
                ActividadId = Actividad.Id,
                DiaSemana = dia,
                HoraInicio = $"{hora:00}:00",
                HoraFin = $"{Math.Min(UltimaHora, hora + 1):00}:00"
            });
        }

        private void Editar(Horario h)
        {
            if (h == null) { MessageBox.Show(this, "Seleccione una franja de la lista.", "Horarios"); return; }
            Dialogo(h);
        }

        private void Quitar()
        {
            var h = FranjaSeleccionada();
            if (h == null) { MessageBox.Show(this, "Seleccione una franja de la lista.", "Horarios"); return; }
            // Asks for confirmation, naming the day in lower case together with the slot's text.
            if (!UiKit.Confirmar(this, $"¿Quitar la franja del {Semana.Nombre(h.DiaSemana).ToLowerInvariant()} {h.Franja}?"))
                return;
            try
            {
                // False means the slot was kept and deactivated instead of deleted, as the message
                // below explains.
                bool borradoFisico = _svc.Eliminar(h.Id);
                // Reloads first so the list no longer shows the slot before any message appears.
                Cargar();
                // The same follow-up call every saving path makes after a change to slots or
                // defaults.
                MoodleUi.TrasCambioProfesores(this);
                if (!borradoFisico)
                    MessageBox.Show(this,
                        "La franja ya tenía sesiones y reservas: se ha dado de baja para conservar el histórico.",
                        "Horarios");
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>Ficha de una franja. El aula y el profesor vacíos heredan los de la
        /// actividad. La vigencia acota la franja a un periodo con fechas opcionales.</summary>
        private bool Dialogo(Horario h)
        {
            // Built entirely in code and shown modally; the using block disposes it once
            // ShowDialog returns. It takes this form's font.
            using var f = new Form
            {
                Text = h.Id == 0 ? "Nueva franja" : "Editar franja",
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(420, 322), Font = Font
            };
            UiKit.Etiqueta(f, "Día", 12, 14);
            var cmbDia = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 130, 14, 140);
            for (int d = 0; d < 7; d++) cmbDia.Items.Add(Semana.Nombre(d));
            // DiaSemana serves directly as the combo index, so it must be between 0 and 6.
            cmbDia.SelectedIndex = h.DiaSemana;
            UiKit.Etiqueta(f, "Hora de inicio", 12, 46);
            // HoraPicker parses the stored text and uses 10:00 when it cannot.
            var dtpIni = UiKit.Poner(f, HoraPicker(h.HoraInicio), 130, 46, 70);
            UiKit.Etiqueta(f, "Hora de fin", 215, 46);
            var dtpFin = UiKit.Poner(f, HoraPicker(h.HoraFin), 300, 46, 70);
            // Read once, so the room and teacher combos describe the activity that was selected
            // when the dialog opened.
            var act = Actividad;
            UiKit.Etiqueta(f, "Aula / sala", 12, 78);
            var cmbAula = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 130, 78, 200);
            var btnNuevaAula = UiKit.Poner(f, new Button { Text = T("Horarios_NuevaAula", "Nueva…") }, 336, 77, 70);
            // Preselects the slot's own room, or the first "inherit" entry when it has none.
            CargarComboAulas(cmbAula, act, h.AulaId);
            // Once the new-room dialog saves, the combo is rebuilt and the new room is selected by
            // the Id it was given.
            btnNuevaAula.Click += (s, e) =>
            {
                var nueva = new Aula();
                if (frmProfesores.DialogoAula(f, _profesores, nueva))
                    CargarComboAulas(cmbAula, act, nueva.Id);
            };
            UiKit.Etiqueta(f, T("Horarios_ColProfesor", "Profesor"), 12, 110);
            var cmbProf = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 130, 110, 276);
            // porDefecto false makes the first entry name the activity's teacher, the one this
            // slot would inherit.
            CargarComboProfesores(cmbProf, act, h.ProfesorId, false);
            UiKit.Etiqueta(f, "Plazas", 12, 142);
            var chkPropia = UiKit.Poner(f, new CheckBox
            {
                Text = "Propias:", AutoSize = true,
                Checked = h.Capacidad != null
            }, 130, 144, 75);
            // Starts at the slot's own capacity or the activity's reservations per hour, never
            // below 1, and stays disabled until "Propias" is ticked.
            var nudCap = UiKit.Poner(f, new NumericUpDown
            {
                Minimum = 1, Maximum = 999, Value = h.Capacidad ?? Math.Max(1, act?.ReservasPorHora ?? 1),
                Enabled = h.Capacidad != null
            }, 210, 141, 60);
            UiKit.Poner(f, new Label { Text = "si no, «Reservas/hora» de la actividad", AutoSize = true,
                ForeColor = Color.DimGray }, 130, 170, 270);
            // An unticked box disables the value, and saving then stores a null capacity, which
            // means it is inherited.
            chkPropia.CheckedChanged += (s, e) => nudCap.Enabled = chkPropia.Checked;
            var chkDesde = UiKit.Poner(f, new CheckBox { Text = "Vigente desde", AutoSize = true,
                Checked = h.FechaInicio != null }, 12, 204, 110);
            // Unset dates start at today and at six months from today, and stay disabled until
            // their box is ticked.
            var dtpDesde = UiKit.Poner(f, new DateTimePicker { Format = DateTimePickerFormat.Short,
                Value = h.FechaInicio ?? DateTime.Today, Enabled = h.FechaInicio != null }, 130, 202, 120);
            var chkHasta = UiKit.Poner(f, new CheckBox { Text = "hasta", AutoSize = true,
                Checked = h.FechaFin != null }, 262, 204, 55);
            var dtpHasta = UiKit.Poner(f, new DateTimePicker { Format = DateTimePickerFormat.Short,
                Value = h.FechaFin ?? DateTime.Today.AddMonths(6), Enabled = h.FechaFin != null }, 320, 202, 90);
            chkDesde.CheckedChanged += (s, e) => dtpDesde.Enabled = chkDesde.Checked;
            chkHasta.CheckedChanged += (s, e) => dtpHasta.Enabled = chkHasta.Checked;
            var guardar = UiKit.Poner(f, new Button { Text = "Guardar" }, 232, 276, 85);
            var cancelar = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 323, 276, 85);
            // Enter saves and Escape cancels.
            f.AcceptButton = guardar; f.CancelButton = cancelar;
            // Captured by the click handler and set only after a successful save. Refusing a
            // warning or hitting an error leaves it false and the dialog open.
            bool guardado = false;
            guardar.Click += (s, e) =>
            {
                // A fresh object built from the controls; h is never modified, so _franjas changes
                // only through the reload after a save. Times are stored as "HH:mm", dates lose
                // their time part, and Activo is always true.
                var cand = new Horario
                {
                    Id = h.Id, ActividadId = h.ActividadId, DiaSemana = cmbDia.SelectedIndex, Activo = true,
                    HoraInicio = dtpIni.Value.ToString("HH:mm"), HoraFin = dtpFin.Value.ToString("HH:mm"),
                    AulaId = (cmbAula.SelectedItem as UiKit.Item<int?>)?.Valor,
                    ProfesorId = (cmbProf.SelectedItem as UiKit.Item<int?>)?.Valor,
                    Capacidad = chkPropia.Checked ? (int?)nudCap.Value : null,
                    FechaInicio = chkDesde.Checked ? (DateTime?)dtpDesde.Value.Date : null,
                    FechaFin = chkHasta.Checked ? (DateTime?)dtpHasta.Value.Date : null,
                };
                // Aviso (no error): una franja fuera del horario establecido por el
                // centro no aparecerá al dar citas desde la ficha del cliente.
                if (!CabeEnHorarioCentro(f, cand)) return;
                // Order matters. The centre-hours check comes first, then Validar throws for
                // invalid data, then any warnings need confirmation, and only after that does
                // Guardar run.
                try
                {
                    _svc.Validar(cand);
                    var avisos = _svc.Avisos(cand);
                    if (avisos.Count > 0 && !UiKit.Confirmar(f,
                        T("Horarios_AvisosTitulo", "Atención:") + "\n\n· " + string.Join("\n· ", avisos)
                        + "\n\n" + T("Horarios_GuardarIgualmente", "¿Guardar la franja igualmente?")))
                        return;
                    _svc.Guardar(cand);
                    guardado = true;
                    // Setting DialogResult is what closes the modal form after a save.
                    f.DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { UiKit.Error(f, ex); }
            };
            // Blocks until the dialog closes and reloads the screen only when something was saved.
            f.ShowDialog(this);
            if (guardado) { Cargar(); MoodleUi.TrasCambioProfesores(this); }
            return guardado;
        }

        /// <summary>Llena el combo de aula: las activas + la que ya tuviera (aunque
        /// esté de baja), y un primer elemento «sin aula» o con la de la actividad.</summary>
        private void CargarComboAulas(ComboBox cmb, Actividad act, int? elegida)
        {
            // Rebuilt from scratch on every call, so it can be run again after a room is created.
            cmb.Items.Clear();
            var aulas = _profesores.ListarAulas(false);
            // The first entry holds null, meaning inherit. It names the activity's room when there
            // is one, otherwise it reads "(sin aula)". The defaults panel passes no activity, so
            // there it always reads "(sin aula)".
            var deActividad = act?.AulaId != null
                ? aulas.FirstOrDefault(a => a.Id == act.AulaId)
                : null;
            cmb.Items.Add(new UiKit.Item<int?>(deActividad != null
                ? string.Format(T("Horarios_AulaDeActividad", "(la de la actividad: {0})"), deActividad.Nombre)
                : T("Horarios_SinAula", "(sin aula)"), null));
            // Inactive rooms are kept only when they are the current choice, so an existing
            // selection still shows and is tagged "(baja)".
            foreach (var a in aulas.Where(a => a.Activa || a.Id == elegida))
                cmb.Items.Add(new UiKit.Item<int?>(
                    a.Nombre + (a.Aforo != null ? $" ({a.Aforo})" : "") + (a.Activa ? "" : " (baja)"), a.Id));
            // Falls back to the first entry when nothing is chosen or the chosen room is not
            // listed.
            cmb.SelectedItem = cmb.Items.OfType<UiKit.Item<int?>>().FirstOrDefault(i => i.Valor == elegida)
                ?? cmb.Items[0];
        }

        /// <summary>Llena el combo de profesor: los activos + el que ya tuviera (aunque
        /// esté de baja), primero los que imparten la actividad (★), y un primer
        /// elemento «sin profesor» o con el de la actividad.</summary>
        private void CargarComboProfesores(ComboBox cmb, Actividad act, int? elegido, bool porDefecto)
        {
            cmb.Items.Clear();
            var profesores = _profesores.Listar(false);
            // For the defaults panel the first entry simply means no teacher, because the default
            // cannot inherit from itself.
            var deActividad = !porDefecto && act?.ProfesorId != null
                ? profesores.FirstOrDefault(p => p.Id == act.ProfesorId)
                : null;
            cmb.Items.Add(new UiKit.Item<int?>(deActividad != null
                ? string.Format(T("Horarios_ProfesorDeActividad", "(el de la actividad: {0})"), deActividad.NombreCompleto)
                : T("Horarios_SinProfesor", "(sin profesor)"), null));
            int actId = act?.Id ?? 0;
            // Teachers linked to the activity come first and are marked with a star, then the rest
            // in alphabetical order, ignoring case in the current culture. Inactive teachers
            // appear only when they are the current choice.
            foreach (var p in profesores
                .Where(p => p.Activo || p.Id == elegido)
                .OrderBy(p => p.ActividadIds.Contains(actId) ? 0 : 1)
                .ThenBy(p => p.NombreCompleto, StringComparer.CurrentCultureIgnoreCase))
                cmb.Items.Add(new UiKit.Item<int?>(
                    p.NombreCompleto + (p.ActividadIds.Contains(actId) ? " ★" : "") + (p.Activo ? "" : " (baja)"), p.Id));
            // As with rooms, falls back to the first entry when the chosen teacher is missing.
            cmb.SelectedItem = cmb.Items.OfType<UiKit.Item<int?>>().FirstOrDefault(i => i.Valor == elegido)
                ?? cmb.Items[0];
        }

        /// <summary>Aula y profesor <i>por defecto</i> de la actividad: los que heredan
        /// las franjas a las que no se les ha puesto nada propio.</summary>
        private void CargarDefecto(Actividad act)
        {
            // Errors are shown instead of thrown, so Cargar still goes on to load the slots.
            try
            {
                // Passes no activity for rooms, so the default room combo's first entry is a plain
                // "no room".
                CargarComboProfesores(cmbProfesorDefecto, act, act.ProfesorId, porDefecto: true);
                CargarComboAulas(cmbAulaDefecto, null, act.AulaId);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>Guarda el profesor y el aula por defecto de la actividad; los heredan
        /// las franjas que no lleven lo suyo.</summary>
        private void AplicarDefecto()
        {
            var act = Actividad;
            if (act == null) return;
            try
            {
                // Runs before any field is touched; if it throws, the catch shows the error and
                // nothing changes.
                LicenciaService.ExigirEscritura("modificar actividades");
                // Updates the in-memory activity too, so the reload and later dialogs show the new
                // inherited values straight away.
                act.ProfesorId = (cmbProfesorDefecto.SelectedItem as UiKit.Item<int?>)?.Valor;
                act.AulaId = (cmbAulaDefecto.SelectedItem as UiKit.Item<int?>)?.Valor;
                ActividadesRepository.AsignarProfesorYAula(act.Id, act.ProfesorId, act.AulaId);
                Cargar();
                MoodleUi.TrasCambioProfesores(this);
                Avisos.Exito(this,
                    string.Format(T("Horarios_DefectoGuardado", "Profesor y aula por defecto de «{0}» guardados."), act.Nombre));
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>Abre Profesores y aulas para crear un profesor o aula que aún no exista.</summary>
        private void AbrirProfesores()
        {
            // Does nothing unless the licence check for activities passes.
            if (!LicenciaUi.Exigir(this, "actividades")) return;
            var ventana = AbrirVentana<frmProfesores>();
            // Unsubscribing first prevents a second handler when the same window instance comes
            // back again.
            ventana.FormClosed -= AlCerrarProfesores;
            ventana.FormClosed += AlCerrarProfesores;
        }

        /// <summary>Al cerrar Profesores y aulas, recarga los combos y las franjas con lo
        /// que se haya dado de alta o de baja.</summary>
        private void AlCerrarProfesores(object sender, FormClosedEventArgs e)
        {
            // The teachers window can close after this form is gone, so it reloads only while this
            // form is alive and an activity is selected.
            if (!IsDisposed && Actividad != null) Cargar();
        }

        /// <summary>Si el centro tiene establecido su horario, avisa —sin bloquear— de
        /// que esta franja cae fuera de él. Devuelve true si se puede guardar.
        /// Si el horario no se puede leer, permite guardar antes que bloquear: el
        /// aviso es informativo, no una regla.</summary>
        private static bool CabeEnHorarioCentro(IWin32Window owner, Horario h)
        {
            Zalvolin.Domain.HorarioCentro centro;
            // If the centre's hours cannot be loaded, saving is allowed.
            try { centro = Zalvolin.Services.HorarioCentroService.Cargar(); }
            catch (Exception) { return true; }
            // No centre schedule in force, or a slot that fits, is accepted without asking.
            if (!centro.Activo || centro.CabeFranjaSemanal(h.DiaSemana, h.HoraInicio, h.HoraFin))
                return true;
            // The user's answer decides: yes saves anyway, no keeps the dialog open.
            return UiKit.Confirmar(owner,
                $"La franja {h.HoraInicio}–{h.HoraFin} cae fuera del horario del centro " +
                $"({Semana.Nombre(h.DiaSemana).ToLowerInvariant()}: {centro.Describir(h.DiaSemana).ToLowerInvariant()}). " +
                "No se ofrecerá al dar citas desde la ficha del cliente. ¿Guardarla igualmente?");
        }

        /// <summary>Selector de hora en formato 24 h. Las teclas de cursor ajustan la
        /// hora y los minutos.</summary>
        private static DateTimePicker HoraPicker(string hhmm)
        {
            // Unparsable text falls back to 10:00. The time sits on today's date, but only its
            // "HH:mm" part is used when saving.
            var ts = TimeSpan.TryParse(hhmm, out var t) ? t : new TimeSpan(10, 0, 0);
            return new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Value = DateTime.Today.Add(ts)
            };
        }

        /// <summary>
        /// Row model bound to the slot list. Horario is a field, not a property, so binding shows
        /// no column for it, yet DataBoundItem still reaches it.
        /// </summary>
        private sealed class FilaFranja
        {
            public Horario Horario;
            public string Dia { get; set; }
            public string Franja { get; set; }
            public string Aula { get; set; }
            public string Profesor { get; set; }
            public string Capacidad { get; set; }
            public string Vigencia { get; set; }
        }
    }
}
