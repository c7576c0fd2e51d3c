/*
 * Edits the catalogue of pass types in a grid bound to a BindingList that BonosService fills.
 * "Nuevo" appends a row to that list, and "Guardar" commits the pending cell edit, saves every
 * item one by one, then rebuilds the list from the service. Ticking "Ver inactivos" also rebuilds
 * the list, so unsaved changes are lost.
 */
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin;

/// <summary>
/// Catálogo de bonos que se venden: sesiones, precio base, IVA y caducidad. Se editan
/// directamente en la rejilla y se guardan todos a la vez.
/// </summary>
public class frmTiposBono : FormBase
{
    private readonly BonosService _svc = new();
    private readonly DataGridView dg;
    private readonly CheckBox chkInactivos;
    /// <summary>
    /// Set in Cargar, which the constructor calls, and always replaced as a whole object rather
    /// than cleared.
    /// </summary>
    private BindingList<TipoBono> _lista = null!;

    public frmTiposBono()
    {
        Text = "Tipos de bono";
        ClientSize = new Size(900, 520);

        var bar = UiKit.BarraHerramientas();
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Plus, "Nuevo", (_, _) =>
        {
            // Adding to the bound BindingList is enough to make the grid show the new row, with no
            // explicit refresh.
            _lista.Add(new TipoBono { Nombre = "Nuevo bono" });
            dg.CurrentCell = dg.Rows[dg.Rows.Count - 1].Cells[0];
        }, 95);
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Save, "Guardar", (_, _) => Guardar(), 100);
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.TimesCircle, "Cerrar", (_, _) => Close(), 90);

        chkInactivos = new CheckBox { Text = "Ver inactivos", ForeColor = Color.White, AutoSize = true, Location = new Point(320, 16) };
        // Reloads straight away, which drops any rows added or edited but not yet saved.
        chkInactivos.CheckedChanged += (_, _) => Cargar();
        bar.Controls.Add(chkInactivos);

        dg = UiKit.Rejilla(false);
        dg.Columns.Add(UiKit.Col("Nombre", "Nombre", 220, null, false, false, true));
        dg.Columns.Add(UiKit.Col("Sesiones", "Sesiones", 70, null, true));
        dg.Columns.Add(UiKit.Col("Precio", "Precio (sin IVA)", 110, "N2", true));
        dg.Columns.Add(UiKit.Col("TipoIva", "IVA %", 60, "0.##", true));
        dg.Columns.Add(UiKit.Col("CaducidadDias", "Caduca (días)", 100, null, true));
        // Solo se ofrecen las actividades que están en marcha, y las inactivas que algún tipo de
        // bono ya usa, para que esos bonos puedan mostrarse.
        var usadas = _svc.Tipos(false).Select(t => t.ActividadId).ToList();
        var actividad = new DataGridViewComboBoxColumn
        {
            DataPropertyName = "ActividadId", HeaderText = "Actividad", Width = 170,
            DisplayMember = "Texto", ValueMember = "Valor",
            DataSource = new[] { new UiKit.Item<int?>("(cualquiera)", null) }
                .Concat(ActividadesRepository.GetAll(false)
                    .Where(a => a.Activo || usadas.Contains(a.Id))
                    .OrderBy(a => a.Nombre)
                    .Select(a => new UiKit.Item<int?>(a.Nombre, a.Id)))
                .ToList(),
        };
        dg.Columns.Add(actividad);
        dg.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Activo", HeaderText = "Activo", Width = 60 });
        // Setting ThrowException to false suppresses the grid's default exception for a value it
        // cannot parse or map, and shows a short message instead.
        dg.DataError += (_, e) => { e.ThrowException = false; MessageBox.Show(this, "Valor no válido.", "Tipos de bono"); };

        Controls.Add(dg);
        Controls.Add(bar);
        Cargar();
    }

    private void Cargar()
    {
        _lista = new BindingList<TipoBono>(_svc.Tipos(!chkInactivos.Checked));
        dg.DataSource = _lista;
    }

    private void Guardar()
    {
        // Commits the cell still being edited, so the last typed value reaches its TipoBono before
        // saving.
        dg.EndEdit();
        try
        {
            // Every row is saved, changed or not. If one throws, rows saved before it stay saved,
            // the reload is skipped and the grid keeps the user's values.
            foreach (var t in _lista) _svc.GuardarTipo(t);
            Cargar();
            Avisos.Exito(this, "Tipos de bono guardados.");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}
