/*
 * A modal dialog that asks for a new password twice. On Aceptar it checks that the two entries
 * match, then asks UsuariosRepository to validate the password, then saves it. Any failure is
 * written to lblError and the dialog stays open. Only a successful save sets DialogResult.OK and
 * closes, while Cancelar closes with DialogResult.Cancel.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;

namespace Zalvolin;

/// <summary>
/// Pide una contraseña nueva para el usuario y la guarda con
/// <see cref="UsuariosRepository.CambiarPassword"/>.
/// </summary>
public class frmCambiarPassword : Form
{
    private readonly int _usuarioId;
    /// <summary>
    /// The username is used only for the info text and for validation, while saving goes by
    /// _usuarioId.
    /// </summary>
    private readonly string _username;
    private Label lblInfo = null!, lblNueva = null!, lblRepetir = null!, lblError = null!;
    private TextBox txtNueva = null!, txtRepetir = null!;
    private Button btnOk = null!, btnCancel = null!;

    public frmCambiarPassword(int usuarioId, string username)
    {
        _usuarioId = usuarioId;
        _username = username;
        BuildUI();
    }

    private void BuildUI()
    {
        Text = IdiomaManager.GetTexto("Password_CambiarTitulo", "Cambiar contraseña");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(380, 210);

        // The minimum length here only fills the message; whether a password is accepted is
        // decided by ValidarNuevaPassword.
        lblInfo = new Label
        {
            Text = string.Format(IdiomaManager.GetTexto("Password_CambiarInfo",
                "El usuario «{0}» debe establecer una contraseña nueva (mínimo {1} caracteres)."),
                _username, UsuariosRepository.LongitudMinimaPassword),
            Location = new Point(15, 12), Size = new Size(350, 36)
        };
        lblNueva = new Label { Text = IdiomaManager.GetTexto("Password_Nueva", "Nueva contraseña:"),
            AutoSize = true, Location = new Point(15, 62) };
        txtNueva = new TextBox { Location = new Point(150, 59), Width = 210, UseSystemPasswordChar = true };
        lblRepetir = new Label { Text = IdiomaManager.GetTexto("Password_Repetir", "Repetir:"),
            AutoSize = true, Location = new Point(15, 95) };
        txtRepetir = new TextBox { Location = new Point(150, 92), Width = 210, UseSystemPasswordChar = true };
        // Starts empty and has room for two lines of error text, and each new error replaces the
        // previous one.
        lblError = new Label { ForeColor = Color.Crimson, Location = new Point(15, 125), Size = new Size(350, 32) };
        btnOk = new Button { Text = IdiomaManager.GetTexto("Texto_Aceptar", "Aceptar"),
            Location = new Point(190, 165), Width = 85 };
        // Setting DialogResult on the button lets Cancelar and Escape close the modal dialog
        // without a handler.
        btnCancel = new Button { Text = IdiomaManager.GetTexto("Texto_Cancelar", "Cancelar"),
            DialogResult = DialogResult.Cancel, Location = new Point(280, 165), Width = 85 };

        btnOk.Click += BtnOk_Click;
        // btnOk has no DialogResult of its own, so Enter and clicks only run BtnOk_Click, which
        // decides whether to close. With DialogResult.OK on the button, the dialog would close
        // even when validation failed.
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        Controls.AddRange(new Control[] { lblInfo, lblNueva, txtNueva, lblRepetir, txtRepetir,
            lblError, btnOk, btnCancel });
    }

    private void BtnOk_Click(object? sender, EventArgs e)
    {
        // An exact, case-sensitive comparison that runs first, so entries that differ never reach
        // the repository.
        if (txtNueva.Text != txtRepetir.Text)
        {
            lblError.Text = IdiomaManager.GetTexto("Password_NoCoinciden", "Las contraseñas no coinciden.");
            return;
        }
        // A null result means the password is acceptable, and any other string is shown to the
        // user as it is.
        var error = UsuariosRepository.ValidarNuevaPassword(_username, txtNueva.Text);
        if (error != null)
        {
            lblError.Text = error;
            return;
        }
        try
        {
            UsuariosRepository.CambiarPassword(_usuarioId, txtNueva.Text);
            // Set before closing so the caller of ShowDialog receives OK only after the save has
            // succeeded.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // A failed save leaves the dialog open with the message so the user can try again.
            lblError.Text = ex.Message;
        }
    }
}
