/*
 * Builds the enrolment tab of the member form and the fee line in its status bar.
 * ConstruirNuevaMatricula creates the enrolment inputs, places them in a Rejilla next to the panel
 * from ConstruirResumenMatricula, and wires them so that any change to activity, dates, frequency,
 * price or discount reruns ActualizarResumenMatricula, which fills the summary labels from
 * MatriculasService. _precioPropuesto remembers the last proposed agreed price, so a hand-typed
 * price survives frequency changes. ConfigurarResumenCuota routes fee, invoice, bonus and
 * activation events to ActualizarResumenCuota, which builds long and short texts;
 * AjustarTextoCuota then shows whichever fits. A Moodle tab is added only when that integration is
 * active.
 */
using System;
using System.Windows.Forms;
using Zalvolin.Models;
using Zalvolin.Repositories;
using System.Drawing;

using FontAwesome.Sharp;
using Zalvolin.Services;
using Zalvolin.Services.Moodle;
using System.Linq;
using System.Text;
using MimeKit;
using Zalvolin.Infrastructure;
using Zalvolin.Views;
using static Zalvolin.Views.UiKit;

namespace Zalvolin
{
    public partial class frmCliente : Zalvolin.Views.FormBase
    {
        private static readonly System.Drawing.Color ColorTitulo = System.Drawing.Color.FromArgb(31, 78, 121);
        /// <summary>
        /// Pale line colour shared by the summary panel's border and its separator rows.
        /// </summary>
        private static readonly System.Drawing.Color ColorLinea = System.Drawing.Color.FromArgb(200, 210, 222);

        /// <summary>
        /// Event data that carries the Cliente instance that has been saved.
        /// </summary>
        public class ClienteGuardadoEventArgs : EventArgs
        {
            public Cliente Cliente { get; set; }
        }

        /// <summary>
        /// The combo box shows Text because ToString returns it. The activity combo handler passes
        /// Value to ActividadesRepository.GetPrecioYTax as the activity key.
        /// </summary>
        private class ComboBoxItem
        {
            public string Text { get; set; }
            public int Value { get; set; }

            public override string ToString() => Text;
        }

        private sealed partial class Rejilla
        {
            /// <summary>
            /// The layout table that ConstruirNuevaMatricula adds to tabMatriculaAdd once all
            /// fields are placed.
            /// </summary>
            public readonly TableLayoutPanel Tabla;
        }

