/*
 * Shows the given courses in a resizable grid, filters them as the search text changes, and puts
 * the chosen course in Elegido with DialogResult OK. The constructor builds the controls and runs
 * Filtrar once to bind the full list. It then makes the row whose Id matches the current link the
 * current row. Filtrar rebinds the grid to a new list on every change of the search text.
 * Double-click and the OK button both go through Aceptar, which reads the course bound to the
 * current row.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Services.Moodle;

namespace Zalvolin.Views
{
    /// <summary>Elige el curso de Moodle al que enlazar.</summary>
    public sealed class DialogoCursoMoodle : Form
    {
        /// <summary>
        /// Stays null unless Aceptar finds a course bound to the current row; callers read it after
        /// the dialog returns OK.
        /// </summary>
        public CursoMoodle? Elegido { get; private set; }

        private readonly List<CursoMoodle> _cursos;
        private readonly TextBox txtFiltro;
        private readonly DataGridView dg;

        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        public DialogoCursoMoodle(List<CursoMoodle> cursos, string actividad, int? actual)
        {
            // A null list is treated as empty, so Filtrar and the empty-list warning still work.
            _cursos = cursos ?? new List<CursoMoodle>();
            Text = string.Format(T("Moodle_DialogoCurso", "Curso de Moodle para «{0}»"), actividad);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 420);
            MinimumSize = new Size(420, 300);

            var filtros = UiKit.PanelFiltros(DockStyle.Top);
            UiKit.Fila(filtros, new Label { Text = T("Moodle_Buscar", "Buscar") }, 0);
            txtFiltro = UiKit.Fila(filtros, new TextBox(), 260);
            txtFiltro.TextChanged += (s, e) => Filtrar();

            dg = UiKit.Rejilla(true);
            dg.Columns.AddRange(
                UiKit.Col("Id", "Id", 55, oculta: true),
                UiKit.Col("Nombre", T("Moodle_ColNombreCurso", "Curso"), 280, rellenar: true),
                UiKit.Col("NombreCorto", T("Moodle_ColNombreCorto", "Nombre corto"), 110),
                UiKit.Col("Categoria", T("Moodle_ColCategoria", "Categoría"), 130));
            // Double-clicks on the header report RowIndex -1 and are ignored.
            dg.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Aceptar(); };

            var botones = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(6)
            };
            var btnCancel = new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel, AutoSize = true };
            // The OK button has no DialogResult of its own: Aceptar sets OK only when a row is
            // current, so pressing Enter with no row leaves the dialog open.
            var btnOk = new Button { Text = T("Moodle_Enlazar", "Enlazar"), AutoSize = true };
            btnOk.Click += (s, e) => Aceptar();
            botones.Controls.Add(btnCancel);
            botones.Controls.Add(btnOk);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // The fill grid is added first, so docking lays it out last and it takes the space
            // left by the top filter panel and the bottom button panel.
            Controls.Add(dg);
            Controls.Add(filtros);
            Controls.Add(botones);

            // Filtrar must run before the preselection loop, because it is what binds the rows
            // being searched.
            Filtrar();
            if (actual.HasValue)
                foreach (DataGridViewRow r in dg.Rows)
                    if (r.DataBoundItem is CursoMoodle c && c.Id == actual.Value)
                    {
                        dg.CurrentCell = r.Cells[1];
                        break;
                    }

            // The warning waits for Shown so it appears over the visible dialog rather than before
            // it opens.
            if (_cursos.Count == 0)
                Shown += (s, e) => Avisos.Aviso(this, T("Moodle_SinCursos", "El usuario del servicio no ve ningún curso en Moodle."));
        }

        private void Filtrar()
        {
            // For example, "  mat " trims to "mat" and matches "Matemáticas" in the name, short
            // name or category, ignoring case. Empty text keeps every course.
            string f = (txtFiltro.Text ?? "").Trim();
            dg.DataSource = _cursos.Where(c =>
                    f.Length == 0
                    || (c.Nombre ?? "").IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (c.NombreCorto ?? "").IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (c.Categoria ?? "").IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        }

        private void Aceptar()
        {
            // If the filter leaves no rows, CurrentRow is null, Elegido is reset to null and the
            // dialog stays open.
            Elegido = dg.CurrentRow?.DataBoundItem as CursoMoodle;
            if (Elegido == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
