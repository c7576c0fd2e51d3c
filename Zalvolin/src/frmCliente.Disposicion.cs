/*
 * Creates by code the part of the client record that the designer file does not hold: the header
 * (photo, photo buttons, e-mail, save, cancel and exit), the personal-data and other-data pages
 * laid out with Rejilla, and the small helpers that frmCliente.AltaMatricula.cs uses to build the enrolment
 * page (Etiqueta, Titulo, Orden, Seguidos, Sufijo). ConstruirDisposicion runs right after
 * InitializeComponent, wires the existing handlers, then builds the enrolment page and applies the
 * final styles. Texts of the labels are assigned later by AsignarTextos.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Views;

namespace Zalvolin
{
    public partial class frmCliente
    {
        // --------------------------> Cabecera
        private PictureBox picFoto;
        private Button btnFoto;
        private Button btnBuscarFoto;
        private Button btnEliminarFoto;
        private Button btnEnviarEmail;
        private Button btnGuardar;
        private Button btnCancelar;
        private Button btnSalir;

        // --------------------------> Datos personales
        private Label lblCodigo, lblNif, lblNombre, lblApellidos, lblFechaNacimiento, lblSexo;
        private Label lblDireccion, lblCP, lblPoblacion, lblProvincia, lblPais;
        private Label lblTelefonos, lblTelefono2, lblEmail;
        private Label lblEdad;
        private TextBox txtCodigo, txtNif, txtNombre, txtApellidos;
        private TextBox txtDireccion, txtCP, txtPoblacion, txtProvincia, txtPais;
        private TextBox txtTelefono1, txtTelefono2, txtEmail;
        private DateTimePicker dtpNacimiento;
        private RadioButton rbHombre, rbMujer, rbNoEspecificado;

        // --------------------------> Otros datos
        private Label lblAlta, lblBaja, lblFormaPago, lblDescuento, lblDeudaMaxima;
        private Label lblPeso, lblAltura, lblDato1, lblDato2, lblDato3, lblDato4;
        private DateTimePicker dtpAlta, dtpBaja;
        private ComboBox cmbFormaPago;
        private NumericUpDown nudDescuento;
        private TextBox txtDeudaMaxima, txtPeso, txtAltura, txtDato1, txtDato2, txtDato3, txtDato4, txtMemo;

        // --------------------------> Alta de matrícula (los crea ConstruirNuevaMatricula)
        private Label lblMatriculaActividad, lblMatriculaDesde, lblMatriculaHasta;
        private Label lblMatriculaFrecuencia, lblMatriculaPrecio, lblMatriculaDescuento;
        private ComboBox cmbMatriculaActividad, cmbMatriculaFrecuencia;
        private DateTimePicker dtpMatriculaDesde, dtpMatriculaHasta;
        private NumericUpDown nudPrecioPactado, nudMatriculaDescuento;
        private Button btnMatriculaAnadir;

        // --------------------------> Estado compartido por las partes del formulario
        /// <summary>Ayudas emergentes de los campos; se libera con <c>components</c>.</summary>
        private ToolTip _tips;
        /// <summary>Títulos de sección, que AplicarEstilosDisposicion pone en negrita.</summary>
        private readonly List<Label> _titulos = new List<Label>();
        /// <summary>Ancho de los selectores de fecha de la ficha.</summary>
        private const int AnchoFecha = 150;
        /// <summary>Siguiente TabIndex que reparte <see cref="Orden"/>.</summary>
        private int _orden;
        private MatriculasRepository _matriculasRepository;
        /// <summary>Precio sin IVA y tipo de IVA de la actividad elegida en el alta de matrícula.</summary>
        private decimal _precioActividad;
        private decimal _ivaActividad;
        /// <summary>Último precio pactado propuesto; null mientras no se ha propuesto ninguno.</summary>
        private decimal? _precioPropuesto;
        private TableLayoutPanel _resumenMatricula;
        private Label _resPrecioActividad, _resPrecio, _resDescuentoTxt, _resDescuento, _resBase;
        private Label _resIvaTxt, _resIva, _resTotalTxt, _resTotal, _resFrecuencia, _resAlta, _resPrimera, _resFin;
        /// <summary>Las dos formas del texto de la cuota en la barra de estado (AjustarTextoCuota elige).</summary>
        private string _textoCuotaLargo = "";
        private string _textoCuotaCorto = "";
        /// <summary>Manejador de BonosService.Cambiado, guardado para poder quitarlo al cerrar.</summary>
        private Action _alCambiarBonos;
        private ucMoodleCliente _moodle;

        /// <summary>
        /// Crea la cabecera y las páginas de datos, engancha sus eventos y después construye el alta
        /// de matrícula y aplica los estilos finales.
        /// </summary>
        private void ConstruirDisposicion()
        {
            _tips = new ToolTip(components);
            ConstruirCabecera();
            ConstruirDatosPersonales();
            ConstruirOtrosDatos();
            InicializarDateTimePickers();
            ConstruirNuevaMatricula();
            // Mono encoge los selectores de fecha que van solos en una celda mientras su tabla aún no
            // está en la pestaña (y mide lo que mide por defecto); ya colocada, se les devuelve el
            // ancho con el que se crean todos los de la ficha.
            foreach (var fecha in new[] { dtpAlta, dtpBaja, dtpMatriculaDesde, dtpMatriculaHasta })
                fecha.Width = AnchoFecha;
            // Mono, con varias filas de pestañas, deja la que no cabe fuera del borde derecho y sin
            // flechas; en una sola fila muestra las flechas para llegar a todas.
            if (Type.GetType("Mono.Runtime") != null) tabCliente.Multiline = false;
            AplicarEstilosDisposicion();
        }

        // --------------------------> Cabecera: foto, sus botones y los botones de la ficha
        private void ConstruirCabecera()
        {
            picFoto = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Image = Properties.Resources.icons8_customer_96,
                Margin = new Padding(6, 6, 4, 6),
                Cursor = Cursors.Hand
            };
            picFoto.DoubleClick += picFoto_DoubleClick;

            // Los tres botones de la foto, uno debajo de otro a la derecha del retrato.
            btnFoto = BotonFoto(Properties.Resources.icons8_camera_20, btnFoto_Click,
                T("Cliente_FotoCamaraTip", "Hacer una foto con la cámara (pulse otra vez para capturar)"));
            btnBuscarFoto = BotonFoto(Properties.Resources.icons8_search_20, btnBuscarFoto_Click,
                T("Cliente_FotoArchivoTip", "Cargar la foto desde un archivo"));
            btnEliminarFoto = BotonFoto(Properties.Resources.icons8_delete_20, btnEliminarFoto_Click,
                T("Cliente_FotoQuitarTip", "Quitar la foto"));
            var botonesFoto = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 6, 6, 0), Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            botonesFoto.Controls.AddRange(new Control[] { btnFoto, btnBuscarFoto, btnEliminarFoto });

            btnEnviarEmail = BotonFicha(Properties.Resources.icons8_send_email_24, btnEnviarEmail_Click);
            btnEnviarEmail.Text = T("Cliente_EnviarEmail", "Enviar correo");
            btnGuardar = BotonFicha(Properties.Resources.icons8_save_24, btnGuardar_Click);
            btnCancelar = BotonFicha(Properties.Resources.icons8_cancel_24, btnCancelar_Click);
            btnSalir = BotonFicha(Properties.Resources.icons8_exit_24, btnSalir_Click);
            var botonesFicha = new FlowLayoutPanel
            {
                WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 6, 6, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            botonesFicha.Controls.AddRange(new Control[] { btnEnviarEmail, btnGuardar, btnCancelar, btnSalir });

            // Foto | botones de la foto | hueco | botones de la ficha.
            var cabecera = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4, RowCount = 1, BackColor = Color.Transparent
            };
            cabecera.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            cabecera.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            cabecera.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            cabecera.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            cabecera.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cabecera.Controls.Add(picFoto, 0, 0);
            cabecera.Controls.Add(botonesFoto, 1, 0);
            cabecera.Controls.Add(botonesFicha, 3, 0);

            // La fila de la cabecera es AutoSize: el panel toma la altura de lo que contiene.
            panelSuperior.AutoSize = true;
            panelSuperior.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panelSuperior.Controls.Add(cabecera);
        }

        /// <summary>Botón cuadrado de la foto: solo icono, con su explicación en la ayuda emergente.</summary>
        private Button BotonFoto(Image icono, EventHandler clic, string ayuda)
        {
            var b = new Button
            {
                Image = icono, Size = new Size(34, 30), Margin = new Padding(0, 0, 0, 3),
                UseVisualStyleBackColor = true, TabIndex = Orden()
            };
            b.Click += clic;
            _tips.SetToolTip(b, ayuda);
            return b;
        }

        /// <summary>Botón de la ficha con el icono encima del texto, como los de las cuentas bancarias.</summary>
        private Button BotonFicha(Image icono, EventHandler clic)
        {
            var b = new Button
            {
                Image = icono, ImageAlign = ContentAlignment.TopCenter, TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.ImageAboveText, AutoSize = true,
                MinimumSize = new Size(110, 56), Margin = new Padding(4, 0, 0, 0),
                UseVisualStyleBackColor = true, TabIndex = Orden()
            };
            b.Click += clic;
            return b;
        }

        // --------------------------> Página «Datos personales»
        private void ConstruirDatosPersonales()
        {
            lblCodigo = Etiqueta(); txtCodigo = CuadroTexto(120);
            lblNif = Etiqueta(); txtNif = CuadroTexto(140);
            lblNombre = Etiqueta(); txtNombre = CuadroTexto();
            lblApellidos = Etiqueta(); txtApellidos = CuadroTexto();
            lblFechaNacimiento = Etiqueta();
            // Sin marcar = sin fecha de nacimiento (el mapeo guarda null).
            dtpNacimiento = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = AnchoFecha, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            lblEdad = Sufijo("");
            dtpNacimiento.ValueChanged += (s, e) => MostrarEdad();
            lblSexo = Etiqueta();
            rbHombre = new RadioButton { AutoSize = true, TabIndex = Orden() };
            rbMujer = new RadioButton { AutoSize = true, TabIndex = Orden() };
            rbNoEspecificado = new RadioButton { AutoSize = true, Checked = true, TabIndex = Orden() };

            lblDireccion = Etiqueta(); txtDireccion = CuadroTexto();
            lblCP = Etiqueta(); txtCP = CuadroTexto(90);
            lblPoblacion = Etiqueta(); txtPoblacion = CuadroTexto();
            lblProvincia = Etiqueta(); txtProvincia = CuadroTexto();
            lblPais = Etiqueta(); txtPais = CuadroTexto();
            lblTelefonos = Etiqueta(); txtTelefono1 = CuadroTexto();
            lblTelefono2 = Etiqueta(); txtTelefono2 = CuadroTexto();
            lblEmail = Etiqueta(); txtEmail = CuadroTexto();

            var rejilla = new Rejilla();
            rejilla.Seccion(0, Titulo(T("Cliente_SeccionPersonales", "Datos personales")));
            rejilla.Campo(0, lblCodigo, txtCodigo, false);
            rejilla.Campo(0, lblNif, txtNif, false);
            rejilla.Campo(0, lblNombre, txtNombre);
            rejilla.Campo(0, lblApellidos, txtApellidos);
            rejilla.Campo(0, lblFechaNacimiento, Seguidos(dtpNacimiento, lblEdad), false);
            // Los tres botones comparten panel, así que se excluyen entre sí.
            rejilla.Campo(0, lblSexo, Seguidos(rbHombre, rbMujer, rbNoEspecificado), false);

            rejilla.Seccion(1, Titulo(T("Cliente_SeccionDireccion", "Dirección")));
            rejilla.Campo(1, lblDireccion, txtDireccion);
            rejilla.Campo(1, lblCP, txtCP, false);
            rejilla.Campo(1, lblPoblacion, txtPoblacion);
            rejilla.Campo(1, lblProvincia, txtProvincia);
            rejilla.Campo(1, lblPais, txtPais);
            rejilla.Seccion(1, Titulo(T("Cliente_SeccionContacto", "Contacto")));
            rejilla.Campo(1, lblTelefonos, txtTelefono1);
            rejilla.Campo(1, lblTelefono2, txtTelefono2);
            rejilla.Campo(1, lblEmail, txtEmail);

            tabDatosPersonales.AutoScroll = true;
            tabDatosPersonales.Controls.Add(rejilla.Tabla);
        }

        // --------------------------> Página «Otros datos»
        private void ConstruirOtrosDatos()
        {
            lblAlta = Etiqueta();
            dtpAlta = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = AnchoFecha, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            lblBaja = Etiqueta();
            // Sin marcar = sin fecha de baja; InicializarDateTimePickers lo deja en blanco.
            dtpBaja = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = AnchoFecha, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            dtpBaja.ValueChanged += dtpBaja_ValueChanged;
            lblFormaPago = Etiqueta();
            cmbFormaPago = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(3, 4, 3, 4), DisplayMember = nameof(OpcionFormaPago.Texto), TabIndex = Orden() };
            foreach (var fp in Codigo.Todos<FormaPago>())
                cmbFormaPago.Items.Add(new OpcionFormaPago(Codigo.De(fp), UiKit.Texto(fp)));
            lblDescuento = Etiqueta();
            nudDescuento = new NumericUpDown { DecimalPlaces = 2, Maximum = 100, Width = 90, TextAlign = HorizontalAlignment.Right, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            lblDeudaMaxima = Etiqueta(); txtDeudaMaxima = CuadroTexto(100);
            txtMemo = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 110, AcceptsReturn = true, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };

            lblPeso = Etiqueta(); txtPeso = CuadroTexto(80);
            lblAltura = Etiqueta(); txtAltura = CuadroTexto(80);
            lblDato1 = Etiqueta(); txtDato1 = CuadroTexto();
            lblDato2 = Etiqueta(); txtDato2 = CuadroTexto();
            lblDato3 = Etiqueta(); txtDato3 = CuadroTexto();
            lblDato4 = Etiqueta(); txtDato4 = CuadroTexto();

            var rejilla = new Rejilla();
            rejilla.Seccion(0, Titulo(T("Cliente_SeccionAltaPago", "Alta y pago")));
            rejilla.Campo(0, lblAlta, dtpAlta, false);
            rejilla.Campo(0, lblBaja, dtpBaja, false);
            rejilla.Campo(0, lblFormaPago, cmbFormaPago, false);
            rejilla.Campo(0, lblDescuento, Seguidos(nudDescuento, Sufijo("%")), false);
            rejilla.Campo(0, lblDeudaMaxima, Seguidos(txtDeudaMaxima, Sufijo("€")), false);
            rejilla.Seccion(0, Titulo(T("Cliente_SeccionObservaciones", "Observaciones")));
            rejilla.Ancho(0, txtMemo);
            txtMemo.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            rejilla.Seccion(1, Titulo(T("Cliente_SeccionMedidas", "Medidas")));
            rejilla.Campo(1, lblPeso, Seguidos(txtPeso, Sufijo("kg")), false);
            rejilla.Campo(1, lblAltura, Seguidos(txtAltura, Sufijo("cm")), false);
            rejilla.Seccion(1, Titulo(T("Cliente_SeccionDatosLibres", "Datos adicionales")));
            rejilla.Campo(1, lblDato1, txtDato1);
            rejilla.Campo(1, lblDato2, txtDato2);
            rejilla.Campo(1, lblDato3, txtDato3);
            rejilla.Campo(1, lblDato4, txtDato4);

            tabOtrosDatos.AutoScroll = true;
            tabOtrosDatos.Controls.Add(rejilla.Tabla);
        }

        // --------------------------> Piezas de la disposición
        /// <summary>Etiqueta de campo, sin texto: lo pone AsignarTextos según el idioma.</summary>
        private Label Etiqueta() =>
            new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 4, 10, 4) };

        /// <summary>Título de sección; queda apuntado para ponerlo en negrita al final.</summary>
        private Label Titulo(string texto)
        {
            var l = new Label { Text = texto, AutoSize = true, ForeColor = ColorTitulo, Margin = new Padding(3, 12, 3, 4) };
            _titulos.Add(l);
            return l;
        }

        /// <summary>El siguiente índice de tabulación, en el orden en que se crean los campos.</summary>
        private int Orden() => _orden++;

        /// <summary>Varios controles en una fila, a su anchura natural.</summary>
        private static FlowLayoutPanel Seguidos(params Control[] controles)
        {
            var fila = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = new Padding(0), Padding = new Padding(0), Anchor = AnchorStyles.Left
            };
            fila.Controls.AddRange(controles);
            return fila;
        }

        /// <summary>Texto pequeño tras un campo: la unidad («%», «kg»…) o la edad.</summary>
        private static Label Sufijo(string texto) =>
            new Label { Text = texto, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.DimGray, Margin = new Padding(0, 4, 6, 4) };

        /// <summary>Cuadro de texto de una línea; con <paramref name="ancho"/> se queda a esa anchura.</summary>
        private TextBox CuadroTexto(int ancho = 0)
        {
            var t = new TextBox { Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            if (ancho > 0) t.Width = ancho;
            return t;
        }

        /// <summary>La edad junto a la fecha de nacimiento (vacía sin fecha o con una fecha futura).</summary>
        private void MostrarEdad()
        {
            if (lblEdad == null) return;
            if (!dtpNacimiento.Checked || dtpNacimiento.Value.Date > DateTime.Today)
            {
                lblEdad.Text = "";
                return;
            }
            var nacimiento = dtpNacimiento.Value.Date;
            int edad = DateTime.Today.Year - nacimiento.Year;
            // Aún no ha cumplido este año.
            if (nacimiento > DateTime.Today.AddYears(-edad)) edad--;
            lblEdad.Text = string.Format(T("Cliente_Edad", "{0} años"), edad);
        }

        /// <summary>
        /// Selecciona la forma de pago guardada. Se reconoce por su código («domiciliacion») o por su
        /// texto («Domiciliación»); un valor desconocido se añade tal cual para no perderlo al guardar.
        /// </summary>
        private void SeleccionarFormaPago(string formaPago)
        {
            if (string.IsNullOrWhiteSpace(formaPago))
            {
                cmbFormaPago.SelectedIndex = -1;
                return;
            }
            var valor = formaPago.Trim();
            var opcion = cmbFormaPago.Items.OfType<OpcionFormaPago>().FirstOrDefault(o =>
                string.Equals(o.Codigo, valor, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(o.Texto, valor, StringComparison.CurrentCultureIgnoreCase));
            if (opcion == null)
            {
                opcion = new OpcionFormaPago(valor, valor);
                cmbFormaPago.Items.Add(opcion);
            }
            cmbFormaPago.SelectedItem = opcion;
        }

        /// <summary>
        /// Forma de pago del desplegable: muestra <see cref="Texto"/> y su ToString es el código que
        /// se guarda (el mapeo guarda <c>SelectedItem.ToString()</c>).
        /// </summary>
        private sealed class OpcionFormaPago
        {
            public OpcionFormaPago(string codigo, string texto) { Codigo = codigo; Texto = texto; }
            public string Codigo { get; }
            public string Texto { get; }
            public override string ToString() => Codigo;
        }

        /// <summary>
        /// Paso de un fotograma de OpenCV a Bitmap sin el paquete de extensiones: se codifica en BMP
        /// en memoria y se copia a un Bitmap propio, que ya no depende del flujo.
        /// </summary>
        private static class BitmapConverter
        {
            public static Bitmap ToBitmap(OpenCvSharp.Mat mat)
            {
                var bytes = mat.ToBytes(".bmp");
                using (var ms = new MemoryStream(bytes))
                using (var leido = new Bitmap(ms))
                {
                    return new Bitmap(leido);
                }
            }
        }
    }
}