        // El panel de alta usa la misma puesta en escena que los del DataForm: columna de etiquetas y
        // columna de controles con el ancho justo de los campos a la izquierda y el resumen anclado a
        // la derecha. Los controles y sus eventos se crean aquí.
        private void ConstruirNuevaMatricula()
        {
            // Each input takes its TabIndex from Orden(), called in the order the controls are
            // created here, so this sequence sets the tab order.
            lblMatriculaActividad = Etiqueta(); lblMatriculaDesde = Etiqueta(); lblMatriculaHasta = Etiqueta();
            lblMatriculaFrecuencia = Etiqueta(); lblMatriculaPrecio = Etiqueta(); lblMatriculaDescuento = Etiqueta();
            cmbMatriculaActividad = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            dtpMatriculaDesde = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = AnchoFecha, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            // The end date starts unchecked, which means the enrolment has no end.
            // ActualizarResumenMatricula reads Checked to choose between showing an end date and
            // "no end date".
            dtpMatriculaHasta = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = AnchoFecha, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            cmbMatriculaFrecuencia = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            // Offers every frequency from 1 to 12 months. Each item carries its month count, which
            // FrecuenciaSeleccionada reads back through Valor. For example, 5 appears as "Cada 5
            // meses" because 5 has no name of its own.
            for (int meses = 1; meses <= 12; meses++)
                cmbMatriculaFrecuencia.Items.Add(new Zalvolin.Views.UiKit.Item<int>(TextoFrecuencia(meses), meses));
            // The price box is limited to 0–99999 with cents. ProponerPrecioPactado clamps to this
            // range because NumericUpDown.Value throws when it is given a value outside Minimum
            // and Maximum.
            nudPrecioPactado = new NumericUpDown { DecimalPlaces = 2, Maximum = 99999, Width = 110, ThousandsSeparator = true, TextAlign = HorizontalAlignment.Right, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            // The discount is a percentage, so it is capped at 100.
            nudMatriculaDescuento = new NumericUpDown { DecimalPlaces = 2, Maximum = 100, Width = 90, TextAlign = HorizontalAlignment.Right, Margin = new Padding(3, 4, 3, 4), TabIndex = Orden() };
            btnMatriculaAnadir = new Button { Image = Zalvolin.Properties.Resources.icons8_add_24, TextImageRelation = TextImageRelation.ImageBeforeText, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(150, 40), Padding = new Padding(8, 2, 8, 2), Margin = new Padding(3, 14, 3, 4), UseVisualStyleBackColor = true, TabIndex = Orden() };
            btnMatriculaAnadir.Click += btnMatriculaAnadir_Click;

            _tips.SetToolTip(dtpMatriculaDesde, T("Matricula_DesdeTip", "Día de alta en la actividad: la primera cuota empieza ese día y las siguientes, el mismo día de cada periodo."));
            _tips.SetToolTip(dtpMatriculaHasta, T("Matricula_HastaTip", "Márquelo solo si la matrícula tiene fecha de fin (un curso cerrado, por ejemplo)."));
            _tips.SetToolTip(nudPrecioPactado, T("Matricula_PrecioTip", "Precio de cada cuota sin IVA (con frecuencia anual, el de todo el año). Se propone el de la actividad por los meses de la frecuencia; cámbielo para precios especiales."));

            // Section 0 holds the data inputs and section 1 holds the summary.
            var rejilla = new Rejilla(28, 52F);
            rejilla.Seccion(0, Titulo(T("Matricula_SeccionDatos", "Datos de la matrícula")));
            rejilla.Campo(0, lblMatriculaActividad, cmbMatriculaActividad, true);
            rejilla.Campo(0, lblMatriculaDesde, dtpMatriculaDesde, false);
            rejilla.Campo(0, lblMatriculaHasta, dtpMatriculaHasta, false);
            rejilla.Campo(0, lblMatriculaFrecuencia, cmbMatriculaFrecuencia, false);
            rejilla.Campo(0, lblMatriculaPrecio, nudPrecioPactado, false);
            rejilla.Campo(0, lblMatriculaDescuento, Seguidos(nudMatriculaDescuento, Sufijo("%")), false);
            rejilla.Ancho(0, btnMatriculaAnadir);
            // Anchored only on the left, the button keeps its own autosized width in the cell
            // instead of stretching across it.
            btnMatriculaAnadir.Anchor = AnchorStyles.Left;

            rejilla.Seccion(1, Titulo(T("Matricula_SeccionResumen", "Resumen")));
            rejilla.Ancho(1, ConstruirResumenMatricula());

            // With AutoScroll on, the tab scrolls when the window is smaller than the table.
            tabMatriculaAdd.AutoScroll = true;
            tabMatriculaAdd.Padding = new Padding(0, 0, 0, 0);
            tabMatriculaAdd.Controls.Add(rejilla.Tabla);

            // When the activity changes, its price and tax rate are loaded and a new price
            // proposal is forced. If the selection is not a ComboBoxItem, the previous price and
            // rate are kept, but the summary is still refreshed.
            cmbMatriculaActividad.SelectedIndexChanged += (s, e) =>
            {
                if (cmbMatriculaActividad.SelectedItem is ComboBoxItem sel)
                {
                    var (dblPrecio, dblIva) = ActividadesRepository.GetPrecioYTax(sel.Value);
                    // Math.Round on a decimal rounds half to even by default, so a stored price of
                    // 12.345 becomes 12.34 and 12.355 becomes 12.36.
                    _precioActividad = Math.Round((decimal)dblPrecio, 2);
                    _ivaActividad = (decimal)dblIva;
                    // Al cambiar de actividad se rehace la propuesta del precio pactado.
                    ProponerPrecioPactado(forzar: true);
                }
                ActualizarResumenMatricula();
            };
            foreach (var nud in new[] { nudPrecioPactado, nudMatriculaDescuento })
            {
                nud.ValueChanged += (s, e) => ActualizarResumenMatricula();
                // Escribir directamente en el cuadro no dispara ValueChanged hasta que se valida;
                // leer Value en cada tecla lo fuerza.
                nud.KeyUp += (s, e) => { _ = ((NumericUpDown)s).Value; };
            }
            dtpMatriculaDesde.ValueChanged += (s, e) => ActualizarResumenMatricula();
            dtpMatriculaHasta.ValueChanged += (s, e) => ActualizarResumenMatricula();
            // A frequency change proposes a price without forcing, so an agreed price the user
            // typed by hand stays in place.
            cmbMatriculaFrecuencia.SelectedIndexChanged += (s, e) =>
            {
                ProponerPrecioPactado(forzar: false);
                ActualizarResumenMatricula();
            };
        }

        /// <summary>
        /// Propone en el cuadro del precio el de la actividad por los meses de la frecuencia elegida.
        /// <paramref name="forzar"/> rehace la propuesta al cambiar de actividad; si no, solo se
        /// recalcula cuando el cuadro sigue con la propuesta anterior, para no machacar un precio
        /// especial escrito a mano.
        /// </summary>
        private void ProponerPrecioPactado(bool forzar)
        {
            // Without a selected activity there is no base price to propose from.
            if (cmbMatriculaActividad.SelectedItem == null) return;
            // Example: the proposal was 90 and the user typed 80. On a frequency change, 80
            // differs from 90, so the method returns and keeps 80. Had the box still held 90, a
            // new proposal would replace it. While _precioPropuesto is null, a proposal is always
            // made.
            if (!forzar && _precioPropuesto != null && nudPrecioPactado.Value != _precioPropuesto.Value) return;

            // The proposal is clamped to the box range: a negative result becomes 0, and anything
            // above 99999 becomes 99999.
            var nuevo = Math.Min(nudPrecioPactado.Maximum,
                Math.Max(0M, MatriculasService.PrecioPropuesto(_precioActividad, FrecuenciaSeleccionada)));
            // The clamped value is what gets stored, so the comparison with the box's Value above
            // matches when the user has not edited it.
            _precioPropuesto = nuevo;
            nudPrecioPactado.Value = nuevo;
        }

        /// <summary>
        /// Construye el panel del resumen: una tabla de dos columnas (concepto · importe) con
        /// fondo, recuadro y separadores tenues antes del total y antes de las fechas.
        /// </summary>
        private Control ConstruirResumenMatricula()
        {
            // GrowOnly means the panel never shrinks when the texts get shorter. Anchoring to left
            // and right stretches it across its cell.
            _resumenMatricula = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, ColumnCount = 2,
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.FromArgb(244, 247, 251),
                Padding = new Padding(12, 8, 12, 10), Margin = new Padding(0, 4, 0, 4)
            };
            _resumenMatricula.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _resumenMatricula.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The border is drawn on every paint. The width and height are reduced by 1 because
            // DrawRectangle covers one pixel more than the size it is given.
            _resumenMatricula.Paint += (s, e) =>
            {
                using var pen = new Pen(ColorLinea);
                e.Graphics.DrawRectangle(pen, 0, 0, _resumenMatricula.Width - 1, _resumenMatricula.Height - 1);
            };

            // Los conceptos se anclan a la izquierda y los importes, a la derecha y alineados a la
            // derecha, para que las cifras queden en columna.
            Label Concepto(string texto) => new Label { Text = texto, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 3, 6, 3) };
            // Amount labels start empty; ActualizarResumenMatricula fills them.
            Label Importe() => new Label { AutoSize = true, Anchor = AnchorStyles.Right, TextAlign = ContentAlignment.MiddleRight, Margin = new Padding(6, 3, 0, 3) };

