/*
 * Lists activities in two ListViews: active ones on the first tab and inactive ones on the history
 * tab. CargarActividades fills both from ActividadesRepository and keeps each row's Id in the
 * item's Tag. Double-clicking a cell lays a temporary TextBox, DateTimePicker or CheckBox over
 * that sub-item. The editor's LostFocus handler copies the value back, disposes the editor and
 * resets editRow/editCol. Cell edits in the active list reach the repository only when Guardar
 * walks every row, while activation changes and permanent deletions are written at once.
 */
using System;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Views;

namespace Zalvolin
{
    /// <summary>
    /// AbrirVentana, inherited from FormBase, is how the extra buttons open the schedule, teacher
    /// and e-learning windows.
    /// </summary>
    public class frmGestionActividades : FormBase
    {
        /// <summary>
        /// Editor controls are created on each double-click and set back to null once their
        /// LostFocus handler has copied the value and disposed them.
        /// </summary>
        private TextBox txtEdit;
        private DateTimePicker dtpEdit;
        /// <summary>
        /// Both lists share this field, so the handler attached to it, not the field, decides which
        /// list receives the value.
        /// </summary>
        private CheckBox chkEdit;
        /// <summary>
        /// Row and column of the cell being edited, or -1 when no editor is open. The LostFocus
        /// handlers read them to find the target sub-item, so both must be set before the editor
        /// takes focus.
        /// </summary>
        private int editRow = -1, editCol = -1;

        #region Automáticamente declarados por el asistente

        private Panel panelSuperiorActividades;
        private FlowLayoutPanel flpActividadesBotones;
        private Button btnAgregarActividad;
        private Button btnEliminarActividad;
        private Button btnGuardarActividades;
        private Button btnCerrarActividades;
        private TabControl tabControlActividades;
        private TabPage tabActividades;
        private TabPage tabActividadesHistorial;
        private ListView lvActividades;
        private ListView lvActividadesHistorial;
        private System.ComponentModel.IContainer components;
        private ImageList imageListActividades;
        private TableLayoutPanel tableLayoutPanelActividades;

        #endregion Automáticamente declarados por el asistente

        public frmGestionActividades()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Columns must exist before rows are loaded, because every sub-item index assumes the
        /// eight-column layout. The extra buttons are added last so they copy the Cerrar button's
        /// settings after its text has been assigned.
        /// </summary>
        private void frmGestionActividades_Load(object sender, EventArgs e)
        {
            AsignarTextos();
            ConfigurarListView();
            ConfigurarListViewHistorial();
            CargarActividades(soloActivas: true);
            CargarActividades(soloActivas: false);
            AgregarBotonesHorariosYProfesores();
        }

        // Botones de Horarios, Profesores y aulas, Mayúsculas y Moodle, delante de «Cerrar».
        private void AgregarBotonesHorariosYProfesores()
        {
            // Builds an icon button that copies the Cerrar button's size, font, margin and
            // alignment, then inserts it at Cerrar's current child index. This pushes Cerrar one
            // place right, so Cerrar always stays last. Cerrar starts at index 3, so Horarios
            // takes 3 and Cerrar moves to 4, Profesores takes 4 and Cerrar moves to 5, and so on.
            Button Crear(string texto, FontAwesome.Sharp.IconChar icono, EventHandler click)
            {
                var b = new FontAwesome.Sharp.IconButton
                {
                    Text = texto,
                    IconChar = icono,
                    IconColor = System.Drawing.Color.Black,
                    IconSize = 24,
                    AutoSize = btnCerrarActividades.AutoSize,
                    Dock = btnCerrarActividades.Dock,
                    Font = btnCerrarActividades.Font,
                    ImageAlign = btnCerrarActividades.ImageAlign,
                    TextAlign = btnCerrarActividades.TextAlign,
                    TextImageRelation = TextImageRelation.ImageAboveText,
                    Margin = btnCerrarActividades.Margin,
                    Size = btnCerrarActividades.Size,
                    UseVisualStyleBackColor = true
                };
                b.Click += click;
                flpActividadesBotones.Controls.Add(b);
                flpActividadesBotones.Controls.SetChildIndex(b, flpActividadesBotones.Controls.GetChildIndex(btnCerrarActividades));
                return b;
            }

            // Horarios
            Crear(IdiomaManager.GetTexto("Actividades_Horarios", "Horarios"), FontAwesome.Sharp.IconChar.Clock, (s, e) =>
            {
                // Saved rows carry an int Tag, and rows added but not yet saved carry null. For an
                // unsaved row, as int? yields null and the schedule window opens with no activity
                // preselected.
                var idActividadSeleccionada = lvActividades.SelectedItems.Count > 0
                    ? lvActividades.SelectedItems[0].Tag as int?
                    : null;
                // The selection is applied to the instance AbrirVentana returns, after the window
                // has been opened.
                var frm = AbrirVentana<frmHorarios>(null, null);
                if (idActividadSeleccionada.HasValue)
                    frm.SeleccionarActividad(idActividadSeleccionada.Value);
            });

            // Profesores y Aulas
            Crear(IdiomaManager.GetTexto("Texto_ProfesoresAulas", "Profesores y aulas"), FontAwesome.Sharp.IconChar.ChalkboardTeacher, (s, e) =>
            {
                AbrirVentana<frmProfesores>(null, null);
            });

            // Mayúsculas
            Crear(IdiomaManager.GetTexto("Mayusculas_Boton", "Mayúsculas"), FontAwesome.Sharp.IconChar.Font, (s, e) =>
            {
                using (var frm = new Views.frmNormalizarMayusculas(false))
                {
                    // Both lists are reloaded only on OK, because the cleanup can touch names in
                    // either list. The reload clears the active list, so unsaved cell edits and
                    // rows added without saving are lost.
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        CargarActividades();
                        CargarActividades(false);
                    }
                }
            });

