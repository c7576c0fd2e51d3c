/*
 * Edits the outgoing-mail settings kept by ConfigManager. Cargar fills the controls from the
 * stored configuration, replacing out-of-range values with defaults. Volcar copies the controls
 * into a freshly loaded configuration object, and both the test send and the save go through it,
 * so both act on what is on screen. The test validates locally, asks for a recipient and sends on
 * a background thread with the inputs disabled. Saving checks the sender and a missing password,
 * writes the whole configuration and closes the dialog.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Services;

namespace Zalvolin.Views
{
    /// <summary>
    /// Configuración del servidor de correo saliente.
    /// El botón de prueba usa los datos del formulario aunque todavía no
    /// se hayan guardado, para poder afinar puerto/cifrado sin guardar a ciegas.
    /// </summary>
    public class frmSmtp : Form
    {
        private readonly TextBox  txtServidor, txtUsuario, txtPassword, txtRemitente;
        private readonly NumericUpDown numPuerto, numTimeout;
        private readonly ComboBox cmbSeguridad;
        private readonly Button btnProbar, btnGuardar, btnCancelar;

        public frmSmtp()
        {
            Text = "Correo saliente (SMTP)";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(560, 372);

            int y = 16;
            UiKit.Etiqueta(this, "Servidor SMTP", 12, y);
            txtServidor = UiKit.Poner(this, new TextBox(), 150, y, 290); y += 32;

            UiKit.Etiqueta(this, "Puerto", 12, y);
            numPuerto = UiKit.Poner(this, new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 587 }, 150, y, 80);
            y += 32;

            UiKit.Etiqueta(this, "Seguridad", 12, y);
            cmbSeguridad = UiKit.Poner(this, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 150, y, 290);
            cmbSeguridad.Items.Add(new UiKit.Item<int>("Automática (STARTTLS si el servidor lo ofrece)", 0));
            cmbSeguridad.Items.Add(new UiKit.Item<int>("SSL/TLS directo (normalmente puerto 465)", 1));
            cmbSeguridad.Items.Add(new UiKit.Item<int>("STARTTLS obligatorio (normalmente puerto 587)", 2));
            cmbSeguridad.SelectedIndex = 0;
            cmbSeguridad.SelectedIndexChanged += (s, e) =>
            {
                // Sugerir el puerto habitual si el usuario no ha tocado el puerto.
                if (numPuerto.Value is 25 or 465 or 587)
                    numPuerto.Value = cmbSeguridad.SelectedIndex == 1 ? 465 : 587;
            };
            y += 32;

            UiKit.Etiqueta(this, "Usuario", 12, y);
            txtUsuario = UiKit.Poner(this, new TextBox(), 150, y, 290); y += 32;

            UiKit.Etiqueta(this, "Contraseña", 12, y);
            txtPassword = UiKit.Poner(this, new TextBox { UseSystemPasswordChar = true }, 150, y, 290);
            UiKit.Poner(this, new Label { Text = "se guarda cifrada", AutoSize = true, ForeColor = Color.DimGray }, 448, y + 3, 100);
            y += 32;

            UiKit.Etiqueta(this, "Remitente", 12, y);
            txtRemitente = UiKit.Poner(this, new TextBox(), 150, y, 290);
            UiKit.Poner(this, new Label { Text = "vacío = usuario o email del centro", AutoSize = true, ForeColor = Color.DimGray }, 150, y + 24, 290);
            y += 52;

            UiKit.Etiqueta(this, "Tiempo de espera (s)", 12, y);
            numTimeout = UiKit.Poner(this, new NumericUpDown { Minimum = 5, Maximum = 300, Value = 30 }, 150, y, 80);
            y += 44;

            var aviso = new Label
            {
                Text = "Gmail, Outlook y similares exigen una «contraseña de aplicación» (no la de la cuenta) y SSL/TLS o STARTTLS.\r\n" +
                       "El botón de prueba usa los datos de esta pantalla aunque todavía no estén guardados.",
                AutoSize = false,
                Height = 52,
                ForeColor = Color.DimGray,
            };
            UiKit.Poner(this, aviso, 12, y, 536);

            btnProbar   = UiKit.Poner(this, new Button { Text = "Enviar prueba…" },       12, 330, 130);
            btnGuardar  = UiKit.Poner(this, new Button { Text = "Guardar" },              370, 330, 85);
            btnCancelar = UiKit.Poner(this, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 463, 330, 85);

            // Exceptions from the send are caught inside ProbarAsync, so nothing escapes the async
            // event handler.
            btnProbar.Click += async (s, e) => await ProbarAsync();
            btnGuardar.Click += (s, e) => Guardar();
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;

            Cargar();
        }

        private void Cargar()
        {
            var cfg = ConfigManager.Cargar().config;
            txtServidor.Text  = cfg.smtp_server;
            // Security is set before the port because its change handler may rewrite the port; the
            // stored port assigned next then wins. Out-of-range stored values fall back to
            // defaults because NumericUpDown.Value throws outside Minimum..Maximum.
            cmbSeguridad.SelectedIndex = cfg.smtp_ssl is >= 0 and <= 2 ? cfg.smtp_ssl : 0;
            numPuerto.Value   = cfg.smtp_port is >= 1 and <= 65535 ? cfg.smtp_port : 587;
            txtUsuario.Text   = cfg.smtp_username;
            txtPassword.Text  = cfg.smtp_password;
            txtRemitente.Text = cfg.smtp_remitente;
            numTimeout.Value  = cfg.smtp_connection_timeout is >= 5 and <= 300 ? cfg.smtp_connection_timeout : 30;
        }

        /// <summary>
        /// Writes only the SMTP fields into cfg.config and leaves the rest of the loaded
        /// configuration as it was; blank text fields become null through Nulo.
        /// </summary>
        private void Volcar(ConfiguracionApp cfg)
        {
            cfg.config.smtp_server             = Nulo(txtServidor);
            cfg.config.smtp_port               = (int)numPuerto.Value;
            cfg.config.smtp_ssl                = (cmbSeguridad.SelectedItem as UiKit.Item<int>)?.Valor ?? 0;
            cfg.config.smtp_username           = Nulo(txtUsuario);
            // The password is not trimmed, unlike the other fields, so leading or trailing spaces
            // are kept; only an empty box becomes null.
            cfg.config.smtp_password           = string.IsNullOrEmpty(txtPassword.Text) ? null : txtPassword.Text;
            cfg.config.smtp_remitente          = Nulo(txtRemitente);
            cfg.config.smtp_connection_timeout = (int)numTimeout.Value;
        }

        private async Task ProbarAsync()
        {
            // A fresh copy with the screen values laid over it, used for this test only; nothing
            // is saved here.
            var cfg = ConfigManager.Cargar();
            Volcar(cfg);

            // Comprobación local primero: evita una vuelta de red para errores tontos.
            string? error = ConfigSmtp.Desde(cfg).Validar();
            if (error != null)
            {
                MessageBox.Show(this, error, "Correo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The suggested recipient is the sender that ConfigSmtp derives; cancelling or leaving
            // it blank stops the test.
            string destino = UiKit.PedirTexto(this, "Enviar prueba",
                "Enviar un correo de prueba a:", ConfigSmtp.Desde(cfg).Remitente ?? "");
            if (string.IsNullOrWhiteSpace(destino)) return;

            // Inputs are disabled before the await so a second test or a save cannot start
            // mid-send; finally re-enables them on success or failure.
            Ocupado(true);
            try
            {
                // The send runs on a worker thread to keep the window responsive; the code after
                // the await continues on the UI thread, where the message boxes are shown.
                await Task.Run(() => new PruebaCorreoService().EnviarPrueba(cfg, destino));
                Avisos.Exito(this, $"Correo de prueba enviado a {destino}.\nCompruebe que ha llegado.");
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { Ocupado(false); }
        }

        private void Ocupado(bool ocupado)
        {
            UseWaitCursor = ocupado;
            // Only direct children of the form are visited; labels are skipped and stay enabled.
            foreach (Control c in Controls)
                if (c is Button || c is TextBox || c is ComboBox || c is NumericUpDown)
                    c.Enabled = !ocupado;
            btnCancelar.Enabled = !ocupado;
        }

        private void Guardar()
        {
            // An empty sender is allowed and falls back as the hint label describes; only a
            // non-empty value must pass EsEmail.
            string rem = Nulo(txtRemitente);
            if (rem != null && !ConfigSmtp.EsEmail(rem))
            {
                MessageBox.Show(this, "El remitente no es una dirección de email válida.",
                    "Correo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Confirmation is asked only when both server and user are filled but the password is
            // empty; declining leaves the dialog open.
            if (Nulo(txtServidor) != null && !string.IsNullOrEmpty(Nulo(txtUsuario)) &&
                string.IsNullOrEmpty(txtPassword.Text) &&
                !UiKit.Confirmar(this, "Ha indicado un usuario pero no una contraseña. ¿Guardar de todos modos?"))
                return;

            try
            {
                // Reloading right before saving keeps settings this screen does not show; only the
                // SMTP fields are overwritten.
                var cfg = ConfigManager.Cargar();
                Volcar(cfg);
                ConfigManager.Guardar(cfg);
                // OK tells the caller the settings were saved; if saving throws, the error is
                // shown and the dialog stays open.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>
        /// Returns null for empty or whitespace-only text and otherwise the trimmed text, so "
        /// smtp.host  " is stored as "smtp.host".
        /// </summary>
        private static string? Nulo(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();
    }
}
