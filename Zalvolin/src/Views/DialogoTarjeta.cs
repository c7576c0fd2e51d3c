/*
 * Collects an access card code from the reader and an optional label, and returns them only when
 * the code passes validation. Pedir builds the form and registers AlLeer with GestorAcceso, so
 * each read lands in the read-only code box. The registration is cleared in finally, whether the
 * dialog was accepted, cancelled or threw. Every change to the code runs Validar, which decides
 * whether Aceptar is enabled, and clicking Aceptar runs it again before the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalvolin.Services;
using Zalvolin.Infrastructure;
using Zalvolin.Infrastructure.Llaveros;

namespace Zalvolin.Views
{
    /// <summary>Asignar una tarjeta: se acerca a la lectora y suelta el código solo.</summary>
    internal sealed class DialogoTarjeta : Form
    {
        private readonly TextBox txtCodigo;
        private readonly TextBox txtEtiqueta;
        private readonly Label   lblEstado;
        private readonly Button  ok;
        private readonly TarjetasAccesoService _svc;

        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        /// <summary>Muestra el diálogo y devuelve el código + etiqueta, o null si se cancela.</summary>
        public static Tuple<string, string> Pedir(IWin32Window owner, TarjetasAccesoService svc, string codigoInicial = null)
        {
            using var dlg = new DialogoTarjeta(svc, codigoInicial);
            // Registration happens before the form has a handle, so AlLeer drops any read that
            // arrives until the dialog is shown.
            GestorAcceso.SolicitarTarjeta(dlg.AlLeer);
            try
            {
                // Cancel or closing the window returns null. The code is normalized again so the
                // caller gets the same form Validar checked, and the label is trimmed and may be
                // empty.
                return dlg.ShowDialog(owner) == DialogResult.OK
                    ? Tuple.Create(TarjetasAccesoService.Normalizar(dlg.txtCodigo.Text), dlg.txtEtiqueta.Text.Trim())
                    : null;
            }
            finally { GestorAcceso.SolicitarTarjeta(null); }
        }

        private DialogoTarjeta(TarjetasAccesoService svc, string codigoInicial)
        {
            _svc = svc;
            Text = T("Tarjetas_AnadirTitulo", "Añadir tarjeta");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 250);

            UiKit.Etiqueta(this, T("Tarjetas_Instruccion", "Acerque al lector la tarjeta o el llavero original de Zalvolin:"), 14, 14);
            // The box is read-only, so the code comes only from codigoInicial or from AlLeer.
            txtCodigo = UiKit.Poner(this, new TextBox { Font = new Font("Consolas", 12), CharacterCasing = CharacterCasing.Upper,
                Text = codigoInicial ?? "", ReadOnly = true }, 14, 40, 300);

            lblEstado = new Label { Location = new Point(14, 76), Size = new Size(452, 40), ForeColor = SystemColors.GrayText };
            Controls.Add(lblEstado);

            UiKit.Etiqueta(this, T("Tarjetas_EtiquetaOpcional", "Etiqueta (opcional, p. ej. «llavero azul»)"), 14, 126);
            txtEtiqueta = UiKit.Poner(this, new TextBox(), 14, 150, 300);

            // The button starts disabled and only Validar turns it on.
            ok = UiKit.Poner(this, new Button { Text = T("Texto_Aceptar", "Aceptar"), Enabled = false }, 290, 205, 85);
            var cancelar = UiKit.Poner(this, new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel }, 381, 205, 85);
            AcceptButton = ok; CancelButton = cancelar;

            // Checks again at the moment of accepting instead of trusting the enabled state. A
            // false result leaves the dialog open with the reason shown.
            ok.Click += (s, e) => { if (Validar()) DialogResult = DialogResult.OK; };
            txtCodigo.TextChanged += (s, e) => Validar();
            // The initial Text was set before the TextChanged handler was attached, so
            // codigoInicial gets its status here rather than from the event.
            Shown += (s, e) => { txtCodigo.Focus(); Validar(); };
        }

        /// <summary>
        /// BeginInvoke queues the update onto the dialog's UI thread, so the reader callback never
        /// touches the controls directly.
        /// </summary>
        private void AlLeer(string uid)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                txtCodigo.Text = uid;                           // dispara Validar
                txtEtiqueta.Focus();                            // listo para añadir la etiqueta y Aceptar
                GestorAcceso.SolicitarTarjeta(AlLeer);          // seguirá escuchando: así la siguiente muestra «está asignada…»
            }));
        }

        /// <summary>Mensaje según por qué no se admite la tarjeta al validarla.</summary>
        private static string TextoNoOriginal(EstadoMarca? estado) => estado switch
        {
            EstadoMarca.SinMarca     => T("Tarjetas_NoOriginalSinMarca", "Esta tarjeta no es un original de Zalvolin (no lleva la marca del proveedor)."),
            EstadoMarca.FirmaInvalida => T("Tarjetas_NoOriginalFirma", "La marca de esta tarjeta no es válida: no es un original de Zalvolin."),
            EstadoMarca.Error        => T("Tarjetas_NoOriginalError", "No se pudo comprobar la tarjeta. Vuelva a acercarla al lector."),
            _                        => T("Tarjetas_NoOriginalEspera", "Acerque la tarjeta al lector para comprobar que es un original de Zalvolin."),
        };

        private bool Validar()
        {
            // Every check works on the normalized code, not the raw text.
            string c = TarjetasAccesoService.Normalizar(txtCodigo.Text);
            // Disabling first means every early return leaves Aceptar off, and only the final
            // success path turns it back on.
            ok.Enabled = false;
            // An empty code counts as waiting, not as an error, so the message is grey.
            if (c.Length == 0) { lblEstado.ForeColor = SystemColors.GrayText; lblEstado.Text = T("Tarjetas_Esperando", "Esperando la tarjeta…"); return false; }
            if (!TarjetasAccesoService.EsCodigoValido(c)) { lblEstado.ForeColor = Color.Firebrick; lblEstado.Text = T("Tarjetas_CodigoInvalido", "El código debe tener entre 4 y 40 letras o cifras."); return false; }
            // Solo si la tarjeta ya es original de Zalvolin: si no, no se puede ni asignar.
            if (MarcasVerificadas.Exigir && !MarcasVerificadas.EstaVerificada(c))
            {
                // Estado supplies the reason, and TextoNoOriginal maps any state it does not list,
                // including null, to the "bring the card closer" message.
                lblEstado.ForeColor = Color.Firebrick; lblEstado.Text = TextoNoOriginal(MarcasVerificadas.Estado(c));
                return false;
            }
            var t = _svc.Buscar(c);
            // A non-null result means the code is already assigned, and the message names that
            // record's Cliente.
            if (t != null)
            {
                lblEstado.ForeColor = Color.Firebrick;
                lblEstado.Text = string.Format(T("Tarjetas_YaAsignada", "Esa tarjeta ya está asignada a {0}. Désela de baja en su ficha para poder asignarla a otro cliente."), t.Cliente);
                return false;
            }
            lblEstado.ForeColor = Color.SeaGreen; lblEstado.Text = T("Tarjetas_Libre", "Tarjeta libre: se puede asignar.");
            ok.Enabled = true; return true;
        }
    }
}
