/*
 * Runs a point-of-sale screen: the lines of the current ticket sit in a BindingList that is bound
 * to the grid, and every change to them goes through Recalcular. Recalcular totals the lines with
 * a temporary Factura, caches that total in _totalActual, refreshes the change display and reloads
 * the day's takings. The cash block reads the amount handed over and shows either the change or
 * the amount still missing. Cobrar checks the ticket and the tendered amount, asks for
 * confirmation and issues the invoice through the service. It then remembers that sale and the
 * tendered amount so they can be reprinted, clears the screen and handles the ticket, cash drawer,
 * A4 invoice and bono cards.
 */
using System.ComponentModel;
using Zalvolin.Domain;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;
using FontAwesome.Sharp;

namespace Zalvolin;

/// <summary>Caja: venta rápida al paso, sin permanencia ni matrícula. Cobrar = emitir la factura.</summary>
public class frmVentaDirecta : FormBase
{
    /// <summary>
    /// Issues the sale in Cobrar and supplies the day summary that Recalcular shows in the footer.
    /// </summary>
    readonly VentaDirectaService _venta = new();
    /// <summary>
    /// The ticket being built, bound to the grid as its DataSource so that adding or removing lines
    /// updates the rows. Edited values only reach the totals through Recalcular.
    /// </summary>
    readonly BindingList<FacturaLinea> _lineas = new();
    readonly ComboBox cmbProducto, cmbMetodo, cmbBono;
    readonly BonosService _bonos = new();
    readonly SelectorCliente selCliente;
    readonly NumericUpDown numCantidad;
    readonly CheckBox chkCompleta, chkTicket;
    readonly DataGridView dg;
    readonly Label lblTotal, lblCaja, lblCambioTitulo, lblCambio;
    readonly TextBox txtEntregado;
    readonly FlowLayoutPanel flujoCobro, panelEfectivo;
    /// <summary>
    /// Set only after a successful charge. The reprint and A4 buttons read it, and MostrarCambio
    /// reads it while the ticket is empty.
    /// </summary>
    Factura? _ultimaVenta;
    /// <summary>
    /// What the customer handed over at the last sale. Null when it was not a cash sale or nothing
    /// was typed, so the reprinted ticket shows no tendered amount.
    /// </summary>
    decimal? _ultimoEntregado;
    /// <summary>
    /// Total cached by Recalcular, so the "Justo" button and MostrarCambio use it without
    /// recomputing the invoice.
    /// </summary>
    decimal _totalActual;

    /// <summary>
    /// Fixes number and currency formatting to Spanish conventions whatever the machine culture is,
    /// so that 12.5m formatted with C2 shows as "12,50 €".
    /// </summary>
    static readonly System.Globalization.CultureInfo Es = new("es-ES");
    static readonly Color ColorOk = Color.FromArgb(0, 128, 60);
    static readonly Color ColorFalta = Color.FromArgb(200, 30, 30);
    static readonly Color ColorAcento = Color.FromArgb(0, 120, 212);

