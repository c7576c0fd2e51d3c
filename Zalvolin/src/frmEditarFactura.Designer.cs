using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FontAwesome.Sharp;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin
{
    public class frmEditarFactura : FormBase
    {
        private Factura _f;
        private BindingList<FacturaLinea> _lineas;

        // Cabecera
        private Panel barra, cabecera, panelTotales, panelBotonesLineas, panelBotonesPagos;
        private IconButton btnGuardar, btnEmitir, btnPdf, btnEmail, btnCobrar, btnRectificar,
                           btnAnular, btnEliminar, btnSalir;
        private ComboBox cmbSerie, cmbFormaPago;
        private SelectorCliente selCliente;
        private TextBox txtNumero, txtNotas, txtMotivo;
        private DateTimePicker dtpFecha, dtpVencimiento;
        private CheckBox chkVencimiento;
        private Label lblEstado, lblMotivo, lblDesglose, lblTotales;
        private TabControl tabs;
        private DataGridView dgLineas, dgPagos;
        private Button btnLineaLibre, btnLineaCuotas, btnLineaActividad, btnLineaProducto, btnQuitarLinea,
                       btnNuevoCobro, btnDevolucion, btnQuitarPago;

        /// <summary>Se lanza tras guardar/emitir (para refrescar la lista de facturas).</summary>
        public event EventHandler FacturaGuardada;

        public frmEditarFactura() : this((Factura)null) { }

        public frmEditarFactura(int facturaId) : this(Zalvolin.Services.ServiciosApp.Facturacion.Repositorio.Obtener(facturaId)) { }

        private readonly FacturacionService _svc = Zalvolin.Services.ServiciosApp.Facturacion;

        public frmEditarFactura(Factura factura)
        {
            _f = factura ?? _svc.NuevoBorrador();
            ConstruirUI();
            CargarCombos();
            Mostrar();
        }

        private void ConstruirUI()
        {
            ClientSize = new Size(1050, 680);

            // ---------- Barra ----------
            barra = UiKit.BarraHerramientas();
            btnGuardar = UiKit.BotonBarra(barra, IconChar.Save, "Guardar", (s, e) => Guardar(), 105);
            btnEmitir = UiKit.BotonBarra(barra, IconChar.PaperPlane, "Emitir", (s, e) => Emitir(), 105);
            btnPdf = UiKit.BotonBarra(barra, IconChar.FilePdf, "PDF", (s, e) => GenerarPdf(), 85);
            btnEmail = UiKit.BotonBarra(barra, IconChar.Envelope, "Email", (s, e) => EnviarEmail(), 90);
            btnCobrar = UiKit.BotonBarra(barra, IconChar.CashRegister, "Cobrar", (s, e) => NuevoCobro(), 105);
            btnRectificar = UiKit.BotonBarra(barra, IconChar.UndoAlt, "Rectificar", (s, e) => Rectificar(), 115);
            btnAnular = UiKit.BotonBarra(barra, IconChar.Ban, "Anular", (s, e) => Anular(), 95);
            btnEliminar = UiKit.BotonBarra(barra, IconChar.TrashAlt, "Eliminar", (s, e) => EliminarBorrador(), 105);
            btnSalir = UiKit.BotonBarra(barra, IconChar.Times, "Salir", (s, e) => Close(), 85);

            // ---------- Cabecera (datos fiscales) ----------
            cabecera = new Panel { Dock = DockStyle.Top, Height = 118, Padding = new Padding(10, 8, 10, 0) };
            UiKit.Etiqueta(cabecera, "Serie", 10, 10);
            cmbSerie = UiKit.Poner(cabecera, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 85, 10, 180);
            UiKit.Etiqueta(cabecera, "Nº factura", 280, 10);
            txtNumero = UiKit.Poner(cabecera, new TextBox { ReadOnly = true }, 350, 10, 140);
            UiKit.Etiqueta(cabecera, "Fecha", 505, 10);
            dtpFecha = UiKit.Poner(cabecera, new DateTimePicker { Format = DateTimePickerFormat.Short }, 550, 10, 105);

            chkVencimiento = UiKit.Poner<CheckBox>(cabecera, new CheckBox { Text = "Vence", AutoSize = true }, 670, 12, 65);
            dtpVencimiento = UiKit.Poner(cabecera, new DateTimePicker { Format = DateTimePickerFormat.Short, Enabled = false }, 738, 10, 105);
            lblEstado = UiKit.Poner(cabecera, new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, 860, 13, 180);

            UiKit.Etiqueta(cabecera, "Cliente", 10, 42);
            selCliente = UiKit.Poner(cabecera, new SelectorCliente { TituloBuscador = IdiomaManager.GetTexto("Factura_ElegirCliente", "Cliente de la factura") }, 85, 41, 405);
            UiKit.Etiqueta(cabecera, "Forma de pago", 505, 42);
            cmbFormaPago = UiKit.Poner(cabecera, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 615, 42, 140);

            UiKit.Etiqueta(cabecera, "Notas", 10, 74);
            txtNotas = UiKit.Poner(cabecera, new TextBox(), 85, 74, 405);
            lblMotivo = UiKit.Etiqueta(cabecera, "Motivo rectif.", 505, 74);
            txtMotivo = UiKit.Poner(cabecera, new TextBox(), 615, 74, 415);

            chkVencimiento.CheckedChanged += (s, e) =>
            {
                dtpVencimiento.Enabled = chkVencimiento.Checked && _f.EsEditable;
                if (chkVencimiento.Checked && dtpVencimiento.Value < dtpFecha.Value) dtpVencimiento.Value = dtpFecha.Value.AddDays(15);
            };
            cmbSerie.SelectedIndexChanged += (s, e) =>
            {
                if (cmbSerie.SelectedItem is Serie serie && _f.EsEditable) AplicarSerie(serie);
            };

            // ---------- Pestañas: Líneas / Cobros ----------
            tabs = new TabControl { Dock = DockStyle.Fill };

            var tabLineas = new TabPage("Líneas") { Padding = new Padding(4) };
            panelBotonesLineas = new Panel { Dock = DockStyle.Top, Height = 34 };
            btnLineaLibre = BotonSimple(panelBotonesLineas, "+ Línea libre", 110, (s, e) => AnadirLinea(LineaLibreNueva()));
            btnLineaCuotas = BotonSimple(panelBotonesLineas, "+ Cuotas pendientes…", 150, (s, e) => AnadirCuotas());
            btnLineaActividad = BotonSimple(panelBotonesLineas, "+ Actividad…", 110, (s, e) => AnadirActividad());
            btnLineaProducto = BotonSimple(panelBotonesLineas, "+ Producto…", 110, (s, e) => AnadirProducto());
            btnQuitarLinea = BotonSimple(panelBotonesLineas, "Quitar línea", 100, (s, e) => QuitarLinea());

            dgLineas = UiKit.Rejilla(soloLectura: false);
            dgLineas.Columns.Add(UiKit.Col("Concepto", "Concepto", 300, null, false, false, true));
            dgLineas.Columns.Add(UiKit.Col("Cantidad", "Cant.", 60, "0.##", true, false));
            dgLineas.Columns.Add(UiKit.Col("PrecioUnitario", "Precio (sin IVA)", 105, "N2", true, false));
            dgLineas.Columns.Add(UiKit.Col("DescuentoPct", "Dto. %", 60, "0.##", true, false));
            dgLineas.Columns.Add(UiKit.Col("TipoIva", "IVA %", 55, "0.##", true, false));
            dgLineas.Columns.Add(UiKit.Col("CausaExencion", "Exención", 70, null, false, false));
            dgLineas.Columns.Add(UiKit.Col("Base", "Base", 90, "N2", true, true));
            dgLineas.Columns.Add(UiKit.Col("Total", "Total", 90, "N2", true, true));
            dgLineas.CellEndEdit += (s, e) => Recalcular();
            dgLineas.DataError += (s, e) => { e.ThrowException = false; MessageBox.Show(this, "Valor no válido.", "Zalvolin"); };

            panelTotales = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Color.FromArgb(245, 245, 245) };
            lblDesglose = new Label { Location = new Point(10, 8), AutoSize = true, Font = new Font(FontFamily.GenericMonospace, 9f) };
            lblTotales = new Label { Location = new Point(640, 8), AutoSize = true, Font = new Font(FontFamily.GenericMonospace, 9.5f, FontStyle.Bold) };
            panelTotales.Controls.Add(lblDesglose);
            panelTotales.Controls.Add(lblTotales);
            tabLineas.Controls.Add(dgLineas);
            tabLineas.Controls.Add(panelTotales);
            tabLineas.Controls.Add(panelBotonesLineas);

            var tabPagos = new TabPage("Cobros") { Padding = new Padding(4) };
            panelBotonesPagos = new Panel { Dock = DockStyle.Top, Height = 34 };
            btnNuevoCobro = BotonSimple(panelBotonesPagos, "Registrar cobro…", 130, (s, e) => NuevoCobro());
            btnDevolucion = BotonSimple(panelBotonesPagos, "Devolución…", 110, (s, e) => Devolucion());
            btnQuitarPago = BotonSimple(panelBotonesPagos, "Eliminar", 90, (s, e) => QuitarPago());
            dgPagos = UiKit.Rejilla(soloLectura: true);
            dgPagos.Columns.Add(UiKit.Col("Fecha", "Fecha", 95, "d", false, false));
            dgPagos.Columns.Add(UiKit.Col("Tipo", "Tipo", 90, null, false, false));
            dgPagos.Columns.Add(UiKit.Col("Importe", "Importe", 100, "C2", true, false));
            dgPagos.Columns.Add(UiKit.Col("Metodo", "Método", 120, null, false, false));
            dgPagos.Columns.Add(UiKit.Col("Referencia", "Referencia", 200, null, false, false, true));
            tabPagos.Controls.Add(dgPagos);
            tabPagos.Controls.Add(panelBotonesPagos);

            tabs.TabPages.Add(tabLineas);
            tabs.TabPages.Add(tabPagos);

            Controls.Add(tabs);
            Controls.Add(cabecera);
            Controls.Add(barra);
        }

        /// <summary>Botón pequeño que se coloca a continuación del último.</summary>
        private static Button BotonSimple(Panel p, string texto, int ancho, EventHandler click)
        {
            int x = (p.Controls.OfType<Control>().Select(c => c.Right).DefaultIfEmpty(0).Max()) + 4;
            var b = new Button { Text = texto, Width = ancho, Height = 26, Location = new Point(x, 4) };
            b.Click += click;
            p.Controls.Add(b);
            return b;
        }

        private void CargarCombos()
        {
            cmbSerie.Items.Clear();
            foreach (var s in _svc.Repositorio.ObtenerSeries(soloActivas: true)
                                 .Where(s => s.Tipo != "historico" || s.Id == _f.SerieId))
                cmbSerie.Items.Add(s);
            cmbFormaPago.Items.Clear();
            foreach (var fp in Codigo.Todos<FormaPago>())
                cmbFormaPago.Items.Add(new UiKit.Item<FormaPago>(UiKit.Texto(fp), fp));
        }

        private void Mostrar()
        {
            var f = _f;
            bool ed = f.EsEditable;

            Text = f.Estado == EstadoFactura.Borrador ? "Factura (borrador)" : "Factura " + f.NumeroCompleto;

            cmbSerie.SelectedItem = cmbSerie.Items.OfType<Serie>().FirstOrDefault(s => s.Id == f.SerieId);
            txtNumero.Text = f.NumeroCompleto ?? "(se asigna al emitir)";
            dtpFecha.Value = (f.FechaExpedicion ?? DateTime.Today).Date;
            chkVencimiento.Checked = f.FechaVencimiento.HasValue;
            if (f.FechaVencimiento.HasValue) dtpVencimiento.Value = f.FechaVencimiento.Value;
            cmbFormaPago.SelectedItem = cmbFormaPago.Items.OfType<UiKit.Item<FormaPago>>().First(i => i.Valor == f.FormaPago);
            selCliente.SoloLectura = !ed;
            if (!ed && !string.IsNullOrEmpty(f.ClienteNombre)) selCliente.MostrarFijo(f.ClienteId, f.ClienteNombre, f.ClienteNif);
            else selCliente.Establecer(f.ClienteId);
            txtNotas.Text = f.Notas ?? "";
            txtMotivo.Text = f.MotivoRectificacion ?? "";
            lblMotivo.Visible = txtMotivo.Visible = f.EsRectificativa;

            lblEstado.Text = f.Estado == EstadoFactura.Emitida ? "EMITIDA · " + UiKit.Texto(f.EstadoCobro) : f.Estado.ToString().ToUpperInvariant();
            lblEstado.ForeColor = UiKit.ColorDe(f.EstadoCobro);

            _lineas = new BindingList<FacturaLinea>(f.Lineas);
            dgLineas.DataSource = _lineas;
            dgPagos.DataSource = new BindingList<Pago>(f.Pagos);

            // Editable sólo en borrador
            foreach (var c in new Control[] { cmbSerie, dtpFecha, chkVencimiento, cmbFormaPago, txtMotivo }) c.Enabled = ed;
            dtpVencimiento.Enabled = ed && chkVencimiento.Checked;
            dgLineas.ReadOnly = !ed;
            panelBotonesLineas.Enabled = ed;

            btnGuardar.Visible = ed;
            btnEmitir.Visible = ed;
            btnEliminar.Visible = ed && f.Id > 0;
            btnCobrar.Visible = f.Estado == EstadoFactura.Emitida;
            btnRectificar.Visible = f.Estado == EstadoFactura.Emitida && !f.EsRectificativa;
            btnAnular.Visible = f.Estado == EstadoFactura.Emitida;
            panelBotonesPagos.Enabled = f.Estado == EstadoFactura.Emitida;
            btnPdf.Visible = true;
            btnEmail.Visible = f.Estado == EstadoFactura.Emitida;

            Recalcular();
        }

        /// <summary>Vuelca los controles al modelo.</summary>
        private void LeerPantalla()
        {
            dgLineas.EndEdit();
            if (cmbSerie.SelectedItem is Serie s) _f.SerieId = s.Id;
            _f.ClienteId = selCliente.ClienteId;
            _f.FormaPago = (cmbFormaPago.SelectedItem as UiKit.Item<FormaPago>)?.Valor ?? FormaPago.Efectivo;
            _f.FechaVencimiento = chkVencimiento.Checked ? dtpVencimiento.Value.Date : (DateTime?)null;
            _f.Notas = string.IsNullOrWhiteSpace(txtNotas.Text) ? null : txtNotas.Text.Trim();
            _f.MotivoRectificacion = _f.EsRectificativa ? txtMotivo.Text.Trim() : null;
        }

        private void AplicarSerie(Serie s)
        {
            _f.SerieId = s.Id;
            _f.SerieCodigo = s.Codigo;
            if (s.Tipo == "simplificada") _f.Tipo = "F2";
            else if (s.Tipo == "ordinaria") _f.Tipo = "F1";
            else if (s.Tipo == "rectificativa" && !_f.EsRectificativa) _f.Tipo = "R1";
            lblMotivo.Visible = txtMotivo.Visible = _f.EsRectificativa;
        }

        /// <summary>Recalcula totales e IVA desglosados en la parte inferior.</summary>
        private void Recalcular()
        {
            CalculadoraFactura.Calcular(_f);
            dgLineas.Refresh();
            var es = new System.Globalization.CultureInfo("es-ES");
            lblDesglose.Text = "Desglose IVA" + Environment.NewLine +
                string.Join(Environment.NewLine, _f.Impuestos.Select(i =>
                    $"{(i.TipoIva.ToString("0.##", es) + " %").PadLeft(7)} {i.CausaExencion,-3}  base {i.Base.ToString("N2", es),10}  cuota {i.Cuota.ToString("N2", es),9}"));
            lblTotales.Text = $"Base imponible {_f.BaseImponible.ToString("C2", es),13}{Environment.NewLine}" +
                              $"IVA            {_f.CuotaIva.ToString("C2", es),13}{Environment.NewLine}" +
                              $"TOTAL          {_f.Total.ToString("C2", es),13}{Environment.NewLine}" +
                              (_f.Estado == EstadoFactura.Emitida ? $"Cobrado {_f.Cobrado.ToString("C2", es),9} · Pendiente {_f.Pendiente.ToString("C2", es),9}" : "");
        }

        private void Recargar(int id)
        {
            _f = _svc.Repositorio.Obtener(id);
            Mostrar();
            FacturaGuardada?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Guarda el borrador; devuelve true si salió bien.</summary>
        private bool Guardar(bool avisar = true)
        {
            try
            {
                LeerPantalla();
                int id = _svc.Guardar(_f);
                Recargar(id);
                return true;
            }
            catch (Exception ex) { UiKit.Error(this, ex); return false; }
        }

        private void Emitir()
        {
            try
            {
                LeerPantalla();
                CalculadoraFactura.Calcular(_f);
                var problemas = _svc.ValidarEmision(_f);
                if (problemas.Count > 0)
                {
                    MessageBox.Show(this, string.Join(Environment.NewLine, problemas), "No se puede emitir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!UiKit.Confirmar(this, $"¿Emitir la factura con fecha {dtpFecha.Value:d} por {_f.Total:C2}?\n\nUna vez emitida no se podrá modificar (solo anular o rectificar).")) return;
                var emitida = _svc.Emitir(_f, dtpFecha.Value.Date);
                Recargar(emitida.Id);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void GenerarPdf()
        {
            try
            {
                if (_f.EsEditable && !Guardar()) return;
                var centro = ConfigManager.Cargar()?.datosCentro;
                var ruta = ImpresionFacturas.GenerarPdf(_f, centro, null, Zalvolin.Services.ServiciosApp.UrlQrVerifactu(_f));
                ImpresionFacturas.Abrir(ruta);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void EnviarEmail() => EnvioFacturasUi.EnviarUna(this, _f);

        private void EliminarBorrador()
        {
            if (_f.Id == 0) return;
            if (!UiKit.Confirmar(this, "¿Eliminar este borrador?")) return;
            try { _svc.EliminarBorrador(_f.Id); FacturaGuardada?.Invoke(this, EventArgs.Empty); Close(); }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void Anular()
        {
            string motivo = UiKit.PedirTexto(this, "Anular factura", "Motivo de la anulación de " + _f.NumeroCompleto + ":", "");
            if (motivo == null) return;
            try { _svc.Anular(_f.Id, motivo); Recargar(_f.Id); }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void Rectificar()
        {
            string motivo = UiKit.PedirTexto(this, "Factura rectificativa", "Motivo de la rectificación:", "Rectifica la factura " + _f.NumeroCompleto);
            if (motivo == null) return;
            try
            {
                var r = _svc.CrearRectificativa(_f.Id, motivo);
                // Abre la rectificativa para revisarla y emitirla.
                var ed = new frmEditarFactura(r);
                ed.FacturaGuardada += (s, e) => FacturaGuardada?.Invoke(this, EventArgs.Empty);
                FormBase.Mostrar(ed);
                FacturaGuardada?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        // ---------- Líneas ----------
        private void AnadirLinea(FacturaLinea l)
        {
            _lineas.Add(l);
            Recalcular();
        }

        /// <summary>Línea libre nueva con el IVA por defecto (desde ajustes).</summary>
        private static FacturaLinea LineaLibreNueva()
        {
            decimal iva = OpcionesService.IvaPorDefecto();
            return new FacturaLinea { Concepto = "Concepto", TipoIva = iva, CausaExencion = iva == 0m ? "E1" : "" };
        }

        private void QuitarLinea()
        {
            if (dgLineas.CurrentRow?.DataBoundItem is FacturaLinea l) { _lineas.Remove(l); Recalcular(); }
        }

        private void AnadirCuotas()
        {
            LeerPantalla();
            if (_f.ClienteId == null)
            {
                selCliente.Buscar();
                LeerPantalla();
                if (_f.ClienteId == null) return;
            }
            var ya = new HashSet<int>(_lineas.Where(l => l.CuotaId != null).Select(l => l.CuotaId.Value));
            var cuotas = _svc.CuotasPendientes(_f.ClienteId).Where(q => !ya.Contains(q.Id)).ToList();
            if (cuotas.Count == 0)
            {
                MessageBox.Show(this, "El cliente no tiene cuotas pendientes de facturar.\n(Genere las cuotas del mes desde Facturas → Cuotas.)", "Zalvolin");
                return;
            }
            // Cuadro de elección múltiple
            using var f = new Form { Text = "Cuotas pendientes", ClientSize = new Size(560, 360),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
            var lista = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
            foreach (var q in cuotas)
                lista.Items.Add(new UiKit.Item<Cuota>($"{q.Concepto}  —  {CalculadoraFactura.TotalCuota(q):C2}", q), true);
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            var aceptar = new Button { Text = "Añadir", DialogResult = DialogResult.OK, Location = new Point(380, 8), Width = 80 };
            var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(466, 8), Width = 80 };
            panel.Controls.AddRange(new Control[] { aceptar, cancelar });
            f.Controls.Add(lista); f.Controls.Add(panel);
            f.AcceptButton = aceptar; f.CancelButton = cancelar;
            if (f.ShowDialog(this) != DialogResult.OK) return;
            foreach (var item in lista.CheckedItems.OfType<UiKit.Item<Cuota>>())
                _lineas.Add(FacturacionService.LineaDeCuota(item.Valor));
            if (_f.Origen == "manual") _f.Origen = "cuotas";
            Recalcular();
        }

        private void AnadirActividad()
        {
            var acts = Zalvolin.Repositories.ActividadesRepository.GetAll(true);
            var a = Elegir(acts.Select(x => new UiKit.Item<Actividad>($"{x.Nombre}  —  {x.Precio:N2} € + {x.Tax:0.##} %", x)).ToList(), "Actividad");
            if (a == null) return;
            AnadirLinea(new FacturaLinea
            {
                Tipo = TipoLinea.Servicio, ActividadId = a.Id, Concepto = a.Nombre,
                PrecioUnitario = Math.Round((decimal)a.Precio, 2), TipoIva = (decimal)a.Tax,
                CausaExencion = a.Tax == 0 ? "E1" : ""
            });
        }

        private void AnadirProducto()
        {
            var prods = new Zalvolin.Repositories.ProductosRepository().ObtenerTodos(true);
            if (prods.Count == 0) { MessageBox.Show(this, "No hay productos dados de alta.", "Zalvolin"); return; }
            var p = Elegir(prods.Select(x => new UiKit.Item<Producto>($"{x}  —  {x.Precio:N2} € + {x.TipoIva:0.##} %", x)).ToList(), "Producto");
            if (p == null) return;
            AnadirLinea(new FacturaLinea
            {
                Tipo = TipoLinea.Producto, ProductoId = p.Id, Concepto = p.Nombre,
                PrecioUnitario = p.Precio, TipoIva = p.TipoIva,
                CausaExencion = p.TipoIva == 0 ? "E6" : ""
            });
        }

        /// <summary>Diálogo de elección sencillo (combo).</summary>
        private T Elegir<T>(List<UiKit.Item<T>> items, string titulo) where T : class
        {
            if (items.Count == 0) { MessageBox.Show(this, "No hay elementos para elegir.", "Zalvolin"); return null; }
            using var f = new Form { Text = titulo, ClientSize = new Size(480, 110),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 16), Width = 456 };
            combo.Items.AddRange(items.Cast<object>().ToArray());
            combo.SelectedIndex = 0;
            var aceptar = new Button { Text = "Añadir", DialogResult = DialogResult.OK, Location = new Point(302, 64), Width = 80 };
            var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(388, 64), Width = 80 };
            f.Controls.AddRange(new Control[] { combo, aceptar, cancelar });
            f.AcceptButton = aceptar; f.CancelButton = cancelar;
            return f.ShowDialog(this) == DialogResult.OK ? (combo.SelectedItem as UiKit.Item<T>)?.Valor : null;
        }

        // ---------- Cobros ----------
        private void NuevoCobro()
        {
            if (_f.Estado != EstadoFactura.Emitida) return;
            using var f = new frmCobro(_f.Pendiente > 0 ? _f.Pendiente : 0m, _f.FormaPago, "Registrar cobro");
            if (f.ShowDialog(this) != DialogResult.OK) return;
            try { _svc.RegistrarCobro(_f.Id, f.Importe, f.Metodo, f.Fecha, f.Referencia); Recargar(_f.Id); }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void Devolucion()
        {
            string importe = UiKit.PedirTexto(this, "Devolución", $"Importe devuelto (cobrado: {_f.Cobrado:C2}):", _f.Cobrado.ToString("N2"));
            if (importe == null) return;
            if (!decimal.TryParse(importe, out decimal v)) { MessageBox.Show(this, "Importe no válido.", "Zalvolin"); return; }
            string motivo = UiKit.PedirTexto(this, "Devolución", "Motivo (p. ej. recibo devuelto por el banco):", "") ?? "";
            try { _svc.RegistrarDevolucion(_f.Id, v, motivo); Recargar(_f.Id); }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void QuitarPago()
        {
            if (dgPagos.CurrentRow?.DataBoundItem is Pago pg &&
                UiKit.Confirmar(this, $"¿Eliminar el cobro de {pg.Importe:C2} del {pg.Fecha:d}?"))
            {
                try { _svc.DeshacerCobro(pg.Id); Recargar(_f.Id); }
                catch (Exception ex) { UiKit.Error(this, ex); }
            }
        }
    }
}
