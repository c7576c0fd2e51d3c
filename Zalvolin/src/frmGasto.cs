/*
 * Edits one expense in a modal dialog, starting from the given Gasto or from a new one dated
 * today, 21 % VAT and already paid. The constructor lays the rows out top to bottom and loads the
 * values. Only then does it attach the handlers, so loading triggers no recalculation; Recalcular
 * and ComprobarNif run once at the end instead. Guardar never writes into the original. It builds
 * a fresh Gasto from the controls, passes it through GastosService to normalize, validate, warn
 * and save, and then copies only the new Id back.
 */
using System.Globalization;
using Zalvolin.Domain;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;
using Zalvolin.Infrastructure;

namespace Zalvolin;

public class frmGasto : Form
{
    /// <summary>
    /// The caller's object; Guardar writes back only its Id.
    /// </summary>
    private readonly Gasto _original;

    private readonly DateTimePicker dtpFecha;
    private readonly TextBox txtProveedor;
    private readonly TextBox txtNif;
    private readonly TextBox txtNumero;
    private readonly TextBox txtConcepto;
    private readonly TextBox txtNotas;
    private readonly ComboBox cmbCategoria;
    private readonly ComboBox cmbIva;
    private readonly NumericUpDown numBase;
    private readonly CheckBox chkPagado;
    private readonly Label lblCalculo;
    private readonly Label lblNif;

    /// <summary>Texto del idioma activo con su defecto en español.</summary>
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    public frmGasto(Gasto? gasto = null)
    {
        _original = gasto ?? new Gasto
        {
            Fecha = DateTime.Today,
            TipoIva = 21,
            Pagado = true
        };

        // An Id of 0 marks an expense not yet saved.
        Text = _original.Id == 0 ? T("Gasto_TituloNuevo", "Nuevo gasto") : T("Gasto_TituloEditar", "Editar gasto");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 470);

        // Keeps the default font when no application font is set.
        Font = FormBase.FuenteAplicacion ?? Font;

        // Running top of the next row; Fila reads and advances it.
        int y = 14;

        /// Coloca una etiqueta y su control en la fila actual y avanza a la siguiente.
        TControl Fila<TControl>(string clave, string texto, TControl c, int w = 350, int alto = 0) where TControl : Control
        {
            Controls.Add(new Label { Text = T(clave, texto), Location = new Point(14, y + 3), AutoSize = true });
            c.Location = new Point(150, y);
            c.Width = w;
            if (alto > 0) c.Height = alto;
            Controls.Add(c);
            // The row height is the control height, at least 23, plus a 9 pixel gap; the 60 pixel
            // notes box advances y by 69.
            y += Math.Max(c.Height, 23) + 9;
            return c;
        }

        dtpFecha = Fila("Gasto_Fecha", "Fecha:", new DateTimePicker { Format = DateTimePickerFormat.Short }, 130);
        txtProveedor = Fila("Gasto_Proveedor", "Proveedor:",
            new TextBox
            {
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource
            });

        // Taken before Fila advances y, so lblNif sits on the NIF row, right of the 130 pixel box
        // that ends at x 280.
        var fila = y;
        txtNif = Fila("Gasto_Nif", "NIF del proveedor:",
            new TextBox { CharacterCasing = CharacterCasing.Upper }, 130);
        lblNif = new Label { Location = new Point(290, fila + 3), AutoSize = true };
        Controls.Add(lblNif);