            // Moodle
            if (Services.Moodle.MoodleService.Contratado)
            {
                Crear(IdiomaManager.GetTexto("Actividades_Moodle", "Moodle"), FontAwesome.Sharp.IconChar.GraduationCap, (s, e) =>
                {
                    // Uses the same selection rule as the schedule button: an unsaved or missing
                    // selection opens the window without preselecting an activity.
                    var idActividadSeleccionada = lvActividades.SelectedItems.Count > 0
                        ? lvActividades.SelectedItems[0].Tag as int?
                        : null;
                    var frm = AbrirVentana<Views.frmMoodle>(null, null);
                    if (idActividadSeleccionada.HasValue)
                        frm.SeleccionarActividad(idActividadSeleccionada.Value);
                });
            }
        }

        private void AsignarTextos()
        {
            this.Text = IdiomaManager.GetTexto("Texto_Actividades", "-Actividades");
            tabActividades.Text = IdiomaManager.GetTexto("Actividades_TabActividades", "-Actividades");
            tabActividadesHistorial.Text = IdiomaManager.GetTexto("Actividades_TabActividadesHistorial", "-Actividades Historial");
            btnAgregarActividad.Text = IdiomaManager.GetTexto("Texto_Anadir", "-Añadir");
            btnEliminarActividad.Text = IdiomaManager.GetTexto("Texto_Eliminar", "-Eliminar");
            btnGuardarActividades.Text = IdiomaManager.GetTexto("Texto_Guardar", "-Guardar");
            btnCerrarActividades.Text = IdiomaManager.GetTexto("Texto_Cerrar", "-Cerrar");
        }

        private void ConfigurarListView()
        {
            lvActividades.View = View.Details;
            lvActividades.FullRowSelect = true;
            lvActividades.GridLines = true;
            // Column order is fixed and used by index everywhere: 0 name, 1 start date, 2 end
            // date, 3 price, 4 tax, 5 bookable, 6 bookings per hour, 7 active. Only this list
            // upper-cases its headers.
            lvActividades.Columns.Clear();
            lvActividades.Columns.Add(IdiomaManager.GetTexto("Actividades_Nombre", "-Nombre de la actividad").ToUpper(), 150);
            lvActividades.Columns.Add(IdiomaManager.GetTexto("Actividades_FechaDesde", "-Fecha desde").ToUpper(), 90);
            lvActividades.Columns.Add(IdiomaManager.GetTexto("Actividades_FechaHasta", "-Fecha hasta").ToUpper(), 90);
            lvActividades.Columns.Add(IdiomaManager.GetTexto("Actividades_Precio", "-Precio actividad").ToUpper(), 70);
            lvActividades.Columns.Add(IdiomaManager.GetTexto("Actividades_Tax", "-IVA (%)").ToUpper(), 60);
            lvActividades.Columns.Add(IdiomaManager.GetTexto("Actividades_Reservable", "-Reservable").ToUpper(), 80);
            lvActividades.Columns.Add(IdiomaManager.GetTexto("Actividades_ReservasPorHora", "-Reservas/hora").ToUpper(), 80);
            lvActividades.Columns.Add(IdiomaManager.GetTexto("Actividades_Activo", "-Activa").ToUpper(), 50);
            AjustarCabeceras(lvActividades);

            // The handler is subscribed on every call, so this method should run once per form
            // instance.
            lvActividades.DoubleClick += LvActividades_DoubleClick;
        }