    /// <summary>
    /// Every visible text is looked up by key, and a Spanish default travels with each key.
    /// </summary>
    static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Builds the bar, header, grid, payment panel and footer, then wires the events. Loading and
    /// the first Recalcular run last, because they use controls that are only assigned further up.
    /// </summary>
    public frmVentaDirecta()
    {
        Text = T("Caja_Titulo", "Caja · Venta directa");
        ClientSize = new Size(1060, 640);

        // Barra superior
        var barra = UiKit.BarraHerramientas();
        UiKit.BotonBarra(barra, IconChar.CashRegister, T("Caja_Cobrar", "Cobrar"), (_, _) => Cobrar(), 105);
        // Clearing the lines and the tendered field leaves MostrarCambio on its last-sale branch,
        // so after a sale the screen goes back to showing that sale's change.
        UiKit.BotonBarra(barra, IconChar.Eraser, T("Caja_Vaciar", "Vaciar"), (_, _) => { _lineas.Clear(); txtEntregado.Clear(); Recalcular(); }, 95);
        // Reimprimir: sin forma de volver a sacar el ticket, cualquier error obligaba a anular la venta.
        UiKit.BotonBarra(barra, IconChar.Receipt, T("Caja_UltimoTicket", "Último ticket"), (_, _) => ImprimirTicket(_ultimaVenta, _ultimoEntregado, false), 125);
        // Both reprint buttons work on the last charged sale only; before the first charge they
        // show a message instead.
        UiKit.BotonBarra(barra, IconChar.FilePdf, T("Caja_FacturaA4", "Factura A4"), (_, _) => ImprimirFacturaA4(_ultimaVenta), 115);
        // The catalogue dialog is modal, and the combo is reloaded afterwards so new products and
        // new prices appear at once.
        UiKit.BotonBarra(barra, IconChar.Box, T("Caja_Productos", "Productos"), (_, _) => { using var f = new frmProductos(); f.ShowDialog(this); CargarProductos(); }, 115);
        UiKit.BotonBarra(barra, IconChar.Times, T("Texto_Cerrar", "Cerrar"), (_, _) => Close(), 90);

        // Cabecera: producto + cliente
        var cab = new Panel { Dock = DockStyle.Top, Height = 108 };
        UiKit.Etiqueta(cab, T("Caja_Producto", "Producto"), 10, 10);
        // Editable with autocomplete, but AnadirProducto only accepts an actual list item, so
        // typed text that matches no product is rejected.
        cmbProducto = UiKit.Poner(cab, new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems }, 80, 10, 360);
        UiKit.Etiqueta(cab, T("Caja_Cantidad", "Cant."), 450, 10);
        // Quantity runs from 1 to 9999 and is reset to 1 after every product or bono is added.
        numCantidad = UiKit.Poner(cab, new NumericUpDown { Minimum = 1, Maximum = 9999, Value = 1 }, 490, 10, 60);
        var btnAnadir = UiKit.Poner(cab, new Button { Text = T("Caja_Anadir", "Añadir") }, 560, 9, 80);
        var btnLibre = UiKit.Poner(cab, new Button { Text = T("Caja_LineaLibre", "Línea libre") }, 645, 9, 90);
        var btnQuitar = UiKit.Poner(cab, new Button { Text = T("Caja_Quitar", "Quitar") }, 740, 9, 70);

        UiKit.Etiqueta(cab, T("Caja_Cliente", "Cliente"), 10, 44);
        selCliente = UiKit.Poner(cab, new SelectorCliente
        {
            TextoSinCliente = T("Caja_SinCliente", "Consumidor final (sin cliente)"),
            TituloBuscador = T("Caja_ElegirCliente", "Cliente de la venta"),
            SoloActivos = true
        }, 80, 43, 470);
        // Passed straight to the service as the last argument of Cobrar.
        chkCompleta = UiKit.Poner(cab, new CheckBox { Text = T("Caja_FacturaCompleta", "Factura completa (cliente con NIF)"), AutoSize = true }, 560, 46, 250);

        // Bonos: en la caja se venden por la misma vía que los productos (solo se habilitan si la licencia los incluye)
        UiKit.Etiqueta(cab, T("Caja_Bono", "Bono"), 10, 78);
        cmbBono = UiKit.Poner(cab, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 80, 78, 360);
        var btnBono = UiKit.Poner(cab, new Button { Text = T("Caja_AnadirBono", "Añadir bono") }, 560, 77, 100);
        // Bono sales at the till are switched on or off by the licence check for "bonos".
        var cajaBonos = Licencias.LicenciaService.Permite("bonos");
        cmbBono.Enabled = btnBono.Enabled = cajaBonos;
        btnBono.Click += (_, _) => AnadirBono();

        btnAnadir.Click += (_, _) => AnadirProducto();
        // A free line starts with a placeholder concept, quantity 1 and the default VAT rate. When
        // that rate is zero it gets exemption cause "E1", whereas zero-rated products get "E6".
        btnLibre.Click += (_, _) => { _lineas.Add(new FacturaLinea { Concepto = "Concepto", Cantidad = 1, TipoIva = OpcionesService.IvaPorDefecto(), CausaExencion = OpcionesService.IvaPorDefecto() == 0 ? "E1" : "" }); Recalcular(); };
        // Removes the line bound to the current row, then refreshes the totals.
        btnQuitar.Click += (_, _) => { if (dg.CurrentRow?.DataBoundItem is FacturaLinea l) { _lineas.Remove(l); Recalcular(); } };