        txtNumero = Fila("Gasto_NumeroFactura", "Nº de factura:", new TextBox(), 180);
        txtConcepto = Fila("Gasto_Concepto", "Concepto:", new TextBox());
        cmbCategoria = Fila("Gasto_Categoria", "Categoría:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, 220);

        // Kept so the link label lands on the base row.
        var filaImporte = y;
        numBase = Fila("Gasto_Base", "Base (sin IVA):",
            new NumericUpDown
            {
                DecimalPlaces = 2,
                Minimum = -9_999_999,
                Maximum = 9_999_999,
                ThousandsSeparator = true,
                TextAlign = HorizontalAlignment.Right
            }, 130);

        var calculo = new LinkLabel
        {
            Text = T("Gasto_DesdeTotal", "Calcular desde el total…"),
            Location = new Point(290, filaImporte + 3),
            AutoSize = true
        };
        Controls.Add(calculo);

        cmbIva = Fila("Gasto_Iva", "IVA %:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, 80);
        // Uses the same "0.##" format as the loaded value below, so 21 shows as "21" and TipoIva
        // parses it back in the same culture.
        foreach (var iva in GastosService.TiposIva)
            cmbIva.Items.Add(iva.ToString("0.##", CultureInfo.CurrentCulture));

        // Drawn just under the VAT row; the extra 22 pixels below leave room for it.
        lblCalculo = new Label { Location = new Point(150, y - 4), AutoSize = true, ForeColor = Color.DimGray };
        Controls.Add(lblCalculo);

        y += 22;
        chkPagado = Fila("Gasto_Pagado", "Pagado:", new CheckBox
        {
            Text = T("Gasto_PagadoTexto", "Ya está pagado"),
            AutoSize = true
        }, 200);

        txtNotas = Fila("Gasto_Notas", "Notas:",
            new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical }, alto: 60);

        // The buttons are placed from ClientSize, not from y, so they stay bottom right.
        var guardar = new Button { Text = T("Texto_Guardar", "Guardar"), Location = new Point(ClientSize.Width - 200, ClientSize.Height - 40), Width = 90 };
        var cancelar = new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel, Location = new Point(ClientSize.Width - 104, ClientSize.Height - 40), Width = 90 };
        // Guardar has no DialogResult, so the dialog stays open until Guardar sets OK.
        guardar.Click += (s, e) => Guardar();
        Controls.Add(guardar);
        Controls.Add(cancelar);
        AcceptButton = guardar;
        CancelButton = cancelar;

        // Autocompletado de proveedores y categorías ya usados.
        try
        {
            // If this fails, the error is shown and the dialog still opens without suggestions.
            txtProveedor.AutoCompleteCustomSource.AddRange(GastosService.Proveedores().ToArray());
            cmbCategoria.Items.AddRange(GastosService.Categorias().ToArray());
        }
        catch (Exception ex) { UiKit.Error(this, ex); }

        // A date below the picker's MinDate cannot be assigned, so today is used instead.
        dtpFecha.Value = _original.Fecha < dtpFecha.MinDate ? DateTime.Today : _original.Fecha;
        txtProveedor.Text = _original.Proveedor;
        txtNif.Text = _original.ProveedorNif;
        txtNumero.Text = _original.NumeroFactura;
        txtConcepto.Text = _original.Concepto;
        cmbCategoria.Text = _original.Categoria;
        // Clamped into the box's range, because assigning a value outside it throws.
        numBase.Value = Math.Max(numBase.Minimum, Math.Min(numBase.Maximum, _original.Base));
        cmbIva.Text = _original.TipoIva.ToString("0.##", CultureInfo.CurrentCulture);
        chkPagado.Checked = _original.Pagado;
        txtNotas.Text = _original.Notas;

        numBase.ValueChanged += (s, e) => Recalcular();
        // ValueChanged may wait until the typed text is committed; KeyUp recalculates on each key.
        numBase.KeyUp += (s, e) => Recalcular();
        cmbIva.TextChanged += (s, e) => Recalcular();
        txtNif.TextChanged += (s, e) => ComprobarNif();
        // Fills in details only when focus leaves the supplier box.
        txtProveedor.Leave += (s, e) => CompletarDesdeProveedor();
        calculo.LinkClicked += (s, e) => DesdeTotal();