        private static void AjustarCabeceras(System.Windows.Forms.ListView lv)
        {
            // A column is only ever widened, to the header text width plus 24 px of room. A 60 px
            // column whose header measures 70 px becomes 94 px, while a 150 px column whose header
            // measures 100 px stays at 150 px.
            foreach (System.Windows.Forms.ColumnHeader col in lv.Columns)
                col.Width = Math.Max(col.Width,
                    System.Windows.Forms.TextRenderer.MeasureText(col.Text, lv.Font).Width + 24);
        }

        private void ConfigurarListViewHistorial()
        {
            // Uses the same eight columns in the same order as the active list, because the
            // history handlers and btnEliminarActividad_Click read index 7 on either list.
            lvActividadesHistorial.View = View.Details;
            lvActividadesHistorial.FullRowSelect = true;
            lvActividadesHistorial.GridLines = true;
            lvActividadesHistorial.Columns.Clear();
            lvActividadesHistorial.Columns.Add(IdiomaManager.GetTexto("Actividades_Nombre", "-Nombre de la actividad"), 150);
            lvActividadesHistorial.Columns.Add(IdiomaManager.GetTexto("Actividades_FechaDesde", "-Fecha desde"), 90);
            lvActividadesHistorial.Columns.Add(IdiomaManager.GetTexto("Actividades_FechaHasta", "-Fecha hasta"), 90);
            lvActividadesHistorial.Columns.Add(IdiomaManager.GetTexto("Actividades_Precio", "-Precio actividad"), 70);
            lvActividadesHistorial.Columns.Add(IdiomaManager.GetTexto("Actividades_Tax", "-IVA (%)"), 60);
            lvActividadesHistorial.Columns.Add(IdiomaManager.GetTexto("Actividades_Reservable", "-Reservable"), 80);
            lvActividadesHistorial.Columns.Add(IdiomaManager.GetTexto("Actividades_ReservasPorHora", "-Reservas/hora"), 80);
            lvActividadesHistorial.Columns.Add(IdiomaManager.GetTexto("Actividades_Activo", "-Activa"), 50);
            AjustarCabeceras(lvActividadesHistorial);
            lvActividadesHistorial.DoubleClick += LvActividadesHistorial_DoubleClick;
        }