            void Fila(Label concepto, Label valor)
            {
                // The post-increment returns the old RowCount as the new row's index. For example,
                // with RowCount 0 the row goes at index 0 and RowCount becomes 1. Adding one
                // RowStyle per row keeps the styles aligned with the rows.
                var fila = _resumenMatricula.RowCount++;
                _resumenMatricula.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                _resumenMatricula.Controls.Add(concepto, 0, fila);
                _resumenMatricula.Controls.Add(valor, 1, fila);
            }

            void Separador()
            {
                var fila = _resumenMatricula.RowCount++;
                // The fixed 7-pixel row fits the 1-pixel line plus its 3-pixel top and bottom
                // margins.
                _resumenMatricula.RowStyles.Add(new RowStyle(SizeType.Absolute, 7F));
                var linea = new Label { AutoSize = false, Height = 1, BackColor = ColorLinea, Dock = DockStyle.None, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 3, 0, 3) };
                _resumenMatricula.Controls.Add(linea, 0, fila);
                // The line spans both columns so it crosses concepts and amounts alike.
                _resumenMatricula.SetColumnSpan(linea, 2);
            }

            // Rows are numbered from RowCount, so it starts at 0 before the first Fila.
            _resumenMatricula.RowCount = 0;
            Fila(Concepto(T("Matricula_ResPrecioActividad", "Precio de la actividad (sin IVA)")), _resPrecioActividad = Importe());
            Fila(Concepto(T("Matricula_ResPrecio", "Precio pactado por cuota")), _resPrecio = Importe());
            // The discount and tax concepts start blank because their text includes percentages
            // written later by ActualizarResumenMatricula. The total's concept label is kept in a
            // field so AplicarEstilosDisposicion can make it bold.
            Fila(_resDescuentoTxt = Concepto(""), _resDescuento = Importe());
            Fila(Concepto(T("Matricula_ResBase", "Base imponible")), _resBase = Importe());
            Fila(_resIvaTxt = Concepto(""), _resIva = Importe());
            Separador();
            Fila(_resTotalTxt = Concepto(T("Matricula_ResTotal", "Total por cuota")), _resTotal = Importe());
            Fila(Concepto(T("Matricula_ResFrecuencia", "Periodicidad")), _resFrecuencia = Importe());
            Separador();
            Fila(Concepto(T("Matricula_ResAlta", "Fecha de alta")), _resAlta = Importe());
            Fila(Concepto(T("Matricula_ResPrimera", "Primera cuota")), _resPrimera = Importe());
            Fila(Concepto(T("Matricula_ResFin", "Fin")), _resFin = Importe());
            return _resumenMatricula;
        }

        /// <summary>
        /// Falls back to one month when no frequency item is selected.
        /// </summary>
        private int FrecuenciaSeleccionada =>
            cmbMatriculaFrecuencia.SelectedItem is Zalvolin.Views.UiKit.Item<int> f ? f.Valor : 1;

        /// <summary>Lo que se ve en el desplegable de frecuencias, con su equivalencia entre paréntesis.</summary>
        private static string TextoFrecuencia(int meses)
        {
            // Only 1, 2, 3, 4, 6 and 12 months have a name; every other count yields null.
            var nombre = meses switch
            {
                1 => T("Matricula_Frec1", "Mensual"),
                2 => T("Matricula_Frec2", "Bimestral"),
                3 => T("Matricula_Frec3", "Trimestral"),
                4 => T("Matricula_Frec4", "Cuatrimestral"),
                6 => T("Matricula_Frec6", "Semestral"),
                12 => T("Matricula_Frec12", "Anual"),
                _ => null
            };
            var cadaNMeses = meses == 1 ? T("Matricula_CadaMes", "cada mes")
                : string.Format(T("Matricula_CadaMeses", "cada {0} meses"), meses);
            // 3 gives "Trimestral (cada 3 meses)". 7 has no name, so its phrase is capitalised
            // alone, giving "Cada 7 meses".
            return nombre == null ? char.ToUpper(cadaNMeses[0]) + cadaNMeses[1..] : $"{nombre} ({cadaNMeses})";
        }

        /// <summary>
        /// Recalcula el resumen a partir del precio, el descuento, la frecuencia y las fechas. Se
        /// invoca desde los eventos de los controles de la pestaña de alta.
        /// </summary>
        private void ActualizarResumenMatricula()
        {
            // Does nothing until the summary panel has been built.
            if (_resumenMatricula == null) return;

            var meses = FrecuenciaSeleccionada;
            PrecioMatricula precio;
            try
            {
                precio = MatriculasService.CalcularPrecio(nudPrecioPactado.Value, nudMatriculaDescuento.Value, _ivaActividad, meses);
            }
            catch (ReglaNegocioException)
            {
                // Frecuencia inválida u otra regla de negocio: el resumen se queda como estaba.
                return;
            }

            // Shows "—" with no activity and the plain price for monthly billing. Otherwise it
            // shows the monthly price times the months together with the result of
            // PrecioPropuesto; for example, 30.00 × 3 appears beside the proposed quarterly price.
            _resPrecioActividad.Text = cmbMatriculaActividad.SelectedItem == null ? "—"
                : meses == 1
                    ? _precioActividad.ToString("C2")
                    : string.Format(T("Matricula_ResPrecioPorMeses", "{0:C2}/mes × {1} = {2:C2}"),
                        _precioActividad, meses, MatriculasService.PrecioPropuesto(_precioActividad, meses));
            _resPrecio.Text = precio.Precio.ToString("C2");
            _resDescuentoTxt.Text = string.Format(T("Matricula_ResDescuento", "Descuento ({0:0.##} %)"), precio.DescuentoPct);
            // A non-zero discount gets a minus sign (U+2212) in front of the amount; zero is shown
            // without a sign.
            _resDescuento.Text = precio.ImporteDescuento == 0M ? (0M).ToString("C2") : "−" + precio.ImporteDescuento.ToString("C2");
            _resBase.Text = precio.Base.ToString("C2");
            _resIvaTxt.Text = string.Format(T("Matricula_ResIva", "IVA ({0:0.##} %)"), precio.TipoIva);
            _resIva.Text = precio.Iva.ToString("C2");
            _resTotal.Text = precio.Total.ToString("C2");
            // Multi-month frequencies add a second line with the total per month. The summary only
            // grows to fit this line, because it is GrowOnly.
            _resFrecuencia.Text = meses == 1
                ? TextoFrecuencia(1)
                : TextoFrecuencia(meses) + "\n" + string.Format(T("Matricula_ResMensual", "equivale a {0:C2}/mes"), precio.TotalMensual);

            var desde = dtpMatriculaDesde.Value;
            // PrimerPeriodo returns the first fee period. Its start, not the picker value itself,
            // is what is shown as the start date.
            var (inicio, fin) = MatriculasService.PrimerPeriodo(desde, meses);
            _resAlta.Text = inicio.ToString("d");
            _resPrimera.Text = string.Format(T("Matricula_ResPeriodo", "del {0:d} al {1:d}"), inicio, fin);
            _resFin.Text = dtpMatriculaHasta.Checked ? string.Format(T("Matricula_ResHasta", "hasta el {0:d}"), dtpMatriculaHasta.Value) : T("Matricula_ResSinFin", "sin fecha de fin");
            // An end date earlier than the first period's start turns red. Only the date part of
            // the end picker is compared.
            _resFin.ForeColor = dtpMatriculaHasta.Checked && dtpMatriculaHasta.Value.Date < inicio
                ? Color.Firebrick : SystemColors.ControlText;
        }

        /// <summary>
        /// Pone en negrita los títulos y el total del resumen y ajusta el tamaño de la foto a la
        /// altura de los cuadros de texto.
        /// </summary>
        private void AplicarEstilosDisposicion()
        {
            // Every label in _titulos gets a bold copy of its current font, keeping the same
            // family and size.
            foreach (var titulo in _titulos)
            {
                titulo.Font = new Font(titulo.Font, FontStyle.Bold);
            }
            // Skipped if the summary has not been built. The total amount is set 2 points larger
            // than its original size and its concept 1 point larger, both bold and both based on
            // the amount label's original font.
            if (_resTotal != null)
            {
                var f = _resTotal.Font;
                _resTotal.Font = new Font(f.FontFamily, f.Size + 2F, FontStyle.Bold);
                _resTotalTxt.Font = new Font(f.FontFamily, f.Size + 1F, FontStyle.Bold);
            }
            // La foto ocupa tres filas de texto y guarda la proporción del retrato (3:4).
            var alto = Math.Max(90, txtNombre.Height * 3 + 24);
            // Example: with a name box 23 px high, alto = max(90, 93) = 93, and the width is
            // 93*3/4 = 69 after integer division.
            picFoto.Size = new Size(alto * 3 / 4, alto);
        }

        /// <summary>
        /// Añade la pestaña Moodle si la integración está activa.
        /// </summary>
        private void ConfigurarTabMoodle()
        {
            // When MoodleService.Activo reports the integration as inactive, no tab is created and
            // _moodle is never set.
            if (!MoodleService.Activo(null)) return;
            var tab = new TabPage(IdiomaManager.GetTexto("MoodleCliente_Pestana", "Moodle")) { Name = "tabMoodle", UseVisualStyleBackColor = true };
            _moodle = new ucMoodleCliente();
            tab.Controls.Add(_moodle);
            tabCliente.TabPages.Add(tab);
            // Al entrar en la pestaña se carga con el cliente abierto.
            tabCliente.SelectedIndexChanged += (s, e) =>
            {
                // Reloads on every visit to the tab, so the data follows the member currently
                // open. The Id passed is null when no member is loaded.
                if (ReferenceEquals(tabCliente.SelectedTab, tab)) _moodle.Cargar(clienteActual?.Id);
            };
        }

        /// <summary>
        /// Avisa a Moodle de los cambios de matrículas del cliente guardado.
        /// </summary>
        private void SincronizarMoodle()
        {
            // Members that are missing or not yet saved (Id of 0 or less) are not sent.
            if (clienteActual == null || clienteActual.Id <= 0) return;
            MoodleUi.TrasCambioMatriculas(this, clienteActual.Id);
        }

        /// <summary>Texto traducido de la clave, o el texto por defecto.</summary>
        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        /// <summary>
        /// Configura el resumen de la cuota en la barra inferior: la cuota mensual a la izquierda
        /// (larga o corta según el sitio que haya) y lo pendiente de cobrar a la derecha. Se
        /// recalcula al activar el formulario, al cambiar las cuotas y facturas del cliente y al
        /// cambiar los bonos; la medida del texto se hace en <see cref="AjustarTextoCuota"/>.
        /// </summary>
        private void ConfigurarResumenCuota()
        {
            statusStripCliente.ShowItemToolTips = true;
            // Spring gives the fee label all the width left on the strip. That is the space
            // AjustarTextoCuota measures against.
            lblTotalCuota.Spring = true;
            lblTotalCuota.TextAlign = ContentAlignment.MiddleLeft;
            // With AutoToolTip off, the tooltips show the detail set in ToolTipText rather than
            // repeating the label text.
            lblTotalCuota.AutoToolTip = lblTotal.AutoToolTip = false;
            lblTotal.Font = new Font(lblTotal.Font, FontStyle.Bold);
            // On every resize of the strip, the fee text is chosen again so it fits the new width.
            statusStripCliente.SizeChanged += (s, e) => AjustarTextoCuota();
            // Cuando cambian las cuotas o facturas del cliente, se recalcula el resumen.
            _ucCuotasFacturas.Cambiado += (s, e) => ActualizarResumenCuota();
            // Los cambios de bonos llegan por un evento común; se reenvían al hilo del formulario
            // mientras siga abierto.
            _alCambiarBonos = () =>
            {
                // BeginInvoke needs a live window handle, so notifications that arrive before the
                // handle exists or after disposal are dropped.
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke(new Action(ActualizarResumenCuota)); }
                catch (InvalidOperationException) { } // el handle cae justo tras el guard
            };
            BonosService.Cambiado += _alCambiarBonos;
            // The delegate is kept in a field because removing a handler needs the same instance.
            // Unsubscribing on dispose stops the static event from holding on to, and calling
            // into, a closed form.
            Disposed += (s, e) => BonosService.Cambiado -= _alCambiarBonos;
            // The summary is also recalculated every time the form is activated.
            Activated += (s, e) => ActualizarResumenCuota();
        }

        /// <summary>
        /// Calcula de nuevo el resumen a partir del cliente abierto y lo pinta.
        /// </summary>
        private void ActualizarResumenCuota()
        {
            if (IsDisposed || lblTotalCuota == null) return;
            // A new member with Id 0 gives null, so nothing is calculated and the bar shows the
            // no-fees state.
            int? id = clienteActual?.Id is int n && n > 0 ? n : null;
            ResumenCuotaCliente r = null;
            string error = null;
            if (id != null)
            {
                // A failure is reduced to its message. r stays null, and MostrarResumenCuota
                // reports the fee as unavailable.
                try { r = new CuotasAutomaticasService().ResumenCuota(id.Value, DateTime.Today); }
                catch (Exception ex) { error = ex.Message; }
            }
            MostrarResumenCuota(r, error);
        }

        private void MostrarResumenCuota(ResumenCuotaCliente r, string error)
        {
            if (r == null || r.SinCuotas)
            {
                // Sin cliente guardado, sin matrículas activas o sin cuotas que cobrar aún:
                // la barra no habla de la cuota. Si el cálculo falló se avisa en vez de dar
                // por hecho que no hay nada que cobrar.
                _textoCuotaLargo = _textoCuotaCorto = error == null
                    ? T("Cliente_SinCuotasActivas", "Sin cuotas activas")
                    : T("Cliente_CuotaNoDisponible", "Cuota no disponible");
            }
            else
            {
                // Singular and plural wording depends on the number of activities.
                var mensual = r.Actividades == 1
                    ? string.Format(T("Cliente_CuotaMesUna", "Cuota: {0:C2}/mes (1 actividad)"), r.Mensual)
                    : string.Format(T("Cliente_CuotaMesVarias", "Cuota: {0:C2}/mes ({1} actividades)"), r.Mensual, r.Actividades);
                // The long text adds the date and amount of the next payment. The short one drops
                // the activity count and keeps only the monthly amount and the next date.
                _textoCuotaLargo = mensual + (r.ProximoPago.HasValue
                    ? "  ·  " + string.Format(T("Cliente_ProximoPago", "Próximo pago: {0:d} · {1:C2}"), r.ProximoPago.Value, r.ImporteProximoPago)
                    : "");
                _textoCuotaCorto = r.ProximoPago.HasValue
                    ? string.Format(T("Cliente_CuotaCorta", "{0:C2}/mes · próx. {1:d}"), r.Mensual, r.ProximoPago.Value)
                    : string.Format(T("Cliente_CuotaCortaSinProximo", "{0:C2}/mes"), r.Mensual);
            }

            // With no summary, including after an error, the pending label is left empty and keeps
            // its previous colour.
            lblTotal.Text = r == null ? ""
                : r.AlCorriente ? T("Cliente_AlCorriente", "Al corriente")
                : string.Format(T("Cliente_Pendiente", "Pendiente: {0:C2}"), r.Pendiente);
            lblTotal.ForeColor = r == null ? lblTotal.ForeColor
                : r.AlCorriente ? Color.SeaGreen : Color.Firebrick;

            // El detalle completo (o el error) va en el tooltip de las dos etiquetas.
            var detalle = error ?? DetalleCuota(r);
            lblTotalCuota.ToolTipText = lblTotal.ToolTipText = detalle;

            // This must run after lblTotal.Text is set, because the available width depends on
            // that text's measured size.
            AjustarTextoCuota();
        }

        /// <summary>
        /// Texto completo del resumen de la cuota, una línea por actividad. Es lo que se muestra en
        /// el tooltip de la barra.
        /// </summary>
        private static string DetalleCuota(ResumenCuotaCliente r)
        {
            if (r == null) return T("Cliente_GuardeParaCuotas", "Guarde el cliente para ver sus cuotas.");
            var texto = new System.Text.StringBuilder();
            foreach (var m in r.Matriculas)
            {
                // One line per enrolment. Multi-month enrolments also show the frequency text from
                // frmCobroAdelantado and their monthly equivalent.
                texto.Append(m.Frecuencia == 1
                    ? string.Format(T("Cliente_CuotaDetalleMensual", "{0}: {1:C2}/mes"), m.Actividad, m.ImporteCuota)
                    : string.Format(T("Cliente_CuotaDetalleFrecuencia", "{0}: {1:C2} {2} ({3:C2}/mes)"), m.Actividad, m.ImporteCuota, frmCobroAdelantado.TextoFrecuencia(m.Frecuencia), m.Mensual));
                if (m.ProximoPago.HasValue)
                    texto.Append(string.Format(T("Cliente_CuotaDetalleProximo", " · próximo pago {0:d} ({1:C2})"), m.ProximoPago.Value, m.ImporteProximoPago));
                texto.AppendLine();
            }
            // A total line is added only when there is more than one activity.
            if (r.Actividades > 1)
                texto.AppendLine(string.Format(T("Cliente_CuotaDetalleTotal", "Total: {0:C2}/mes"), r.Mensual));
            if (r.SinCuotas)
                texto.AppendLine(T("Cliente_SinCuotasActivas", "Sin cuotas activas"));
            // The pending amount is split into issued invoices that have not been collected and
            // due fees that have not been invoiced.
            texto.Append(r.AlCorriente
                ? T("Cliente_AlCorrienteDetalle", "Al corriente de pago.")
                : string.Format(T("Cliente_PendienteDetalle", "Pendiente hoy: {0:C2} (facturas emitidas sin cobrar: {1:C2}; cuotas vencidas sin facturar: {2} por {3:C2})."), r.Pendiente, r.PendienteFacturas, r.CuotasVencidas, r.PendienteCuotas));
            return texto.ToString();
        }

        /// <summary>
        /// Elige cuál de los dos formatos de la cuota mensual se muestra, según el ancho que queda en
        /// la barra inferior tras el estado y la cifra del pendiente. Solo se cambia el texto si es
        /// distinto; el tooltip mantiene el detalle en cualquier caso.
        /// </summary>
        private void AjustarTextoCuota()
        {
            if (lblTotalCuota == null || statusStripCliente == null) return;
            // Example: strip width 800, padding 14, visible status label 80 plus margin 2, pending
            // text measuring 120 plus 24, fee label margin 2, cushion 12. That leaves
            // 800-14-82-144-2-12 = 546 px, so a long text measuring 600 px gives way to the short
            // one.
            int disponible = statusStripCliente.DisplayRectangle.Width - statusStripCliente.Padding.Horizontal
                - (lblActivo.Visible ? lblActivo.Width + lblActivo.Margin.Horizontal : 0)
                // El pendiente ocupa su texto medido más un margen fijo.
                - (string.IsNullOrEmpty(lblTotal.Text) ? 0 : TextRenderer.MeasureText(lblTotal.Text, lblTotal.Font).Width + 24)
                // El Spring deja a cada elemento sus márgenes y rellenos aparte, hasta agotar el
                // ancho: se descuentan también los de la cuota.
                - lblTotalCuota.Margin.Horizontal - lblTotalCuota.Padding.Horizontal
                - 12; // colchón: icono o etiqueta del control de la izquierda, coste de envolver
            string texto = TextRenderer.MeasureText(_textoCuotaLargo, lblTotalCuota.Font).Width <= disponible
                ? _textoCuotaLargo : _textoCuotaCorto;
            // The label is assigned only when the chosen text differs, so repeated resize events
            // leave it untouched.
            if (lblTotalCuota.Text != texto) lblTotalCuota.Text = texto;
        }
    }
}
