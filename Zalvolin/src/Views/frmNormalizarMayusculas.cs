/*
 * Lists proposed case changes for client or activity names, lets the user tick, untick or edit
 * each one, and applies the ticked ones. Cargar asks NormalizacionNombresService for proposals and
 * binds them through _cambios, which Marcar, Resumen and Aplicar all share. For clients, the three
 * toolbar checkboxes are passed to the service as options. Any change to them reloads the list,
 * which drops earlier ticks and edits. Aplicar commits the pending grid edit, confirms using the
 * number of ticked items, and then hands the whole list to the service.
 */
using System.ComponentModel;
using Zalvolin.Infrastructure;
using Zalvolin.Services;

namespace Zalvolin.Views
{
    /// <summary>
    /// Pasa los nombres escritos todo en mayúsculas o en minúsculas a mayúscula inicial.
    /// <para/>
    /// Muestra lo que cambiaría y deja desmarcar línea a línea antes de aplicar.
    /// Las facturas ya emitidas conservan el nombre con el que se emitieron.
    /// </summary>
    public class frmNormalizarMayusculas : Form
    {
        /// <summary>
        /// Set once in the constructor; it decides which service method Cargar calls, the title,
        /// the first column header and whether the toolbar checkboxes are visible.
        /// </summary>
        private readonly bool _clientes;
        private readonly DataGridView _grid;
        private readonly CheckBox _chkPoblaciones;
        private readonly CheckBox _chkDirecciones;
        private readonly CheckBox _chkDatos;
        private readonly Label _lblResumen;
        /// <summary>
        /// Null until the first successful Cargar. Each reload replaces it with a new list, so
        /// earlier ticks and edits to "Después" are not kept.
        /// </summary>
        private BindingList<CambioMayusculas>? _cambios;

        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        public frmNormalizarMayusculas(bool clientes)
        {
            _clientes = clientes;
            Text = T("Mayusculas_Titulo", "Normalizar mayúsculas") + " · "
                   + (clientes ? T("Texto_Clientes", "Clientes") : T("Texto_Actividades", "Actividades"));
            ClientSize = new Size(900, 560);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);

            var lblAyuda = new Label
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(8, 6, 8, 0),
                Text = T("Mayusculas_Ayuda",
                    "Nombres escritos todo en mayúsculas o todo en minúsculas, con la propuesta en mayúscula "
                    + "inicial («MARÍA DEL CARMEN» → «María del Carmen»). Desmarque lo que no quiera cambiar o "
                    + "corrija la columna «Después». Las facturas ya emitidas conservan el nombre con el que se emitieron.")
            };

