/*
 * Small notices that confirm what just happened without stopping the user: each one appears for a
 * few seconds in the bottom right corner of its window (PilaAvisos stacks them), is kept in a short
 * history and is announced through Registrado, which the main window uses for its status line. A
 * notice may carry an action (a link in the notice and a click on the status line). Notices can be
 * raised from any thread: they are shown on the thread of the window they belong to.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;

namespace Zalvolin.Views;

/// <summary>Un aviso ya dado: tipo, texto, hora y la acción que lo acompaña, si la hay.</summary>
public sealed class RegistroAviso
{
    public RegistroAviso(TipoAviso tipo, string texto, string? textoAccion, Action? accion)
    {
        Tipo = tipo;
        Texto = texto ?? "";
        TextoAccion = textoAccion;
        Accion = accion;
        Fecha = DateTime.Now;
    }

    public TipoAviso Tipo { get; }
    public string Texto { get; }
    public DateTime Fecha { get; }
    /// <summary>Rótulo de la acción («Abrir carpeta», «Abrir ficha»…); null si no hay.</summary>
    public string? TextoAccion { get; }
    public Action? Accion { get; }
}

/// <summary>
/// Avisos breves de éxito, información o advertencia, con una acción opcional. Se ven unos
/// segundos sobre la ventana que los da y quedan en el historial de la barra de estado.
/// </summary>
public static class Avisos
{
    /// <summary>Cuántos avisos guarda el historial.</summary>
    private const int MaxHistorial = 50;

    private static readonly object _cerrojo = new();
    private static readonly List<RegistroAviso> _historial = new();

    /// <summary>Cada aviso nuevo, en el hilo que lo da.</summary>
    public static event Action<RegistroAviso>? Registrado;

    /// <summary>Los últimos avisos, del más reciente al más antiguo.</summary>
    public static IReadOnlyList<RegistroAviso> Historial
    {
        get { lock (_cerrojo) return _historial.ToArray(); }
    }

    public static void Exito(Control? owner, string texto, string? textoAccion = null, Action? accion = null)
        => Avisar(owner, TipoAviso.Exito, texto, textoAccion, accion);

    public static void Info(Control? owner, string texto, string? textoAccion = null, Action? accion = null)
        => Avisar(owner, TipoAviso.Info, texto, textoAccion, accion);

    public static void Aviso(Control? owner, string texto, string? textoAccion = null, Action? accion = null)
        => Avisar(owner, TipoAviso.Aviso, texto, textoAccion, accion);

    /// <summary>Éxito de algo que ha dejado un archivo, con la acción de abrir su carpeta.</summary>
    public static void ExitoArchivo(Control? owner, string texto, string? ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) { Exito(owner, texto); return; }
        Exito(owner, texto, IdiomaManager.GetTexto("Avisos_AbrirCarpeta", "Abrir carpeta"), () => AbrirCarpeta(ruta));
    }

    /// <summary>
    /// Abre en el explorador la carpeta indicada o, si es un archivo, la carpeta que lo contiene
    /// (en Windows, con el archivo marcado). Sin ruta o si no existe, no hace nada.
    /// </summary>
    public static void AbrirCarpeta(string? ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return;
        try
        {
            if (File.Exists(ruta) && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Process.Start("explorer.exe", "/select,\"" + ruta + "\"");
                return;
            }
            var carpeta = Directory.Exists(ruta) ? ruta : Path.GetDirectoryName(ruta);
            if (!string.IsNullOrEmpty(carpeta) && Directory.Exists(carpeta))
                Process.Start(new ProcessStartInfo(carpeta) { UseShellExecute = true });
        }
        catch (Exception ex) { Logger.Escribir("Abrir carpeta " + ruta + ": " + ex.Message); }
    }

    private static void Avisar(Control? owner, TipoAviso tipo, string texto, string? textoAccion, Action? accion)
    {
        // An action without a label still needs something to click on.
        if (accion != null && string.IsNullOrWhiteSpace(textoAccion)) textoAccion = IdiomaManager.GetTexto("Avisos_Abrir", "Abrir");
        if (accion == null) textoAccion = null;
        var r = new RegistroAviso(tipo, texto, textoAccion, accion);
        lock (_cerrojo)
        {
            _historial.Insert(0, r);
            if (_historial.Count > MaxHistorial) _historial.RemoveAt(_historial.Count - 1);
        }
        Registrado?.Invoke(r);

        // The notice goes over the window of the control that gives it, or else over the main one.
        var ventana = owner != null && !owner.IsDisposed ? owner.FindForm() ?? owner as Form : null;
        if (ventana == null || ventana.IsDisposed || !ventana.Visible) ventana = FormBase.VentanaPrincipal as Form;
        if (ventana == null || ventana.IsDisposed || !ventana.IsHandleCreated) return;
        if (ventana.InvokeRequired) ventana.BeginInvoke(new Action(() => PilaAvisos.Mostrar(ventana, r)));
        else PilaAvisos.Mostrar(ventana, r);
    }
}