        // Rejilla de líneas
        dg = UiKit.Rejilla(false);
        dg.Columns.Add(UiKit.Col(nameof(FacturaLinea.Concepto), T("Caja_ColConcepto", "Concepto"), 300, null, false, false, true));
        dg.Columns.Add(UiKit.Col(nameof(FacturaLinea.Cantidad), T("Caja_Cantidad", "Cant."), 60, "0.##", true, false, false));
        dg.Columns.Add(UiKit.Col(nameof(FacturaLinea.PrecioUnitario), T("Caja_ColPrecio", "Precio (sin IVA)"), 110, "N2", true, false, false));
        dg.Columns.Add(UiKit.Col(nameof(FacturaLinea.DescuentoPct), T("Caja_ColDto", "Dto. %"), 60, "0.##", true, false, false));
        dg.Columns.Add(UiKit.Col(nameof(FacturaLinea.TipoIva), T("Caja_ColIva", "IVA %"), 55, "0.##", true, false, false));
        dg.Columns.Add(UiKit.Col(nameof(FacturaLinea.Total), T("Caja_ColTotal", "Total"), 90, "C2", true, true, false));
        dg.DataSource = _lineas;
        dg.CellEndEdit += (_, _) => Recalcular();
        // On bono lines only the price and the discount can be edited. Concept, quantity and VAT
        // stay locked, because AnadirBono adds one line per bono. The RowIndex check skips header
        // cells.
        dg.CellBeginEdit += (_, e) =>
        {
            if (e.RowIndex >= 0 && _lineas[e.RowIndex].Tipo == TipoLinea.Bono
                && dg.Columns[e.ColumnIndex].DataPropertyName != nameof(FacturaLinea.PrecioUnitario)
                && dg.Columns[e.ColumnIndex].DataPropertyName != nameof(FacturaLinea.DescuentoPct))
                e.Cancel = true;
        };
        // Invalid input in a cell, such as text in a numeric column, does not raise an exception.
        dg.DataError += (_, e) => e.ThrowException = false;

