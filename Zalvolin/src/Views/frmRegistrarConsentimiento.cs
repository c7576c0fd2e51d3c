/*
 * Builds a modal dialog in code that shows a consent text with its version and collects a
 * grant-or-refusal decision, a date, a medium code and a free note. A two-column TableLayoutPanel
 * holds labels on the left and inputs on the right. The caller sets the initial decision through
 * the constructor and reads the public properties after the dialog closes. Nothing is saved here:
 * the buttons only set the DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using static Zalvolin.Views.UiKit;

namespace Zalvolin.Views
{
    /// <summary>
    /// Diálogo para registrar un consentimiento del socio (otorga o revoca),
    /// con la versión del texto, la decisión, la fecha y el medio.
    /// </summary>
    public class frmRegistrarConsentimiento : Form
    {
        /// <summary>
        /// Kept as fields because the public properties read them directly once the dialog has
        /// returned.
        /// </summary>
        private readonly RadioButton rbOtorga, rbRevoca;
        private readonly DateTimePicker dtpFecha;
        private readonly ComboBox cmbMedio;
        private readonly TextBox txtNotas;

        public bool Otorgado => rbOtorga.Checked;
        public DateTime Fecha => dtpFecha.Value.Date;
        /// <summary>
        /// Falls back to "papel" when the selected item is not an Item&lt;string&gt;; since index 0
        /// is preselected, that case should not normally occur.
        /// </summary>
        public string Medio => (cmbMedio.SelectedItem as Item<string>)?.Valor ?? "papel";
        public string Notas => txtNotas.Text;

        /// <summary>
        /// Returns the localized text for the key, or the given default.
        /// </summary>
        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        public frmRegistrarConsentimiento(string nombre, string texto, int version, bool otorgar)
        {
            // Local factory for the left-column labels, so every row shares the same anchor and
            // margins.
            Label Etiqueta(string s) => new Label
            {
                Text = s, AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, 6, 12, 6)
            };

            // The window title is the member's name passed in by the caller.
            Text = nombre;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // With GrowAndShrink the form sizes itself to fit the grid, so the form size is never
            // set directly.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            if (FormBase.FuenteAplicacion != null) Font = FormBase.FuenteAplicacion;

            var grid = new TableLayoutPanel
            {
                AutoSize = true, ColumnCount = 2,
                Padding = new Padding(12), Dock = DockStyle.Fill
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The fixed 480-pixel right column matches the help label's MaximumSize width, so
            // wrapped help text fits that column.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 480));

            // Fila: el texto exacto que se muestra.
            grid.Controls.Add(Etiqueta($"{T("Rgpd_Texto", "Texto")} (v{version})"));
            var txtTexto = new TextBox
            {
                Text = (texto ?? "").Replace("\n", Environment.NewLine),
                Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical,
                Height = 120, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 6)
            };
            grid.Controls.Add(txtTexto);

            // Fila: decisión.
            grid.Controls.Add(Etiqueta(T("Rgpd_Decision", "El socio")));
            var panDec = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
            // Both radio buttons share panDec, so checking one unchecks the other; the
            // constructor's flag picks which starts checked.
            rbOtorga = new RadioButton { Text = T("Rgpd_DecisionOtorga", "otorga el consentimiento"), AutoSize = true, Checked = otorgar };
            rbRevoca = new RadioButton { Text = T("Rgpd_DecisionRevoca", "lo revoca o no autoriza"), AutoSize = true, Checked = !otorgar };
            panDec.Controls.Add(rbOtorga);
            panDec.Controls.Add(rbRevoca);
            grid.Controls.Add(panDec);

            // Fila: fecha.
            grid.Controls.Add(Etiqueta(T("Rgpd_Fecha", "Fecha")));
            dtpFecha = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                MaxDate = DateTime.Today.AddDays(1).AddSeconds(-1), // hoy completo
                Value = DateTime.Today, Width = 130, Margin = new Padding(0, 3, 0, 3)
            };
            grid.Controls.Add(dtpFecha);

            // Fila: medio.
            grid.Controls.Add(Etiqueta(T("Rgpd_Medio", "Medio")));
            cmbMedio = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 200,
                Margin = new Padding(0, 3, 0, 3)
            };
            // Each item pairs a display name with the stored code that Medio returns.
            cmbMedio.Items.Add(new Item<string>(MedioConsentimiento.Nombre("papel"), "papel"));
            cmbMedio.Items.Add(new Item<string>(MedioConsentimiento.Nombre("digital"), "digital"));
            cmbMedio.SelectedIndex = 0;
            grid.Controls.Add(cmbMedio);

            // Fila: nota libre.
            grid.Controls.Add(Etiqueta(T("Rgpd_Notas", "Notas")));
            txtNotas = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3), MaxLength = 500 };
            grid.Controls.Add(txtNotas);

            // Ayuda breve.
            grid.Controls.Add(new Label { AutoSize = true });
            grid.Controls.Add(new Label
            {
                Text = T("Rgpd_RegistrarAyuda", "Se guarda la versión del texto que ve aquí. Si es en papel, conserve el documento firmado."),
                AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = Color.DimGray,
                Margin = new Padding(0, 6, 0, 6)
            });

            // Botones.
            var panBtn = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0)
            };
            // Setting DialogResult on the buttons closes the modal dialog with that result, with
            // no click handlers needed.
            var btnCancelar = new Button { Text = T("Opciones_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel, AutoSize = true };
            var btnRegistrar = new Button { Text = T("Rgpd_Registrar", "Registrar"), DialogResult = DialogResult.OK, AutoSize = true };
            // RightToLeft flow puts the first-added Cancelar button on the far right, with
            // Registrar to its left.
            panBtn.Controls.Add(btnCancelar);
            panBtn.Controls.Add(btnRegistrar);
            grid.Controls.Add(new Label { AutoSize = true });
            grid.Controls.Add(panBtn);

            Controls.Add(grid);
            // Enter triggers Registrar and Esc triggers Cancelar.
            AcceptButton = btnRegistrar;
            CancelButton = btnCancelar;
        }
    }
}
