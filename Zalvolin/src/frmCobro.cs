/*
 * Collects a payment's amount, date, method and optional reference in a fixed-size dialog. The
 * constructor fills the controls from the suggested amount and method, and the read-only
 * properties turn the control values into the result, which the caller reads after Aceptar closes
 * the dialog with DialogResult.OK.
 */
using Zalvolin.Models;
using static Zalvolin.Views.UiKit;

namespace Zalvolin;

/// <summary>Pequeño diálogo para registrar un cobro.</summary>
public class frmCobro : Form
{
    private readonly NumericUpDown numImporte;

    private readonly DateTimePicker dtpFecha;

    private readonly ComboBox cmbMetodo;

    private readonly TextBox txtRef;

    public decimal Importe => numImporte.Value;
    /// <summary>
    /// Drops the time of day, keeping only the picked date.
    /// </summary>
    public DateTime Fecha => dtpFecha.Value.Date;

    /// <summary>
    /// Falls back to Efectivo when nothing is selected or the selection is not an Item of
    /// FormaPago.
    /// </summary>
    public FormaPago Metodo =>
        (cmbMetodo.SelectedItem as Item<FormaPago>)?.Valor ?? FormaPago.Efectivo;

    /// <summary>
    /// Blank or whitespace-only text yields null; otherwise the text is trimmed, so "  R-12 "
    /// becomes "R-12".
    /// </summary>
    public string? Referencia =>
        string.IsNullOrWhiteSpace(txtRef.Text) ? null : txtRef.Text.Trim();

    public frmCobro(decimal importeSugerido, FormaPago metodoSugerido, string titulo = "Registrar cobro")
    {
        Text = titulo;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(330, 200);

        Etiqueta(this, "Importe:", 15, 15);
        numImporte = Poner(this, new NumericUpDown
        {
            DecimalPlaces = 2,
            Minimum = .01m,
            Maximum = 999999,
            ThousandsSeparator = true
        }, 120, 15, 130);
        // Clamps the suggestion into the control's range before assigning, since NumericUpDown
        // rejects values outside Minimum and Maximum: 0 becomes 0.01, 1500000 becomes 999999 and
        // 42.50 stays.
        numImporte.Value = Math.Max(numImporte.Minimum, Math.Min(numImporte.Maximum, importeSugerido));

        Etiqueta(this, "Fecha:", 15, 48);
        dtpFecha = Poner(this, new DateTimePicker
        {
            Format = DateTimePickerFormat.Short
        }, 120, 48, 130);

        Etiqueta(this, "Método:", 15, 81);
        cmbMetodo = Poner(this, new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList
        }, 120, 81, 130);

        foreach (FormaPago f in Codigo.Todos<FormaPago>())
        {
            cmbMetodo.Items.Add(new Item<FormaPago>(Texto(f), f));
        }

        // The suggested method must be among the listed values, otherwise First throws
        // InvalidOperationException.
        cmbMetodo.SelectedItem = cmbMetodo.Items.OfType<Item<FormaPago>>()
            .First(i => i.Valor == metodoSugerido);

        Etiqueta(this, "Referencia:", 15, 114);
        txtRef = Poner(this, new TextBox(), 120, 114, 195);

        var bAceptar = Poner(this, new Button { Text = "Aceptar", DialogResult = DialogResult.OK }, 140, 158, 85);
        var bCancelar = Poner(this, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 230, 158, 85);

        AcceptButton = bAceptar;
        CancelButton = bCancelar;
    }
}
