/*
 * Shows one year's expenses in a grid that can be searched and filtered, with a totals line
 * underneath. Cargar fetches the year from GastosService into _todos and rebuilds the category
 * list from that data. Filtrar then applies the text, category and unpaid filters to _todos in
 * memory, binds the result to the grid and recomputes the totals. The static Nuevo, Editar and
 * Eliminar routines open the expense dialog or delete an expense, and they return true only when
 * something changed. The toolbar and grid handlers reload the year only when one of them returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin
{
    /// <summary>
    /// Listado de gastos (compras) de un ejercicio, con búsqueda y filtros.
    /// </summary>
    public class frmGastos : FormBase
    {
        /// <summary>
        /// Every visible text goes through IdiomaManager with a key and a default text, so the
        /// form's labels depend on the active language.
        /// </summary>
        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        private readonly NumericUpDown numAnio;
        private readonly TextBox txtBuscar;
        private readonly ComboBox cmbCategoria;
        private readonly CheckBox chkPendientes;
        private readonly DataGridView dg;
        private readonly Label lblTotales;
        /// <summary>
        /// Holds the whole year from the last successful Cargar, so searching and filtering never
        /// call the service again. If Listar throws, the previous list stays in place.
        /// </summary>
        private List<Gasto> _todos = new List<Gasto>();

        public frmGastos()
        {
            Text = T("Gastos_Titulo", "Gastos");
            ClientSize = new Size(1100, 620);

            var barra = UiKit.BarraHerramientas();
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Plus, T("Gastos_Nuevo", "Nuevo gasto"), (s, e) => { if (Nuevo(this)) Cargar(); }, 125);
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.PenToSquare, T("Texto_Editar", "Editar"), (s, e) => EditarActual(), 95);
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.TrashCan, T("Texto_Eliminar", "Eliminar"), (s, e) => { if (Eliminar(this, Actual())) Cargar(); }, 100);
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Xmark, T("Texto_Cerrar", "Cerrar"), (s, e) => Close(), 90);

            var panel = UiKit.PanelFiltros(DockStyle.Top);
            panel.Controls.Add(new Label { Text = T("Gastos_Anio", "Año:"), AutoSize = true, Margin = new Padding(6, 8, 2, 0) });
            // Any change to the year triggers a full reload through the ValueChanged handler
            // attached further down.
            numAnio = UiKit.Fila(panel, new NumericUpDown { Minimum = 2000, Maximum = 2100, Value = DateTime.Today.Year }, 70);
            panel.Controls.Add(new Label { Text = T("Gastos_Buscar", "Buscar:"), AutoSize = true, Margin = new Padding(12, 8, 2, 0) });
            txtBuscar = UiKit.Fila(panel, new TextBox(), 200);
            panel.Controls.Add(new Label { Text = T("Gastos_Categoria", "Categoría:"), AutoSize = true, Margin = new Padding(12, 8, 2, 0) });
            cmbCategoria = UiKit.Fila(panel, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 170);
            chkPendientes = UiKit.Fila(panel, new CheckBox { Text = T("Gastos_SoloPendientes", "Solo pendientes de pago"), AutoSize = true, Margin = new Padding(12, 6, 0, 0) }, 0);

            dg = UiKit.Rejilla(true);
            dg.Columns.Add(UiKit.Col(nameof(Gasto.Fecha), T("Gastos_ColFecha", "Fecha"), 85, "d", false, false));
            dg.Columns.Add(UiKit.Col(nameof(Gasto.Proveedor), T("Gastos_ColProveedor", "Proveedor"), 170));
            dg.Columns.Add(UiKit.Col(nameof(Gasto.ProveedorNif), T("Gastos_ColNif", "NIF"), 90));
            dg.Columns.Add(UiKit.Col(nameof(Gasto.NumeroFactura), T("Gastos_ColFactura", "Nº factura"), 95));
            // Of the text columns, only this one is set up differently, with the extra flag that
            // UiKit.Col receives here.
            dg.Columns.Add(UiKit.Col(nameof(Gasto.Concepto), T("Gastos_ColConcepto", "Concepto"), 200, null, false, false, true));
            dg.Columns.Add(UiKit.Col(nameof(Gasto.Categoria), T("Gastos_ColCategoria", "Categoría"), 120));
            dg.Columns.Add(UiKit.Col(nameof(Gasto.Base), T("Gastos_ColBase", "Base"), 85, "N2", true));
            dg.Columns.Add(UiKit.Col(nameof(Gasto.TipoIva), T("Gastos_ColIva", "IVA %"), 55, "0.##", true));
            dg.Columns.Add(UiKit.Col(nameof(Gasto.CuotaIva), T("Gastos_ColCuota", "IVA"), 75, "N2", true));
            dg.Columns.Add(UiKit.Col(nameof(Gasto.Total), T("Gastos_ColTotal", "Total"), 85, "N2", true));
            // Bound directly to Pagado, so the tick reflects the stored paid state of each
            // expense.
            dg.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(Gasto.Pagado), Name = nameof(Gasto.Pagado), HeaderText = T("Gastos_ColPagado", "Pagado"), Width = 60 });
            // Double-clicking a column header gives RowIndex -1, so only double-clicks on data
            // rows open the editor.
            dg.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditarActual(); };
            // Marking Enter as handled stops the grid's default move to the next row, so the row
            // being edited stays the current one.
            dg.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; EditarActual(); } };

            lblTotales = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 6, 0, 0) };

            // Docking follows the reverse of the order in which controls are added. The toolbar
            // therefore takes the top edge first, the filter panel goes under it, the totals label
            // takes the bottom, and the grid fills what is left.
            Controls.Add(dg);
            Controls.Add(lblTotales);
            Controls.Add(panel);
            Controls.Add(barra);

            numAnio.ValueChanged += (s, e) => Cargar();
            txtBuscar.TextChanged += (s, e) => Filtrar();
            cmbCategoria.SelectedIndexChanged += (s, e) => Filtrar();
            chkPendientes.CheckedChanged += (s, e) => Filtrar();

            // Loads the current year straight away so the form opens already filled.
            Cargar();
        }

        private void Cargar()
        {
            try
            {
                _todos = GastosService.Listar((int)numAnio.Value);
                // Reconstruir el desplegable de categorías con las que haya en los datos.
                var actual = cmbCategoria.SelectedIndex > 0 ? cmbCategoria.Text : null;
                // BeginUpdate and EndUpdate stop the dropdown from redrawing while its items are
                // rebuilt.
                cmbCategoria.BeginUpdate();
                cmbCategoria.Items.Clear();
                cmbCategoria.Items.Add(T("Gastos_TodasCategorias", "(Todas)"));
                // Skips empty categories and merges those that differ only in case, keeping the
                // first spelling met. For example, "luz", "Luz" and "Agua" give "Agua" and "luz",
                // sorted with the same case-insensitive comparer.
                foreach (var c in _todos.Select(g => g.Categoria).Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase))
                    cmbCategoria.Items.Add(c);
                // IndexOf returns -1 when the remembered category does not exist in the new year's
                // data, and Math.Max turns that into 0, which is "(Todas)".
                int idx = actual == null ? 0 : cmbCategoria.Items.IndexOf(actual);
                cmbCategoria.SelectedIndex = Math.Max(0, idx);
                cmbCategoria.EndUpdate();
                // Applies the current search, category and unpaid filters to the newly loaded
                // year.
                Filtrar();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void Filtrar()
        {
            // A null category means "(Todas)" is selected, so no category filter is applied.
            var categoria = cmbCategoria.SelectedIndex > 0 ? cmbCategoria.Text : null;
            var filtrados = GastosService.Filtrar(_todos, txtBuscar.Text, categoria, chkPendientes.Checked);
            dg.DataSource = filtrados;
            // Only unpaid expenses count towards the pending amount. For example, a paid expense
            // of 100 and an unpaid one of 50 give a Total of 150 and a Pendiente of 50.
            decimal pendiente = filtrados.Where(g => !g.Pagado).Sum(g => g.Total);
            lblTotales.Text = string.Format(
                T("Gastos_Totales", "{0} gasto(s)   ·   Base: {1:C2}   ·   IVA: {2:C2}   ·   Total: {3:C2}   ·   Pendiente de pago: {4:C2}"),
                filtrados.Count, filtrados.Sum(g => g.Base), filtrados.Sum(g => g.CuotaIva),
                filtrados.Sum(g => g.Total), pendiente);
        }

        /// <summary>
        /// Returns null when the grid has no current row or the bound item is not a Gasto.
        /// </summary>
        private Gasto? Actual() => dg.CurrentRow?.DataBoundItem as Gasto;
        /// <summary>
        /// The list is reloaded only when the dialog was accepted.
        /// </summary>
        private void EditarActual() { if (Editar(this, Actual())) Cargar(); }

        // -------------------- Rutinas reutilizables --------------------

        public static bool Nuevo(Control owner)
        {
            // Stops before opening the dialog when PermisosUi.Exigir returns false for the
            // economia.ver key. Passing null to frmGasto opens it for a new expense, and the using
            // statement disposes the dialog after it closes.
            if (!PermisosUi.Exigir(owner, "economia.ver")) return false;
            using var dlg = new frmGasto(null);
            if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
            Avisos.Exito(owner, T("Gastos_Guardado", "Gasto guardado."));
            return true;
        }

        public static bool Editar(Control owner, Gasto? g)
        {
            // Returns false without opening a dialog when no expense is selected or
            // PermisosUi.Exigir refuses.
            if (g == null || !PermisosUi.Exigir(owner, "economia.ver")) return false;
            using var dlg = new frmGasto(g);
            if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
            Avisos.Exito(owner, T("Gastos_Guardado", "Gasto guardado."));
            return true;
        }

        public static bool Eliminar(Control owner, Gasto? g)
        {
            if (g == null || !PermisosUi.Exigir(owner, "economia.ver")) return false;
            // The confirmation shows the concept, date and total so the user can recognise which
            // expense will be deleted.
            if (!UiKit.Confirmar(owner, string.Format(T("Gastos_ConfirmarEliminar",
                "¿Eliminar el gasto «{0}» del {1:dd/MM/yyyy} ({2:C2})?"), g.Concepto, g.Fecha, g.Total))) return false;
            // Any error from the service is shown to the user and returns false, so the caller
            // does not reload the list.
            try { GastosService.Eliminar(g.Id); Avisos.Exito(owner, T("Gastos_Eliminado", "Gasto eliminado.")); return true; }
            catch (Exception ex) { UiKit.Error(owner, ex); return false; }
        }
    }
}
