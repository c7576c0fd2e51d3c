namespace Zalvolin
{
    partial class frmGestionClientes
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            btnNuevoCliente = new System.Windows.Forms.Button();
            btnEditarCliente = new System.Windows.Forms.Button();
            btnEliminarCliente = new System.Windows.Forms.Button();
            btnImprimirCliente = new System.Windows.Forms.Button();
            gbFiltros = new System.Windows.Forms.GroupBox();
            flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            rbClientesInactivos = new System.Windows.Forms.RadioButton();
            rbClientesActivos = new System.Windows.Forms.RadioButton();
            rbClientesTodos = new System.Windows.Forms.RadioButton();
            btnCerrarClientes = new System.Windows.Forms.Button();
            dgClientes = new System.Windows.Forms.DataGridView();
            tableLayoutPanelClientes = new System.Windows.Forms.TableLayoutPanel();
            panelSuperiorClientes = new System.Windows.Forms.Panel();
            flpClientesBotones = new System.Windows.Forms.FlowLayoutPanel();
            toolStripClientes = new System.Windows.Forms.ToolStrip();
            toolStripTextBoxBuscar = new System.Windows.Forms.ToolStripTextBox();
            toolStripComboBoxActividades = new System.Windows.Forms.ToolStripComboBox();
            lblFilter = new System.Windows.Forms.ToolStripLabel();
            gbFiltros.SuspendLayout();
            flpFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgClientes).BeginInit();
            tableLayoutPanelClientes.SuspendLayout();
            panelSuperiorClientes.SuspendLayout();
            flpClientesBotones.SuspendLayout();
            toolStripClientes.SuspendLayout();
            SuspendLayout();
            // 
            // btnNuevoCliente
            // 
            btnNuevoCliente.AutoSize = true;
            btnNuevoCliente.Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnNuevoCliente.Image = Properties.Resources.icons8_add_user_male_skin_type_7_24;
            btnNuevoCliente.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnNuevoCliente.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            btnNuevoCliente.Location = new System.Drawing.Point(0, 0);
            btnNuevoCliente.Margin = new System.Windows.Forms.Padding(0);
            btnNuevoCliente.Name = "btnNuevoCliente";
            btnNuevoCliente.Size = new System.Drawing.Size(120, 50);
            btnNuevoCliente.TabIndex = 23;
            btnNuevoCliente.Text = "Nuevo";
            btnNuevoCliente.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnNuevoCliente.UseVisualStyleBackColor = true;
            btnNuevoCliente.Click += btnNuevoCliente_Click;
            // 
            // btnEditarCliente
            // 
            btnEditarCliente.AutoSize = true;
            btnEditarCliente.Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnEditarCliente.Image = Properties.Resources.icons8_edit_24;
            btnEditarCliente.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnEditarCliente.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            btnEditarCliente.Location = new System.Drawing.Point(120, 0);
            btnEditarCliente.Margin = new System.Windows.Forms.Padding(0);
            btnEditarCliente.Name = "btnEditarCliente";
            btnEditarCliente.Size = new System.Drawing.Size(120, 50);
            btnEditarCliente.TabIndex = 24;
            btnEditarCliente.Text = "Editar";
            btnEditarCliente.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnEditarCliente.UseVisualStyleBackColor = true;
            btnEditarCliente.Click += btnEditarCliente_Click;
            // 
            // btnEliminarCliente
            // 
            btnEliminarCliente.AutoSize = true;
            btnEliminarCliente.Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnEliminarCliente.Image = Properties.Resources.icons8_delete_24;
            btnEliminarCliente.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnEliminarCliente.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            btnEliminarCliente.Location = new System.Drawing.Point(360, 0);
            btnEliminarCliente.Margin = new System.Windows.Forms.Padding(0);
            btnEliminarCliente.Name = "btnEliminarCliente";
            btnEliminarCliente.Size = new System.Drawing.Size(120, 50);
            btnEliminarCliente.TabIndex = 25;
            btnEliminarCliente.Text = "Eliminar";
            btnEliminarCliente.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnEliminarCliente.UseVisualStyleBackColor = true;
            btnEliminarCliente.Click += btnEliminarCliente_Click;
            // 
            // btnImprimirCliente
            // 
            btnImprimirCliente.AutoSize = true;
            btnImprimirCliente.Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnImprimirCliente.Image = Properties.Resources.icons8_print_24;
            btnImprimirCliente.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnImprimirCliente.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            btnImprimirCliente.Location = new System.Drawing.Point(240, 0);
            btnImprimirCliente.Margin = new System.Windows.Forms.Padding(0);
            btnImprimirCliente.Name = "btnImprimirCliente";
            btnImprimirCliente.Size = new System.Drawing.Size(120, 50);
            btnImprimirCliente.TabIndex = 26;
            btnImprimirCliente.Text = "Imprimir";
            btnImprimirCliente.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnImprimirCliente.UseVisualStyleBackColor = true;
            btnImprimirCliente.Click += btnImprimirCliente_Click;
            // 
            // gbFiltros
            // 
            gbFiltros.AutoSize = true;
            gbFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            gbFiltros.Controls.Add(flpFiltros);
            gbFiltros.Font = new System.Drawing.Font("Cambria", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            gbFiltros.Location = new System.Drawing.Point(600, 0);
            gbFiltros.Margin = new System.Windows.Forms.Padding(0);
            gbFiltros.Name = "gbFiltros";
            gbFiltros.MinimumSize = new System.Drawing.Size(0, 50);
            gbFiltros.Padding = new System.Windows.Forms.Padding(5, 0, 5, 2);
            gbFiltros.Size = new System.Drawing.Size(261, 50);
            gbFiltros.TabIndex = 29;
            gbFiltros.TabStop = false;
            gbFiltros.Text = "Filter";
            // 
            // flpFiltros
            // 
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(rbClientesActivos);
            flpFiltros.Controls.Add(rbClientesInactivos);
            flpFiltros.Controls.Add(rbClientesTodos);
            flpFiltros.Location = new System.Drawing.Point(5, 18);
            flpFiltros.Margin = new System.Windows.Forms.Padding(0);
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Size = new System.Drawing.Size(251, 30);
            flpFiltros.TabIndex = 0;
            flpFiltros.WrapContents = false;
            // 
            // rbClientesInactivos
            // 
            rbClientesInactivos.AutoSize = true;
            rbClientesInactivos.Font = new System.Drawing.Font("Cambria", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            rbClientesInactivos.Location = new System.Drawing.Point(93, 23);
            rbClientesInactivos.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
            rbClientesInactivos.Name = "rbClientesInactivos";
            rbClientesInactivos.Size = new System.Drawing.Size(84, 20);
            rbClientesInactivos.TabIndex = 16;
            rbClientesInactivos.TabStop = true;
            rbClientesInactivos.Text = "Inactivos";
            rbClientesInactivos.UseVisualStyleBackColor = true;
            rbClientesInactivos.CheckedChanged += rbClientesInactivos_CheckedChanged;
            // 
            // rbClientesActivos
            // 
            rbClientesActivos.AutoSize = true;
            rbClientesActivos.Font = new System.Drawing.Font("Cambria", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            rbClientesActivos.Location = new System.Drawing.Point(10, 23);
            rbClientesActivos.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
            rbClientesActivos.Name = "rbClientesActivos";
            rbClientesActivos.Size = new System.Drawing.Size(73, 20);
            rbClientesActivos.TabIndex = 15;
            rbClientesActivos.TabStop = true;
            rbClientesActivos.Text = "Activos";
            rbClientesActivos.UseVisualStyleBackColor = true;
            rbClientesActivos.CheckedChanged += rbClientesActivos_CheckedChanged;
            // 
            // rbClientesTodos
            // 
            rbClientesTodos.AutoSize = true;
            rbClientesTodos.Checked = true;
            rbClientesTodos.Font = new System.Drawing.Font("Cambria", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            rbClientesTodos.Location = new System.Drawing.Point(187, 23);
            rbClientesTodos.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
            rbClientesTodos.Name = "rbClientesTodos";
            rbClientesTodos.Size = new System.Drawing.Size(64, 20);
            rbClientesTodos.TabIndex = 17;
            rbClientesTodos.TabStop = true;
            rbClientesTodos.Text = "Todos";
            rbClientesTodos.UseVisualStyleBackColor = true;
            rbClientesTodos.CheckedChanged += rbClientesTodos_CheckedChanged;
            // 
            // btnCerrarClientes
            // 
            btnCerrarClientes.AutoSize = true;
            btnCerrarClientes.Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnCerrarClientes.Image = Properties.Resources.icons8_exit_24;
            btnCerrarClientes.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnCerrarClientes.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            btnCerrarClientes.Location = new System.Drawing.Point(480, 0);
            btnCerrarClientes.Margin = new System.Windows.Forms.Padding(0);
            btnCerrarClientes.Name = "btnCerrarClientes";
            btnCerrarClientes.Size = new System.Drawing.Size(120, 50);
            btnCerrarClientes.TabIndex = 30;
            btnCerrarClientes.Text = "Cerrar";
            btnCerrarClientes.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnCerrarClientes.UseVisualStyleBackColor = true;
            btnCerrarClientes.Click += btnCerrarClientes_Click;
            // 
            // dgClientes
            // 
            dgClientes.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgClientes.Dock = System.Windows.Forms.DockStyle.Fill;
            dgClientes.Location = new System.Drawing.Point(5, 61);
            dgClientes.Margin = new System.Windows.Forms.Padding(5);
            dgClientes.Name = "dgClientes";
            dgClientes.RowHeadersWidth = 51;
            dgClientes.Size = new System.Drawing.Size(887, 391);
            dgClientes.TabIndex = 2;
            dgClientes.CellDoubleClick += dgClientes_CellDoubleClick;
            // 
            // tableLayoutPanelClientes
            // 
            tableLayoutPanelClientes.ColumnCount = 1;
            tableLayoutPanelClientes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanelClientes.Controls.Add(panelSuperiorClientes, 0, 0);
            tableLayoutPanelClientes.Controls.Add(dgClientes, 0, 1);
            tableLayoutPanelClientes.Controls.Add(toolStripClientes, 0, 2);
            tableLayoutPanelClientes.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutPanelClientes.Location = new System.Drawing.Point(4, 51);
            tableLayoutPanelClientes.Name = "tableLayoutPanelClientes";
            tableLayoutPanelClientes.RowCount = 3;
            tableLayoutPanelClientes.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanelClientes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanelClientes.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanelClientes.Size = new System.Drawing.Size(897, 477);
            tableLayoutPanelClientes.TabIndex = 2;
            // 
            // panelSuperiorClientes
            // 
            panelSuperiorClientes.AutoSize = true;
            panelSuperiorClientes.Controls.Add(flpClientesBotones);
            panelSuperiorClientes.Dock = System.Windows.Forms.DockStyle.Fill;
            panelSuperiorClientes.Location = new System.Drawing.Point(3, 3);
            panelSuperiorClientes.Name = "panelSuperiorClientes";
            panelSuperiorClientes.Size = new System.Drawing.Size(891, 50);
            panelSuperiorClientes.TabIndex = 0;
            // 
            // flpClientesBotones
            // 
            flpClientesBotones.AutoScroll = true;
            flpClientesBotones.AutoSize = true;
            flpClientesBotones.Controls.Add(btnNuevoCliente);
            flpClientesBotones.Controls.Add(btnEditarCliente);
            flpClientesBotones.Controls.Add(btnImprimirCliente);
            flpClientesBotones.Controls.Add(btnEliminarCliente);
            flpClientesBotones.Controls.Add(btnCerrarClientes);
            flpClientesBotones.Controls.Add(gbFiltros);
            flpClientesBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            flpClientesBotones.Location = new System.Drawing.Point(0, 0);
            flpClientesBotones.Name = "flpClientesBotones";
            flpClientesBotones.Size = new System.Drawing.Size(891, 50);
            flpClientesBotones.TabIndex = 30;
            // 
            // toolStripClientes
            // 
            toolStripClientes.Dock = System.Windows.Forms.DockStyle.Bottom;
            toolStripClientes.ImageScalingSize = new System.Drawing.Size(20, 20);
            toolStripClientes.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { lblFilter, toolStripTextBoxBuscar, toolStripComboBoxActividades });
            toolStripClientes.Location = new System.Drawing.Point(0, 457);
            toolStripClientes.Name = "toolStripClientes";
            toolStripClientes.Size = new System.Drawing.Size(897, 20);
            toolStripClientes.TabIndex = 31;
            toolStripClientes.Text = "toolStripClientes";
            // 
            // toolStripTextBoxBuscar
            // 
            toolStripTextBoxBuscar.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            toolStripTextBoxBuscar.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            toolStripTextBoxBuscar.Name = "toolStripTextBoxBuscar";
            toolStripTextBoxBuscar.Size = new System.Drawing.Size(150, 20);
            toolStripTextBoxBuscar.ToolTipText = "Search";
            toolStripTextBoxBuscar.TextChanged += toolStripTextBoxBuscar_TextChanged;
            // 
            // toolStripComboBoxActividades
            // 
            toolStripComboBoxActividades.AutoToolTip = true;
            toolStripComboBoxActividades.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            toolStripComboBoxActividades.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            toolStripComboBoxActividades.Name = "toolStripComboBoxActividades";
            toolStripComboBoxActividades.Size = new System.Drawing.Size(121, 20);
            toolStripComboBoxActividades.Sorted = true;
            toolStripComboBoxActividades.SelectedIndexChanged += toolStripComboBoxActividades_SelectedIndexChanged;
            // 
            // lblFilter
            // 
            lblFilter.Name = "lblFilter";
            lblFilter.Size = new System.Drawing.Size(46, 17);
            lblFilter.Text = "Filtro";
            // 
            // frmGestionClientes
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(9F, 19F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(905, 532);
            Controls.Add(tableLayoutPanelClientes);
            Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            Margin = new System.Windows.Forms.Padding(5);
            Name = "frmGestionClientes";
            Text = "frmClientes";
            Controls.SetChildIndex(tableLayoutPanelClientes, 0);
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            gbFiltros.ResumeLayout(false);
            gbFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dgClientes).EndInit();
            tableLayoutPanelClientes.ResumeLayout(false);
            tableLayoutPanelClientes.PerformLayout();
            panelSuperiorClientes.ResumeLayout(false);
            panelSuperiorClientes.PerformLayout();
            flpClientesBotones.ResumeLayout(false);
            flpClientesBotones.PerformLayout();
            toolStripClientes.ResumeLayout(false);
            toolStripClientes.PerformLayout();
            ResumeLayout(false);
        }

        private System.Windows.Forms.Button btnNuevoCliente;
        private System.Windows.Forms.Button btnEditarCliente;
        private System.Windows.Forms.Button btnEliminarCliente;
        private System.Windows.Forms.Button btnImprimirCliente;
        private System.Windows.Forms.GroupBox gbFiltros;
        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.RadioButton rbClientesTodos;
        private System.Windows.Forms.RadioButton rbClientesInactivos;
        private System.Windows.Forms.RadioButton rbClientesActivos;
        private System.Windows.Forms.DataGridView dgClientes;
        private System.Windows.Forms.Button btnCerrarClientes;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelClientes;
        private System.Windows.Forms.Panel panelSuperiorClientes;
        private System.Windows.Forms.ToolStrip toolStripClientes;
        private System.Windows.Forms.FlowLayoutPanel flpClientesBotones;
        private System.Windows.Forms.ToolStripTextBox toolStripTextBoxBuscar;
        private System.Windows.Forms.ToolStripComboBox toolStripComboBoxActividades;
        private System.Windows.Forms.ToolStripLabel lblFilter;
    }
}
