/*
 * Builds a modal dialog that collects a recovery phrase in one of two modes, fixed when the form
 * is constructed. In new-phrase mode it adds a red warning and a confirmation box, and it
 * validates the phrase through CifradoCopias.ValidarFrase. In decrypt mode it asks for the phrase
 * once and only rejects blank input. Pedir is the entry point: it shows the form modally and
 * returns Frase only when the dialog ends with OK, otherwise null. Controls are laid out top-down
 * with a running y offset, so labels whose wrapped height varies push the later controls down.
 */
using System.Drawing;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Services.Copias;

namespace Zalvolin.Views
{
    /// <summary>Pide la frase de recuperación para subir o descifrar copias de la nube.</summary>
    public class frmFraseRecuperacion : Form
    {
        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        private readonly TextBox txtFrase;
        private readonly TextBox txtRepetir;
        private readonly CheckBox chkVer;
        /// <summary>
        /// Chooses the mode for the whole lifetime of the form; Aceptar reads it to decide which
        /// checks to run.
        /// </summary>
        private readonly bool _nueva;
        /// <summary>
        /// Set only in Aceptar, right before the dialog closes with OK, so it stays null after
        /// Cancel.
        /// </summary>
        public string Frase { get; private set; }
        public frmFraseRecuperacion(bool nueva)
        {
            _nueva = nueva;
            Text = nueva ? T("Nube_FraseTitulo", "Frase de recuperación")
                              : T("Nube_FraseDescifrar", "Descifrar copia de la nube");
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The extra height in new mode makes room for the warning and the repeat box; both
            // buttons are placed relative to this ClientSize, so changing the height moves them
            // too.
            ClientSize = new Size(520, nueva ? 330 : 190);

            int y = 14;
            var info = new Label
            {
                AutoSize = true, MaximumSize = new Size(490, 0), Location = new Point(14, y),
                Text = nueva
                    ? T("Nube_FraseInfo", "Las copias se cifran en este equipo con una clave que sale de esta frase antes de subirlas. Ni zalvolin.example ni nadie más puede leerlas. Use varias palabras que recuerde (al menos 12 caracteres) y guárdela en un lugar seguro, fuera del ordenador.")
                    : T("Nube_FraseDescifrarInfo", "Escriba la frase de recuperación con la que se cifró esta copia.")
            };
            Controls.Add(info);
            // With MaximumSize width 490 and height 0, PreferredHeight is the wrapped text height,
            // so long or translated text never overlaps the next control.
            y += info.PreferredHeight + 12;

            if (nueva)
            {
                var aviso = new Label
                {
                    AutoSize = true, MaximumSize = new Size(490, 0), Location = new Point(14, y),
                    ForeColor = Color.FromArgb(170, 30, 30), Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    Text = T("Nube_FraseAviso", "Si pierde la frase, las copias de la nube NO se pueden recuperar: ni el soporte de Zalvolin puede descifrarlas.")
                };
                Controls.Add(aviso);
                y += aviso.PreferredHeight + 14;
            }

            Controls.Add(new Label { Text = T("Nube_Frase", "Frase"), AutoSize = true, Location = new Point(14, y + 3) });
            txtFrase = new TextBox { Location = new Point(120, y), Width = 380, UseSystemPasswordChar = true, MaxLength = 200 };
            Controls.Add(txtFrase);
            y += 32;

            if (nueva)
            {
                Controls.Add(new Label { Text = T("Nube_FraseRepetir", "Repetir frase"), AutoSize = true, Location = new Point(14, y + 3) });
                // Assigned only in new mode and left null in decrypt mode, which is why the
                // checkbox handler null-checks it and Aceptar reads it only when _nueva is true.
                txtRepetir = new TextBox { Location = new Point(120, y), Width = 380, UseSystemPasswordChar = true, MaxLength = 200 };
                Controls.Add(txtRepetir);
                y += 32;
            }

            chkVer = new CheckBox { Text = T("Nube_FraseVer", "Mostrar la frase"), AutoSize = true, Location = new Point(120, y) };
            chkVer.CheckedChanged += (s, e) =>
            {
                txtFrase.UseSystemPasswordChar = !chkVer.Checked;
                if (txtRepetir != null) txtRepetir.UseSystemPasswordChar = !chkVer.Checked;
            };
            Controls.Add(chkVer);

            var btnAceptar = new Button { Text = T("Aceptar", "Aceptar"), Size = new Size(96, 30) };
            // Buttons are measured from the bottom-right corner: with width 520, Aceptar sits at x
            // = 302 and Cancelar at x = 406, leaving 8 pixels between the two 96-wide buttons, 44
            // pixels above the bottom.
            btnAceptar.Location = new Point(ClientSize.Width - 208 - 10, ClientSize.Height - 44);
            var btnCancelar = new Button { Text = T("Opciones_Cancelar", "Cancelar"), Size = new Size(96, 30) };
            btnCancelar.Location = new Point(ClientSize.Width - 104 - 10, ClientSize.Height - 44);
            // Only Cancel carries a DialogResult, so it closes the form on its own; OK goes
            // through Aceptar, and a failed check keeps the dialog open.
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnAceptar.Click += (s, e) => Aceptar();
            Controls.Add(btnAceptar);
            Controls.Add(btnCancelar);
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
        }

        private void Aceptar()
        {
            var frase = txtFrase.Text;
            if (_nueva)
            {
                // Returns null when the phrase is acceptable, or otherwise a message that is shown
                // as the warning.
                var error = CifradoCopias.ValidarFrase(frase);
                if (error != null)
                {
                    MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Checked after validation, so a weak phrase is reported before a mismatch; this
                // is an exact string comparison in which case and spaces count.
                if (frase != txtRepetir.Text)
                {
                    MessageBox.Show(this, T("Nube_FraseNoCoincide", "Las dos frases no coinciden."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else if (string.IsNullOrWhiteSpace(frase)) return;

            Frase = frase;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Devuelve la frase o null si se cancela.</summary>
        public static string Pedir(IWin32Window owner, bool nueva)
        {
            // The using block disposes the form after ShowDialog returns, and Frase is read inside
            // the same expression, before disposal.
            using (var f = new frmFraseRecuperacion(nueva))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Frase : null;
        }
    }
}