        private void CargarActividades(bool soloActivas = true)
        {
            // The list is cleared before loading, so calling this again replaces the rows instead
            // of appending to them.
            var lv = soloActivas ? lvActividades : lvActividadesHistorial;
            lv.Items.Clear();
            var actividades = Zalvolin.Repositories.ActividadesRepository.GetAll(soloActivas);

            foreach (var actividad in actividades)
            {
                // Si está activa y estamos en la lista de actividades, o si está inactiva y estamos en el historial
                if (soloActivas || !actividad.Activo)
                {
                    var item = new ListViewItem(actividad.Nombre);
                    item.SubItems.Add(actividad.FechaDesde?.ToShortDateString() ?? "");
                    item.SubItems.Add(actividad.FechaHasta?.ToShortDateString() ?? "");
                    // Price and tax are formatted with the current culture, so the decimal
                    // separator may be a comma. Guardar turns commas into dots before parsing with
                    // the invariant culture. For example, 12.5 shows as "12,50", is read back as
                    // "12.50" and saved as 12.5.
                    item.SubItems.Add(actividad.Precio.ToString("0.00"));
                    item.SubItems.Add(actividad.Tax.ToString("0.00"));
                    // The literals "Sí" and "No" are the flag values that the checkbox editors,
                    // btnEliminarActividad_Click and Guardar all compare against, so they must
                    // stay unchanged.
                    item.SubItems.Add(actividad.Reservable ? "Sí" : "No");
                    item.SubItems.Add(actividad.ReservasPorHora.ToString());
                    item.SubItems.Add(actividad.Activo ? "Sí" : "No");
                    item.Tag = actividad.Id;
                    lv.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Finds the clicked column by adding column widths from the left until the total passes
        /// the cursor's X. With widths 150, 90 and 90, a click at X=200 fails after column 0 (150)
        /// and matches column 1 (240), so the start-date picker opens. A click to the right of the
        /// last column leaves colIndex at -1 and opens nothing.
        /// </summary>
        private void LvActividades_DoubleClick(object sender, EventArgs e)
        {
            if (lvActividades.SelectedItems.Count == 0) return;
            var item = lvActividades.SelectedItems[0];
            editRow = item.Index;

            var pt = lvActividades.PointToClient(Cursor.Position);
            int colX = 0, colIndex = -1;
            for (int i = 0; i < lvActividades.Columns.Count; i++)
            {
                colX += lvActividades.Columns[i].Width;
                if (pt.X < colX) { colIndex = i; break; }
            }
            if (colIndex == -1) return;
            editCol = colIndex;
            // The editor is given the sub-item's own rectangle so that it covers exactly the
            // clicked cell.
            var bounds = item.SubItems[editCol].Bounds;

            // Fechas
            if (editCol == 1 || editCol == 2)
            {
                dtpEdit = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Short,
                    Bounds = bounds,
                    Visible = true
                };
                // An empty or unparseable cell starts the picker at today. Opening a blank end
                // date and leaving it therefore fills it with today's date.
                if (DateTime.TryParse(item.SubItems[editCol].Text, out var fecha))
                    dtpEdit.Value = fecha;
                else
                    dtpEdit.Value = DateTime.Today;
                // The value is committed only when the picker loses focus, which is also when it
                // is removed and disposed.
                dtpEdit.LostFocus += DtpEdit_LostFocus;
                lvActividades.Controls.Add(dtpEdit);
                dtpEdit.BringToFront();
                dtpEdit.Focus();
            }
            // Booleans
            else if (editCol == 5 || editCol == 7)
            {
                chkEdit = new CheckBox
                {
                    Bounds = bounds,
                    Checked = item.SubItems[editCol].Text == "Sí",
                    Visible = true
                };
                chkEdit.LostFocus += ChkEdit_LostFocus;
                lvActividades.Controls.Add(chkEdit);
                chkEdit.BringToFront();
                chkEdit.Focus();
            }
            // Normales
            else
            {
                // Columns 0, 3, 4 and 6 get a text box. Only price and tax filter keystrokes, and
                // bookings per hour falls back to 1 on save if its text is not an integer.
                txtEdit = new TextBox { Bounds = bounds, Text = item.SubItems[editCol].Text };
                // Solo numéricos para columnas numéricas
                txtEdit.KeyPress += TxtEdit_KeyPress;
                txtEdit.LostFocus += TxtEdit_LostFocus;
                lvActividades.Controls.Add(txtEdit);
                txtEdit.BringToFront();
                txtEdit.Focus();
            }
        }

        /// <summary>
        /// In the history list only the active flag can be edited, whichever cell was clicked, so
        /// editCol is fixed to 7.
        /// </summary>
        private void LvActividadesHistorial_DoubleClick(object sender, EventArgs e)
        {
            if (lvActividadesHistorial.SelectedItems.Count == 0) return;
            var item = lvActividadesHistorial.SelectedItems[0];
            editRow = item.Index;
            editCol = 7; // Solo permitimos editar el checkbox "Activo" en historial

            var bounds = item.SubItems[editCol].Bounds;
            chkEdit = new CheckBox
            {
                Bounds = bounds,
                Checked = item.SubItems[editCol].Text == "Sí",
                Visible = true
            };
            chkEdit.LostFocus += ChkEditHistorial_LostFocus;
            lvActividadesHistorial.Controls.Add(chkEdit);
            chkEdit.BringToFront();
            chkEdit.Focus();
        }

        /// <summary>
        /// Writes the flag to the cell and calls the repository immediately, without waiting for
        /// Guardar. If the row is reactivated, it moves to the active list; if it is left
        /// unchecked, it stays in the history with its flag stored as false.
        /// </summary>
        private void ChkEditHistorial_LostFocus(object sender, EventArgs e)
        {
            var item = lvActividadesHistorial.Items[editRow];
            bool nuevoValor = chkEdit.Checked;
            item.SubItems[7].Text = nuevoValor ? "Sí" : "No";

            lvActividadesHistorial.Controls.Remove(chkEdit);
            chkEdit.Dispose();
            chkEdit = null;

            // History rows always hold an int Tag, because they come either from the repository or
            // from saved rows moved here by btnEliminarActividad_Click.
            int idActividad = (int)item.Tag;
            ActividadesRepository.SetActivo(idActividad, nuevoValor);

            // Si se reactiva (Activo == true), mover a la lista de actividades
            if (nuevoValor)
            {
                // A clone is added because a ListViewItem can belong to only one ListView at a
                // time. The clone keeps the sub-items and the Tag, so the Id carries across.
                lvActividades.Items.Add((ListViewItem)item.Clone());
                lvActividadesHistorial.Items.Remove(item);
            }
            editRow = editCol = -1;
        }

        private void TxtEdit_LostFocus(object sender, EventArgs e)
        {
            // The raw text is stored as typed; it is validated and converted only when Guardar
            // parses it.
            lvActividades.Items[editRow].SubItems[editCol].Text = txtEdit.Text;
            lvActividades.Controls.Remove(txtEdit);
            txtEdit.Dispose();
            txtEdit = null;
            editRow = editCol = -1;
        }

        /// <summary>
        /// For price and tax, only digits, dot, comma and control keys such as Backspace get
        /// through, and every other character is swallowed. The other text columns accept any
        /// input.
        /// </summary>
        private void TxtEdit_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (editCol == 3 || editCol == 4)
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.' && e.KeyChar != ',')
                    e.Handled = true;
            }
        }

