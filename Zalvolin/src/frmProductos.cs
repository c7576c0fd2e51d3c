/*
 * Shows the product list in an editable grid bound to a BindingList loaded from
 * ProductosRepository, and writes every row back on save. Cargar rebuilds the list, passing the
 * negated inactive-checkbox state to the repository, and rebinds the grid. It runs at
 * construction, on checkbox change and after each successful save. Rows are recoloured as they
 * paint.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Views;
using FontAwesome.Sharp;

namespace Zalvolin
{
    public class frmProductos : FormBase
    {
        private readonly ProductosRepository _repo = new ProductosRepository();
        private readonly DataGridView dg;
        private readonly CheckBox chkInactivos;
        /// <summary>
        /// Replaced on every Cargar, so the add handler and Guardar always use the list currently
        /// bound.
        /// </summary>
        private BindingList<Producto> _lista;

        public frmProductos()
        {
            Text = "Productos";
            ClientSize = new Size(900, 560);

            Panel barra = UiKit.BarraHerramientas();
            UiKit.BotonBarra(barra, IconChar.Plus, "Nuevo", (s, e) =>
            {
                _lista.Add(new Producto { Nombre = "Nuevo producto", TipoIva = 21 });
                // Focuses the Nombre cell, column 1, of the last row, which is taken to be the
                // item just added.
                dg.CurrentCell = dg.Rows[dg.Rows.Count - 1].Cells[1];
            }, 95);
            UiKit.BotonBarra(barra, IconChar.FloppyDisk, "Guardar", (s, e) => Guardar(), 100);
            UiKit.BotonBarra(barra, IconChar.Xmark, "Cerrar", (s, e) => Close(), 90);

            chkInactivos = new CheckBox
            {
                Text = "Ver inactivos",
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(320, 16)
            };
            chkInactivos.CheckedChanged += (s, e) => Cargar();
            barra.Controls.Add(chkInactivos);

            dg = UiKit.Rejilla(false);
            dg.Columns.Add(UiKit.Col("Codigo", "Código", 90, null, false, false, false));
            dg.Columns.Add(UiKit.Col("Nombre", "Nombre", 250, null, false, false, true));
            dg.Columns.Add(UiKit.Col("Categoria", "Categoría", 130, null, false, false, false));
            dg.Columns.Add(UiKit.Col("Precio", "Precio (sin IVA)", 110, "N2", true, false, false));
            dg.Columns.Add(UiKit.Col("TipoIva", "IVA %", 60, "0.##", true, false, false));
            dg.Columns.Add(UiKit.Col("Stock", "Stock", 70, null, true, false, false));
            dg.Columns.Add(UiKit.Col("StockAlerta", "Alerta", 70, null, true, false, false));
            dg.Columns.Add(new DataGridViewCheckBoxColumn
            {
                DataPropertyName = "Activo",
                HeaderText = "Activo",
                Width = 60
            });
            dg.DataError += (s, e) =>
            {
                // Stops the grid throwing when a typed value cannot be converted; the message is
                // shown instead.
                e.ThrowException = false;
                MessageBox.Show(this, "Valor no válido.", "Productos");
            };

            // Marca en color las filas cuyo stock está en o bajo la alerta
            dg.RowPrePaint += (s, e) =>
            {
                // Header painting arrives with index -1, which has no bound item.
                if (e.RowIndex < 0) return;
                var p = dg.Rows[e.RowIndex].DataBoundItem as Producto;
                // Both values must be set; for example, stock 3 with alert 5 paints the row
                // crimson.
                if (p != null && p.Stock != null && p.StockAlerta != null &&
                    p.Stock <= p.StockAlerta)
                    dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Crimson;
                else
                    dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Empty;
            };

            Controls.Add(dg);
            Controls.Add(barra);
            // Runs last because Cargar reads chkInactivos and dg, both assigned above.
            Cargar();
        }

        private void Cargar()
        {
            _lista = new BindingList<Producto>(_repo.ObtenerTodos(!chkInactivos.Checked));
            dg.DataSource = _lista;
        }

        private void Guardar()
        {
            // Commits the cell being edited into its Producto; without this, the last typed value
            // would not be saved.
            dg.EndEdit();
            try
            {
                // Saves one at a time, so if one throws, earlier rows stay saved and the grid is
                // not reloaded.
                foreach (var p in _lista)
                    _repo.Guardar(p);
                // Reloads so the grid shows what the repository now returns.
                Cargar();
                Avisos.Exito(this, "Productos guardados.");
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }
    }
}