        var panelCobro = new Panel { Dock = DockStyle.Right, Width = 320, BackColor = Color.FromArgb(246, 248, 250), Padding = new Padding(14, 10, 10, 10) };
        var separador = new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Color.FromArgb(218, 220, 224) };
        // AutoScroll: en cajas de pantalla bajas el cambio y el botón quedaban fuera, sin manera de alcanzarlos.
        // Kept in a field so that AjustarAnchosCobro can measure it and size the rows inside it.
        flujoCobro = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        panelCobro.Controls.Add(flujoCobro);

        Titulo(flujoCobro, T("Caja_Total", "Total"));
        lblTotal = Grande(flujoCobro, Color.FromArgb(20, 40, 110));

        Titulo(flujoCobro, T("Caja_FormaPago", "Forma de pago"));
        cmbMetodo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 0, 0, 8) };
        // Cash is first and index 0 is selected, so the screen starts on cash with the change
        // block visible.
        foreach (var m in new[] { FormaPago.Efectivo, FormaPago.Tarjeta, FormaPago.Transferencia, FormaPago.Paypal, FormaPago.Otro })
            cmbMetodo.Items.Add(new UiKit.Item<FormaPago>(UiKit.Texto(m), m));
        cmbMetodo.SelectedIndex = 0;
        flujoCobro.Controls.Add(cmbMetodo);

        // Bloque de pago en efectivo: entrega del cliente + cambio a devolver
        panelEfectivo = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        flujoCobro.Controls.Add(panelEfectivo);

        Titulo(panelEfectivo, T("Caja_Entregado", "Entregado"));
        txtEntregado = new TextBox
        {
            TextAlign = HorizontalAlignment.Right,
            Font = new Font(Font.FontFamily, 13f),
            Margin = new Padding(0, 0, 0, 6),
            PlaceholderText = T("Caja_EntregadoPista", "Importe justo")
        };
        panelEfectivo.Controls.Add(txtEntregado);

        // Billetes rápidos: cada pulsación suma ese billete al entregado
        var fila = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        // One button per quick note value, each labelled with the amount and a euro sign, for
        // example "20 €".
        foreach (var billete in CalculoCambio.BilletesRapidos)
        {
            var boton = new Button
            {
                Text = billete.ToString("0", Es) + " €",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                MinimumSize = new Size(58, 30),
                Margin = new Padding(0, 0, 6, 4)
            };
            boton.UseVisualStyleBackColor = true;
            boton.Click += (_, _) => SumarBillete(billete);
            fila.Controls.Add(boton);
        }
        var btnExacto = new Button { Text = T("Caja_Justo", "Justo"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, MinimumSize = new Size(76, 30), Margin = new Padding(0, 0, 6, 4) };
        btnExacto.UseVisualStyleBackColor = true;
        // Writes the exact total, for example "23,40". TextChanged then recomputes the change,
        // which shows zero.
        btnExacto.Click += (_, _) => { txtEntregado.Text = _totalActual.ToString("N2", Es); txtEntregado.Focus(); };
        var btnBorrar = new Button { Text = T("Caja_BorrarEntregado", "Borrar"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, MinimumSize = new Size(76, 30), Margin = new Padding(0, 0, 6, 4) };
        btnBorrar.UseVisualStyleBackColor = true;
        btnBorrar.Click += (_, _) => { txtEntregado.Clear(); txtEntregado.Focus(); };
        fila.Controls.Add(btnExacto);
        fila.Controls.Add(btnBorrar);
        panelEfectivo.Controls.Add(fila);

        // Kept so MostrarCambio can switch the title between the current change and the last
        // sale's change.
        lblCambioTitulo = Titulo(panelEfectivo, T("Caja_Cambio", "Cambio"));
        lblCambio = Grande(panelEfectivo, ColorOk);

        var btnCobrar = new Button { Text = T("Caja_Cobrar", "Cobrar"), Height = 44, BackColor = ColorAcento, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold), Margin = new Padding(0, 10, 0, 6), Cursor = Cursors.Hand };
        btnCobrar.FlatAppearance.BorderSize = 0;
        btnCobrar.Click += (_, _) => Cobrar();
        flujoCobro.Controls.Add(btnCobrar);

        chkTicket = new CheckBox { AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
        flujoCobro.Controls.Add(chkTicket);

        // FlowLayoutPanel no alarga a sus hijos: cada fila se estira al ancho útil del panel
        flujoCobro.Resize += (_, _) => AjustarAnchosCobro();

        // Resumen de caja (parte inferior)
        var pie = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.FromArgb(245, 245, 245) };
        // Shows the day summary, on two lines, that Recalcular writes.
        lblCaja = new Label { Location = new Point(10, 8), AutoSize = true };
        pie.Controls.Add(lblCaja);

        // Orden de acoplado: primero el pie y lo lateral, y la rejilla la última (Fill).
        Controls.Add(dg); Controls.Add(separador); Controls.Add(panelCobro); Controls.Add(pie); Controls.Add(cab); Controls.Add(barra);

        // The change is recomputed on every keystroke in the tendered field.
        txtEntregado.TextChanged += (_, _) => MostrarCambio();
        // Enter como tecla de entrada: sin esto Cobrar() no lo recibía y el importe entregado podía no haberse confirmado.
        txtEntregado.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
        // Enter in the tendered field charges directly, and SuppressKeyPress stops the key from
        // being processed further.
        txtEntregado.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Cobrar(); } };
        cmbMetodo.SelectedIndexChanged += (_, _) =>
        {
            // Switching away from cash hides the change block, and MostrarCambio refreshes it for
            // the method now selected.
            panelEfectivo.Visible = MetodoActual == FormaPago.Efectivo;
            MostrarCambio();
        };
        // Products, bonos and the ticket option must be loaded before Recalcular paints the empty
        // total of 0 and the day summary.
        CargarProductos();
        CargarBonos();
        ConfigurarTicket();
        Recalcular();
        // Con la ventana ya visible: al ajustar en el constructor el FlowLayoutPanel aún no tenía ancho.
        Load += (_, _) => AjustarAnchosCobro();
    }

    /// <summary>
    /// Returns the label so the caller can change its text later, as happens with the change title.
    /// </summary>
    static Label Titulo(Control padre, string texto)
    {
        var l = new Label { Text = texto, AutoSize = true, ForeColor = Color.FromArgb(90, 90, 90), Margin = new Padding(0, 6, 0, 2) };
        padre.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// An instance method because it builds an 18-point font from the form's font family. The label
    /// starts at zero in currency format.
    /// </summary>
    Label Grande(Control padre, Color color)
    {
        var l = new Label { AutoSize = true, Font = new Font(Font.FontFamily, 18f, FontStyle.Bold), ForeColor = color, Margin = new Padding(0, 0, 0, 4), Text = 0m.ToString("C2", Es) };
        padre.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// The usable width is the panel's client width minus its padding and minus a vertical scroll
    /// bar, with a floor of 120. A 296-pixel panel with a 17-pixel bar gives 279. The bar is always
    /// subtracted, so the rows fit whether AutoScroll shows it or not.
    /// </summary>
    void AjustarAnchosCobro()
    {
        var ancho = Math.Max(120, flujoCobro.ClientSize.Width - flujoCobro.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
        // The first Button placed directly in the payment panel is the charge button; the note
        // buttons sit inside a nested row, so they are not picked up. Capping each row's width
        // makes the note buttons wrap at the panel edge.
        foreach (var c in new Control?[] { cmbMetodo, txtEntregado, flujoCobro.Controls.OfType<Button>().FirstOrDefault() })
            if (c is not null) c.Width = ancho;
        foreach (var flujoFila in panelEfectivo.Controls.OfType<FlowLayoutPanel>())
            flujoFila.MaximumSize = new Size(ancho, 0);
    }

    /// <summary>
    /// Falls back to cash when nothing is selected.
    /// </summary>
    FormaPago MetodoActual => (cmbMetodo.SelectedItem as UiKit.Item<FormaPago>)?.Valor ?? FormaPago.Efectivo;

    /// <summary>
    /// With a ticket printer configured, the checkbox names that printer and follows its
    /// print-on-charge setting. Otherwise it offers an 80 mm PDF ticket, which is off by default.
    /// </summary>
    void ConfigurarTicket()
    {
        var o = ImpresoraTickets.Opciones();
        if (TicketEscPos.Configurada(o))
        {
            chkTicket.Text = string.Format(T("Caja_TicketImpresora", "Imprimir ticket en «{0}»"), o.impresora);
            chkTicket.Checked = o.imprimir_al_cobrar;
        }
        else
        {
            chkTicket.Text = T("Caja_TicketPdf", "Ticket de 80 mm en PDF al cobrar");
            chkTicket.Checked = false;   // imprimir en PDF tras cada venta enlentece la caja: opt-in
        }
    }

    /// <summary>
    /// Lists only the active bono types. A read failure is logged and leaves the combo empty, so
    /// AnadirBono later reports that there are no types.
    /// </summary>
    void CargarBonos()
    {
        cmbBono.Items.Clear();
        try
        {
            foreach (var t in _bonos.Tipos(true))
                cmbBono.Items.Add(new UiKit.Item<TipoBono>($"{t.Nombre} · {t.Sesiones} ses. — {t.Precio:N2} € + {t.TipoIva:0.##} %", t));
        }
        catch (Exception ex) { Logger.Escribir("Caja: no se pudieron leer los tipos de bono: " + ex.Message); }
        if (cmbBono.Items.Count > 0) cmbBono.SelectedIndex = 0;
    }

    void AnadirBono()
    {
        // An empty combo, whether from no types or a failed load, ends up here with guidance
        // instead of an exception.
        if (cmbBono.SelectedItem is not UiKit.Item<TipoBono> item)
        {
            MessageBox.Show(this, T("Caja_SinTiposBono", "No hay tipos de bono. Créelos en Bonos → Tipos de bono."), Text);
            return;
        }
        // Una línea por cada bono vendido.
        for (var i = 0; i < (int)numCantidad.Value; i++) _lineas.Add(VentaDirectaService.LineaDeTipoBono(item.Valor));
        numCantidad.Value = 1;
        Recalcular();
    }

    /// <summary>
    /// Returns true when no line is a bono or a customer is already chosen. Otherwise it asks for a
    /// customer and puts that customer in the selector. Cancelling returns false, and Cobrar then
    /// stops without any message.
    /// </summary>
    bool ExigirClienteParaBonos()
    {
        if (!VentaDirectaService.LlevaBonos(_lineas) || selCliente.ClienteId.HasValue) return true;
        // Un bono es nominativo: sin cliente no habría titular al que hacer el cargo automático.
        var c = BuscadorClientes.Elegir(this, T("Caja_ClienteBono", "Un bono es nominativo: ¿a qué cliente se vende?"), true);
        if (c is null) return false;
        selCliente.Establecer(c, false);
        return true;
    }

    /// <summary>
    /// Reads all products again each time. The label shows price, VAT and, when stock is tracked,
    /// the stock level, so the list reflects sales after every charge.
    /// </summary>
    void CargarProductos()
    {
        cmbProducto.Items.Clear();
        foreach (var p in new ProductosRepository().ObtenerTodos(true))
            cmbProducto.Items.Add(new UiKit.Item<Producto>($"{p} — {p.Precio:N2} € + {p.TipoIva:0.##} %" + (p.Stock.HasValue ? $" · stock {p.Stock}" : ""), p));
    }

    /// <summary>
    /// Adding the same product again merges it into its existing line. Adding 2 and then 3 of one
    /// product gives a single line with quantity 5, and the price and VAT already on that line stay
    /// as they are.
    /// </summary>
    void AnadirProducto()
    {
        if (cmbProducto.SelectedItem is not UiKit.Item<Producto> item)
        {
            MessageBox.Show(this, T("Caja_ElijaProducto", "Elija un producto de la lista."), Text);
            return;
        }
        var p = item.Valor;
        var existente = _lineas.FirstOrDefault(l => l.ProductoId == p.Id);
        if (existente != null)
            existente.Cantidad += numCantidad.Value;
        else
            _lineas.Add(new FacturaLinea
            {
                Tipo = TipoLinea.Producto,
                ProductoId = p.Id,
                Concepto = p.Nombre,
                Cantidad = numCantidad.Value,
                PrecioUnitario = p.Precio,
                TipoIva = p.TipoIva,
                CausaExencion = p.TipoIva == 0m ? "E6" : ""
            });
        numCantidad.Value = 1;
        Recalcular();
    }

    /// <summary>
    /// Copies the lines into a temporary invoice, so the calculator works out the totals and the
    /// grid Refresh shows the line totals. The total is then cached, the change refreshed and the
    /// day summary reloaded.
    /// </summary>
    void Recalcular()
    {
        var f = new Factura();
        f.Lineas.AddRange(_lineas);
        CalculadoraFactura.Calcular(f);
        dg.Refresh();
        _totalActual = f.Total;
        lblTotal.Text = f.Total.ToString("C2", Es);
        MostrarCambio();
        // A failure reading the day summary only replaces the footer text with the error message;
        // the total and change shown above stay correct.
        try
        {
            // Returns the amount per payment method, the number of direct sales and their combined
            // total for today.
            var (porMetodo, n, total) = _venta.ResumenDia(DateTime.Today);
            lblCaja.Text = string.Format(T("Caja_ResumenDia", "Caja de hoy: {0} venta(s) directa(s) por {1}"), n, total.ToString("C2", Es))
                + Environment.NewLine + T("Caja_CobrosHoy", "Cobros de hoy:") + " " + (porMetodo.Count == 0 ? T("Caja_Ninguno", "ninguno") : string.Join(" · ", porMetodo.Select(kv => UiKit.Texto(kv.Key) + " " + kv.Value.ToString("C2", Es))));
        }
        catch (Exception ex) { lblCaja.Text = ex.Message; }
    }

    /// <summary>Suma un billete al campo del entregado (pulsación rápida para la entrega con billetes).</summary>
    void SumarBillete(decimal billete)
    {
        // Adds the note to whatever amount the field holds and writes it back in Spanish format.
        // The caret then moves to the end so that typing carries on after the amount.
        CalculoCambio.TryLeerImporte(txtEntregado.Text, out var actual);
        txtEntregado.Text = CalculoCambio.SumarBillete(actual, billete).ToString("N2", Es);
        txtEntregado.Focus();
        txtEntregado.SelectionStart = txtEntregado.TextLength;
    }

    /// <summary>Muestra el cambio que corresponde al entregado; si aún no hay venta, recuerda el de la última.</summary>
    void MostrarCambio()
    {
        // The last sale's change is shown only while the ticket is empty, a sale exists and
        // nothing has been typed. Any new line or keystroke switches back to the live calculation.
        if (_lineas.Count == 0 && _ultimaVenta != null && string.IsNullOrWhiteSpace(txtEntregado.Text))
        {
            var r = CalculoCambio.Calcular(_ultimaVenta.Total, _ultimoEntregado);
            lblCambioTitulo.Text = T("Caja_CambioUltima", "Cambio de la última venta");
            lblCambio.Text = r.Cambio.ToString("C2", Es);
            lblCambio.ForeColor = ColorOk;
            return;
        }
        lblCambioTitulo.Text = T("Caja_Cambio", "Cambio");
        // Text that cannot be read as an amount shows a red warning instead of a change.
        if (!CalculoCambio.TryLeerImporte(txtEntregado.Text, out var entregado))
        {
            lblCambio.Text = T("Caja_ImporteNoValido", "Importe no válido");
            lblCambio.ForeColor = ColorFalta;
            return;
        }
        // Enough money shows the change in green, and too little shows the shortfall in red.
        var resultado = CalculoCambio.Calcular(_totalActual, entregado);
        if (resultado.Suficiente)
        {
            lblCambio.Text = resultado.Cambio.ToString("C2", Es);
            lblCambio.ForeColor = ColorOk;
        }
        else
        {
            lblCambio.Text = string.Format(T("Caja_Faltan", "Faltan {0}"), resultado.Falta.ToString("C2", Es));
            lblCambio.ForeColor = ColorFalta;
        }
    }

    /// <summary><paramref name="entregado"/> null = sin efectivo, nada que reflejar en el ticket.</summary>
    void ImprimirTicket(Factura? factura, decimal? entregado, bool abrirCajon)
    {
        // Guards the reprint before the first sale of the session.
        if (factura is null)
        {
            MessageBox.Show(this, T("Caja_SinVentas", "Aún no hay ninguna venta en esta sesión."), Text);
            return;
        }
        // Passes the tendered amount and whether to open the drawer; from the reprint button the
        // drawer flag is always false.
        ImpresionTicketUi.Imprimir(this, factura, entregado, abrirCajon);
    }

    void ImprimirFacturaA4(Factura? factura)
    {
        if (factura is null) { MessageBox.Show(this, T("Caja_SinVentas", "Aún no hay ninguna venta en esta sesión."), Text); return; }
        try
        {
            // Builds the PDF with the centre's details from the saved configuration, tolerating a
            // missing configuration, and with the verification QR link for that invoice.
            var pdf = ImpresionFacturas.GenerarPdf(factura, ConfigManager.Cargar()?.datosCentro, null, ServiciosApp.UrlQrVerifactu(factura));
            ImpresionFacturas.Abrir(pdf);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    void Cobrar()
    {
        // Commits a cell still being edited, so that the values typed in are part of the lines
        // before anything is totalled.
        dg.EndEdit();
        try
        {
            // Validation failures are thrown as business exceptions and shown by the catch below;
            // no sale is issued.
            if (_lineas.Count == 0) throw new ReglaNegocioException(T("Caja_SinArticulos", "Añada al menos un artículo."));
            if (!ExigirClienteParaBonos()) return;
            var clienteId = selCliente.ClienteId;
            var metodo = MetodoActual;
            // Total previsto, para mostrarlo en la confirmación y, si hay efectivo, el cambio.
            var previa = new Factura();
            previa.Lineas.AddRange(_lineas);
            CalculadoraFactura.Calcular(previa);
            decimal? entregado = null;
            ResultadoCambio? cambio = null;
            if (metodo == FormaPago.Efectivo)
            {
                // An amount that cannot be read stops the charge. A blank field still goes
                // through, and its missing value drops the change line from the confirmation.
                if (!CalculoCambio.TryLeerImporte(txtEntregado.Text, out entregado))
                {
                    txtEntregado.Focus();
                    throw new ReglaNegocioException(T("Caja_EntregadoNoValido", "El importe entregado no es válido."));
                }
                // With a total of 18,50 and 20 tendered the change is 1,50, while 15 tendered
                // stops here with 3,50 still missing.
                cambio = CalculoCambio.Calcular(previa.Total, entregado);
                // Lo que no llega al total no se cobra: corregirlo antes que registrar una deuda de caja sin querer.
                if (!cambio.Suficiente)
                {
                    txtEntregado.Focus();
                    txtEntregado.SelectAll();
                    throw new ReglaNegocioException(string.Format(T("Caja_EntregadoInsuficiente", "Lo entregado ({0}) no llega al total ({1}): faltan {2}."),
                        cambio.Entregado!.Value.ToString("C2", Es), previa.Total.ToString("C2", Es), cambio.Falta.ToString("C2", Es)));
                }
            }
            // The confirmation shows the total and the method name in lower case, and adds the
            // tendered amount and change only for cash with an amount typed in.
            var confirmacion = string.Format(T("Caja_ConfirmarCobro", "¿Cobrar {0} en {1}?"), previa.Total.ToString("C2", Es), UiKit.Texto(metodo).ToLowerInvariant());
            if (cambio != null && cambio.Entregado.HasValue)
                confirmacion += Environment.NewLine + Environment.NewLine + string.Format(T("Caja_ConfirmarCambio", "Entregado {0} · Cambio {1}"), cambio.Entregado.Value.ToString("C2", Es), cambio.Cambio.ToString("C2", Es));
            if (!UiKit.Confirmar(this, confirmacion))
                return;
            // Hands the service a new list, so clearing the screen's lines afterwards leaves the
            // lines passed to the issued sale untouched.
            var factura = _venta.Cobrar(_lineas.ToList(), metodo, clienteId, chkCompleta.Checked);
            // Se guarda lo entregado (no el cambio) para poder reimprimir el ticket tras limpiar la pantalla.
            _ultimaVenta = factura;
            _ultimoEntregado = entregado;
            _lineas.Clear();
            txtEntregado.Clear();
            Recalcular();
            // Con ticket, la impresión se encarga también del cajón; sin ticket, el cajón se abre aparte.
            var ticketFisico = ImpresoraTickets.Opciones();
            // The drawer opens only when a ticket printer is configured and its rule for this
            // payment method asks for it.
            var abrirCajon = TicketEscPos.Configurada(ticketFisico) && TicketEscPos.DebeAbrirCajon(ticketFisico, metodo);
            // When a ticket is printed, the printing also opens the drawer. Otherwise the drawer
            // is opened on its own, and a failure there only shows an error, because the sale is
            // already registered.
            if (chkTicket.Checked) ImprimirTicket(factura, entregado, abrirCajon);
            else if (abrirCajon)
                try { ImpresoraTickets.AbrirCajon(ticketFisico); } catch (Exception ex) { UiKit.Error(this, ex); }
            // The notice shows the number and total of the issued invoice and adds the change only
            // when it is above zero.
            var avisoCambio = string.Format(T("Caja_VentaRegistrada", "Venta registrada: {0} · {1}"), factura.NumeroCompleto, factura.Total.ToString("C2", Es));
            if (cambio != null && cambio.Entregado.HasValue && cambio.Cambio > 0)
                avisoCambio += " · " + string.Format(T("Caja_CambioAviso", "Cambio {0}"), cambio.Cambio.ToString("C2", Es));
            // La factura A4 se ofrece aquí al acabar, sin tener que ir a buscarla.
            Avisos.Exito(this, avisoCambio,
                T("Caja_FacturaA4", "Factura A4"), () => ImprimirFacturaA4(factura));
            // Un bono vendido en la caja es un bono vivo: se imprime su tarjeta igual que al venderlo en Bonos.
            var bonosNuevos = _venta.BonosDeVenta(factura);
            // Offers to print the cards of the bonos this sale created. The message names the
            // first bono's customer, which is the customer chosen for the whole sale.
            if (bonosNuevos.Count > 0 && MessageBox.Show(this,
                    (bonosNuevos.Count == 1 ? $"Bono {bonosNuevos[0].Codigo} creado para {bonosNuevos[0].Cliente}." : $"{bonosNuevos.Count} bonos creados para {bonosNuevos[0].Cliente}.") + "\n\n¿Imprimir la tarjeta del bono?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                foreach (var b in bonosNuevos) ucBonos.Imprimir(this, b.Id, false);
            // Se recargan los productos para reflejar el stock tras la venta.
            CargarProductos();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}