        private void DtpEdit_LostFocus(object sender, EventArgs e)
        {
            // The date is written in the same short format used when loading, so DateTime.TryParse
            // on save reads it back in the same culture.
            lvActividades.Items[editRow].SubItems[editCol].Text = dtpEdit.Value.ToShortDateString();
            lvActividades.Controls.Remove(dtpEdit);
            dtpEdit.Dispose();
            dtpEdit = null;
            editRow = editCol = -1;
        }

        private void ChkEdit_LostFocus(object sender, EventArgs e)
        {
            lvActividades.Items[editRow].SubItems[editCol].Text = chkEdit.Checked ? "Sí" : "No";
            lvActividades.Controls.Remove(chkEdit);
            chkEdit.Dispose();
            chkEdit = null;
            editRow = editCol = -1;
        }

        /// <summary>
        /// A null Tag marks the row as unsaved, so Guardar inserts it. It starts as active and not
        /// bookable, with today's start date, tax 21.00 and one booking per hour, and nothing is
        /// stored until Guardar runs.
        /// </summary>
        private void btnAgregarActividad_Click(object sender, EventArgs e)
        {
            var item = new ListViewItem("Nueva actividad");
            item.SubItems.Add(DateTime.Today.ToShortDateString());
            item.SubItems.Add("");
            item.SubItems.Add("0.00");
            item.SubItems.Add("21.00");
            item.SubItems.Add("No");
            item.SubItems.Add("1");
            item.SubItems.Add("Sí");
            item.Tag = null;
            lvActividades.Items.Add(item);
        }

