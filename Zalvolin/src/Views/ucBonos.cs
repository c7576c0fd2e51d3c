/*
 * Shows prepaid session vouchers (bonos) in a grid, either for one client or for all clients, with
 * the selected voucher's deducted sessions listed below it. Cargar is the single refresh point.
 * The filter combo, the voucher-type dialog, sales and the service's static Cambiado event all
 * call it with the stored _clienteId and _porCliente scope. Toolbar buttons and the context menu
 * both run the same per-row operations. The static members ElegirVenta, FacturarYCobrar, Imprimir,
 * AbrirTipos and DescribirTipo can also be called without an instance, taking the owner window and
 * service as arguments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FontAwesome.Sharp;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;

namespace Zalvolin.Views
{
    /// <summary>
    /// Pestaña «Bonos»: bonos prepagados de un cliente—venta, consumo a demanda, caducidad,
    /// anulación y devolución—y también se gestiona desde el menú «Bonos» de la cabecera
    /// (todos los de todos los clientes, en una ventana).
    /// </summary>
    public class ucBonos : UserControl
    {
        /// <summary>
        /// One service instance is shared by every operation of this control. The static helpers
        /// receive it as an argument or create their own.
        /// </summary>
        private readonly BonosService _svc = new();
        private readonly Panel barra, pnlSinTipos;
        private readonly DataGridView dgBonos, dgConsumos;
        private readonly Label lblResumen, lblConsumos, lblAviso;
        private readonly ComboBox cmbFiltro;
        /// <summary>
        /// Holds null when no client is in scope. Cargar never stores 0 or negative ids here.
        /// </summary>
        private int? _clienteId;
        /// <summary>
        /// True when the control shows one client's vouchers, and false for the global view of
        /// every client's vouchers.
        /// </summary>
        private bool _porCliente;
        /// <summary>
        /// The handler is kept in a field so the same delegate instance can be removed from the
        /// static event on dispose.
        /// </summary>
        private Action _alCambiar;
        private readonly ContextMenuStrip menuImprimir = new();

        public ucBonos()
        {
            Dock = DockStyle.Fill;

            barra = UiKit.BarraHerramientas();
            UiKit.BotonBarra(barra, IconChar.CartPlus, "Vender", (_, _) => Vender(false), 95);
            UiKit.BotonBarra(barra, IconChar.Gift, "Cortesía", (_, _) => Vender(true), 100);
            UiKit.BotonBarra(barra, IconChar.FileInvoiceDollar, IdiomaManager.GetTexto("Bonos_FacturarCobrar", "Facturar / cobrar"), (_, _) => FacturarCobrarSeleccionado(), 150);
            UiKit.BotonBarra(barra, IconChar.Minus, "Descontar", (_, _) => Descontar(), 110);
            UiKit.BotonBarra(barra, IconChar.RotateLeft, "Devolver", (_, _) => Devolver(), 100);
            // «Imprimir» abre un menú: «Tarjeta del bono» | «Extracto de consumos».
            var btnImprimir = UiKit.BotonBarra(barra, IconChar.Print, "Imprimir", null, 110);
            menuImprimir.Items.Add("Tarjeta del bono (PDF)", null, (_, _) => ImprimirSeleccionado(false));
            menuImprimir.Items.Add("Extracto de consumos (PDF)", null, (_, _) => ImprimirSeleccionado(true));
            // Point(0, Height) places the dropdown just under the button's bottom edge.
            btnImprimir.Click += (_, _) => menuImprimir.Show(btnImprimir, new Point(0, btnImprimir.Height));
            UiKit.BotonBarra(barra, IconChar.Ban, "Anular bono", (_, _) => AnularBono(), 125);
            UiKit.BotonBarra(barra, IconChar.TrashCan, "Eliminar", (_, _) => Eliminar(), 100);

            // Aviso cuando no hay ningún tipo (sin ellos no se puede vender), con un botón
            // para crearlos desde el mismo aviso.
            pnlSinTipos = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = System.Drawing.Color.LightGoldenrodYellow, Visible = false };
            pnlSinTipos.Controls.Add(new Label { Text = "Aún no hay tipos de bono. Cree el primero (nº de sesiones, precio, caducidad) para poder vender bonos.", AutoSize = true, Location = new System.Drawing.Point(10, 11) });
            var btnTipos = new Button { Text = "Crear tipos de bono…", Width = 160, Height = 26, Location = new System.Drawing.Point(560, 6) };
            // Passing this as the origin makes the grid reload when the type window closes, which
            // hides this banner once a type exists.
            btnTipos.Click += (_, _) => AbrirTipos(this);
            pnlSinTipos.Controls.Add(btnTipos);

            // Filtro de la rejilla (los defectos son de la tarea diaria; «Todos» para el historial).
            var pnlFiltro = new Panel { Dock = DockStyle.Top, Height = 28 };
            UiKit.Etiqueta(pnlFiltro, "Mostrar", 8, 6);
            cmbFiltro = UiKit.Poner(pnlFiltro, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 62, 3, 200);
            foreach (var (t, f) in new[]
            {
                ("Vigentes", FiltroBono.Vigentes),
                ("Por caducar", FiltroBono.PorCaducar),
                ("Saldo bajo", FiltroBono.SaldoBajo),
                ("Agotados", FiltroBono.Agotados),
                ("Caducados", FiltroBono.Caducados),
                ("Todos (también anulados)", FiltroBono.Todos)})
                cmbFiltro.Items.Add(new UiKit.Item<FiltroBono>(t, f));
            // Selecting index 0 before the handler is attached avoids a Cargar call during
            // construction, before the other controls exist.
            cmbFiltro.SelectedIndex = 0;
            // Any warning left by a previous deduction is cleared before the grid is reloaded in
            // the current scope.
            cmbFiltro.SelectedIndexChanged += (_, _) => { lblAviso.Text = ""; Cargar(_clienteId, _porCliente); };
            lblAviso = UiKit.Poner(pnlFiltro, new Label { AutoSize = true, ForeColor = System.Drawing.Color.DarkOrange, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) }, 280, 6, 600);

            lblResumen = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold), BackColor = System.Drawing.SystemColors.ControlLight };

            dgBonos = UiKit.Rejilla(soloLectura: true);
            dgBonos.Columns.Add(UiKit.Col("Cliente", "Cliente", 170));
            dgBonos.Columns.Add(UiKit.Col("Nombre", "Bono", 190, rellenar: true));
            dgBonos.Columns.Add(UiKit.Col("ActividadMostrar", "Actividad", 120));
            dgBonos.Columns.Add(UiKit.Col("SesionesMostrar", "Usadas", 65, null, true));
            dgBonos.Columns.Add(UiKit.Col("Saldo", "Saldo", 55, null, true));
            dgBonos.Columns.Add(UiKit.Col("FechaCompra", "Compra", 80, "d"));
            dgBonos.Columns.Add(UiKit.Col("FechaCaducidad", "Caduca", 80, "d"));
            dgBonos.Columns.Add(UiKit.Col("EstadoMostrar", "Estado", 130));
            dgBonos.Columns.Add(UiKit.Col("FacturaNumero", "Factura", 110));
            dgBonos.RowPrePaint += (_, e) =>
            {
                // Index -1 (header painting) and rows without a Bono item are skipped.
                if (e.RowIndex < 0 || dgBonos.Rows[e.RowIndex].DataBoundItem is not Bono b) return;
                dgBonos.Rows[e.RowIndex].DefaultCellStyle.ForeColor = ColorDe(b.Estado);
            };
            // Every selection change, including the one made while rebinding in Cargar, reloads
            // the lower grid for the newly current voucher.
            dgBonos.SelectionChanged += (_, _) => CargarConsumos();
            dgBonos.ContextMenuStrip = CrearMenuContextual();
            UiKit.SeleccionarConBotonDerecho(dgBonos);

            dgConsumos = UiKit.Rejilla(soloLectura: true);
            dgConsumos.Columns.Add(UiKit.Col("FechaHora", "Fecha y hora", 130, "g"));
            dgConsumos.Columns.Add(UiKit.Col("OrigenMostrar", "Origen", 80));
            dgConsumos.Columns.Add(UiKit.Col("Notas", "Notas", 300, rellenar: true));
            dgConsumos.Columns.Add(UiKit.Col("Usuario", "Usuario", 100));
            dgConsumos.Columns.Add(UiKit.Col("EstadoMostrar", "Estado", 90));
            dgConsumos.RowPrePaint += (_, e) =>
            {
                // Returned (annulled) sessions are greyed out so they read as no longer counted.
                if (e.RowIndex >= 0 && dgConsumos.Rows[e.RowIndex].DataBoundItem is BonoConsumo c)
                    dgConsumos.Rows[e.RowIndex].DefaultCellStyle.ForeColor =
                        c.Anulado ? System.Drawing.Color.Gray : System.Drawing.Color.Black;
            };
            lblConsumos = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.BottomLeft, Padding = new Padding(4, 0, 0, 2), Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold), Text = "Sesiones descontadas" };

            // Bonos arriba y consumos abajo, repartidos en proporción en un TableLayout.
            var contenido = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            contenido.RowStyles.Add(new RowStyle(SizeType.Percent, 60));  // bonos
            contenido.RowStyles.Add(new RowStyle(SizeType.Absolute, 22)); // rótulo
            contenido.RowStyles.Add(new RowStyle(SizeType.Percent, 40)); // consumos
            contenido.Controls.Add(dgBonos, 0, 0);
            contenido.Controls.Add(lblConsumos, 0, 1);
            contenido.Controls.Add(dgConsumos, 0, 2);

            // WinForms docks controls in reverse order of addition. The toolbar, added last, takes
            // the top edge first, then the no-types banner, then the filter bar. The summary label
            // takes the bottom, and the table fills what is left.
            Controls.Add(contenido);
            Controls.Add(lblResumen);
            Controls.Add(pnlFiltro);
            Controls.Add(pnlSinTipos);
            Controls.Add(barra);

            // Refresco automático: otra ventana vende, cobra o anula bonos (ver BonosService.Cambiado).
            _alCambiar = () => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => Cargar(_clienteId, _porCliente))); };
            BonosService.Cambiado += _alCambiar;
            // The event is static, so without this unsubscription it would keep a reference to a
            // disposed control and keep calling into it.
            Disposed += (_, _) => BonosService.Cambiado -= _alCambiar;
        }

        /// <summary>
        /// Row text colour by state. Active is green, pending-invoice is orange, and exhausted is
        /// dim grey. Every other state falls to plain grey.
        /// </summary>
        private static Color ColorDe(EstadoBono e) => e switch
        {
            EstadoBono.Activo => System.Drawing.Color.SeaGreen,
            EstadoBono.PendienteFactura => System.Drawing.Color.DarkOrange,
            EstadoBono.Agotado => System.Drawing.Color.DimGray,
            _ => System.Drawing.Color.Gray,
        };

        /// <summary>
        /// Null when the grid is empty or has no current row, so every caller checks it before
        /// acting.
        /// </summary>
        private Bono Seleccionado => dgBonos.CurrentRow?.DataBoundItem as Bono;

        /// <summary>
        /// <paramref name="clienteId"/>=null con <paramref name="porCliente"/> = ninguno
        /// guardado (no hay clave para localizarlos); sin filtro de cliente = todos los bonos.
        /// </summary>
        public void Cargar(int? clienteId, bool porCliente = true)
        {
            // The scope is stored first so later refreshes (filter change, Cambiado, dialogs)
            // reuse it.
            _porCliente = porCliente;
            // A null, zero or negative id becomes null. For example, an unsaved client with id 0
            // ends up as null.
            _clienteId = clienteId > 0 ? clienteId : null;
            // Only per-client mode without an id counts as having no client. The global mode with
            // a null id means all vouchers.
            bool sinCliente = porCliente && !_clienteId.HasValue;
            // The toolbar is disabled while there is no client to act on, but the no-types banner
            // is still refreshed.
            barra.Enabled = !sinCliente;
            ActualizarAvisoTipos();
            // In per-client mode every row belongs to the same client, so the Cliente column is
            // only shown in the global view.
            dgBonos.Columns["Cliente"].Visible = !porCliente;
            if (sinCliente)
            {
                dgBonos.DataSource = null;
                dgConsumos.DataSource = null;
                lblResumen.Text = "Guarde el cliente para gestionar sus bonos.";
                return;
            }
            try
            {
                // Recordar la fila que había seleccionada para no saltar al primer bono de
                // la rejilla en cada refresco: el ID se captura antes de recargar las filas
                // y se vuelve a seleccionar tras reasignar DataSource.
                int? idSel = Seleccionado?.Id;
                // In global mode null is passed, so the service returns vouchers of all clients.
                var todos = _svc.Bonos(porCliente ? _clienteId : null);
                // The two thresholds diasAviso and saldoAviso feed both the grid filter and the warning summary,
                // so both use the same limits.
                var (diasAviso, saldoAviso) = BonosService.UmbralesAviso();
                // Falls back to Vigentes if the combo has no selection.
                var filtro = (cmbFiltro.SelectedItem as UiKit.Item<FiltroBono>)?.Valor ?? FiltroBono.Vigentes;
                var lista = BonosService.Filtrar(todos, filtro, DateTime.Today, diasAviso, saldoAviso);
                dgBonos.DataSource = lista;
                // Binding selects the first row by default, so the selection is cleared before the
                // remembered voucher is looked up.
                dgBonos.ClearSelection();
                var fila = idSel == null ? null
                    : dgBonos.Rows.Cast<DataGridViewRow>()
                        .FirstOrDefault(r => r.DataBoundItem is Bono x ? x.Id == idSel.Value : idSel == null);
                // Column index 1 (Bono) is used instead of 0, because the Cliente column is hidden
                // in per-client mode and a hidden cell cannot become the current cell.
                if (fila is not null) dgBonos.CurrentCell = fila.Cells[1];
                // The summary counts from the unfiltered list, so it does not change with the
                // filter. Three active vouchers with balances 4, 0 and 6 give "3 bono(s) activo(s)
                // · 10 sesión(es) disponibles".
                var vigentes = todos.Where(b => b.Estado == EstadoBono.Activo).ToList();
                var av = BonosService.CalcularAvisos(todos, DateTime.Today, diasAviso, saldoAviso);
                lblResumen.Text = vigentes.Count + " bono(s) activo(s) · "
                                  + vigentes.Sum(b => b.Saldo) + " sesión(es) disponibles"
                                  + (av.Hay ? " · Atención: " + av.Resumen : "");
                // Called explicitly after the selection is restored, so the lower grid matches the
                // final current row.
                CargarConsumos();
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        /// <summary>Muestra (y oculta) el aviso de «no hay tipos de bono» según la BD.</summary>
        private void ActualizarAvisoTipos()
        {
            // Inactive types also count, so the banner only appears when the table has no types at
            // all. A lookup error hides the banner instead of reporting the error.
            try { pnlSinTipos.Visible = _svc.Tipos(soloActivos: false).Count == 0; }
            catch (Exception) { pnlSinTipos.Visible = false; }
        }

        /// <summary>
        /// Abre el mantenimiento de tipos de bono y justo después recarga los bonos: al crear
        /// el primer tipo, el aviso desaparece sin tener que volver a entrar en el cliente.
        /// <paramref name="origen"/> es el control desde el que se cuelga el ciclo de vida.
        /// </summary>
        public static void AbrirTipos(Control origen, Action alCerrar = null)
        {
            // 'owner' nulo: la ventana de tipos queda libre, no anclada a su padre.
            FormBase.AbrirVentana<frmTiposBono>().FormClosed += (_, _) =>
            {
                // The window may outlive the control that opened it, so a disposed origin is
                // neither reloaded nor followed by alCerrar.
                if (origen == null || origen.IsDisposed) return;
                // Desde el menú global (_porCliente=false) también se refresca: puede
                // haberse creado el primer tipo de bono y el aviso debe desaparecer ya.
                if (origen is ucBonos uc) uc.Cargar(uc._clienteId, uc._porCliente);
                alCerrar?.Invoke();
            };
        }

        private void CargarConsumos()
        {
            // With no current voucher, both the lower grid and its caption go back to the empty
            // state.
            var b = Seleccionado;
            dgConsumos.DataSource = b == null ? null : _svc.Consumos(b.Id);
            lblConsumos.Text = b == null ? "Sesiones descontadas" : "Sesiones descontadas de «" + b.Nombre + "»";
        }

        // ---------------------------------------------------------------- operaciones

        private void Vender(bool cortesia)
        {
            try
            {
                // In global mode null is passed, so the sale dialog asks for the client instead of
                // fixing one.
                int? cli = _porCliente ? _clienteId : null;
                if (ElegirVenta(this, cli, cortesia, _svc, out string aviso))
                {
                    // Reloads before the message, so the new voucher is already in the grid when
                    // the notice appears.
                    Cargar(_clienteId, _porCliente);
                    if (aviso is not null) Avisos.Aviso(this, aviso);
                    else Avisos.Exito(this, cortesia ? "Bono de cortesía dado." : "Bono vendido.");
                }
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        private void Descontar()
        {
            var b = Seleccionado;
            if (b == null) { MessageBox.Show(this, "Seleccione un bono.", "Bonos"); return; }
            // PedirTexto returns null on cancel, which aborts. An empty string is still accepted
            // as a note with no text.
            string nota = UiKit.PedirTexto(this, "Descontar sesión", $"Bono «{b.Nombre}» ({b.Cliente}). Quedan {b.Saldo}. Nota (opcional):", "");
            if (nota == null) return;
            try
            {
                // The old warning is cleared first, so a failed deduction never leaves a stale
                // message from the previous voucher.
                lblAviso.Text = "";
                _svc.Consumir(b.Id, DateTime.Now, notas: nota);
                // After deducting, the service may return a follow-up warning, which is shown in
                // the filter bar. A null result leaves the label empty.
                lblAviso.Text = _svc.AvisoTrasConsumo(b.Id) ?? "";
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        private void ImprimirSeleccionado(bool extracto)
        {
            var b = Seleccionado;
            if (b == null) { MessageBox.Show(this, "Seleccione un bono.", "Bonos"); return; }
            // The instance path only resolves the selected row and then delegates to the static
            // printer.
            Imprimir(this, b.Id, extracto);
        }

        /// <summary>Imprime (y abre) la tarjeta del bono o su extracto de consumos.</summary>
        public static void Imprimir(IWin32Window owner, int bonoId, bool extracto)
        {
            try
            {
                var svc = new BonosService();
                // A voucher that no longer exists raises a business-rule exception, which the
                // catch below shows to the user.
                var b = svc.Obtener(bonoId) ?? throw new ReglaNegocioException("El bono no existe.");
                var consumos = svc.Consumos(bonoId);
                // If the configuration cannot be loaded, centro is null and is passed through as
                // null.
                var centro = ConfigManager.Cargar()?.datosCentro;
                // The extract flag chooses the generator. The card and the statement receive the
                // same voucher, sessions and centre data.
                ImpresionFacturas.Abrir(extracto
                    ? ImpresionBonos.GenerarExtracto(b, consumos, centro)
                    : ImpresionBonos.GenerarTarjeta(b, consumos, centro));
            }
            catch (Exception ex) { UiKit.Error(owner, ex); }
        }

        private ContextMenuStrip CrearMenuContextual()
        {
            var menu = new ContextMenuStrip();
            var mDescontar = menu.Items.Add("Descontar sesión…", null, (_, _) => Descontar());
            var mDevolver = menu.Items.Add("Devolver sesión…", null, (_, _) => Devolver());
            var mFacturar = menu.Items.Add(IdiomaManager.GetTexto("Bonos_FacturarCobrarMenu", "Facturar / cobrar…"), null, (_, _) => FacturarCobrarSeleccionado());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Tarjeta del bono (PDF)", null, (_, _) => ImprimirSeleccionado(false));
            menu.Items.Add("Extracto de consumos (PDF)", null, (_, _) => ImprimirSeleccionado(true));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Anular bono…", null, (_, _) => AnularBono());
            menu.Items.Add("Eliminar", null, (_, _) => Eliminar());
            // Item states are recalculated each time the menu opens, because the selected row can
            // change between openings.
            menu.Opening += (_, e) =>
            {
                var b = Seleccionado;
                // Cancelling the opening keeps the menu hidden when the right-click landed on no
                // voucher.
                if (b == null) { e.Cancel = true; return; }
                mDescontar.Enabled = b.Estado == EstadoBono.Activo;
                // Return is enabled only if the lower grid, which always belongs to the selected
                // voucher, shows at least one session not yet annulled.
                mDevolver.Enabled = dgConsumos.Rows.Cast<DataGridViewRow>()
                    .Any(r => r.DataBoundItem is BonoConsumo c && !c.Anulado);
                mFacturar.Enabled = SePuedeFacturarOCobrar(b);
            };
            return menu;
        }

        /// <summary>
        /// Haya algo que facturar o cobrar de este bono: bono vendido con factura, que no
        /// esté anulado ni sin factura. Los de cortesía no cuentan (no se facturan).
        /// </summary>
        public static bool SePuedeFacturarOCobrar(Bono b) =>
            b is { Origen: "venta", FacturaId: not null, Estado: not EstadoBono.Anulado and not EstadoBono.SinFactura };

        private void FacturarCobrarSeleccionado()
        {
            var b = Seleccionado;
            if (b == null) { MessageBox.Show(this, "Seleccione un bono.", "Bonos"); return; }
            // The reload delegate re-runs Cargar with the current scope once invoicing and
            // collection finish.
            FacturarYCobrar(this, b.Id, _svc, () => Cargar(_clienteId, _porCliente));
        }

        /// <summary>
        /// Factura (o localiza la ya emitida) el bono y abre el cobro de la factura si
        /// queda importe pendiente: un bono emitido hace semanas y todavía sin pagar también
        /// se puede cobrar desde su fila. Al terminar llama a <paramref name="recargar"/>.
        /// </summary>
        public static void FacturarYCobrar(Control dueno, int bonoId, BonosService svc, Action recargar)
        {
            // Errors need a window to attach to, so the control itself is used when it is not yet
            // inside a form.
            IWin32Window owner = dueno.FindForm() ?? (IWin32Window)dueno;
            try
            {
                // Captured before emitting, because EmitirFacturaDeBono can change the invoice
                // state. A missing voucher gives null, which is treated as not a draft.
                bool borradorAhora = svc.Obtener(bonoId)?.FacturaEstado == "borrador";
                var f = svc.EmitirFacturaDeBono(bonoId, DateTime.Today);
                if (borradorAhora)
                    Avisos.Exito(dueno, string.Format(IdiomaManager.GetTexto("Bonos_FacturaEmitida", "Factura {0} emitida: el bono ya se puede usar."), f.NumeroMostrar));
                // Collection opens only when an amount is still pending. The invoice list given to
                // MenuFacturas holds only this invoice, and a null recargar becomes a no-op.
                if (f.Pendiente > 0)
                {
                    new MenuFacturas(dueno, () => new List<Factura> { f }, recargar ?? (() => { })).Cobrar(new[] { f });
                }
                else if (!borradorAhora)
                {
                    Avisos.Info(dueno, string.Format(IdiomaManager.GetTexto("Bonos_YaCobrada", "La factura {0} del bono ya está cobrada."), f.NumeroMostrar));
                }
                // Runs on every successful path, including after the collection dialog and after
                // the informational messages.
                recargar?.Invoke();
            }
            catch (Exception ex) { UiKit.Error(owner, ex); }
        }

        private void Devolver()
        {
            // Returns act on the lower grid's current session, not on the voucher row above.
            var c = dgConsumos.CurrentRow?.DataBoundItem as BonoConsumo;
            // An annulled session has already been given back, so it is rejected the same way as
            // no selection.
            if (c == null || c.Anulado)
            {
                MessageBox.Show(this, "Seleccione una sesión descontada (no anulada) en la lista inferior.", "Bonos");
                return;
            }
            if (!UiKit.Confirmar(this, $"¿Devolver al bono la sesión del {c.FechaHora:g}?")) return;
            try
            {
                // Unlike Vender, no Cargar call follows here. Any refresh of the grids comes from
                // the Cambiado subscription made in the constructor.
                _svc.AnularConsumo(c.Id);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        private void AnularBono()
        {
            var b = Seleccionado;
            if (b == null) { MessageBox.Show(this, "Seleccione un bono.", "Bonos"); return; }
            string motivo = UiKit.PedirTexto(this, "Anular bono", "Motivo de la anulación de «" + b.Nombre + "»:", "");
            // Unlike a deduction note, a reason is mandatory. A cancelled, empty or
            // whitespace-only entry stops the annulment.
            if (string.IsNullOrWhiteSpace(motivo)) return;
            try
            {
                _svc.Anular(b.Id, motivo);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        private void Eliminar()
        {
            var b = Seleccionado;
            if (b == null) { MessageBox.Show(this, "Seleccione un bono.", "Bonos"); return; }
            // The confirmation text states the rule. Whether deletion is refused is decided by the
            // service, and its exception is shown by the catch below.
            if (!UiKit.Confirmar(this, "¿Eliminar «" + b.Nombre + "»? Solo es posible si no tiene factura ni consumos.")) return;
            try
            {
                _svc.Eliminar(b.Id);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        /// <summary>Descripción en una línea de un tipo de bono (sesiones, caducidad, actividad).</summary>
        public static string DescribirTipo(TipoBono t)
        {
            // A null type gives an empty description, not an exception.
            if (t == null) return "";
            // With the default texts, 10 sessions, 90 days and activity Yoga produce "10 sesiones
            // · válido 90 días · solo Yoga". Without CaducidadDias, the middle part reads "sin
            // caducidad".
            var partes = new List<string> { string.Format(IdiomaManager.GetTexto("Bonos_NSesiones", "{0} sesiones"), t.Sesiones) };
            partes.Add(t.CaducidadDias.HasValue ? string.Format(IdiomaManager.GetTexto("Bonos_ValidoDias", "válido {0} días"), t.CaducidadDias.Value) : IdiomaManager.GetTexto("Bonos_SinCaducidad", "sin caducidad"));
            if (!string.IsNullOrEmpty(t.Actividad)) partes.Add(string.Format(IdiomaManager.GetTexto("Bonos_SoloActividad", "solo {0}"), t.Actividad));
            return string.Join(" · ", partes);
        }

        /// <summary>
        /// Elige tipo de bono, precio, fecha (y si se factura y cobra ya) y vende/regala uno.
        /// Válido para el cliente del ámbito y para el menú global (elige el cliente primero).
        /// </summary>
        public static bool ElegirVenta(IWin32Window owner, int? clienteId, bool cortesia,
            BonosService svc, out string aviso, int? tipoId = null)
        {
            // aviso is set first, so every early return leaves it null.
            aviso = null;
            var tipos = svc.Tipos(true);
            // With no types there is nothing to sell. The user may open type setup, but the method
            // always returns false here.
            if (tipos.Count == 0)
            {
                if (MessageBox.Show(owner,
                        "Todavía no hay tipos de bono (nº de sesiones, precio, caducidad)." + Environment.NewLine + Environment.NewLine
                        + "¿Quiere crearlos ahora?", "Bonos",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    FormBase.AbrirVentana<frmTiposBono>();
                return false;
            }
            // The dialog is built in code and disposed when the method returns. The height of 10
            // is temporary, and ClientSize is set again once the layout cursor y is final.
            using var f = new Form
            {
                Text = cortesia ? "Bono de cortesía" : "Vender bono",
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                Font = new System.Drawing.Font("Segoe UI", 9F), ClientSize = new System.Drawing.Size(480, 10)
            };
            // Vertical layout cursor, moved down after each row of controls.
            int y = 16;
            Cliente elegido = null;
            var gris = System.Drawing.Color.FromArgb(105, 110, 118);
            ComboBox cmbCobro = null;
            CheckBox chkEmitir = null;
            Label lblInfo = null;

            UiKit.Etiqueta(f, "Cliente", 14, y);
            // When a client id is given but not found, cliFijo stays null and the dialog falls
            // back to the client search.
            var cliFijo = clienteId.HasValue ? Repositories.ClienteRepository.GetById(clienteId.Value) : null;
            if (cliFijo != null)
            {
                UiKit.Poner(f, new Label { Text = (cliFijo.Nombre + " " + cliFijo.Apellidos).Trim(), AutoSize = true, Font = new System.Drawing.Font(f.Font, System.Drawing.FontStyle.Bold) }, 104, y + 3, 360);
            }
            else
            {
                var lblCli = UiKit.Poner(f, new Label { AutoSize = false, AutoEllipsis = true, Height = 20, Font = new System.Drawing.Font(f.Font, System.Drawing.FontStyle.Bold) }, 104, y + 3, 254);
                // Cancelling the search keeps the previously chosen client. Only the label is
                // refreshed.
                void buscar()
                {
                    var c = BuscadorClientes.Elegir(f, IdiomaManager.GetTexto("Bonos_ClienteDelBono", "Cliente del bono"), soloActivos: true);
                    if (c != null) elegido = c;
                    lblCli.Text = elegido == null ? IdiomaManager.GetTexto("Bonos_SinCliente", "(elija el cliente)") : BusquedaClientes.Nombre(elegido) + (string.IsNullOrEmpty(elegido.Nif) ? "" : "  (" + elegido.Nif + ")");
                    lblCli.ForeColor = elegido == null ? gris : System.Drawing.SystemColors.ControlText;
                }
                var btnBuscar = UiKit.Poner(f, new Button { Text = IdiomaManager.GetTexto("Bonos_BuscarCliente", "Buscar…"), Height = 26 }, 364, y, 100);
                btnBuscar.Click += (_, _) => buscar();
                lblCli.Text = IdiomaManager.GetTexto("Bonos_SinCliente", "(elija el cliente)"); lblCli.ForeColor = gris;
                // The search opens as soon as the dialog is shown, so the client is picked before
                // anything else.
                f.Shown += (_, _) => buscar(); // que el formulario aparezca ya con el buscador
            }
            y += 34;
            UiKit.Etiqueta(f, "Tipo de bono", 14, y);
            var cmbTipo = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 104, y, 360);
            foreach (var t in tipos)
                cmbTipo.Items.Add(new UiKit.Item<TipoBono>($"{t.Nombre} · {t.Sesiones} ses. · {t.Precio:N2} € + IVA", t));
            var lblTipo = UiKit.Poner(f, new Label { AutoSize = true, ForeColor = gris }, 104, y + 28, 360);
            y += 56;
            UiKit.Etiqueta(f, "Fecha", 14, y);
            var dtp = UiKit.Poner(f, new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today }, 104, y, 120);
            UiKit.Etiqueta(f, "Precio sin IVA", 244, y);
            // The upper limit of 100000 matters in alElegir, where a larger type price is capped.
            var nudPrecio = UiKit.Poner(f, new NumericUpDown { DecimalPlaces = 2, Maximum = 100000, Increment = 1, TextAlign = HorizontalAlignment.Right }, 344, y, 120);
            nudPrecio.Enabled = !cortesia; // un regalo no lleva precio
            y += 34;
            var lblTotal = UiKit.Poner(f, new Label { AutoSize = true, Font = new System.Drawing.Font(f.Font.FontFamily, 11, System.Drawing.FontStyle.Bold) }, 104, y, 360);

            if (!cortesia)
            {
                y += 34;
                UiKit.Etiqueta(f, "Cobro", 14, y);
                cmbCobro = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 104, y, 200);
                // The null entry comes first and means the invoice is not collected yet.
                cmbCobro.Items.Add(new UiKit.Item<FormaPago?>("(no cobrar todavía)", null));
                foreach (var fp in Codigo.Todos<FormaPago>())
                    cmbCobro.Items.Add(new UiKit.Item<FormaPago?>(UiKit.Texto(fp), fp));
                // The last method used in any sale is preselected. When it is null or not in the
                // list, the first entry ("no cobrar todavía") is used.
                cmbCobro.SelectedItem = cmbCobro.Items.Cast<UiKit.Item<FormaPago?>>()
                                                .FirstOrDefault(i => i.Valor == _ultimoCobro) ?? cmbCobro.Items[0];
                y += 32;
                chkEmitir = UiKit.Poner(f, new CheckBox { Text = "Emitir la factura ahora", AutoSize = true, Checked = true }, 104, y, 200);
                lblInfo = UiKit.Poner(f, new Label { AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(180, 100, 0), Text = "Sin emitir, el bono no se podrá usar hasta emitir la factura." }, 104, y + 24, 360);
                y += 24;
                // Cobrado → antes que nada emitirla: se emite sola y se deja fijo
                void alCambiarCobro()
                {
                    // A payment method means the invoice must be emitted, so the checkbox is
                    // forced on and locked. Choosing "no cobrar" unlocks it again.
                    bool cobrada = ((UiKit.Item<FormaPago?>)cmbCobro.SelectedItem).Valor != null;
                    if (cobrada) chkEmitir.Checked = true;
                    chkEmitir.Enabled = !cobrada;
                    // The warning that an unemitted voucher cannot be used shows only while
                    // emission is unchecked.
                    lblInfo.Visible = !chkEmitir.Checked;
                }
                cmbCobro.SelectedIndexChanged += (_, _) => alCambiarCobro();
                chkEmitir.CheckedChanged += (_, _) => lblInfo.Visible = !chkEmitir.Checked;
                // Called once after wiring, so the initial state matches the preselected payment
                // method.
                alCambiarCobro();
            }
            else
            {
                y += 30;
                UiKit.Poner(f, new Label { AutoSize = true, ForeColor = gris, Text = "Sin factura: el bono se puede usar desde este momento." }, 104, y, 360);
            }

            void alCambiarPrecio()
            {
                if (cmbTipo.SelectedItem is not UiKit.Item<TipoBono> ti) return;
                lblTotal.Text = cortesia ? "Total: 0,00 € (cortesía)"
                    : $"Total: {Domain.CalculadoraFactura.Redondear(nudPrecio.Value * (1 + ti.Valor.TipoIva / 100m)):N2} € (IVA {ti.Valor.TipoIva:0.##} % incluido)";
            }
            void alElegir()
            {
                if (cmbTipo.SelectedItem is not UiKit.Item<TipoBono> sel) return;
                lblTipo.Text = DescribirTipo(sel.Valor);
                // A courtesy voucher is always 0. Otherwise the type price is capped at the
                // control's Maximum, because a NumericUpDown value above Maximum throws.
                nudPrecio.Value = cortesia ? 0 : Math.Min(nudPrecio.Maximum, sel.Valor.Precio);
                alCambiarPrecio();
            }
            cmbTipo.SelectedIndexChanged += (_, _) => alElegir();
            nudPrecio.ValueChanged += (_, _) => alCambiarPrecio();
            // A matching tipoId is preselected, otherwise the first type. The list is never empty
            // here, because of the earlier return.
            cmbTipo.SelectedItem = cmbTipo.Items.Cast<UiKit.Item<TipoBono>>().FirstOrDefault(i => i.Valor.Id == tipoId) ?? cmbTipo.Items[0];
            // The explicit call fills the description, price and total even if the assignment
            // above raised no change event.
            alElegir();

            y += 40;
            var btnOk = UiKit.Poner(f, new Button { Text = cortesia ? "Dar bono" : "Vender", Height = 30 }, 284, y, 90);
            var btnCancelar = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Height = 30 }, 380, y, 90);
            f.ClientSize = new System.Drawing.Size(480, y + 44);
            f.CancelButton = btnCancelar; f.AcceptButton = btnOk;

            string avisoLocal = null;
            bool hecho = false;
            btnOk.Click += (_, _) =>
            {
                // The client is either the fixed one or the one chosen through the search. With
                // neither, the user is told to search and the dialog stays open.
                int? cli = cliFijo?.Id ?? elegido?.Id;
                if (cli is null) { MessageBox.Show(f, IdiomaManager.GetTexto("Bonos_EligeCliente", "Elija el cliente con «Buscar…»."), "Bonos"); return; }
                var t = ((UiKit.Item<TipoBono>)cmbTipo.SelectedItem).Valor;
                try
                {
                    if (cortesia)
                    {
                        // A courtesy voucher is created with the type and date only. No price,
                        // invoice or collection is involved.
                        svc.Regalar(cli.Value, t.Id, dtp.Value.Date);
                    }
                    else
                    {
                        var cobro = ((UiKit.Item<FormaPago?>)cmbCobro.SelectedItem).Valor;
                        // The price sent is the edited value, not necessarily the type price.
                        // Emission and collection follow the two controls below the price.
                        var r = svc.Vender(cli.Value, t.Id, dtp.Value.Date, nudPrecio.Value,
                                           emitir: chkEmitir.Checked, cobro: cobro);
                        // Remembered only after a successful sale, so a failed attempt does not
                        // change the next default.
                        _ultimoCobro = cobro;
                        // If the service reports an issue, the voucher is still sold and the
                        // message explains that the invoice remains a draft.
                        avisoLocal = r.Aviso is null ? null
                            : "Bono vendido, pero la factura queda en borrador:" + "\n" + r.Aviso;
                    }
                    hecho = true;
                    f.DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { UiKit.Error(f, ex); }
            };
            // Control returns here when the dialog closes, either through OK on success or through
            // Cancel.
            f.ShowDialog(owner);
            // The out value is copied only after the dialog closes, because the lambda cannot
            // assign the out parameter directly.
            aviso = avisoLocal;
            return hecho;
        }

        /// <summary>
        /// Static, so the last payment method is shared by every sale dialog in the process,
        /// whether opened from a client tab or from the global menu.
        /// </summary>
        private static FormaPago? _ultimoCobro;
    }
}
