/*
 * Lists the invoice series in a grid, copies the selected series into an edit panel, previews
 * sample numbers as the format is typed, and saves changes or creates new series through
 * SeriesService. Cargar rebinds the grid and picks a row. The selection change then runs
 * MostrarSeleccion, which sets _actual and decides what can be edited. Guardar and NuevaSerie both
 * end by calling Cargar with an id, so the grid shows stored values with the affected series
 * selected.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Models;
using Zalvolin.Services;

namespace Zalvolin.Views
{
    /// <summary>
    /// Series de facturación y su formato de numerado. El formato solo afecta
    /// a las facturas que se emitan a partir de ahora; los contadores
    /// (ultimo_numero) no se tocan.
    /// </summary>
    public class frmSeries : Form
    {
        private readonly SeriesService       _svc = new SeriesService();

        private readonly DataGridView dg;
        private readonly TextBox txtDescripcion, txtFormato;
        private readonly CheckBox chkActiva;
        private readonly Label lblEjemplo, lblAviso;
        private readonly Button btnGuardar;
        private readonly Button btnNueva;

        /// <summary>
        /// Series behind the grid's current row, set only by MostrarSeleccion; null when the grid
        /// is empty, and then preview and save do nothing.
        /// </summary>
        private Serie? _actual;

        public frmSeries()
        {
            Text            = "Series de facturación y numeración";
            StartPosition   = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize      = new Size(760, 470);

            dg = UiKit.Rejilla(true);
            dg.Dock     = DockStyle.None;
            dg.Location = new Point(12, 12);
            dg.Size     = new Size(736, 190);
            dg.Columns.Add(UiKit.Col("Codigo", "Código", 70));
            dg.Columns.Add(UiKit.Col("Descripcion", "Descripción", 220, null, false, false, true));
            dg.Columns.Add(UiKit.Col("Tipo", "Tipo", 100));
            dg.Columns.Add(UiKit.Col("Formato", "Formato", 190));
            dg.Columns.Add(UiKit.Col("Ejemplo", "Ejemplo", 120));
            dg.Columns.Add(UiKit.Col("Activa", "Activa", 55));
            // Also fires while Cargar rebinds and reselects, so MostrarSeleccion can run several
            // times per reload; Cargar calls it once more at the end to settle the final row.
            dg.SelectionChanged += (s, e) => MostrarSeleccion();
            Controls.Add(dg);

            var gb = new GroupBox { Text = "Serie seleccionada", Location = new Point(12, 212), Size = new Size(736, 190) };
            UiKit.Etiqueta(gb, "Descripción", 12, 26);
            txtDescripcion = UiKit.Poner(gb, new TextBox(), 100, 26, 380);
            UiKit.Etiqueta(gb, "Formato", 12, 58);
            txtFormato = UiKit.Poner(gb, new TextBox(), 100, 58, 380);
            // Runs on every keystroke and also when MostrarSeleccion loads a series' format, so
            // the preview always matches the text box.
            txtFormato.TextChanged += (s, e) => ActualizarEjemplo();

            chkActiva = UiKit.Poner(gb, new CheckBox { Text = "Activa", AutoSize = true }, 500, 60, 70);

            lblEjemplo = UiKit.Poner(gb, new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, 100, 90, 600);
            lblAviso   = UiKit.Poner(gb,
                new Label { AutoSize = false, Height = 80, ForeColor = Color.DimGray },
                12, 112, 712);
            lblAviso.Text =
                "Marcadores: {serie}, {ejercicio} y {numero} (o {numero:00000} para rellenar con ceros). Deben aparecer {ejercicio} y un único {numero}: el contador se reinicia cada año.\r\n" +
                "Cambiar el formato solo afecta a las facturas que se emitan a partir de ahora; las ya emitidas conservan su número. Los contadores no se pueden modificar.";
            Controls.Add(gb);

            btnNueva     = UiKit.Poner(this, new Button { Text = "Nueva serie…" }, 12, 424, 120);
            btnGuardar   = UiKit.Poner(this, new Button { Text = "Guardar cambios" }, 500, 424, 130);
            var btnCerrar = UiKit.Poner(this, new Button { Text = "Cerrar", DialogResult = DialogResult.Cancel }, 638, 424, 110);

            btnNueva.Click   += (s, e) => NuevaSerie();
            btnGuardar.Click += (s, e) => Guardar();
            CancelButton = btnCerrar;

            Cargar();
        }

        private void Cargar(int? seleccionarId = null)
        {
            // Each series is wrapped in a Fila, whose read-only properties carry the same names as
            // the column keys and feed the grid.
            var filas = _svc.Listar().Select(x => new Fila { Serie = x }).ToList();
            dg.DataSource = filas;

            // Preference order: explicit id, then the series that was selected before, then the
            // first row. After saving series 7, Cargar(7) reselects it; if 7 is no longer listed,
            // the first row is used.
            int? sel = seleccionarId ?? _actual?.Id;
            dg.ClearSelection();
            var fila = dg.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((Fila)r.DataBoundItem).Serie.Id == sel)
                       ?? dg.Rows.Cast<DataGridViewRow>().FirstOrDefault();
            // Setting CurrentCell moves CurrentRow, which MostrarSeleccion reads; marking the row
            // Selected alone would not.
            if (fila != null) { fila.Selected = true; dg.CurrentCell = fila.Cells[0]; }
            // Explicit call, because with an empty grid or an unchanged row the selection event
            // may not fire.
            MostrarSeleccion();
        }

        private void MostrarSeleccion()
        {
            _actual = (dg.CurrentRow?.DataBoundItem as Fila)?.Serie;
            // Imported historical series are shown but never editable; no selection counts as not
            // editable.
            bool editable = _actual != null && _actual.Tipo != "historico";

            // Disabling the save button too keeps Guardar from running for a historical series.
            txtDescripcion.Enabled = txtFormato.Enabled = chkActiva.Enabled = btnGuardar.Enabled = editable;
            txtDescripcion.Text = _actual?.Descripcion ?? "";
            txtFormato.Text     = _actual?.Formato ?? "";
            chkActiva.Checked   = _actual?.Activa ?? false;

            // La serie básica no se puede desactivar.
            if (_actual != null && SeriesService.CodigosBase.Contains(_actual.Codigo))
                chkActiva.Enabled = false;

            ActualizarEjemplo();
            // ActualizarEjemplo returns early for historical series, so this read-only notice is
            // not overwritten while the row stays selected.
            if (_actual != null && !editable)
                lblEjemplo.Text = "Histórico importado del VB6: solo lectura.";
        }

        private void ActualizarEjemplo()
        {
            if (_actual == null || _actual.Tipo == "historico") return;
            // ValidarFormato returns null when the format is acceptable, otherwise the message
            // that is shown in red instead of the sample.
            string error = SeriesService.ValidarFormato(txtFormato.Text);
            lblEjemplo.ForeColor = error == null ? SystemColors.ControlText : Color.Crimson;
            // Counters 1 and 125 for the current year are shown side by side, so the effect of a
            // padded number placeholder is visible.
            lblEjemplo.Text = error ?? ("Ejemplo: " + SeriesService.Previsualizar(_actual.Codigo, txtFormato.Text.Trim(), DateTime.Today.Year, 1)
                                     + "  ·  " + SeriesService.Previsualizar(_actual.Codigo, txtFormato.Text.Trim(), DateTime.Today.Year, 125));
        }

        private void Guardar()
        {
            if (_actual == null) return;
            try
            {
                // Raw text is passed and checked by Actualizar; on an exception the error is shown
                // and the unsaved edits stay on screen.
                _svc.Actualizar(_actual.Id, txtDescripcion.Text, txtFormato.Text, chkActiva.Checked);
                Cargar(_actual.Id);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>
        /// Solo se permite crear series de tipos que ya existen en el sistema.
        /// </summary>
        private void NuevaSerie()
        {
            using var f = new Form
            {
                Text            = "Nueva serie",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox     = false, MaximizeBox = false,
                StartPosition   = FormStartPosition.CenterParent,
                ClientSize      = new Size(470, 190),
            };
            UiKit.Etiqueta(f, "Código", 12, 14);
            var codigo = UiKit.Poner(f, new TextBox { MaxLength = 6, CharacterCasing = CharacterCasing.Upper }, 110, 14, 80);
            UiKit.Etiqueta(f, "Descripción", 12, 46);
            var desc = UiKit.Poner(f, new TextBox(), 110, 46, 350);
            UiKit.Etiqueta(f, "Tipo", 12, 78);
            var tipo = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 110, 78, 160);
            foreach (var t in SeriesService.TiposCreables) tipo.Items.Add(t);
            tipo.SelectedIndex = 0;
            UiKit.Etiqueta(f, "Formato", 12, 110);
            // Default format already contains {ejercicio} and a single {numero}, which the format
            // rules require.
            var formato = UiKit.Poner(f, new TextBox { Text = "{serie}{ejercicio}-{numero:00000}" }, 110, 110, 350);

            var btnOk   = UiKit.Poner(f, new Button { Text = "Crear", DialogResult = DialogResult.OK }, 292, 150, 80);
            var btnCanc = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 380, 150, 80);
            f.AcceptButton = btnOk; f.CancelButton = btnCanc;

            // This handler runs before the dialog closes through its OK result; on failure
            // DialogResult is reset to None so the dialog stays open for correction. Tag carries
            // the new series id back.
            btnOk.Click += (s, e) =>
            {
                try
                {
                    var nueva = _svc.Crear(codigo.Text, desc.Text, tipo.SelectedItem!.ToString()!, formato.Text);
                    f.Tag = nueva.Id;
                }
                catch (Exception ex) { UiKit.Error(f, ex); f.DialogResult = DialogResult.None; }
            };

            // Tag holds an int only after Crear succeeded, so the grid is reloaded with the new
            // series selected.
            if (f.ShowDialog(this) == DialogResult.OK && f.Tag is int id)
                Cargar(id);
        }

        /// <summary>
        /// Read-only row view over a Serie; Ejemplo is recomputed on every read, always with
        /// counter 1 and the current year.
        /// </summary>
        private sealed class Fila
        {
            public Serie Serie = null!;
            public string Codigo      => Serie.Codigo;
            public string Descripcion => Serie.Descripcion;
            public string Tipo        => Serie.Tipo;
            public string Formato     => Serie.Formato;
            public string Activa      => Serie.Activa ? "Sí" : "No";
            public string Ejemplo     => SeriesService.Previsualizar(Serie.Codigo, Serie.Formato, DateTime.Today.Year, 1);
        }
    }
}
