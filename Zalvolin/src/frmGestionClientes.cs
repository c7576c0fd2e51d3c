/*
 * Runs the customer list window: the constructor builds the grid columns, loads every customer,
 * fills the activity combo, adds the CSV import, drop-out and capitalisation buttons to the bottom
 * tool strip, wires the context menu and finally applies permissions. The search box, activity
 * combo and state radios all feed ClienteRepository, and every reload passes through
 * RejillaOrdenable.Asignar, so other methods read the bound Cliente objects back through
 * DataBoundItem. Saving an existing client's card swaps that one bound item in place. New clients
 * and operations run through MenuClientes instead re-run the current filter and put the cursor
 * back on the same client id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Views;
using static Zalvolin.Views.UiKit;

namespace Zalvolin
{
    public partial class frmGestionClientes : Zalvolin.Views.FormBase
    {
        /// <summary>
        /// Kept as fields rather than locals because AplicarPermisos has to reach both buttons
        /// after the constructor creates them. The drop-out button gets no permission check and
        /// stays local.
        /// </summary>
        private ToolStripButton btnImportarCsv;
        private ToolStripButton btnMayusculas;

        /// <summary>
        /// Order matters. Columns must exist before CargarClientes binds data, since
        /// AutoGenerateColumns is off. AplicarPermisos must come last because btnImportarCsv and
        /// btnMayusculas are null until they are created further down.
        /// </summary>
        public frmGestionClientes()
        {
            InitializeComponent();
            // Mono da a un cuadro de texto de la barra el ancho preferido del TextBox, que es 0; el
            // mínimo le devuelve el ancho del diseñador (en Windows ya lo tiene).
            toolStripTextBoxBuscar.TextBox.MinimumSize = new Size(150, 0);
            AsignarTextos();
            ConfigurarGrid();
            CargarClientes();
            CargarComboActividades();
            // Attached after the first loads; it changes only the displayed values, never the
            // bound Cliente objects.
            dgClientes.CellFormatting += dgClientes_CellFormatting;
            // Importar desde CSV.
            btnImportarCsv = new ToolStripButton(
                Infrastructure.IdiomaManager.GetTexto("Clientes_ImportarCsv", "Importar CSV…"));
            btnImportarCsv.Click += (s, e) => ImportarCsv();
            toolStripClientes.Items.Add(new ToolStripSeparator());
            toolStripClientes.Items.Add(btnImportarCsv);

            // Clientes que parecen haber dejado de venir.
            var btnBajas = new ToolStripButton(
                Infrastructure.IdiomaManager.GetTexto("PosiblesBajas_Titulo", "Posibles bajas"))
            {
                ToolTipText = Infrastructure.IdiomaManager.GetTexto(
                    "PosiblesBajas_Ayuda", "Clientes que parecen haber dejado de venir")
            };
            btnBajas.Click += (s, e) => AbrirVentana<frmPosiblesBajas>();
            this.toolStripClientes.Items.Add(btnBajas);

            // Normalizar mayúsculas de un vistazo.
            this.btnMayusculas = new ToolStripButton(
                Infrastructure.IdiomaManager.GetTexto("Mayusculas_Titulo", "Normalizar mayúsculas"))
            {
                ToolTipText = Infrastructure.IdiomaManager.GetTexto(
                        "Mayusculas_AyudaClientes",
                        "Pasar a mayúscula inicial los nombres y apellidos escritos todo en mayúsculas")
            };
            this.btnMayusculas.Click += (s, e) =>
            {
                // The dialog is modal and disposed when the handler ends. The list is reloaded
                // with GetAll only when it returns OK, so a cancel leaves the grid as it was.
                using var ventana = new frmNormalizarMayusculas(clientes: true);
                if (ventana.ShowDialog(this) == DialogResult.OK)
                {
                    CargarClientes();
                }
            };
            this.toolStripClientes.Items.Add(this.btnMayusculas);
            ConfigurarMenuContextual();
            AplicarPermisos();
        }

        /// <summary>
        /// Each button is passed with the permission key it needs. The normalisation button is
        /// checked against two keys, and the second check runs only when the first call returns
        /// true.
        /// </summary>
        private void AplicarPermisos()
        {
            PermisosUi.Aplicar(btnNuevoCliente, "clientes.editar");
            PermisosUi.Aplicar(btnEditarCliente, "clientes.editar");
            PermisosUi.Aplicar(btnEliminarCliente, "clientes.borrar");
            PermisosUi.Aplicar(btnImprimirCliente, "clientes.exportar");
            // Importar CSV escribe clientes.
            PermisosUi.Aplicar(btnImportarCsv, "clientes.exportar");
            // La normalización escribe en la base; se oculta si no puede editar.
            if (PermisosUi.Aplicar(btnMayusculas, "clientes.editar"))
            {
                PermisosUi.Aplicar(btnMayusculas, "clientes.exportar");
            }
        }

        /// <summary>
        /// Replaces the designer captions with texts looked up by key; the group box and the tool
        /// strip label share the Texto_Filtro key.
        /// </summary>
        private void AsignarTextos()
        {
            this.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Clientes", "-Clientes");
            this.btnNuevoCliente.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Nuevo", "-Nuevo");
            this.btnEditarCliente.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Editar", "-Editar");
            this.btnEliminarCliente.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Eliminar", "-Eliminar");
            this.btnImprimirCliente.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Imprimir", "-Imprimir");
            this.btnCerrarClientes.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Cerrar", "-Cerrar");
            this.gbFiltros.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Filtro", "-Filtro");
            this.rbClientesActivos.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Filtro_Activos", "-Activos");
            this.rbClientesInactivos.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Filtro_Inactivos", "-Inactivos");
            this.rbClientesTodos.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Filtro_Todos", "-Todos");
            this.lblFilter.Text = Infrastructure.IdiomaManager.GetTexto("Texto_Filtro", "-Filtro");
        }

        private void ConfigurarGrid()
        {
            this.dgClientes.AllowUserToAddRows = false;
            this.dgClientes.AllowUserToDeleteRows = false;
            this.dgClientes.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgClientes.MultiSelect = true;
            // Columns are built by hand below. With AutoGenerateColumns off, a Cliente property
            // without a column here is never shown, and each DataPropertyName names the property
            // its column displays.
            this.dgClientes.AutoGenerateColumns = false;
            // Desmarca la ReadOnly general para que la columna Seleccionar pueda ser editable
            this.dgClientes.ReadOnly = false;
            this.dgClientes.Columns.Clear();

            // This column has no DataPropertyName, so it is unbound. Its ticks live only in the
            // grid rows and are gone after every rebind, and CellFormatting skips it.
            var colSeleccionar = new DataGridViewCheckBoxColumn
            {
                Name = "Seleccionar",
                HeaderText = "✓",   // el "✓" va en la cabecera fija
                Width = 40,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            this.dgClientes.Columns.Add(colSeleccionar);

            // RecargarManteniendoSeleccion looks this column up by its Name "id" to decide where
            // the cursor lands, so that Name must stay as it is.
            var colId = new DataGridViewTextBoxColumn
            {
                Name = "id",
                HeaderText = "Ref#",
                DataPropertyName = "Id"
            };
            this.dgClientes.Columns.Add(colId);

            var colNif = new DataGridViewTextBoxColumn
            {
                Name = "nif",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Nif", "-NIF").ToUpper(),
                DataPropertyName = "Nif"
            };
            this.dgClientes.Columns.Add(colNif);

            var colNombre = new DataGridViewTextBoxColumn
            {
                Name = "nombre",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Nombre", "-Nombre").ToUpper(),
                DataPropertyName = "Nombre"
            };
            this.dgClientes.Columns.Add(colNombre);

            var colApellidos = new DataGridViewTextBoxColumn
            {
                Name = "apellidos",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Apellidos", "-Apellidos").ToUpper(),
                DataPropertyName = "Apellidos",
                Width = 125
            };
            this.dgClientes.Columns.Add(colApellidos);

            var colDireccion = new DataGridViewTextBoxColumn
            {
                Name = "direccion",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Direccion", "-Dirección").ToUpper(),
                DataPropertyName = "Direccion",
                Width = 180
            };
            this.dgClientes.Columns.Add(colDireccion);

            var colProvincia = new DataGridViewTextBoxColumn
            {
                Name = "provincia",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Provincia", "-Provincia").ToUpper(),
                DataPropertyName = "Provincia"
            };
            this.dgClientes.Columns.Add(colProvincia);

            var colTelefono = new DataGridViewTextBoxColumn
            {
                Name = "telefono1",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Telefono", "-Teléfono").ToUpper(),
                DataPropertyName = "Telefono1"
            };
            this.dgClientes.Columns.Add(colTelefono);

            var colEmail = new DataGridViewTextBoxColumn
            {
                Name = "email",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Email", "-Email").ToUpper(),
                DataPropertyName = "Email",
                Width = 150
            };
            this.dgClientes.Columns.Add(colEmail);

            var colMemo = new DataGridViewTextBoxColumn
            {
                Name = "memo",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Memo", "-Notas").ToUpper(),
                DataPropertyName = "Memo",
                Width = 150
            };
            this.dgClientes.Columns.Add(colMemo);

            var colDato1 = new DataGridViewTextBoxColumn
            {
                Name = "dato1",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Dato1", "-Dato 1").ToUpper(),
                DataPropertyName = "Dato1"
            };
            this.dgClientes.Columns.Add(colDato1);

            var colDato2 = new DataGridViewTextBoxColumn
            {
                Name = "dato2",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Dato2", "-Dato 2").ToUpper(),
                DataPropertyName = "Dato2"
            };
            this.dgClientes.Columns.Add(colDato2);

            var colDato3 = new DataGridViewTextBoxColumn
            {
                Name = "dato3",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Dato3", "-Dato 3").ToUpper(),
                DataPropertyName = "Dato3"
            };
            this.dgClientes.Columns.Add(colDato3);

            var colDato4 = new DataGridViewTextBoxColumn
            {
                Name = "dato4",
                HeaderText = Infrastructure.IdiomaManager.GetTexto("Cliente_Dato4", "-Dato 4").ToUpper(),
                DataPropertyName = "Dato4"
            };
            this.dgClientes.Columns.Add(colDato4);

            // Bloquea la edición de todas las columnas EXCEPTO Seleccionar
            foreach (DataGridViewColumn col in this.dgClientes.Columns)
            {
                // Matched by Name, so this string must stay equal to the checkbox column's Name,
                // or that column becomes read-only too.
                if (col.Name != "Seleccionar")
                {
                    col.ReadOnly = true;
                }
            }

            // Gris para inactivos:
            this.dgClientes.RowPrePaint += (s, e) =>
            {
                // RowPrePaint runs for each row before it is drawn, so the colour follows the
                // Activo value of whatever Cliente the row is bound to at that moment.
                var row = this.dgClientes.Rows[e.RowIndex];

                // Rows not bound to a Cliente keep whatever style they already have.
                if (row.DataBoundItem is Cliente cliente)
                {
                    // Cambia el color de las filas en función de activo/inactivo
                    if (!cliente.Activo)
                    {
                        // Inactive clients keep the grid's background; only the text turns grey.
                        row.DefaultCellStyle.BackColor = this.dgClientes.DefaultCellStyle.BackColor;
                        row.DefaultCellStyle.ForeColor = Color.Gray;
                    }
                    else
                    {
                        // The row style persists between paints, so it has to be reset explicitly.
                        // Otherwise, after AbrirFicha swaps in a saved client that was
                        // reactivated, the same row would stay grey.
                        row.DefaultCellStyle.BackColor = this.dgClientes.DefaultCellStyle.BackColor;
                        row.DefaultCellStyle.ForeColor = this.dgClientes.DefaultCellStyle.ForeColor;
                    }
                }
            };
        }

        private void dgClientes_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Skips unbound columns, which here means only the checkbox column, so its boolean is
            // never turned into text.
            if (string.IsNullOrEmpty(this.dgClientes.Columns[e.ColumnIndex].DataPropertyName))
            {
                return;
            }

            // When the mayusculas_visuales setting is on, each bound value is drawn in upper case:
            // "García" shows as "GARCÍA". FormattingApplied marks the value as final for the grid,
            // while the stored Cliente keeps its own casing.
            if (ConfigManager.Cargar().config.mayusculas_visuales && e.Value != null)
            {
                e.Value = e.Value.ToString().ToUpper();
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// Loads every client whatever the filter controls hold and hands the list to
        /// RejillaOrdenable.Asignar for display.
        /// </summary>
        private void CargarClientes()
        {
            var clientes = ClienteRepository.GetAll();
            RejillaOrdenable.Asignar(dgClientes, clientes);
        }

        private void AplicarFiltros()
        {
            // For example, "  Ana " becomes "ana"; an empty box gives "" rather than null.
            var texto = toolStripTextBoxBuscar.Text.Trim().ToLower();

            // Null only when nothing is selected; the "all activities" entry carries 0, and that 0
            // is what reaches Filtrar.
            int? actividadId = (toolStripComboBoxActividades.SelectedItem as Item<int>)?.Valor;

            bool? activo = null;
            if (rbClientesActivos.Checked)
            {
                activo = true;
            }
            if (rbClientesInactivos.Checked)
            {
                activo = false;
            }

            var clientes = ClienteRepository.Filtrar(texto, actividadId, activo);
            RejillaOrdenable.Asignar(dgClientes, clientes);
        }

        private void CargarComboActividades()
        {
            var cbActividades = this.toolStripComboBoxActividades.ComboBox;
            // El orden lo fija este método (alfabético, "Todas" primero); no
            // conviene ordenar los ítems al añadirlos.
            cbActividades.Sorted = false;
            // Clearing first lets the method run again without duplicating entries.
            cbActividades.Items.Clear();

            // Opción "Todas"
            cbActividades.Items.Add(new Item<int>(
                Infrastructure.IdiomaManager.GetTexto("Texto_TodasLasActividades", "-Todas las actividades"),
                0));

            var actividades = ActividadesRepository.GetAll(true);
            // Ordered case-insensitively in the current culture, so "aerobic", "Pilates" and
            // "zumba" come out in that order whatever their capitalisation.
            foreach (var act in actividades.OrderBy(a => a.Nombre, StringComparer.CurrentCultureIgnoreCase))
            {
                cbActividades.Items.Add(new Item<int>(act.Nombre, act.Id));
            }

            cbActividades.SelectedIndex = 0;
        }

        #region Evento de Cambio de filtro

        /// <summary>
        /// Every filter input calls the same method, so text, activity and state are always applied
        /// together. Each keystroke runs a new query.
        /// </summary>
        private void toolStripTextBoxBuscar_TextChanged(object sender, EventArgs e)
        {
            AplicarFiltros();
        }

        private void toolStripComboBoxActividades_SelectedIndexChanged(object sender, EventArgs e)
        {
            AplicarFiltros();
        }

        private void btnActivos_Click(object sender, EventArgs e)
        {
            AplicarFiltros();
        }

        private void btnInactivos_Click(object sender, EventArgs e)
        {
            AplicarFiltros();
        }

        #endregion

        // Importa clientes desde un CSV: primero simula la importación y pide
        // confirmación mostrando el resultado previsto.
        private void ImportarCsv()
        {
            using var dialogo = new OpenFileDialog
            {
                Filter = "CSV (*.csv)|*.csv|Texto (*.txt)|*.txt",
                Title = "Importar clientes"
            };
            if (dialogo.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                // This first pass is a simulation whose counts and warnings feed the confirmation.
                // The real import runs only after the user answers Yes.
                var previsto = Services.ImportadorCsvClientes.Importar(
                    dialogo.FileName, soloSimular: true);

                // An empty warning list adds no section. Otherwise only the first 15 are shown:
                // with 40 warnings, the message lists 15.
                string avisos = previsto.Avisos.Count == 0
                    ? ""
                    : "\n\nAvisos:\n" + string.Join(
                        "\n", previsto.Avisos.Take(15));
                if (MessageBox.Show(this,
                        $"Se importarán {previsto.Importados} cliente(s) y se " +
                        $"omitirán {previsto.Omitidos}.{avisos}\n\n¿Continuar?",
                        "Importar CSV", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                // The same path is read again for the real run, and the success message uses this
                // second pass's count, not the preview's.
                var resultado = Services.ImportadorCsvClientes.Importar(
                    dialogo.FileName, soloSimular: false);
                Avisos.Exito(this,
                    $"{resultado.Importados} cliente(s) importados.");
                CargarClientes();
            }
            catch (Exception ex)
            {
                // Any exception from either pass ends here, including one raised after the user
                // confirmed. In that case the grid is not reloaded.
                MessageBox.Show(this, ex.Message, "Importar CSV",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnCerrarClientes_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnNuevoCliente_Click(object sender, EventArgs e)
        {
            // The callback may run after this window has already been closed, and the IsDisposed
            // check guards against touching the disposed grid. The reload keeps the current filter
            // and cursor.
            frmCliente.NuevaFicha(nuevo =>
            {
                // Al guardar el alta hay que recargar la rejilla para que el
                // cliente aparezca sin tener que cerrar esta ventana.
                if (!IsDisposed)
                {
                    RecargarManteniendoSeleccion();
                }
            });
        }

        /// <summary>
        /// The designer wires this to CellDoubleClick, so it fires wherever in a cell the
        /// double-click lands.
        /// </summary>
        private void dgClientes_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return; // Cabecera: no hay cliente que editar

            EditarCliente(e.RowIndex);
        }

        private void btnEditarCliente_Click(object sender, EventArgs e)
        {
            // MultiSelect is on, but only the current row is edited, not every selected row.
            if (this.dgClientes.CurrentRow == null) return; // Si no hay fila seleccionada, sal

            EditarCliente(this.dgClientes.CurrentRow.Index);
        }

        #region Cambio de filtro de los radiobuttons

        /// <summary>
        /// Recarga la tabla con los clientes activos.
        /// </summary>
        private void rbClientesActivos_CheckedChanged(object? sender, EventArgs e)
        {
            // CheckedChanged fires both for the radio being cleared and for the one being checked;
            // the guard makes only the newly checked one reload. It passes null for text and
            // activity, so it lists all active clients whatever the search box and combo hold,
            // until the next AplicarFiltros call.
            if (rbClientesActivos.Checked)
            {
                var clientes = ClienteRepository.Filtrar(null, null, true);
                RejillaOrdenable.Asignar(dgClientes, clientes);
            }
        }

        /// <summary>
        /// Recarga la tabla con los clientes inactivos.
        /// </summary>
        private void rbClientesInactivos_CheckedChanged(object? sender, EventArgs e)
        {
            // Same guard as above; loads only inactive clients, ignoring the text and the
            // activity.
            if (rbClientesInactivos.Checked)
            {
                var clientes = ClienteRepository.Filtrar(null, null, false);
                RejillaOrdenable.Asignar(dgClientes, clientes);
            }
        }

        /// <summary>
        /// Recarga la tabla con todos los clientes.
        /// </summary>
        private void rbClientesTodos_CheckedChanged(object? sender, EventArgs e)
        {
            if (rbClientesTodos.Checked)
            {
                // Uses GetAll rather than Filtrar, so the search text and activity are ignored
                // here as well.
                var clientes = ClienteRepository.GetAll();
                RejillaOrdenable.Asignar(dgClientes, clientes);
            }
        }

        #endregion

        private void EditarCliente(int rowIndex)
        {
            // The cast yields null when the row is not bound to a Cliente, and then no card opens.
            var cliente = dgClientes.Rows[rowIndex].DataBoundItem as Cliente;

            if (cliente != null)
            {
                AbrirFicha(cliente.Id);
            }
        }

        // No se toca la fila del grid mientras el cliente está abierto: solo
        // se sustituye por la versión guardada al guardar.
        private void AbrirFicha(int clienteId) =>
            frmCliente.AbrirFicha(clienteId, frmCliente.PestanaFicha.General, guardado =>
            {
                // Returns without change when the grid's DataSource is not an IList<Cliente>.
                var coleccion = dgClientes.DataSource as IList<Cliente>;
                if (coleccion == null) return;
                // ToList is only a copy used to get FindIndex; the write below goes to the real
                // bound list.
                int i = coleccion.ToList()
                    .FindIndex(x => x.Id == guardado.Id);
                // If the client is no longer listed, for example after a filter change while the
                // card was open, the index is -1 and nothing is replaced.
                if (i < 0) return;
                coleccion[i] = guardado;
                // Forces a repaint so the new values and the RowPrePaint colour show at once.
                dgClientes.Refresh();
            });

        // Una única definición de las opciones del clic derecho: la comparten
        // la rejilla y el botón Eliminar.
        private Cliente? ClienteSeleccionado =>
            dgClientes.CurrentRow?.DataBoundItem as Cliente;

        private void ConfigurarMenuContextual()
        {
            // The id is read through a delegate each time an option runs, so the menu acts on the
            // row that is current at that moment. After an operation it calls
            // RecargarManteniendoSeleccion.
            var menu = new MenuClientes(
                this,
                () => ClienteSeleccionado?.Id,
                RecargarManteniendoSeleccion);
            Views.UiKit.SeleccionarConBotonDerecho(dgClientes);
            dgClientes.ContextMenuStrip = menu.Crear();
        }

        // Tras una operación el filtro en curso (buscar/actividad/estado) debe
        // reaplicarse, o un cliente dado de baja seguiría en el listado y se
        // podría volver a tirar la baja. Además se reposiciona el cursor donde
        // estaba: sin esto, cada operación de la lista devuelve al cliente al
        // principio y hay que localizarlo a mano una y otra vez.
        private void RecargarManteniendoSeleccion()
        {
            // The id is captured before the rebind, because AplicarFiltros replaces the rows and
            // the previous current row is gone.
            var id = ClienteSeleccionado?.Id;
            AplicarFiltros();

            if (id is null)
            {
                return;
            }

            var fila = dgClientes.Rows.Cast<DataGridViewRow>().FirstOrDefault(
                r => (r.DataBoundItem as Cliente)?.Id == id);
            // If the client is filtered out, for example deactivated while "Activos" is checked,
            // there is no row to select, and the cursor stays wherever the rebind left it.
            if (fila is null)
            {
                return;
            }

            // Needed because MultiSelect is on and the rebind may leave another row selected
            // alongside this one.
            dgClientes.ClearSelection();
            fila.Selected = true;
            // The index is at least 1, so the cursor never lands on the checkbox column at index
            // 0. With the columns built in ConfigurarGrid, "id" is at index 1, which gives cell 1
            // of the found row.
            dgClientes.CurrentCell = fila.Cells[
                Math.Max(1, dgClientes.Columns["id"]?.Index ?? 1)];
        }

        private void btnEliminarCliente_Click(object sender, EventArgs e)
        {
            // With no current row bound to a Cliente, there is nothing to deactivate or
            // reactivate.
            if (ClienteSeleccionado == null) return;

            // A fresh MenuClientes with the same delegates as the context menu, so this button and
            // the right-click option behave alike.
            new MenuClientes(
                this,
                () => ClienteSeleccionado?.Id,
                RecargarManteniendoSeleccion).BajaOReactivar();
        }

        private void btnImprimirCliente_Click(object sender, EventArgs e)
        {
            // The reports window opens only after the "informes" licence check passes.
            if (!LicenciaUi.Exigir(this, "informes")) return;
            AbrirVentana<frmInformes>();
        }
    }
}
