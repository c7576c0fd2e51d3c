/*
 * Review dialog shown by the wizard between the analysis and the migration. One tab lists the
 * incidents, with the action chosen for each (only the actions it admits) and the corrected value
 * where Corregir is admitted; the other lists the proposed capitalisation changes with a box to
 * apply each one. Nothing is copied while editing: Aceptar writes the grids back into the same
 * Incidencia and CambioNombre objects of the analysis and closes with OK, but only once no
 * incident is left undecided, because Programa.Migrar refuses to run with any.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zalvolin.Migrador;

public class frmRevisionMigracion : Form
{
    readonly Programa.Analisis _analisis;
    readonly DataGridView dgvIncidencias, dgvCambios;

    public frmRevisionMigracion(Programa.Analisis analisis)
    {
        _analisis = analisis;
        Text = "Revisión de los datos antes de migrar";
        ClientSize = new Size(980, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        MinimizeBox = false;

        var lblAyuda = new Label
        {
            Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 8, 8, 0),
            Text = "Decida qué hacer con cada incidencia (importar tal cual, excluir el registro o corregirlo con el valor indicado) "
                 + "y qué cambios de mayúsculas aplicar. Las marcadas «SinDecidir» hay que decidirlas antes de migrar."
        };

        dgvIncidencias = Rejilla();
        dgvIncidencias.Columns.Add(Texto("Gravedad", 60));
        dgvIncidencias.Columns.Add(Texto("Regla", 150));
        dgvIncidencias.Columns.Add(Texto("Ámbito", 70));
        dgvIncidencias.Columns.Add(Texto("Registro", 180));
        dgvIncidencias.Columns.Add(Texto("Detalle", 260));
        dgvIncidencias.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "Acción", Width = 100, FlatStyle = FlatStyle.Flat });
        dgvIncidencias.Columns.Add(Texto("Corrección", 120, false));
        foreach (var i in analisis.Incidencias)
        {
            var n = dgvIncidencias.Rows.Add(i.Gravedad.ToString(), i.Regla, i.Ambito, i.Descripcion ?? i.Registro, i.Detalle, null, i.ValorCorregido);
            var fila = dgvIncidencias.Rows[n];
            fila.Tag = i;
            // Cada incidencia ofrece solo las acciones que admite; «SinDecidir» aparece solo mientras lo esté.
            var combo = (DataGridViewComboBoxCell)fila.Cells[5];
            if (i.Accion == AccionIncidencia.SinDecidir) combo.Items.Add(AccionIncidencia.SinDecidir.ToString());
            foreach (var a in i.Admite) combo.Items.Add(a.ToString());
            if (!combo.Items.Contains(i.Accion.ToString())) combo.Items.Add(i.Accion.ToString());
            combo.Value = i.Accion.ToString();
            var corregible = i.Admite.Contains(AccionIncidencia.Corregir);
            fila.Cells[6].ReadOnly = !corregible;
            fila.Cells[6].ToolTipText = corregible ? i.QueCorrige : "";
            if (i.Gravedad == GravedadIncidencia.Error) fila.DefaultCellStyle.ForeColor = Color.Crimson;
        }

        dgvCambios = Rejilla();
        dgvCambios.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Aplicar", Width = 60 });
        dgvCambios.Columns.Add(Texto("Ámbito", 90));
        dgvCambios.Columns.Add(Texto("Id", 60));
        dgvCambios.Columns.Add(Texto("Campo", 110));
        dgvCambios.Columns.Add(Texto("Antes", 300));
        dgvCambios.Columns.Add(Texto("Después", 300));
        foreach (var c in analisis.CambiosNombre)
            dgvCambios.Rows[dgvCambios.Rows.Add(c.Aplicar, c.Ambito, c.Id, c.Campo, c.Antes, c.Despues)].Tag = c;

        var pestanas = new TabControl { Dock = DockStyle.Fill };
        pestanas.TabPages.Add(Pestana($"Incidencias ({analisis.Incidencias.Count})", dgvIncidencias));
        pestanas.TabPages.Add(Pestana($"Cambios de mayúsculas ({analisis.CambiosNombre.Count})", dgvCambios));
        if (analisis.Incidencias.Count == 0) pestanas.SelectedIndex = 1;

        var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 46, Padding = new Padding(8) };
        var btnCancelar = new Button { Text = "Cancelar", Size = new Size(100, 28), DialogResult = DialogResult.Cancel };
        var btnAceptar = new Button { Text = "Continuar y migrar", Size = new Size(150, 28) };
        btnAceptar.Click += (_, _) => Aceptar();
        pie.Controls.AddRange([btnCancelar, btnAceptar]);
        CancelButton = btnCancelar;

        Controls.Add(pestanas);
        Controls.Add(pie);
        Controls.Add(lblAyuda);
    }

    static DataGridView Rejilla() => new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
        EditMode = DataGridViewEditMode.EditOnEnter, BackgroundColor = SystemColors.Window
    };

    static DataGridViewTextBoxColumn Texto(string titulo, int ancho, bool soloLectura = true)
        => new() { HeaderText = titulo, Width = ancho, ReadOnly = soloLectura, SortMode = DataGridViewColumnSortMode.NotSortable };

    static TabPage Pestana(string titulo, Control contenido)
    {
        var p = new TabPage(titulo);
        p.Controls.Add(contenido);
        return p;
    }

    /// <summary>Vuelca lo elegido en las incidencias y cambios del análisis y cierra con OK.</summary>
    void Aceptar()
    {
        // Confirma la celda que se esté editando para que su valor cuente.
        dgvIncidencias.EndEdit();
        dgvCambios.EndEdit();
        var sinDecidir = dgvIncidencias.Rows.Cast<DataGridViewRow>()
            .Count(f => Accion(f) == AccionIncidencia.SinDecidir);
        if (sinDecidir > 0)
        {
            MessageBox.Show(this, $"Quedan {sinDecidir} incidencia(s) sin decidir: elija importar, excluir o corregir en cada una.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        foreach (DataGridViewRow f in dgvIncidencias.Rows)
        {
            var i = (Incidencia)f.Tag;
            i.Accion = Accion(f);
            if (!f.Cells[6].ReadOnly) i.ValorCorregido = Convert.ToString(f.Cells[6].Value)?.Trim();
        }
        foreach (DataGridViewRow f in dgvCambios.Rows)
            ((CambioNombre)f.Tag).Aplicar = f.Cells[0].Value is true;
        DialogResult = DialogResult.OK;
    }

    static AccionIncidencia Accion(DataGridViewRow f)
        => Enum.TryParse<AccionIncidencia>(Convert.ToString(f.Cells[5].Value), out var a) ? a : AccionIncidencia.SinDecidir;
}
