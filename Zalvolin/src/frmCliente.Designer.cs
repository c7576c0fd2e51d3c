namespace Zalvolin
{
    partial class frmCliente
    {
        /// <summary>
        /// Contenedor de los componentes del diseñador (lista de imágenes, temporizador, avisos);
        /// lo libera Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel panelSuperior;
        private System.Windows.Forms.ImageList imageListCliente;
        private System.Windows.Forms.TabControl tabCliente;
        private System.Windows.Forms.TabPage tabDatosGenerales;
        private System.Windows.Forms.TabControl tabControlDatosPersonales;
        private System.Windows.Forms.TabPage tabDatosPersonales;
        private System.Windows.Forms.TabPage tabOtrosDatos;
        private System.Windows.Forms.TabPage tabDatosBancarios;
        private System.Windows.Forms.Panel panelDatosBancarios;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelBotonesCuentas;
        private System.Windows.Forms.Button btnAgregarFila;
        private System.Windows.Forms.Button btnCopiarDatos;
        private System.Windows.Forms.Button btnEliminarFila;
        private System.Windows.Forms.Button btnGuardarDatosBancarios;
        private System.Windows.Forms.DataGridView dgCuentas;
        private System.Windows.Forms.TabPage tabMatriculas;
        private System.Windows.Forms.TabControl tabMatriculasMatriculas;
        private System.Windows.Forms.TabPage tabMatriculasActivas;
        private System.Windows.Forms.DataGridView dgMatriculasActivas;
        private System.Windows.Forms.TabPage tabMatriculasHistorial;
        private System.Windows.Forms.DataGridView dgMatriculasHistorial;
        private System.Windows.Forms.TabPage tabMatriculaAdd;
        private System.Windows.Forms.TabPage tabFacturas;
        private System.Windows.Forms.TabPage tabUtilidades;
        private System.Windows.Forms.TabPage tabAsistencias;
        private System.Windows.Forms.TabPage tabCitas;
        private System.Windows.Forms.TabPage tabBonos;
        private System.Windows.Forms.TabPage tabHistorial;
        private System.Windows.Forms.TabPage tabComunicacion;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelPrincipal;
        private System.Windows.Forms.Panel panelInferior;
        private System.Windows.Forms.StatusStrip statusStripCliente;
        private System.Windows.Forms.ToolStripStatusLabel lblActivo;
        private System.Windows.Forms.ToolStripStatusLabel lblTotalCuota;
        private System.Windows.Forms.ToolStripStatusLabel lblTotal;
        private System.Windows.Forms.Timer timerVistaPrevia;
    }
}