        Recalcular();
        ComprobarNif();
    }

    /// <summary>
    /// Drops a "%" so "21 %" still parses; any text that will not parse gives null.
    /// </summary>
    private decimal? TipoIva()
        => decimal.TryParse(cmbIva.Text.Replace("%", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var iva) ? iva : null;

    private void Recalcular()
    {
        var iva = TipoIva();
        if (iva is null) { lblCalculo.Text = T("Gasto_IvaNoValido", "Tipo de IVA no válido"); return; }

        // With a base of 100.00 and 21 %, the VAT is 21.00 and the total 121.00, rounded by
        // CalculadoraFactura.Redondear.
        var cuota = CalculadoraFactura.Redondear(numBase.Value * iva.Value / 100);
        lblCalculo.Text = string.Format(T("Gasto_Calculo", "IVA: {0:C2}   ·   Total: {1:C2}"), cuota, numBase.Value + cuota);
    }

    private void ComprobarNif()
    {
        var nif = txtNif.Text.Trim();
        // An empty NIF clears the mark instead of showing a warning.
        if (nif.Length == 0) { lblNif.Text = ""; return; }

        var valido = Nif.EsValido(nif);
        // The mark is only shown; Guardar does not read it.
        lblNif.Text = valido ? "✓" : T("Gasto_NifNoValido", "No es un NIF español válido");
        lblNif.ForeColor = valido ? Color.SeaGreen : Color.DarkOrange;
    }

    /// <summary>Si el proveedor ya existe, completa los datos que faltan.</summary>
    private void CompletarDesdeProveedor()
    {
        try
        {
            var ultimo = GastosService.UltimoDeProveedor(txtProveedor.Text);
            if (ultimo is null) return;

            // Fills only empty fields, so text the user already typed is kept; setting txtNif also
            // fires ComprobarNif.
            if (txtNif.Text.Trim().Length == 0 && !string.IsNullOrEmpty(ultimo.Value.Nif))
                txtNif.Text = ultimo.Value.Nif;
            if (cmbCategoria.Text.Trim().Length == 0 && !string.IsNullOrEmpty(ultimo.Value.Categoria))
                cmbCategoria.Text = ultimo.Value.Categoria;
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void DesdeTotal()
    {
        var iva = TipoIva();
        // Stops before asking for a total, since the base cannot be derived without a rate.
        if (iva is null) { UiKit.Error(this, new ReglaNegocioException(T("Gasto_IvaNoValido", "Tipo de IVA no válido"))); return; }

        var texto = UiKit.PedirTexto(this,
            T("Gasto_DesdeTotalTitulo", "Calcular desde el total"),
            string.Format(T("Gasto_DesdeTotalPregunta", "Total pagado, con el IVA del {0:0.##} % incluido:"), iva.Value), "");
        // A null reply leaves the base unchanged.
        if (texto is null) return;

        // Strips the euro sign, so "121,00 €" parses as 121.00 in a Spanish culture.
        if (!decimal.TryParse(texto.Replace("€", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var total))
        {
            UiKit.Error(this, new ReglaNegocioException(T("Gasto_TotalNoValido", "Escriba un importe, por ejemplo 121,00.")));
            return;
        }

        // GastosService.BaseDesdeTotal computes the base, which is then clamped like the loaded
        // value.
        numBase.Value = Math.Max(numBase.Minimum, Math.Min(numBase.Maximum, GastosService.BaseDesdeTotal(total, iva.Value)));
        // Called explicitly because ValueChanged does not fire when the base is already equal.
        Recalcular();
    }

    private void Guardar()
    {
        // An unreadable rate is stored as -1 and left for the service checks.
        var iva = TipoIva();
        var gasto = new Gasto
        {
            Id = _original.Id,
            Fecha = dtpFecha.Value.Date,
            Proveedor = txtProveedor.Text,
            ProveedorNif = txtNif.Text,
            NumeroFactura = txtNumero.Text,
            Concepto = txtConcepto.Text,
            Categoria = cmbCategoria.Text,
            Base = numBase.Value,
            TipoIva = iva ?? -1,
            Pagado = chkPagado.Checked,
            Notas = txtNotas.Text
        };

        try
        {
            // Normalizes first, so validation and warnings see the final values.
            GastosService.Normalizar(gasto);
            // Exceptions from here down are shown by the catch, and the dialog stays open.
            GastosService.Validar(gasto, hoy: null);

            var avisos = GastosService.Advertencias(gasto, hoy: null);
            // Warnings are joined into a bullet list; if the user declines, nothing is saved and
            // the dialog stays open.
            if (avisos.Count > 0 &&
                !UiKit.Confirmar(this, "• " + string.Join("\n• ", avisos) + "\n\n" +
                    T("Gasto_GuardarIgualmente", "¿Guardar igualmente?")))
                return;

            GastosService.Guardar(gasto);
            // Lets the caller read the Id a new expense received.
            _original.Id = gasto.Id;
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}
