/*
 * Builds the customer window: a header panel, nested tabs with grids and buttons, and a status
 * strip.
 */
using System.Windows.Forms;
using Zalvolin.Views;

namespace Zalvolin
{
    public partial class frmCliente: FormBase
    {
        /// <summary>
        /// Suspends layout while controls are added, then resumes it once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmCliente));
            panelSuperior = new System.Windows.Forms.Panel();
            imageListCliente = new System.Windows.Forms.ImageList(components);
            tabCliente = new System.Windows.Forms.TabControl();
            tabDatosGenerales = new System.Windows.Forms.TabPage();
            tabControlDatosPersonales = new System.Windows.Forms.TabControl();
            tabDatosPersonales = new System.Windows.Forms.TabPage();
            tabOtrosDatos = new System.Windows.Forms.TabPage();
            tabDatosBancarios = new System.Windows.Forms.TabPage();
            panelDatosBancarios = new System.Windows.Forms.Panel();
            flowLayoutPanelBotonesCuentas = new System.Windows.Forms.FlowLayoutPanel();
            btnAgregarFila = new System.Windows.Forms.Button();
            btnCopiarDatos = new System.Windows.Forms.Button();
            btnEliminarFila = new System.Windows.Forms.Button();
            btnGuardarDatosBancarios = new System.Windows.Forms.Button();
            dgCuentas = new System.Windows.Forms.DataGridView();
            tabMatriculas = new System.Windows.Forms.TabPage();
            tabMatriculasMatriculas = new System.Windows.Forms.TabControl();
            tabMatriculasActivas = new System.Windows.Forms.TabPage();
            dgMatriculasActivas = new System.Windows.Forms.DataGridView();
            tabMatriculasHistorial = new System.Windows.Forms.TabPage();
            dgMatriculasHistorial = new System.Windows.Forms.DataGridView();
            tabMatriculaAdd = new System.Windows.Forms.TabPage();
            tabFacturas = new System.Windows.Forms.TabPage();
            tabUtilidades = new System.Windows.Forms.TabPage();
            tabAsistencias = new System.Windows.Forms.TabPage();
            tabCitas = new System.Windows.Forms.TabPage();
            tabBonos = new System.Windows.Forms.TabPage();
            tabHistorial = new System.Windows.Forms.TabPage();
            tabComunicacion = new System.Windows.Forms.TabPage();
            tableLayoutPanelPrincipal = new System.Windows.Forms.TableLayoutPanel();
            panelInferior = new System.Windows.Forms.Panel();
            statusStripCliente = new System.Windows.Forms.StatusStrip();
            lblActivo = new System.Windows.Forms.ToolStripStatusLabel();
            lblTotalCuota = new System.Windows.Forms.ToolStripStatusLabel();
            lblTotal = new System.Windows.Forms.ToolStripStatusLabel();
            timerVistaPrevia = new System.Windows.Forms.Timer(components);
            panelSuperior.SuspendLayout();
            tabCliente.SuspendLayout();
            tabDatosGenerales.SuspendLayout();
            tabControlDatosPersonales.SuspendLayout();
            tabDatosPersonales.SuspendLayout();
            tabOtrosDatos.SuspendLayout();
            tabDatosBancarios.SuspendLayout();
            panelDatosBancarios.SuspendLayout();
            flowLayoutPanelBotonesCuentas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgCuentas).BeginInit();
            tabMatriculas.SuspendLayout();
            tabMatriculasMatriculas.SuspendLayout();
            tabMatriculasActivas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgMatriculasActivas).BeginInit();
            tabMatriculasHistorial.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgMatriculasHistorial).BeginInit();
            tabMatriculaAdd.SuspendLayout();
            tableLayoutPanelPrincipal.SuspendLayout();
            panelInferior.SuspendLayout();
            statusStripCliente.SuspendLayout();
            SuspendLayout();
            // 
            // panelSuperior
            // 
            panelSuperior.BackColor = System.Drawing.SystemColors.ControlLight;
            panelSuperior.Dock = System.Windows.Forms.DockStyle.Fill;
            panelSuperior.Location = new System.Drawing.Point(4, 3);
            panelSuperior.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            panelSuperior.Name = "panelSuperior";
            panelSuperior.Size = new System.Drawing.Size(1084, 117);
            panelSuperior.TabIndex = 0;
            // 
            // imageListCliente
            // 
            imageListCliente.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("imageListCliente.ImageStream");
            imageListCliente.TransparentColor = System.Drawing.Color.Transparent;
            imageListCliente.Images.SetKeyName(0, "icons8-bank-24.png");
            imageListCliente.Images.SetKeyName(1, "icons8-calendar-24.png");
            imageListCliente.Images.SetKeyName(2, "icons8-customer-24.png");
            imageListCliente.Images.SetKeyName(3, "icons8-documents-24.png");
            imageListCliente.Images.SetKeyName(4, "icons8-feet-24.png");
            imageListCliente.Images.SetKeyName(5, "icons8-graduation-cap-24.png");
            imageListCliente.Images.SetKeyName(6, "icons8-history-24.png");
            imageListCliente.Images.SetKeyName(7, "icons8-memo-24.png");
            imageListCliente.Images.SetKeyName(8, "icons8-preferences-24.png");
            imageListCliente.Images.SetKeyName(9, "icons8-user-folder-24.png");
            imageListCliente.Images.SetKeyName(10, "icons8-customers-24.png");
            imageListCliente.Images.SetKeyName(11, "icons8-login-as-user-24.png");
            imageListCliente.Images.SetKeyName(12, "icons8-money-24.png");
            imageListCliente.Images.SetKeyName(13, "icons8-new-year-calendar-24.png");
            imageListCliente.Images.SetKeyName(14, "icons8-print-24.png");
            imageListCliente.Images.SetKeyName(15, "icons8-search-24.png");
            imageListCliente.Images.SetKeyName(16, "icons8-wedding-day-24.png");
            imageListCliente.Images.SetKeyName(17, "icons8-add-24.png");
            // 
            // tabCliente
            // 
            tabCliente.Controls.Add(tabDatosGenerales);
            tabCliente.Controls.Add(tabMatriculas);
            tabCliente.Controls.Add(tabFacturas);
            tabCliente.Controls.Add(tabUtilidades);
            tabCliente.Controls.Add(tabAsistencias);
            tabCliente.Controls.Add(tabCitas);
            tabCliente.Controls.Add(tabBonos);
            tabCliente.Controls.Add(tabHistorial);
            tabCliente.Controls.Add(tabComunicacion);
            tabCliente.Dock = System.Windows.Forms.DockStyle.Fill;
            tabCliente.Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            tabCliente.ImageList = imageListCliente;
            tabCliente.Location = new System.Drawing.Point(0, 0);
            tabCliente.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabCliente.Multiline = true;
            tabCliente.Name = "tabCliente";
            tabCliente.SelectedIndex = 0;
            tabCliente.Size = new System.Drawing.Size(1084, 508);
            tabCliente.TabIndex = 2;
            // 
            // tabDatosGenerales
            // 
            tabDatosGenerales.Controls.Add(tabControlDatosPersonales);
            tabDatosGenerales.ForeColor = System.Drawing.SystemColors.ControlText;
            tabDatosGenerales.ImageIndex = 2;
            tabDatosGenerales.Location = new System.Drawing.Point(4, 28);
            tabDatosGenerales.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabDatosGenerales.Name = "tabDatosGenerales";
            tabDatosGenerales.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabDatosGenerales.Size = new System.Drawing.Size(1076, 476);
            tabDatosGenerales.TabIndex = 0;
            tabDatosGenerales.Text = "Datos Generales";
            tabDatosGenerales.UseVisualStyleBackColor = true;
            // 
            // tabControlDatosPersonales
            // 
            tabControlDatosPersonales.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            tabControlDatosPersonales.Controls.Add(tabDatosPersonales);
            tabControlDatosPersonales.Controls.Add(tabOtrosDatos);
            tabControlDatosPersonales.Controls.Add(tabDatosBancarios);
            tabControlDatosPersonales.Dock = System.Windows.Forms.DockStyle.Fill;
            tabControlDatosPersonales.ImageList = imageListCliente;
            tabControlDatosPersonales.Location = new System.Drawing.Point(4, 3);
            tabControlDatosPersonales.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabControlDatosPersonales.Multiline = true;
            tabControlDatosPersonales.Name = "tabControlDatosPersonales";
            tabControlDatosPersonales.SelectedIndex = 0;
            tabControlDatosPersonales.Size = new System.Drawing.Size(1068, 470);
            tabControlDatosPersonales.TabIndex = 0;
            // 
            // tabDatosPersonales
            // 
            tabDatosPersonales.ForeColor = System.Drawing.SystemColors.ControlText;
            tabDatosPersonales.ImageIndex = 7;
            tabDatosPersonales.Location = new System.Drawing.Point(4, 31);
            tabDatosPersonales.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabDatosPersonales.Name = "tabDatosPersonales";
            tabDatosPersonales.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabDatosPersonales.Size = new System.Drawing.Size(1060, 435);
            tabDatosPersonales.TabIndex = 0;
            tabDatosPersonales.Text = "Datos Personales";
            tabDatosPersonales.UseVisualStyleBackColor = true;
            // 
            // tabOtrosDatos
            // 
            tabOtrosDatos.ForeColor = System.Drawing.SystemColors.ControlText;
            tabOtrosDatos.ImageIndex = 3;
            tabOtrosDatos.Location = new System.Drawing.Point(4, 31);
            tabOtrosDatos.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabOtrosDatos.Name = "tabOtrosDatos";
            tabOtrosDatos.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabOtrosDatos.Size = new System.Drawing.Size(1060, 437);
            tabOtrosDatos.TabIndex = 1;
            tabOtrosDatos.Text = "Otros Datos";
            tabOtrosDatos.UseVisualStyleBackColor = true;
            // 
            // tabDatosBancarios
            // 
            tabDatosBancarios.Controls.Add(panelDatosBancarios);
            tabDatosBancarios.ForeColor = System.Drawing.SystemColors.ControlText;
            tabDatosBancarios.ImageIndex = 0;
            tabDatosBancarios.Location = new System.Drawing.Point(4, 31);
            tabDatosBancarios.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabDatosBancarios.Name = "tabDatosBancarios";
            tabDatosBancarios.Size = new System.Drawing.Size(1060, 437);
            tabDatosBancarios.TabIndex = 2;
            tabDatosBancarios.Text = "Datos Bancarios";
            tabDatosBancarios.UseVisualStyleBackColor = true;
            // 
            // panelDatosBancarios
            // 
            panelDatosBancarios.Controls.Add(flowLayoutPanelBotonesCuentas);
            panelDatosBancarios.Controls.Add(dgCuentas);
            panelDatosBancarios.Dock = System.Windows.Forms.DockStyle.Fill;
            panelDatosBancarios.Location = new System.Drawing.Point(0, 0);
            panelDatosBancarios.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            panelDatosBancarios.Name = "panelDatosBancarios";
            panelDatosBancarios.Size = new System.Drawing.Size(1060, 437);
            panelDatosBancarios.TabIndex = 1;
            // 
            // flowLayoutPanelBotonesCuentas
            // 
            flowLayoutPanelBotonesCuentas.AutoSize = true;
            flowLayoutPanelBotonesCuentas.Controls.Add(btnAgregarFila);
            flowLayoutPanelBotonesCuentas.Controls.Add(btnCopiarDatos);
            flowLayoutPanelBotonesCuentas.Controls.Add(btnEliminarFila);
            flowLayoutPanelBotonesCuentas.Controls.Add(btnGuardarDatosBancarios);
            flowLayoutPanelBotonesCuentas.Dock = System.Windows.Forms.DockStyle.Bottom;
            flowLayoutPanelBotonesCuentas.Location = new System.Drawing.Point(0, 381);
            flowLayoutPanelBotonesCuentas.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            flowLayoutPanelBotonesCuentas.Name = "flowLayoutPanelBotonesCuentas";
            flowLayoutPanelBotonesCuentas.Size = new System.Drawing.Size(1060, 56);
            flowLayoutPanelBotonesCuentas.TabIndex = 3;
            // 
            // btnAgregarFila
            // 
            btnAgregarFila.AutoSize = true;
            btnAgregarFila.Dock = System.Windows.Forms.DockStyle.Top;
            btnAgregarFila.Image = Zalvolin.Properties.Resources.icons8_add_24;
            btnAgregarFila.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnAgregarFila.Location = new System.Drawing.Point(4, 3);
            btnAgregarFila.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnAgregarFila.Name = "btnAgregarFila";
            btnAgregarFila.Size = new System.Drawing.Size(120, 50);
            btnAgregarFila.TabIndex = 0;
            btnAgregarFila.Text = "Añadir";
            btnAgregarFila.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnAgregarFila.UseVisualStyleBackColor = true;
            btnAgregarFila.Click += btnAgregarFila_Click;
            // 
            // btnCopiarDatos
            // 
            btnCopiarDatos.AutoSize = true;
            btnCopiarDatos.Dock = System.Windows.Forms.DockStyle.Top;
            btnCopiarDatos.Image = Zalvolin.Properties.Resources.icons8_edit_24;
            btnCopiarDatos.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnCopiarDatos.Location = new System.Drawing.Point(132, 3);
            btnCopiarDatos.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnCopiarDatos.Name = "btnCopiarDatos";
            btnCopiarDatos.Size = new System.Drawing.Size(195, 50);
            btnCopiarDatos.TabIndex = 38;
            btnCopiarDatos.Text = "Copiar datos personales";
            btnCopiarDatos.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnCopiarDatos.UseVisualStyleBackColor = true;
            btnCopiarDatos.Click += btnCopiarDatos_Click;
            // 
            // btnEliminarFila
            // 
            btnEliminarFila.AutoSize = true;
            btnEliminarFila.Dock = System.Windows.Forms.DockStyle.Top;
            btnEliminarFila.Image = Zalvolin.Properties.Resources.icons8_delete_24;
            btnEliminarFila.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnEliminarFila.Location = new System.Drawing.Point(335, 3);
            btnEliminarFila.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnEliminarFila.Name = "btnEliminarFila";
            btnEliminarFila.Size = new System.Drawing.Size(120, 50);
            btnEliminarFila.TabIndex = 1;
            btnEliminarFila.Text = "Eliminar";
            btnEliminarFila.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnEliminarFila.UseVisualStyleBackColor = true;
            btnEliminarFila.Click += btnEliminarFila_Click;
            // 
            // btnGuardarDatosBancarios
            // 
            btnGuardarDatosBancarios.AutoSize = true;
            btnGuardarDatosBancarios.Dock = System.Windows.Forms.DockStyle.Top;
            btnGuardarDatosBancarios.Image = Zalvolin.Properties.Resources.icons8_save_241;
            btnGuardarDatosBancarios.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnGuardarDatosBancarios.Location = new System.Drawing.Point(463, 3);
            btnGuardarDatosBancarios.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnGuardarDatosBancarios.Name = "btnGuardarDatosBancarios";
            btnGuardarDatosBancarios.Size = new System.Drawing.Size(120, 50);
            btnGuardarDatosBancarios.TabIndex = 2;
            btnGuardarDatosBancarios.Text = "Guardar";
            btnGuardarDatosBancarios.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnGuardarDatosBancarios.UseVisualStyleBackColor = true;
            btnGuardarDatosBancarios.Click += btnGuardarDatosBancarios_Click;
            // 
            // dgCuentas
            // 
            dgCuentas.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgCuentas.Dock = System.Windows.Forms.DockStyle.Top;
            dgCuentas.Location = new System.Drawing.Point(0, 0);
            dgCuentas.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            dgCuentas.Name = "dgCuentas";
            dgCuentas.RowHeadersWidth = 51;
            dgCuentas.Size = new System.Drawing.Size(1060, 173);
            dgCuentas.TabIndex = 0;
            // 
            // tabMatriculas
            // 
            tabMatriculas.Controls.Add(tabMatriculasMatriculas);
            tabMatriculas.ForeColor = System.Drawing.SystemColors.ControlText;
            tabMatriculas.ImageIndex = 5;
            tabMatriculas.Location = new System.Drawing.Point(4, 28);
            tabMatriculas.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabMatriculas.Name = "tabMatriculas";
            tabMatriculas.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabMatriculas.Size = new System.Drawing.Size(1076, 476);
            tabMatriculas.TabIndex = 1;
            tabMatriculas.Text = "Matrículas";
            tabMatriculas.UseVisualStyleBackColor = true;
            // 
            // tabMatriculasMatriculas
            // 
            tabMatriculasMatriculas.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            tabMatriculasMatriculas.Controls.Add(tabMatriculasActivas);
            tabMatriculasMatriculas.Controls.Add(tabMatriculasHistorial);
            tabMatriculasMatriculas.Controls.Add(tabMatriculaAdd);
            tabMatriculasMatriculas.Dock = System.Windows.Forms.DockStyle.Fill;
            tabMatriculasMatriculas.ImageList = imageListCliente;
            tabMatriculasMatriculas.Location = new System.Drawing.Point(4, 3);
            tabMatriculasMatriculas.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabMatriculasMatriculas.Name = "tabMatriculasMatriculas";
            tabMatriculasMatriculas.SelectedIndex = 0;
            tabMatriculasMatriculas.Size = new System.Drawing.Size(1068, 470);
            tabMatriculasMatriculas.TabIndex = 0;
            // 
            // tabMatriculasActivas
            // 
            tabMatriculasActivas.Controls.Add(dgMatriculasActivas);
            tabMatriculasActivas.ImageIndex = 5;
            tabMatriculasActivas.Location = new System.Drawing.Point(4, 31);
            tabMatriculasActivas.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabMatriculasActivas.Name = "tabMatriculasActivas";
            tabMatriculasActivas.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabMatriculasActivas.Size = new System.Drawing.Size(1060, 435);
            tabMatriculasActivas.TabIndex = 0;
            tabMatriculasActivas.Text = "Matriculas Activas";
            tabMatriculasActivas.UseVisualStyleBackColor = true;
            // 
            // dgMatriculasActivas
            // 
            dgMatriculasActivas.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgMatriculasActivas.Dock = System.Windows.Forms.DockStyle.Fill;
            dgMatriculasActivas.Location = new System.Drawing.Point(4, 3);
            dgMatriculasActivas.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            dgMatriculasActivas.Name = "dgMatriculasActivas";
            dgMatriculasActivas.RowHeadersWidth = 51;
            dgMatriculasActivas.Size = new System.Drawing.Size(1052, 429);
            dgMatriculasActivas.TabIndex = 0;
            // 
            // tabMatriculasHistorial
            // 
            tabMatriculasHistorial.Controls.Add(dgMatriculasHistorial);
            tabMatriculasHistorial.ImageIndex = 1;
            tabMatriculasHistorial.Location = new System.Drawing.Point(4, 31);
            tabMatriculasHistorial.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabMatriculasHistorial.Name = "tabMatriculasHistorial";
            tabMatriculasHistorial.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabMatriculasHistorial.Size = new System.Drawing.Size(1060, 437);
            tabMatriculasHistorial.TabIndex = 1;
            tabMatriculasHistorial.Text = "Historial";
            tabMatriculasHistorial.UseVisualStyleBackColor = true;
            // 
            // dgMatriculasHistorial
            // 
            dgMatriculasHistorial.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgMatriculasHistorial.Dock = System.Windows.Forms.DockStyle.Fill;
            dgMatriculasHistorial.Location = new System.Drawing.Point(4, 3);
            dgMatriculasHistorial.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            dgMatriculasHistorial.Name = "dgMatriculasHistorial";
            dgMatriculasHistorial.RowHeadersWidth = 51;
            dgMatriculasHistorial.Size = new System.Drawing.Size(1052, 431);
            dgMatriculasHistorial.TabIndex = 0;
            // 
            // tabMatriculaAdd
            // 
            tabMatriculaAdd.ImageIndex = 17;
            tabMatriculaAdd.Location = new System.Drawing.Point(4, 31);
            tabMatriculaAdd.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabMatriculaAdd.Name = "tabMatriculaAdd";
            tabMatriculaAdd.Size = new System.Drawing.Size(1060, 435);
            tabMatriculaAdd.TabIndex = 2;
            tabMatriculaAdd.Text = "Añadir";
            tabMatriculaAdd.UseVisualStyleBackColor = true;
            // 
            // tabFacturas
            // 
            tabFacturas.ForeColor = System.Drawing.SystemColors.ControlText;
            tabFacturas.ImageIndex = 12;
            tabFacturas.Location = new System.Drawing.Point(4, 28);
            tabFacturas.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabFacturas.Name = "tabFacturas";
            tabFacturas.Size = new System.Drawing.Size(1076, 478);
            tabFacturas.TabIndex = 2;
            tabFacturas.Text = "Facturas";
            tabFacturas.UseVisualStyleBackColor = true;
            // 
            // tabUtilidades
            // 
            tabUtilidades.ForeColor = System.Drawing.SystemColors.ControlText;
            tabUtilidades.ImageIndex = 14;
            tabUtilidades.Location = new System.Drawing.Point(4, 28);
            tabUtilidades.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabUtilidades.Name = "tabUtilidades";
            tabUtilidades.Size = new System.Drawing.Size(1076, 478);
            tabUtilidades.TabIndex = 3;
            tabUtilidades.Text = "Utilidades";
            tabUtilidades.UseVisualStyleBackColor = true;
            // 
            // tabAsistencias
            // 
            tabAsistencias.ForeColor = System.Drawing.SystemColors.ControlText;
            tabAsistencias.ImageIndex = 4;
            tabAsistencias.Location = new System.Drawing.Point(4, 28);
            tabAsistencias.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabAsistencias.Name = "tabAsistencias";
            tabAsistencias.Size = new System.Drawing.Size(1076, 478);
            tabAsistencias.TabIndex = 4;
            tabAsistencias.Text = "Asistencias";
            tabAsistencias.UseVisualStyleBackColor = true;
            // 
            // tabCitas
            // 
            tabCitas.ForeColor = System.Drawing.SystemColors.ControlText;
            tabCitas.ImageIndex = 16;
            tabCitas.Location = new System.Drawing.Point(4, 28);
            tabCitas.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabCitas.Name = "tabCitas";
            tabCitas.Size = new System.Drawing.Size(1076, 478);
            tabCitas.TabIndex = 5;
            tabCitas.Text = "Citas";
            tabCitas.UseVisualStyleBackColor = true;
            // 
            // tabBonos
            // 
            tabBonos.ForeColor = System.Drawing.SystemColors.ControlText;
            tabBonos.ImageIndex = 13;
            tabBonos.Location = new System.Drawing.Point(4, 28);
            tabBonos.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabBonos.Name = "tabBonos";
            tabBonos.Size = new System.Drawing.Size(1076, 478);
            tabBonos.TabIndex = 6;
            tabBonos.Text = "Bonos";
            tabBonos.UseVisualStyleBackColor = true;
            // 
            // tabHistorial
            // 
            tabHistorial.ForeColor = System.Drawing.SystemColors.ControlText;
            tabHistorial.ImageIndex = 6;
            tabHistorial.Location = new System.Drawing.Point(4, 28);
            tabHistorial.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabHistorial.Name = "tabHistorial";
            tabHistorial.Size = new System.Drawing.Size(1076, 478);
            tabHistorial.TabIndex = 7;
            tabHistorial.Text = "Historial";
            tabHistorial.UseVisualStyleBackColor = true;
            // 
            // tabComunicacion
            // 
            tabComunicacion.ForeColor = System.Drawing.SystemColors.ControlText;
            tabComunicacion.ImageIndex = 11;
            tabComunicacion.Location = new System.Drawing.Point(4, 28);
            tabComunicacion.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabComunicacion.Name = "tabComunicacion";
            tabComunicacion.Size = new System.Drawing.Size(1076, 478);
            tabComunicacion.TabIndex = 8;
            tabComunicacion.Text = "Comunicacion";
            tabComunicacion.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanelPrincipal
            // 
            tableLayoutPanelPrincipal.ColumnCount = 1;
            tableLayoutPanelPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanelPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 23F));
            tableLayoutPanelPrincipal.Controls.Add(panelSuperior, 0, 0);
            tableLayoutPanelPrincipal.Controls.Add(panelInferior, 0, 1);
            tableLayoutPanelPrincipal.Controls.Add(statusStripCliente, 0, 2);
            tableLayoutPanelPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutPanelPrincipal.Location = new System.Drawing.Point(4, 49);
            tableLayoutPanelPrincipal.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tableLayoutPanelPrincipal.Name = "tableLayoutPanelPrincipal";
            tableLayoutPanelPrincipal.RowCount = 3;
            tableLayoutPanelPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanelPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanelPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanelPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 23F));
            tableLayoutPanelPrincipal.Size = new System.Drawing.Size(1092, 666);
            tableLayoutPanelPrincipal.TabIndex = 0;
            // 
            // panelInferior
            // 
            panelInferior.Controls.Add(tabCliente);
            panelInferior.Dock = System.Windows.Forms.DockStyle.Fill;
            panelInferior.Location = new System.Drawing.Point(4, 126);
            panelInferior.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            panelInferior.Name = "panelInferior";
            panelInferior.Size = new System.Drawing.Size(1084, 508);
            panelInferior.TabIndex = 2;
            // 
            // statusStripCliente
            // 
            statusStripCliente.ImageScalingSize = new System.Drawing.Size(20, 20);
            statusStripCliente.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { lblActivo, lblTotalCuota, lblTotal });
            statusStripCliente.Location = new System.Drawing.Point(0, 637);
            statusStripCliente.Name = "statusStripCliente";
            statusStripCliente.Padding = new System.Windows.Forms.Padding(1, 0, 16, 0);
            statusStripCliente.Size = new System.Drawing.Size(1092, 29);
            statusStripCliente.TabIndex = 3;
            statusStripCliente.Text = "statusStripCliente";
            // 
            // lblActivo
            // 
            lblActivo.Font = new System.Drawing.Font("Cambria", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lblActivo.Name = "lblActivo";
            lblActivo.Size = new System.Drawing.Size(67, 23);
            lblActivo.Text = "Activo";
            lblActivo.Click += lblActivo_Click;
            // 
            // lblTotalCuota
            // 
            lblTotalCuota.Font = new System.Drawing.Font("Cambria", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lblTotalCuota.Name = "lblTotalCuota";
            lblTotalCuota.Size = new System.Drawing.Size(109, 23);
            lblTotalCuota.Text = "Total Cuota";
            // 
            // lblTotal
            // 
            lblTotal.Font = new System.Drawing.Font("Cambria", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lblTotal.Name = "lblTotal";
            lblTotal.Size = new System.Drawing.Size(58, 23);
            lblTotal.Text = "00.00";
            // 
            // timerVistaPrevia
            // 
            timerVistaPrevia.Interval = 50;
            timerVistaPrevia.Tick += timerVistaPrevia_Tick;
            // 
            // frmCliente
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(9F, 21F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1100, 719);
            Controls.Add(tableLayoutPanelPrincipal);
            Font = new System.Drawing.Font("Calibri", 10F);
            Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            Name = "frmCliente";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "frmCliente";
            FormClosing += frmCliente_FormClosing;
            Controls.SetChildIndex(tableLayoutPanelPrincipal, 0);
            panelSuperior.ResumeLayout(false);
            tabCliente.ResumeLayout(false);
            tabDatosGenerales.ResumeLayout(false);
            tabControlDatosPersonales.ResumeLayout(false);
            tabDatosPersonales.ResumeLayout(false);
            tabOtrosDatos.ResumeLayout(false);
            tabDatosBancarios.ResumeLayout(false);
            panelDatosBancarios.ResumeLayout(false);
            panelDatosBancarios.PerformLayout();
            flowLayoutPanelBotonesCuentas.ResumeLayout(false);
            flowLayoutPanelBotonesCuentas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dgCuentas).EndInit();
            tabMatriculas.ResumeLayout(false);
            tabMatriculasMatriculas.ResumeLayout(false);
            tabMatriculasActivas.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgMatriculasActivas).EndInit();
            tabMatriculasHistorial.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgMatriculasHistorial).EndInit();
            tabMatriculaAdd.ResumeLayout(false);
            tableLayoutPanelPrincipal.ResumeLayout(false);
            tableLayoutPanelPrincipal.PerformLayout();
            panelInferior.ResumeLayout(false);
            statusStripCliente.ResumeLayout(false);
            statusStripCliente.PerformLayout();
            ResumeLayout(false);

        }
    }
}