            var barra = UiKit.BarraHerramientas();
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.CheckDouble,
                T("Mayusculas_MarcarTodos", "Marcar todos"), (s, e) => Marcar(true), 130);
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Square,
                T("Mayusculas_DesmarcarTodos", "Desmarcar todos"), (s, e) => Marcar(false), 140);
            // These are visible only in client mode. For activities Cargar never reads them.
            _chkPoblaciones = new CheckBox { Text = T("Mayusculas_Poblaciones", "También poblaciones y provincias"),
                AutoSize = true, ForeColor = Color.White, Visible = _clientes };
            _chkDirecciones = new CheckBox { Text = T("Mayusculas_Direcciones", "Direcciones"),
                AutoSize = true, ForeColor = Color.White, Visible = _clientes };
            _chkDatos = new CheckBox { Text = T("Mayusculas_Datos", "Datos adicionales"),
                AutoSize = true, ForeColor = Color.White, Visible = _clientes };
            foreach (var chk in new[] { _chkPoblaciones, _chkDirecciones, _chkDatos })
            {
                // Every toggle queries the service again and rebinds the grid.
                chk.CheckedChanged += (s, e) => Cargar();
                barra.Controls.Add(chk);
            }

            _grid = UiKit.Rejilla(false);
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Aplicar",
                HeaderText = T("Mayusculas_Aplicar", "Aplicar"), Width = 60 });
            _grid.Columns.Add(UiKit.Col("Registro", clientes ? T("Texto_Cliente", "Cliente") : T("Texto_Actividad", "Actividad"), 230, soloLectura: true));
            _grid.Columns.Add(UiKit.Col("Campo", T("Mayusculas_Campo", "Campo"), 85, soloLectura: true));
            _grid.Columns.Add(UiKit.Col("Antes", T("Mayusculas_Antes", "Antes"), 230, soloLectura: true));
            _grid.Columns.Add(UiKit.Col("Despues", T("Mayusculas_Despues", "Después"), 230, rellenar: true));
            // A checkbox cell raises CellValueChanged only after its edit is committed. Committing
            // as soon as the cell turns dirty makes the summary count update on the click itself,
            // not when the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Also fires after edits to "Después"; Resumen only recounts the ticked items.
            _grid.CellValueChanged += (s, e) => Resumen();

            var panelPie = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            _lblResumen = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0) };
            var acciones = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
                Width = 360, Padding = new Padding(0, 6, 6, 0) };
            // Cerrar closes through DialogResult Cancel. Aplicar sets OK itself, and only after a
            // successful apply.
            var btnCerrar = new Button { Text = T("Texto_Cerrar", "Cerrar"), Size = new Size(100, 30), DialogResult = DialogResult.Cancel };
            var btnAplicar = new Button { Text = T("Mayusculas_AplicarCambios", "Aplicar los cambios marcados"), Size = new Size(230, 30) };
            btnAplicar.Click += (s, e) => Aplicar();
            // The right-to-left flow puts Cerrar at the far right, with the apply button to its
            // left.
            acciones.Controls.AddRange(new Control[] { btnCerrar, btnAplicar });
            panelPie.Controls.Add(_lblResumen);
            panelPie.Controls.Add(acciones);
            CancelButton = btnCerrar;

            // The grid is added first so docking gives it the space left by the help label, the
            // toolbar and the footer.
            Controls.Add(_grid);
            Controls.Add(barra);
            Controls.Add(lblAyuda);
            Controls.Add(panelPie);

            // Runs after the checkboxes are created, since Cargar reads their state in client
            // mode.
            Cargar();
        }

        private void Cargar()
        {
            try
            {
                // Client proposals take three options: towns and provinces, addresses, and
                // additional data. Activity proposals take none.
                var propuestas = _clientes
                    ? NormalizacionNombresService.ProponerClientes(_chkPoblaciones.Checked, _chkDirecciones.Checked, _chkDatos.Checked)
                    : NormalizacionNombresService.ProponerActividades();
                _cambios = new BindingList<CambioMayusculas>(propuestas);
                _grid.DataSource = _cambios;
                Resumen();
            }
            catch (Exception ex)
            {
                // On failure the previous list and grid source stay in place; on the first load
                // _cambios stays null.
                UiKit.Error(this, ex);
            }
        }

        private void Marcar(bool valor)
        {
            if (_cambios == null) return;
            foreach (var c in _cambios) c.Aplicar = valor;
            // After the flags are set in code, ResetBindings makes the grid read every row again,
            // so the checkboxes show the new state.
            _cambios.ResetBindings();
            Resumen();
        }

        private void Resumen()
        {
            // Returns early while no list has loaded yet, such as after a failed first Cargar.
            if (_cambios == null) return;
            // For example, 12 proposals with 9 ticked gives "12 cambio(s) propuesto(s), 9
            // marcado(s)."
            _lblResumen.Text = _cambios.Count == 0
                ? T("Mayusculas_Nada", "No hay nombres que normalizar.")
                : string.Format(T("Mayusculas_Resumen", "{0} cambio(s) propuesto(s), {1} marcado(s)."),
                    _cambios.Count, _cambios.Count(c => c.Aplicar));
        }

        private void Aplicar()
        {
            // EndEdit pushes a "Después" value still being typed into its item before counting and
            // applying, so the last edit is not left out.
            _grid.EndEdit();
            if (_cambios == null) return;
            int marcados = _cambios.Count(c => c.Aplicar);
            // With nothing ticked the button does nothing and shows no message.
            if (marcados == 0) return;
            if (!UiKit.Confirmar(this, string.Format(T("Mayusculas_Confirmar",
                    "Se cambiarán {0} campo(s). Las facturas ya emitidas no cambian. ¿Continuar?"), marcados)))
                return;
            try
            {
                // The full list goes to the service, unticked items included, each with its
                // Aplicar flag; the count the service returns is the one reported.
                int n = NormalizacionNombresService.Aplicar(_cambios!);
                // The notice is attached to the owner because this form is about to close; it
                // falls back to this form when there is no owner.
                Avisos.Exito(Owner ?? this, string.Format(T("Mayusculas_Hecho", "Mayúsculas normalizadas: {0} campo(s)."), n));
                // Setting DialogResult closes the modal form. On an error it stays open with the
                // same list, so the user can try again.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }
    }
}
