/*
 * The first window of the program, run by Program.Main. It offers the last user from the
 * configuration and, when Lang files exist next to the executable, the interface language
 * (otherwise the Spanish defaults written in the code stay). IniciarSesion checks the credentials
 * with UsuariosRepository.Autenticar, forces frmCambiarPassword when the account must change its
 * password, fills Session, loads the language and remembers user and language in the
 * configuration. The login window then hides itself and shows frmPrincipal; closing the main
 * window closes this one, which ends Application.Run and so the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin;

/// <summary>
/// Acceso al programa: usuario, contraseña e idioma.
/// </summary>
public class frmLogin : Form
{
    private readonly Label lblTitulo, lblVersion, lblUsuario, lblPassword, lblIdioma, lblPrimerAcceso;
    private readonly TextBox txtUsuario, txtPassword;
    private readonly ComboBox cmbIdioma;
    private readonly Button btnEntrar, btnSalir;

    public frmLogin()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        ClientSize = new Size(400, 270);
        // El icono del ejecutable, como la ventana principal.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        lblTitulo = new Label { AutoSize = true, Location = new Point(20, 16), Font = new Font(Font.FontFamily, 16f, FontStyle.Bold), ForeColor = Color.FromArgb(20, 40, 110) };
        lblVersion = new Label { AutoSize = true, Location = new Point(22, 50), ForeColor = Color.DimGray };
        lblUsuario = new Label { AutoSize = true, Location = new Point(20, 87) };
        txtUsuario = new TextBox { Name = "txtUsuario", Location = new Point(140, 84), Width = 235 };
        lblPassword = new Label { AutoSize = true, Location = new Point(20, 120) };
        txtPassword = new TextBox { Name = "txtPassword", Location = new Point(140, 117), Width = 235, UseSystemPasswordChar = true };
        lblIdioma = new Label { AutoSize = true, Location = new Point(20, 153) };
        cmbIdioma = new ComboBox { Name = "cmbIdioma", Location = new Point(140, 150), Width = 235, DropDownStyle = ComboBoxStyle.DropDownList };
        lblPrimerAcceso = new Label { Location = new Point(20, 182), Size = new Size(360, 36), ForeColor = Color.DarkOrange, Visible = false };
        btnEntrar = new Button { Name = "btnEntrar", Location = new Point(190, 226), Size = new Size(90, 30) };
        btnSalir = new Button { Name = "btnSalir", Location = new Point(285, 226), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };

        btnEntrar.Click += (s, e) => Entrar();
        // Salir cierra el login, que es la ventana del bucle de mensajes: termina el programa.
        btnSalir.Click += (s, e) => Close();
        AcceptButton = btnEntrar;
        CancelButton = btnSalir;
        Controls.AddRange(new Control[] { lblTitulo, lblVersion, lblUsuario, txtUsuario, lblPassword, txtPassword,
            lblIdioma, cmbIdioma, lblPrimerAcceso, btnEntrar, btnSalir });

        var cfg = ConfigManager.Cargar();
        txtUsuario.Text = cfg?.config?.ultimo_usuario ?? "";
        PrepararIdiomas(cfg?.config?.idioma);
        AsignarTextos();
        AvisarPrimerAcceso();

        // Con el usuario ya puesto, el cursor va a la contraseña.
        Shown += (s, e) => (txtUsuario.Text.Length > 0 ? txtPassword : txtUsuario).Focus();
    }

    /// <summary>Idiomas con archivo en la carpeta Lang junto al ejecutable (sin extensión), o ninguno.</summary>
    public static List<string> IdiomasDisponibles()
    {
        string carpeta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang");
        if (!Directory.Exists(carpeta)) return new List<string>();
        return Directory.GetFiles(carpeta, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Idioma elegido, o null si no hay archivos de idioma (textos en español del código).</summary>
    private string? IdiomaElegido => cmbIdioma.Visible ? cmbIdioma.SelectedItem as string : null;

    private void PrepararIdiomas(string? idiomaGuardado)
    {
        var idiomas = IdiomasDisponibles();
        // Sin archivos de idioma no hay nada que elegir: se quedan los textos por defecto.
        lblIdioma.Visible = cmbIdioma.Visible = idiomas.Count > 0;
        if (idiomas.Count == 0) return;

        cmbIdioma.Items.AddRange(idiomas.Cast<object>().ToArray());
        // El guardado si sigue existiendo; si no, el español; si no, el primero.
        string elegido = idiomas.FirstOrDefault(i => string.Equals(i, idiomaGuardado, StringComparison.OrdinalIgnoreCase))
                         ?? idiomas.FirstOrDefault(i => i.IndexOf("Español", StringComparison.OrdinalIgnoreCase) >= 0)
                         ?? idiomas[0];
        CargarIdioma(elegido);
        cmbIdioma.SelectedItem = elegido;
        cmbIdioma.SelectedIndexChanged += (s, e) =>
        {
            CargarIdioma(IdiomaElegido);
            AsignarTextos();
            AvisarPrimerAcceso();
        };
    }

    private static void CargarIdioma(string? idioma)
    {
        if (string.IsNullOrEmpty(idioma)) return;
        // Un archivo dañado deja los textos que hubiera; no impide entrar.
        try { IdiomaManager.CargarDiccionario(idioma); }
        catch (Exception ex) { Logger.Escribir("No se pudo cargar el idioma " + idioma + ": " + ex.Message); }
    }

    private void AsignarTextos()
    {
        Text = IdiomaManager.GetTexto("Nombre_Software", "Zalvolin") + " · " + IdiomaManager.GetTexto("Login_Titulo", "Iniciar sesión");
        lblTitulo.Text = IdiomaManager.GetTexto("Nombre_Software", "Zalvolin");
        lblVersion.Text = IdiomaManager.GetTexto("Texto_Version", "Versión") + " " + ActualizacionesService.VersionActual;
        lblUsuario.Text = IdiomaManager.GetTexto("Login_Usuario", "Usuario") + ":";
        lblPassword.Text = IdiomaManager.GetTexto("Login_Password", "Contraseña") + ":";
        lblIdioma.Text = IdiomaManager.GetTexto("Login_Idioma", "Idioma") + ":";
        btnEntrar.Text = IdiomaManager.GetTexto("Login_Entrar", "Entrar");
        btnSalir.Text = IdiomaManager.GetTexto("Texto_Salir", "Salir");
    }

    /// <summary>
    /// Mientras siga el usuario sembrado con su contraseña de fábrica, se dice cómo entrar la
    /// primera vez (y que se pedirá cambiarla).
    /// </summary>
    private void AvisarPrimerAcceso()
    {
        bool primero;
        try { primero = UsuariosRepository.EsPrimerAcceso(); }
        catch (Exception ex)
        {
            Logger.Escribir("Comprobación del primer acceso: " + ex.Message);
            primero = false;
        }
        lblPrimerAcceso.Visible = primero;
        if (!primero) return;
        lblPrimerAcceso.Text = IdiomaManager.GetTexto("Login_PrimerAcceso",
            "Primer acceso: entre con el usuario «admin» y la contraseña «admin». Se le pedirá una contraseña nueva.");
        if (txtUsuario.Text.Length == 0) txtUsuario.Text = "admin";
    }

    private void Entrar()
    {
        if (!IniciarSesion(txtUsuario.Text.Trim(), txtPassword.Text)) return;
        AbrirPrincipal();
    }

    /// <summary>
    /// Comprueba las credenciales y deja la sesión abierta: cambio de contraseña obligatorio si
    /// toca, Session rellena, idioma cargado y usuario e idioma recordados. Devuelve false (tras
    /// avisar) si no se entra.
    /// </summary>
    public bool IniciarSesion(string usuario, string password)
    {
        UsuarioAutenticado? u;
        try
        {
            u = UsuariosRepository.Autenticar(usuario, password);
        }
        catch (Exception ex)
        {
            UiKit.Error(this, ex);
            return false;
        }
        if (u == null)
        {
            // El repositorio no distingue usuario inexistente, inactivo o contraseña mala: el
            // mensaje tampoco; solo se dice si falta algún dato.
            bool falta = string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(password);
            MessageBox.Show(this,
                falta ? IdiomaManager.GetTexto("Login_Faltan", "Escriba el usuario y la contraseña.")
                      : IdiomaManager.GetTexto("Login_Incorrecto", "Usuario o contraseña incorrectos."),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtPassword.Clear();
            (falta && usuario.Length == 0 ? txtUsuario : txtPassword).Focus();
            return false;
        }

        // Contraseña de fábrica o restablecida: hay que poner una nueva; cancelar no deja entrar.
        if (u.DebeCambiarPassword)
        {
            using var cambio = new frmCambiarPassword(u.Id, u.Username);
            if (cambio.ShowDialog(this) != DialogResult.OK)
            {
                txtPassword.Clear();
                txtPassword.Focus();
                return false;
            }
        }

        string? idioma = IdiomaElegido;
        Session.UserId = u.Id;
        Session.Username = u.Username;
        Session.Rol = u.Rol;
        Session.NombreArchivoIdioma = idioma;
        CargarIdioma(idioma);
        Recordar(u.Username, idioma);
        return true;
    }

    /// <summary>Guarda el último usuario y el idioma elegido para el próximo arranque.</summary>
    private static void Recordar(string usuario, string? idioma)
    {
        try
        {
            var cfg = ConfigManager.Cargar();
            cfg.config ??= new Config();
            cfg.config.ultimo_usuario = usuario;
            if (idioma != null) cfg.config.idioma = idioma;
            ConfigManager.Guardar(cfg);
        }
        catch (Exception ex)
        {
            // No poder recordarlo no impide trabajar.
            Logger.Escribir("No se pudo guardar el último usuario: " + ex.Message);
        }
    }

    /// <summary>Oculta el login y abre la ventana principal; al cerrarla se cierra el programa.</summary>
    private void AbrirPrincipal()
    {
        txtPassword.Clear();
        Hide();
        try
        {
            var principal = new frmPrincipal();
            principal.FormClosed += (s, e) => Close();
            principal.Show();
        }
        catch (Exception ex)
        {
            // Si la ventana principal no llega a abrirse, se vuelve al login en vez de quedar el
            // programa vivo y sin ventanas.
            Logger.Escribir("No se pudo abrir la ventana principal: " + ex);
            Show();
            UiKit.Error(this, ex);
        }
    }
}