        private void btnEliminarActividad_Click(object sender, EventArgs e)
        {
            // Determinar desde qué lista se está actuando
            ListView listaActual, listaContraria;
            // The list being acted on follows the selected tab, and the other list receives any
            // row that changes state.
            if (tabControlActividades.SelectedTab == tabActividades)
            {
                listaActual = lvActividades;
                listaContraria = lvActividadesHistorial;
            }
            else
            {
                listaActual = lvActividadesHistorial;
                listaContraria = lvActividades;
            }

            foreach (ListViewItem item in listaActual.SelectedItems)
            {
                // A row never saved has no int Tag and gets -1. On confirmation it is only removed
                // from the view, and the repository is not touched.
                int id = item.Tag is int valor ? valor : -1;
                // An active row is offered deactivation. An inactive row in the history is offered
                // permanent deletion instead of the reactivation message.
                bool estaActivo = item.SubItems[7].Text == "Sí";
                string mensaje = estaActivo
                    ? "¿Desea desactivar esta actividad? Se moverá al historial."
                    : "¿Desea activar esta actividad? Se moverá a actividades activas.";

                // Si estamos en el historial y queremos deshacer eliminar (Activo=false), pedimos confirmación de borrado físico.
                if (!estaActivo && listaActual == lvActividadesHistorial)
                {
                    mensaje = "¿Desea eliminar definitivamente esta actividad?";
                }

                if (MessageBox.Show(mensaje, "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    if (id != -1)
                    {
                        if (estaActivo)
                        {
                            // Desactivar (mover al historial)
                            Zalvolin.Repositories.ActividadesRepository.SetActivo(id, false);
                            // The cell is set to "No" before cloning, so the copy added to the
                            // history already shows the new state.
                            item.SubItems[7].Text = "No";

                            listaContraria.Items.Add((ListViewItem)item.Clone());
                        }
                        else if (listaActual == lvActividadesHistorial) // Eliminar definitivamente
                        {
                            // The row is deleted from the repository, and the removal below also
                            // drops it from the history view, so it appears in neither list.
                            Zalvolin.Repositories.ActividadesRepository.Delete(id);
                        }
                        else // Reactivar (mover de vuelta a actividades activas)
                        {
                            Zalvolin.Repositories.ActividadesRepository.SetActivo(id, true);
                            item.SubItems[7].Text = "Sí";

                            lvActividades.Items.Add((ListViewItem)item.Clone());
                        }
                    }
                    // Eliminar de la lista visual actual
                    listaActual.Items.Remove(item);
                }
            }
        }

        private void btnGuardarActividades_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem item in lvActividades.Items)
            {
                // Rebuilds an Actividad from each row of the active list only, so history rows are
                // never saved here. Unparseable dates become null, price and tax become 0, and
                // bookings per hour becomes 1. For example, "12,50" becomes "12.50" and is saved
                // as 12.5.
                var actividad = new Actividad
                {
                    Nombre = item.SubItems[0].Text,
                    FechaDesde = DateTime.TryParse(item.SubItems[1].Text, out var fd) ? fd : null,
                    FechaHasta = DateTime.TryParse(item.SubItems[2].Text, out var fh) ? fh : null,
                    Precio = double.TryParse(item.SubItems[3].Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pr) ? pr : 0,
                    Tax = double.TryParse(item.SubItems[4].Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var tx) ? tx : 0,
                    Reservable = item.SubItems[5].Text == "Sí",
                    ReservasPorHora = int.TryParse(item.SubItems[6].Text, out var res) ? res : 1,
                    Activo = item.SubItems[7].Text == "Sí"
                };
                // After Insert, the Id read back from the object is stored in the Tag, so saving
                // again updates the row instead of inserting a duplicate.
                if (item.Tag == null)
                {
                    // Inserta y actualiza el Tag con el nuevo Id
                    ActividadesRepository.Insert(actividad);
                    item.Tag = actividad.Id;
                }
                else
                {
                    actividad.Id = (int)item.Tag;
                    ActividadesRepository.Update(actividad);
                }
            }
            Avisos.Exito(this, IdiomaManager.GetTexto("Actividades_GuardadasOk", "Actividades guardadas correctamente."));
        }

        private void btnCerrarActividades_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            // components owns imageListActividades, so disposing the container also releases the
            // image list. This happens only when disposing is true.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(frmGestionActividades));
            panelSuperiorActividades = new Panel();
            flpActividadesBotones = new FlowLayoutPanel();
            btnAgregarActividad = new Button();
            btnEliminarActividad = new Button();
            btnGuardarActividades = new Button();
            btnCerrarActividades = new Button();
            tabControlActividades = new TabControl();
            tabActividades = new TabPage();
            lvActividades = new ListView();
            tabActividadesHistorial = new TabPage();
            lvActividadesHistorial = new ListView();
            imageListActividades = new ImageList(components);
            tableLayoutPanelActividades = new TableLayoutPanel();
            panelSuperiorActividades.SuspendLayout();
            flpActividadesBotones.SuspendLayout();
            tabControlActividades.SuspendLayout();
            tabActividades.SuspendLayout();
            tabActividadesHistorial.SuspendLayout();
            tableLayoutPanelActividades.SuspendLayout();
            SuspendLayout();
            // 
            // panelSuperiorActividades
            // 
            panelSuperiorActividades.AutoSize = true;
            panelSuperiorActividades.Controls.Add(flpActividadesBotones);
            panelSuperiorActividades.Dock = DockStyle.Fill;
            panelSuperiorActividades.Font = new System.Drawing.Font("Cambria", 9.75F);
            panelSuperiorActividades.Location = new System.Drawing.Point(3, 3);
            panelSuperiorActividades.Name = "panelSuperiorActividades";
            panelSuperiorActividades.Size = new System.Drawing.Size(1108, 66);
            panelSuperiorActividades.TabIndex = 2;
            // 
            // flpActividadesBotones
            // 
            flpActividadesBotones.AutoScroll = true;
            flpActividadesBotones.AutoSize = true;
            flpActividadesBotones.Controls.Add(btnAgregarActividad);
            flpActividadesBotones.Controls.Add(btnEliminarActividad);
            flpActividadesBotones.Controls.Add(btnGuardarActividades);
            flpActividadesBotones.Controls.Add(btnCerrarActividades);
            flpActividadesBotones.Dock = DockStyle.Fill;
            flpActividadesBotones.Font = new System.Drawing.Font("Cambria", 9.75F);
            flpActividadesBotones.Location = new System.Drawing.Point(0, 0);
            flpActividadesBotones.Name = "flpActividadesBotones";
            flpActividadesBotones.Size = new System.Drawing.Size(1108, 66);
            flpActividadesBotones.TabIndex = 1;
            // 
            // btnAgregarActividad
            // 
            btnAgregarActividad.AutoSize = true;
            btnAgregarActividad.Font = new System.Drawing.Font("Cambria", 9.75F);
            btnAgregarActividad.Image = Zalvolin.Properties.Resources.icons8_add_24;
            btnAgregarActividad.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnAgregarActividad.Location = new System.Drawing.Point(0, 0);
            btnAgregarActividad.Margin = new Padding(0);
            btnAgregarActividad.Name = "btnAgregarActividad";
            btnAgregarActividad.Size = new System.Drawing.Size(150, 66);
            btnAgregarActividad.TabIndex = 0;
            btnAgregarActividad.Text = "Añadir Actividad";
            btnAgregarActividad.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnAgregarActividad.UseVisualStyleBackColor = true;
            btnAgregarActividad.Click += btnAgregarActividad_Click;
            // 
            // btnEliminarActividad
            // 
            btnEliminarActividad.AutoSize = true;
            btnEliminarActividad.Dock = DockStyle.Left;
            btnEliminarActividad.Font = new System.Drawing.Font("Cambria", 9.75F);
            btnEliminarActividad.Image = Zalvolin.Properties.Resources.icons8_delete_24;
            btnEliminarActividad.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnEliminarActividad.Location = new System.Drawing.Point(150, 0);
            btnEliminarActividad.Margin = new Padding(0);
            btnEliminarActividad.Name = "btnEliminarActividad";
            btnEliminarActividad.Size = new System.Drawing.Size(169, 66);
            btnEliminarActividad.TabIndex = 1;
            btnEliminarActividad.Text = "Eliminar actividad";
            btnEliminarActividad.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnEliminarActividad.UseVisualStyleBackColor = true;
            btnEliminarActividad.Click += btnEliminarActividad_Click;
            // 
            // btnGuardarActividades
            // 
            btnGuardarActividades.AutoSize = true;
            btnGuardarActividades.Dock = DockStyle.Left;
            btnGuardarActividades.Font = new System.Drawing.Font("Cambria", 9.75F);
            btnGuardarActividades.Image = Zalvolin.Properties.Resources.icons8_save_24;
            btnGuardarActividades.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnGuardarActividades.Location = new System.Drawing.Point(319, 0);
            btnGuardarActividades.Margin = new Padding(0);
            btnGuardarActividades.Name = "btnGuardarActividades";
            btnGuardarActividades.Size = new System.Drawing.Size(120, 66);
            btnGuardarActividades.TabIndex = 2;
            btnGuardarActividades.Text = "Guardar";
            btnGuardarActividades.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnGuardarActividades.UseVisualStyleBackColor = true;
            btnGuardarActividades.Click += btnGuardarActividades_Click;
            // 
            // btnCerrarActividades
            // 
            btnCerrarActividades.AutoSize = true;
            btnCerrarActividades.Dock = DockStyle.Left;
            btnCerrarActividades.Font = new System.Drawing.Font("Cambria", 9.75F);
            btnCerrarActividades.Image = Zalvolin.Properties.Resources.icons8_exit_24;
            btnCerrarActividades.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnCerrarActividades.Location = new System.Drawing.Point(439, 0);
            btnCerrarActividades.Margin = new Padding(0);
            btnCerrarActividades.Name = "btnCerrarActividades";
            btnCerrarActividades.Size = new System.Drawing.Size(120, 66);
            btnCerrarActividades.TabIndex = 3;
            btnCerrarActividades.Text = "Cerrar";
            btnCerrarActividades.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnCerrarActividades.UseVisualStyleBackColor = true;
            btnCerrarActividades.Click += btnCerrarActividades_Click;
            // 
            // tabControlActividades
            // 
            tabControlActividades.Controls.Add(tabActividades);
            tabControlActividades.Controls.Add(tabActividadesHistorial);
            tabControlActividades.Dock = DockStyle.Fill;
            tabControlActividades.Font = new System.Drawing.Font("Cambria", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            tabControlActividades.HotTrack = true;
            tabControlActividades.ImageList = imageListActividades;
            tabControlActividades.Location = new System.Drawing.Point(3, 75);
            tabControlActividades.Multiline = true;
            tabControlActividades.Name = "tabControlActividades";
            tabControlActividades.SelectedIndex = 0;
            tabControlActividades.Size = new System.Drawing.Size(1108, 541);
            tabControlActividades.TabIndex = 0;
            // 
            // tabActividades
            // 
            tabActividades.AutoScroll = true;
            tabActividades.Controls.Add(lvActividades);
            tabActividades.ImageIndex = 5;
            tabActividades.Location = new System.Drawing.Point(4, 30);
            tabActividades.Margin = new Padding(4);
            tabActividades.Name = "tabActividades";
            tabActividades.Padding = new Padding(4);
            tabActividades.Size = new System.Drawing.Size(1100, 507);
            tabActividades.TabIndex = 0;
            tabActividades.Text = "Actividades";
            tabActividades.UseVisualStyleBackColor = true;
            // 
            // lvActividades
            // 
            lvActividades.Alignment = ListViewAlignment.Default;
            lvActividades.BorderStyle = BorderStyle.None;
            lvActividades.Dock = DockStyle.Fill;
            lvActividades.HideSelection = false;
            lvActividades.Location = new System.Drawing.Point(4, 4);
            lvActividades.Margin = new Padding(4);
            lvActividades.Name = "lvActividades";
            lvActividades.Size = new System.Drawing.Size(1092, 499);
            lvActividades.TabIndex = 0;
            lvActividades.UseCompatibleStateImageBehavior = false;
            // 
            // tabActividadesHistorial
            // 
            tabActividadesHistorial.Controls.Add(lvActividadesHistorial);
            tabActividadesHistorial.ImageIndex = 6;
            tabActividadesHistorial.Location = new System.Drawing.Point(4, 26);
            tabActividadesHistorial.Margin = new Padding(4);
            tabActividadesHistorial.Name = "tabActividadesHistorial";
            tabActividadesHistorial.Padding = new Padding(4);
            tabActividadesHistorial.Size = new System.Drawing.Size(1083, 511);
            tabActividadesHistorial.TabIndex = 1;
            tabActividadesHistorial.Text = "Historial de Actividades";
            tabActividadesHistorial.UseVisualStyleBackColor = true;
            // 
            // lvActividadesHistorial
            // 
            lvActividadesHistorial.Dock = DockStyle.Fill;
            lvActividadesHistorial.HideSelection = false;
            lvActividadesHistorial.Location = new System.Drawing.Point(4, 4);
            lvActividadesHistorial.Margin = new Padding(4);
            lvActividadesHistorial.Name = "lvActividadesHistorial";
            lvActividadesHistorial.Size = new System.Drawing.Size(1075, 503);
            lvActividadesHistorial.TabIndex = 0;
            lvActividadesHistorial.UseCompatibleStateImageBehavior = false;
            // 
            // imageListActividades
            // 
            imageListActividades.ImageStream = (ImageListStreamer)resources.GetObject("imageListActividades.ImageStream");
            imageListActividades.TransparentColor = System.Drawing.Color.Transparent;
            imageListActividades.Images.SetKeyName(0, "icons8-add-24.png");
            imageListActividades.Images.SetKeyName(1, "icons8-delete-20.png");
            imageListActividades.Images.SetKeyName(2, "icons8-save-24.png");
            imageListActividades.Images.SetKeyName(3, "icons8-exit-24.png");
            imageListActividades.Images.SetKeyName(4, "icons8-help-24.png");
            imageListActividades.Images.SetKeyName(5, "icons8-categories-24.png");
            imageListActividades.Images.SetKeyName(6, "icons8-history-24.png");
            // 
            // tableLayoutPanelActividades
            // 
            tableLayoutPanelActividades.ColumnCount = 1;
            tableLayoutPanelActividades.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanelActividades.Controls.Add(panelSuperiorActividades, 0, 0);
            tableLayoutPanelActividades.Controls.Add(tabControlActividades, 0, 1);
            tableLayoutPanelActividades.Dock = DockStyle.Fill;
            tableLayoutPanelActividades.Font = new System.Drawing.Font("Cambria", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            tableLayoutPanelActividades.Location = new System.Drawing.Point(4, 45);
            tableLayoutPanelActividades.Name = "tableLayoutPanelActividades";
            tableLayoutPanelActividades.RowCount = 2;
            tableLayoutPanelActividades.RowStyles.Add(new RowStyle());
            tableLayoutPanelActividades.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanelActividades.Size = new System.Drawing.Size(1114, 656);
            tableLayoutPanelActividades.TabIndex = 3;
            // 
            // frmGestionActividades
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(10F, 22F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1122, 705);
            Controls.Add(tableLayoutPanelActividades);
            Font = new System.Drawing.Font("Ink Free", 11F);
            Margin = new Padding(4);
            Name = "frmGestionActividades";
            Text = "frmGestionActividades";
            Load += frmGestionActividades_Load;
            Controls.SetChildIndex(tableLayoutPanelActividades, 0);
            panelSuperiorActividades.ResumeLayout(false);
            panelSuperiorActividades.PerformLayout();
            flpActividadesBotones.ResumeLayout(false);
            flpActividadesBotones.PerformLayout();
            tabControlActividades.ResumeLayout(false);
            tabActividades.ResumeLayout(false);
            tabActividadesHistorial.ResumeLayout(false);
            tableLayoutPanelActividades.ResumeLayout(false);
            tableLayoutPanelActividades.PerformLayout();
            ResumeLayout(false);
        }

        #endregion Código generado por el Diseñador de Windows Forms
    }
}
