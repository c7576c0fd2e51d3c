using System;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Views;
using Zalvolin.Infrastructure;
using Zalvolin.Services;
namespace Zalvolin
{
    partial class frmPrincipal
    {
        private System.ComponentModel.IContainer components = null;
        private StatusStrip statusStripBar;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private MenuStrip menuPrincipal;
        private Button btnClientes;
        private Button btnActividades;
        private Button btnFinalizarPrograma;
        private Button btnActualizaciones;
        private Button btnInformes;
        private Button btnBackup;
        private Button btnCaja;
        private Button btnAsistencia;
        private Button btnFacturas;
        private Button btnAyuda;
        private Button btnOpciones;
        private Button btnIngresos;
        private Button btnCitas;
        private Button btnProductos;
        private ToolStripMenuItem menuToolStripMenuItem;
        private ToolStripMenuItem actividadesToolStripMenuItem1;
        private ToolStripMenuItem clientesToolStripMenuItem1;
        private ToolStripMenuItem ventanaToolStripMenuItem;
        private ToolStripMenuItem mosaicoHorizontalToolStripMenuItem;
        private ToolStripMenuItem mosaicoVerticalToolStripMenuItem;
        private ToolStripMenuItem cascadaToolStripMenuItem;
        private ToolStripMenuItem ayudaToolStripMenuItem;
        private ToolStripMenuItem ayudaToolStripMenuItem1;
        private ToolStripMenuItem contactarToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem obtenerLicenciaToolStripMenuItem;
        private ToolStripMenuItem verLicenciaToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem acercaDeToolStripMenuItem;
        private ToolStripMenuItem declaracionResponsableToolStripMenuItem;
        private ToolStripStatusLabel tsslTogglePanel;
        private System.Windows.Forms.ImageList imageListMDIPrincipal;
        private FlowLayoutPanel flpBotones;
        private Panel panelEscritorio;
        private TableLayoutPanel tlpPrincipal;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmPrincipal));
            this.btnActualizaciones = new System.Windows.Forms.Button();
            this.btnInformes = new System.Windows.Forms.Button();
            this.btnBackup = new System.Windows.Forms.Button();
            this.btnCaja = new System.Windows.Forms.Button();
            this.btnAsistencia = new System.Windows.Forms.Button();
            this.btnFacturas = new System.Windows.Forms.Button();
            this.btnAyuda = new System.Windows.Forms.Button();
            this.btnOpciones = new System.Windows.Forms.Button();
            this.btnIngresos = new System.Windows.Forms.Button();
            this.btnCitas = new System.Windows.Forms.Button();
            this.btnProductos = new System.Windows.Forms.Button();
            this.btnActividades = new System.Windows.Forms.Button();
            this.btnClientes = new System.Windows.Forms.Button();
            this.btnFinalizarPrograma = new System.Windows.Forms.Button();
            this.statusStripBar = new System.Windows.Forms.StatusStrip();
            this.tsslTogglePanel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuPrincipal = new System.Windows.Forms.MenuStrip();
            this.menuToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.actividadesToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.clientesToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.ventanaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mosaicoHorizontalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mosaicoVerticalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cascadaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ayudaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ayudaToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.contactarToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.obtenerLicenciaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.verLicenciaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.acercaDeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.declaracionResponsableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageListMDIPrincipal = new System.Windows.Forms.ImageList(this.components);
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.panelEscritorio = new System.Windows.Forms.Panel();
            this.tlpPrincipal = new System.Windows.Forms.TableLayoutPanel();
            this.statusStripBar.SuspendLayout();
            this.menuPrincipal.SuspendLayout();
            this.flpBotones.SuspendLayout();
            this.tlpPrincipal.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnActualizaciones
            // 
            this.btnActualizaciones.AutoSize = true;
            this.btnActualizaciones.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnActualizaciones.Image = global::Zalvolin.Properties.Resources.icons8_upgrade_24;
            this.btnActualizaciones.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnActualizaciones.Location = new System.Drawing.Point(611, 53);
            this.btnActualizaciones.Margin = new System.Windows.Forms.Padding(1);
            this.btnActualizaciones.Name = "btnActualizaciones";
            this.btnActualizaciones.Size = new System.Drawing.Size(120, 50);
            this.btnActualizaciones.TabIndex = 16;
            this.btnActualizaciones.Text = "Actualizaciones";
            this.btnActualizaciones.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnActualizaciones.UseVisualStyleBackColor = true;
            // 
            // btnInformes
            // 
            this.btnInformes.AutoSize = true;
            this.btnInformes.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnInformes.Image = global::Zalvolin.Properties.Resources.icons8_documents_24;
            this.btnInformes.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnInformes.Location = new System.Drawing.Point(489, 53);
            this.btnInformes.Margin = new System.Windows.Forms.Padding(1);
            this.btnInformes.Name = "btnInformes";
            this.btnInformes.Size = new System.Drawing.Size(120, 50);
            this.btnInformes.TabIndex = 15;
            this.btnInformes.Text = "Informes";
            this.btnInformes.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnInformes.UseVisualStyleBackColor = true;
            this.btnInformes.Click += new System.EventHandler(this.btnInformes_Click);
            // 
            // btnBackup
            // 
            this.btnBackup.AutoSize = true;
            this.btnBackup.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnBackup.Image = global::Zalvolin.Properties.Resources.icons8_backup_24;
            this.btnBackup.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnBackup.Location = new System.Drawing.Point(367, 53);
            this.btnBackup.Margin = new System.Windows.Forms.Padding(1);
            this.btnBackup.Name = "btnBackup";
            this.btnBackup.Size = new System.Drawing.Size(120, 50);
            this.btnBackup.TabIndex = 14;
            this.btnBackup.Text = "Backup";
            this.btnBackup.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnBackup.UseVisualStyleBackColor = true;
            // 
            // btnCaja
            // 
            this.btnCaja.AutoSize = true;
            this.btnCaja.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnCaja.Image = global::Zalvolin.Properties.Resources.icons8_cash_register_24;
            this.btnCaja.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnCaja.Location = new System.Drawing.Point(245, 53);
            this.btnCaja.Margin = new System.Windows.Forms.Padding(1);
            this.btnCaja.Name = "btnCaja";
            this.btnCaja.Size = new System.Drawing.Size(120, 50);
            this.btnCaja.TabIndex = 13;
            this.btnCaja.Text = "Caja";
            this.btnCaja.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCaja.UseVisualStyleBackColor = true;
            // 
            // btnAsistencia
            // 
            this.btnAsistencia.AutoSize = true;
            this.btnAsistencia.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnAsistencia.Image = global::Zalvolin.Properties.Resources.icons8_feet_24;
            this.btnAsistencia.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnAsistencia.Location = new System.Drawing.Point(123, 53);
            this.btnAsistencia.Margin = new System.Windows.Forms.Padding(1);
            this.btnAsistencia.Name = "btnAsistencia";
            this.btnAsistencia.Size = new System.Drawing.Size(120, 50);
            this.btnAsistencia.TabIndex = 12;
            this.btnAsistencia.Text = "Asistencia";
            this.btnAsistencia.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnAsistencia.UseVisualStyleBackColor = true;
            // 
            // btnFacturas
            // 
            this.btnFacturas.AutoSize = true;
            this.btnFacturas.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnFacturas.Image = global::Zalvolin.Properties.Resources.icons8_money_24;
            this.btnFacturas.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnFacturas.Location = new System.Drawing.Point(1, 53);
            this.btnFacturas.Margin = new System.Windows.Forms.Padding(1);
            this.btnFacturas.Name = "btnFacturas";
            this.btnFacturas.Size = new System.Drawing.Size(120, 50);
            this.btnFacturas.TabIndex = 11;
            this.btnFacturas.Text = "Facturas";
            this.btnFacturas.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnFacturas.UseVisualStyleBackColor = true;
            // 
            // btnAyuda
            // 
            this.btnAyuda.AutoSize = true;
            this.btnAyuda.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnAyuda.Image = global::Zalvolin.Properties.Resources.icons8_help_24;
            this.btnAyuda.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnAyuda.Location = new System.Drawing.Point(855, 1);
            this.btnAyuda.Margin = new System.Windows.Forms.Padding(1);
            this.btnAyuda.Name = "btnAyuda";
            this.btnAyuda.Size = new System.Drawing.Size(120, 50);
            this.btnAyuda.TabIndex = 9;
            this.btnAyuda.Text = "Ayuda";
            this.btnAyuda.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnAyuda.UseVisualStyleBackColor = true;
            // 
            // btnOpciones
            // 
            this.btnOpciones.AutoSize = true;
            this.btnOpciones.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnOpciones.Image = global::Zalvolin.Properties.Resources.icons8_preferences_24;
            this.btnOpciones.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnOpciones.Location = new System.Drawing.Point(611, 1);
            this.btnOpciones.Margin = new System.Windows.Forms.Padding(1);
            this.btnOpciones.Name = "btnOpciones";
            this.btnOpciones.Size = new System.Drawing.Size(120, 50);
            this.btnOpciones.TabIndex = 7;
            this.btnOpciones.Text = "Opciones";
            this.btnOpciones.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnOpciones.UseVisualStyleBackColor = true;
            this.btnOpciones.Click += new System.EventHandler(this.btnOpciones_Click);
            // 
            // btnIngresos
            // 
            this.btnIngresos.AutoSize = true;
            this.btnIngresos.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnIngresos.Image = global::Zalvolin.Properties.Resources.icons8_profit_24;
            this.btnIngresos.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnIngresos.Location = new System.Drawing.Point(489, 1);
            this.btnIngresos.Margin = new System.Windows.Forms.Padding(1);
            this.btnIngresos.Name = "btnIngresos";
            this.btnIngresos.Size = new System.Drawing.Size(120, 50);
            this.btnIngresos.TabIndex = 6;
            this.btnIngresos.Text = "Ingresos";
            this.btnIngresos.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIngresos.UseVisualStyleBackColor = true;
            // 
            // btnCitas
            // 
            this.btnCitas.AutoSize = true;
            this.btnCitas.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnCitas.Image = global::Zalvolin.Properties.Resources.icons8_wedding_day_24;
            this.btnCitas.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnCitas.Location = new System.Drawing.Point(367, 1);
            this.btnCitas.Margin = new System.Windows.Forms.Padding(1);
            this.btnCitas.Name = "btnCitas";
            this.btnCitas.Size = new System.Drawing.Size(120, 50);
            this.btnCitas.TabIndex = 5;
            this.btnCitas.Text = "Citas";
            this.btnCitas.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCitas.UseVisualStyleBackColor = true;
            // 
            // btnProductos
            // 
            this.btnProductos.AutoSize = true;
            this.btnProductos.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnProductos.Image = global::Zalvolin.Properties.Resources.icons8_product_24;
            this.btnProductos.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnProductos.Location = new System.Drawing.Point(245, 1);
            this.btnProductos.Margin = new System.Windows.Forms.Padding(1);
            this.btnProductos.Name = "btnProductos";
            this.btnProductos.Size = new System.Drawing.Size(120, 50);
            this.btnProductos.TabIndex = 4;
            this.btnProductos.Text = "Productos";
            this.btnProductos.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnProductos.UseVisualStyleBackColor = true;
            // 
            // btnActividades
            // 
            this.btnActividades.AutoSize = true;
            this.btnActividades.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnActividades.Image = global::Zalvolin.Properties.Resources.icons8_categories_24;
            this.btnActividades.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnActividades.Location = new System.Drawing.Point(123, 1);
            this.btnActividades.Margin = new System.Windows.Forms.Padding(1);
            this.btnActividades.Name = "btnActividades";
            this.btnActividades.Size = new System.Drawing.Size(120, 50);
            this.btnActividades.TabIndex = 2;
            this.btnActividades.Text = "Actividades";
            this.btnActividades.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnActividades.UseVisualStyleBackColor = true;
            this.btnActividades.Click += new System.EventHandler(this.btnActividades_Click);
            // 
            // btnClientes
            // 
            this.btnClientes.AutoSize = true;
            this.btnClientes.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnClientes.Image = global::Zalvolin.Properties.Resources.icons8_customers_24;
            this.btnClientes.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnClientes.Location = new System.Drawing.Point(1, 1);
            this.btnClientes.Margin = new System.Windows.Forms.Padding(1);
            this.btnClientes.Name = "btnClientes";
            this.btnClientes.Size = new System.Drawing.Size(120, 50);
            this.btnClientes.TabIndex = 1;
            this.btnClientes.Text = "Clientes";
            this.btnClientes.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnClientes.UseVisualStyleBackColor = true;
            this.btnClientes.Click += new System.EventHandler(this.btnClientes_Click);
            // 
            // btnFinalizarPrograma
            // 
            this.btnFinalizarPrograma.AutoSize = true;
            this.btnFinalizarPrograma.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.btnFinalizarPrograma.Image = global::Zalvolin.Properties.Resources.icons8_logout_24;
            this.btnFinalizarPrograma.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnFinalizarPrograma.Location = new System.Drawing.Point(733, 53);
            this.btnFinalizarPrograma.Margin = new System.Windows.Forms.Padding(1);
            this.btnFinalizarPrograma.Name = "btnFinalizarPrograma";
            this.btnFinalizarPrograma.Size = new System.Drawing.Size(120, 50);
            this.btnFinalizarPrograma.TabIndex = 3;
            this.btnFinalizarPrograma.Text = "Salir";
            this.btnFinalizarPrograma.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnFinalizarPrograma.UseVisualStyleBackColor = true;
            this.btnFinalizarPrograma.Click += new System.EventHandler(this.btnFinalizarPrograma_Click);
            // 
            // statusStripBar
            // 
            this.statusStripBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsslTogglePanel});
            this.statusStripBar.Location = new System.Drawing.Point(3, 438);
            this.statusStripBar.Name = "statusStripBar";
            this.statusStripBar.Padding = new System.Windows.Forms.Padding(1, 0, 16, 0);
            this.statusStripBar.Size = new System.Drawing.Size(910, 22);
            this.statusStripBar.TabIndex = 4;
            this.statusStripBar.Text = "statusStripBar";
            // 
            // tsslTogglePanel
            // 
            this.tsslTogglePanel.Name = "tsslTogglePanel";
            this.tsslTogglePanel.Size = new System.Drawing.Size(31, 17);
            this.tsslTogglePanel.Text = "F2👁";
            this.tsslTogglePanel.Click += new System.EventHandler(this.tsslTogglePanel_Click);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.IsLink = true;
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(19, 17);
            this.toolStripStatusLabel1.Text = "👁";
            this.toolStripStatusLabel1.ToolTipText = "Muestra/Oculta la barra de botones";
            // 
            // menuPrincipal
            // 
            this.menuPrincipal.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuToolStripMenuItem,
            this.ventanaToolStripMenuItem,
            this.ayudaToolStripMenuItem});
            this.menuPrincipal.Location = new System.Drawing.Point(3, 33);
            this.menuPrincipal.Name = "menuPrincipal";
            this.menuPrincipal.Padding = new System.Windows.Forms.Padding(7, 2, 0, 2);
            this.menuPrincipal.Size = new System.Drawing.Size(910, 24);
            this.menuPrincipal.TabIndex = 9;
            this.menuPrincipal.Text = "&Menu";
            // 
            // menuToolStripMenuItem
            // 
            this.menuToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.actividadesToolStripMenuItem1,
            this.clientesToolStripMenuItem1});
            this.menuToolStripMenuItem.Name = "menuToolStripMenuItem";
            this.menuToolStripMenuItem.Size = new System.Drawing.Size(50, 20);
            this.menuToolStripMenuItem.Text = "Menu";
            // 
            // actividadesToolStripMenuItem1
            // 
            this.actividadesToolStripMenuItem1.Name = "actividadesToolStripMenuItem1";
            this.actividadesToolStripMenuItem1.Size = new System.Drawing.Size(135, 22);
            this.actividadesToolStripMenuItem1.Text = "Actividades";
            // 
            // clientesToolStripMenuItem1
            // 
            this.clientesToolStripMenuItem1.Name = "clientesToolStripMenuItem1";
            this.clientesToolStripMenuItem1.Size = new System.Drawing.Size(135, 22);
            this.clientesToolStripMenuItem1.Text = "Clientes";
            // 
            // ventanaToolStripMenuItem
            // 
            this.ventanaToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mosaicoHorizontalToolStripMenuItem,
            this.mosaicoVerticalToolStripMenuItem,
            this.cascadaToolStripMenuItem});
            this.ventanaToolStripMenuItem.Name = "ventanaToolStripMenuItem";
            this.ventanaToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this.ventanaToolStripMenuItem.Text = "Ventana";
            // 
            // mosaicoHorizontalToolStripMenuItem
            // 
            this.mosaicoHorizontalToolStripMenuItem.Name = "mosaicoHorizontalToolStripMenuItem";
            this.mosaicoHorizontalToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.mosaicoHorizontalToolStripMenuItem.Text = "Mosaico Horizontal";
            this.mosaicoHorizontalToolStripMenuItem.Click += new System.EventHandler(this.mosaicoToolStripMenuItem_Click);
            // 
            // mosaicoVerticalToolStripMenuItem
            // 
            this.mosaicoVerticalToolStripMenuItem.Name = "mosaicoVerticalToolStripMenuItem";
            this.mosaicoVerticalToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.mosaicoVerticalToolStripMenuItem.Text = "Mosaico Vertical";
            this.mosaicoVerticalToolStripMenuItem.Click += new System.EventHandler(this.mosaicoVerticalToolStripMenuItem_Click);
            // 
            // cascadaToolStripMenuItem
            // 
            this.cascadaToolStripMenuItem.Name = "cascadaToolStripMenuItem";
            this.cascadaToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
            this.cascadaToolStripMenuItem.Text = "Cascada";
            this.cascadaToolStripMenuItem.Click += new System.EventHandler(this.cascadaToolStripMenuItem_Click);
            // 
            // ayudaToolStripMenuItem
            // 
            this.ayudaToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ayudaToolStripMenuItem1,
            this.contactarToolStripMenuItem,
            this.toolStripMenuItem1,
            this.obtenerLicenciaToolStripMenuItem,
            this.verLicenciaToolStripMenuItem,
            this.toolStripMenuItem2,
            this.declaracionResponsableToolStripMenuItem,
            this.acercaDeToolStripMenuItem});
            this.ayudaToolStripMenuItem.Name = "ayudaToolStripMenuItem";
            this.ayudaToolStripMenuItem.Size = new System.Drawing.Size(53, 20);
            this.ayudaToolStripMenuItem.Text = "Ayuda";
            // 
            // ayudaToolStripMenuItem1
            // 
            this.ayudaToolStripMenuItem1.Name = "ayudaToolStripMenuItem1";
            this.ayudaToolStripMenuItem1.Size = new System.Drawing.Size(163, 22);
            this.ayudaToolStripMenuItem1.Text = "Ayuda";
            // 
            // contactarToolStripMenuItem
            // 
            this.contactarToolStripMenuItem.Name = "contactarToolStripMenuItem";
            this.contactarToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.contactarToolStripMenuItem.Text = "Contactar";
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(160, 6);
            // 
            // obtenerLicenciaToolStripMenuItem
            // 
            this.obtenerLicenciaToolStripMenuItem.Name = "obtenerLicenciaToolStripMenuItem";
            this.obtenerLicenciaToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.obtenerLicenciaToolStripMenuItem.Text = "Obtener Licencia";
            // 
            // verLicenciaToolStripMenuItem
            // 
            this.verLicenciaToolStripMenuItem.Name = "verLicenciaToolStripMenuItem";
            this.verLicenciaToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.verLicenciaToolStripMenuItem.Text = "Ver Licencia";
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(160, 6);
            // 
            // declaracionResponsableToolStripMenuItem
            // 
            this.declaracionResponsableToolStripMenuItem.Name = "declaracionResponsableToolStripMenuItem";
            this.declaracionResponsableToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.declaracionResponsableToolStripMenuItem.Text = "Declaración responsable";
            this.declaracionResponsableToolStripMenuItem.Click += new System.EventHandler(this.declaracionResponsableToolStripMenuItem_Click);
            // 
            // acercaDeToolStripMenuItem
            // 
            this.acercaDeToolStripMenuItem.Name = "acercaDeToolStripMenuItem";
            this.acercaDeToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
            this.acercaDeToolStripMenuItem.Text = "Acerca de";
            this.acercaDeToolStripMenuItem.Click += new System.EventHandler(this.acercaDeToolStripMenuItem_Click);
            // 
            // imageListMDIPrincipal
            // 
            this.imageListMDIPrincipal.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListMDIPrincipal.ImageStream")));
            this.imageListMDIPrincipal.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListMDIPrincipal.Images.SetKeyName(0, "icons8-customers-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(1, "icons8-add-user-male-skin-type-7-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(2, "icons8-categories-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(3, "icons8-money-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(4, "icons8-product-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(5, "icons8-feet-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(6, "icons8-wedding-day-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(7, "icons8-cash-register-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(8, "icons8-profit-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(9, "icons8-backup-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(10, "icons8-preferences-24.png");
            this.imageListMDIPrincipal.Images.SetKeyName(11, "icons8-preferences-24.png");
            // 
            // flpBotones
            // 
            this.flpBotones.AutoScroll = true;
            this.flpBotones.AutoSize = true;
            this.flpBotones.Controls.Add(this.btnClientes);
            this.flpBotones.Controls.Add(this.btnActividades);
            this.flpBotones.Controls.Add(this.btnProductos);
            this.flpBotones.Controls.Add(this.btnCitas);
            this.flpBotones.Controls.Add(this.btnIngresos);
            this.flpBotones.Controls.Add(this.btnOpciones);
            this.flpBotones.Controls.Add(this.btnAyuda);
            this.flpBotones.Controls.Add(this.btnFacturas);
            this.flpBotones.Controls.Add(this.btnAsistencia);
            this.flpBotones.Controls.Add(this.btnCaja);
            this.flpBotones.Controls.Add(this.btnBackup);
            this.flpBotones.Controls.Add(this.btnInformes);
            this.flpBotones.Controls.Add(this.btnActualizaciones);
            this.flpBotones.Controls.Add(this.btnFinalizarPrograma);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpBotones.Location = new System.Drawing.Point(3, 3);
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Size = new System.Drawing.Size(992, 104);
            this.flpBotones.TabIndex = 19;
            // 
            // panelEscritorio
            // 
            this.panelEscritorio.BackColor = System.Drawing.SystemColors.ControlDark;
            this.panelEscritorio.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelEscritorio.Location = new System.Drawing.Point(3, 113);
            this.panelEscritorio.Name = "panelEscritorio";
            this.panelEscritorio.Size = new System.Drawing.Size(992, 265);
            this.panelEscritorio.TabIndex = 20;
            // 
            // tlpPrincipal
            // 
            this.tlpPrincipal.ColumnCount = 1;
            this.tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPrincipal.Controls.Add(this.flpBotones, 0, 0);
            this.tlpPrincipal.Controls.Add(this.panelEscritorio, 0, 1);
            this.tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpPrincipal.Location = new System.Drawing.Point(3, 57);
            this.tlpPrincipal.Name = "tlpPrincipal";
            this.tlpPrincipal.RowCount = 2;
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpPrincipal.Size = new System.Drawing.Size(910, 381);
            this.tlpPrincipal.TabIndex = 21;
            // 
            // frmPrincipal
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(916, 463);
            this.Controls.Add(this.tlpPrincipal);
            this.Controls.Add(this.statusStripBar);
            this.Controls.Add(this.menuPrincipal);
            this.Font = new System.Drawing.Font("Cambria", 9.75F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuPrincipal;
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Name = "frmPrincipal";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "frmMDIPrincipal";
            this.Load += new System.EventHandler(this.frmMDIPrincipal_Load);
            this.Controls.SetChildIndex(this.menuPrincipal, 0);
            this.Controls.SetChildIndex(this.statusStripBar, 0);
            this.Controls.SetChildIndex(this.tlpPrincipal, 0);
            this.statusStripBar.ResumeLayout(false);
            this.statusStripBar.PerformLayout();
            this.menuPrincipal.ResumeLayout(false);
            this.menuPrincipal.PerformLayout();
            this.flpBotones.ResumeLayout(false);
            this.flpBotones.PerformLayout();
            this.tlpPrincipal.ResumeLayout(false);
            this.tlpPrincipal.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private void AplicarPermisos()
        {
            // Botones de acceso rápido → clave de permiso del módulo al que abren.
            var permisosBotones = new System.Collections.Generic.Dictionary<string, string>
            {
                { "btnClientes", "clientes.ver" },
                { "btnActividades", "actividades.gestionar" },
                { "btnProductos", "productos.gestionar" },
                { "btnCitas", "citas.gestionar" },
                { "btnIngresos", "economia.ver" },
                { "btnOpciones", "opciones.basicas" },
                { "btnFacturas", "facturas.ver" },
                { "btnAsistencia", "asistencia.usar" },
                { "btnCaja", "caja.usar" },
                { "btnInformes", "informes.ver" },
                { "btnBonos", "bonos.gestionar" },
                { "btnGastos", "economia.ver" },
            };
            foreach (System.Windows.Forms.Control c in flpBotones.Controls)
                if (permisosBotones.TryGetValue(c.Name, out string permiso)) Views.PermisosUi.Aplicar(c, permiso);

            // «Backup» da acceso a copiar y restaurar: visible con cualquiera de los
            // dos permisos, para no dejar el botón colgado si el rol tiene solo uno.
            if (!PermisosService.Puede("copias.crear") && !PermisosService.Puede("copias.restaurar"))
                Views.PermisosUi.Aplicar(btnBackup, "copias.crear");

            // Menú → permiso del módulo al que abren.
            var permisosMenu = new System.Collections.Generic.Dictionary<string, string>
            {
                { actividadesToolStripMenuItem1.Name, "actividades.gestionar" },
                { clientesToolStripMenuItem1.Name, "clientes.ver" },
                { "Texto_ProfesoresAulas", "actividades.gestionar" },
                { "Texto_Facturas", "facturas.ver" },
                { "Texto_Productos", "productos.gestionar" },
                { "Texto_Caja", "caja.usar" },
                { "Texto_Citas", "citas.gestionar" },
                { "Texto_Asistencia", "asistencia.usar" },
                { "Texto_BonosSesiones", "bonos.gestionar" },
                { "Texto_Ingresos", "economia.ver" },
                { "Texto_Gastos", "economia.ver" },
                { "Texto_Informes", "informes.ver" },
                { "Texto_Comunicaciones", "comunicaciones.lote" },
                { "Texto_ProteccionDatos", "rgpd.gestionar" },
                // Gestión de la licencia, detrás de su permiso.
                { verLicenciaToolStripMenuItem.Name, "licencia.gestionar" },
            };
            foreach (System.Windows.Forms.ToolStripMenuItem item in menuToolStripMenuItem.DropDownItems.OfType<System.Windows.Forms.ToolStripMenuItem>()
                     .Concat(ayudaToolStripMenuItem.DropDownItems.OfType<System.Windows.Forms.ToolStripMenuItem>()))
                if (permisosMenu.TryGetValue(item.Name, out string permiso)) Views.PermisosUi.Aplicar(item, permiso);
        }

    }
}
