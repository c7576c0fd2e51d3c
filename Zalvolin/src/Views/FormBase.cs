/*
 * Base of the program's windows. On load every FormBase takes the application font from the
 * configuration (through FontHelper), gets back the place where it was last closed when
 * RecordarPosicion is on, and then lets AjusteEscalado grow whatever no longer fits. The static
 * side keeps the main window, which owns the non-modal windows: AbrirVentana keeps one window per
 * type and brings it to the front when it is already open, and Mostrar shows any window owned by
 * the main one. Remembered positions live in ventanas.json beside the configuration file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;

namespace Zalvolin.Views;

/// <summary>
/// Ventana base: letra de la configuración, posición recordada entre sesiones, ajuste del alto
/// de los controles a la letra y apertura de ventanas no modales propiedad de la principal.
/// </summary>
public class FormBase : Form
{
    /// <summary>
    /// La ventana principal (frmPrincipal la fija al crearse): dueña de las ventanas no modales y
    /// de los avisos que no tienen otra ventana donde salir.
    /// </summary>
    public static Control? VentanaPrincipal { get; set; }

    /// <summary>Si la ventana vuelve a abrirse donde se cerró (sí, salvo que se diga otra cosa).</summary>
    public bool RecordarPosicion { get; set; } = true;

    private static Font? _fuente;
    private static string? _fuenteNombre;
    private static float _fuenteTamano;

    /// <summary>
    /// La letra elegida en Opciones (fuente y tamaño de la configuración); null si la
    /// configuración no la indica. Se lee en cada uso, así que un cambio de letra vale para las
    /// ventanas que se abran después.
    /// </summary>
    public static Font? FuenteAplicacion
    {
        get
        {
            var cfg = ConfigManager.Cargar().config;
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.fuente) || cfg.tamano_fuente <= 0) return null;
            // The same Font object is handed out while family and size stay the same.
            if (_fuente == null || _fuenteNombre != cfg.fuente || _fuenteTamano != cfg.tamano_fuente)
            {
                _fuente = new Font(cfg.fuente, cfg.tamano_fuente);
                _fuenteNombre = cfg.fuente;
                _fuenteTamano = cfg.tamano_fuente;
            }
            return _fuente;
        }
    }

    /// <summary>
    /// Abre la ventana de tipo <typeparamref name="T"/> sin bloquear, propiedad de
    /// <paramref name="propietario"/> (o de la principal); si ya hay una abierta, la trae al frente
    /// en lugar de abrir otra. <paramref name="crear"/> construye la ventana cuando hace falta una
    /// nueva (por defecto, con su constructor sin argumentos).
    /// </summary>
    public static T AbrirVentana<T>(Form? propietario = null, Func<T>? crear = null) where T : Form, new()
    {
        var abierta = Application.OpenForms.OfType<T>().FirstOrDefault(f => !f.IsDisposed);
        if (abierta != null)
        {
            if (!abierta.Visible) abierta.Show();
            if (abierta.WindowState == FormWindowState.Minimized) abierta.WindowState = FormWindowState.Normal;
            abierta.BringToFront();
            abierta.Activate();
            return abierta;
        }
        var nueva = crear != null ? crear() : new T();
        MostrarDe(nueva, propietario);
        return nueva;
    }

    /// <summary>Muestra una ventana no modal propiedad de la ventana principal.</summary>
    public static void Mostrar(Form ventana) => MostrarDe(ventana, null);

    private static void MostrarDe(Form ventana, Form? propietario)
    {
        if (ventana.Visible) { ventana.Activate(); return; }
        var dueno = propietario ?? VentanaPrincipal as Form;
        if (dueno != null && dueno != ventana && !dueno.IsDisposed && dueno.Visible) ventana.Show(dueno);
        else ventana.Show();
    }

    /// <summary>Abre (o trae al frente) una ventana propiedad de esta, la que organizan Cascada y Mosaico.</summary>
    protected T AbrirFormulario<T>() where T : Form, new() => AbrirVentana<T>(this);

    protected override void OnLoad(EventArgs e)
    {
        if (!DesignMode)
        {
            var fuente = FuenteAplicacion;
            if (fuente != null) FontHelper.AplicarFuente(this, fuente);
            if (RecordarPosicion) RestaurarPosicion();
        }
        // The Load handlers build part of some windows, so the heights are fitted after them.
        base.OnLoad(e);
        if (!DesignMode) AjusteEscalado.Aplicar(this);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (RecordarPosicion && !DesignMode) GuardarPosicion();
        base.OnFormClosed(e);
    }

    // ------------------------------------------------------------ posiciones recordadas

    /// <summary>x, y, ancho, alto y 1 si estaba maximizada, por nombre completo del tipo.</summary>
    private static Dictionary<string, int[]>? _posiciones;

    private static string RutaPosiciones
        => Path.Combine(Path.GetDirectoryName(ConfigManager.RutaConfiguracion) ?? "", "ventanas.json");

    private static Dictionary<string, int[]> Posiciones()
    {
        if (_posiciones != null) return _posiciones;
        try
        {
            if (File.Exists(RutaPosiciones))
                _posiciones = JsonSerializer.Deserialize<Dictionary<string, int[]>>(File.ReadAllText(RutaPosiciones));
        }
        catch (Exception ex) { Logger.Escribir("Posiciones de las ventanas: " + ex.Message); }
        return _posiciones ??= new Dictionary<string, int[]>();
    }

    private void RestaurarPosicion()
    {
        if (!Posiciones().TryGetValue(GetType().FullName!, out var p) || p is not { Length: 5 }) return;
        var zona = new Rectangle(p[0], p[1], p[2], p[3]);
        // A place on a screen that is no longer connected is ignored.
        if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(zona))) return;
        StartPosition = FormStartPosition.Manual;
        // Fixed-size windows keep their own size: only where they were is remembered.
        if (FormBorderStyle is FormBorderStyle.Sizable or FormBorderStyle.SizableToolWindow) Bounds = zona;
        else Location = zona.Location;
        if (p[4] == 1 && MaximizeBox) WindowState = FormWindowState.Maximized;
    }

    private void GuardarPosicion()
    {
        if (WindowState == FormWindowState.Minimized) return;
        var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Posiciones()[GetType().FullName!] = new[] { r.X, r.Y, r.Width, r.Height, WindowState == FormWindowState.Maximized ? 1 : 0 };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RutaPosiciones)!);
            File.WriteAllText(RutaPosiciones, JsonSerializer.Serialize(_posiciones));
        }
        catch (Exception ex) { Logger.Escribir("Posiciones de las ventanas: " + ex.Message); }
    }
}
