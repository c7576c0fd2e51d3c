using System.Diagnostics;
using System.IO;
using Zalvolin.Infrastructure;

// La base de datos y la configuración son estáticas en el programa: las pruebas van de una en una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvolin.Tests;

/// <summary>Carpeta de configuración y base de datos nuevas para cada prueba que las usa.</summary>
public static class Entorno
{
    public static string Nuevo()
    {
        string carpeta = Path.Combine(Path.GetTempPath(), "zalvolin-pruebas", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        Environment.SetEnvironmentVariable(ConfigManager.VariableCarpeta, carpeta);
        Db.Inicializar(Path.Combine(carpeta, "zalvolin.db"));
        Session.UserId = 1;
        Session.Username = "admin";
        Session.Rol = "Admin";
        return carpeta;
    }

    /// <summary>La carpeta stubs/ del repositorio, buscada hacia arriba desde el ensamblado de pruebas.</summary>
    public static string Stubs()
    {
        var raiz = new DirectoryInfo(Path.GetDirectoryName(typeof(Entorno).Assembly.Location)!);
        while (raiz != null && !Directory.Exists(Path.Combine(raiz.FullName, "stubs", "Pcsc"))) raiz = raiz.Parent;
        return Path.Combine(raiz?.FullName ?? throw new InvalidOperationException("No se encuentra la carpeta stubs."), "stubs");
    }

    /// <summary>
    /// Arranca el guion Python <c>stubs/<paramref name="guion"/></c> y espera (20 s como mucho) a que
    /// escriba «LISTO &lt;puerto&gt;». Da el proceso y esa línea, o null si no llega; lo que el guion
    /// escribe en su salida de errores va a <paramref name="errores"/>.
    /// </summary>
    public static (Process Proceso, string? Listo) ArrancarGuion(string guion, string argumentos, System.Text.StringBuilder? errores = null)
    {
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs(), guion)}\" {argumentos}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        if (errores != null) p.ErrorDataReceived += (_, e) => { lock (errores) errores.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        var listo = p.StandardOutput.ReadLineAsync();
        return (p, listo.Wait(TimeSpan.FromSeconds(20)) && listo.Result?.StartsWith("LISTO ") == true ? listo.Result : null);
    }

    /// <summary>Los controles de tipo <typeparamref name="T"/> que hay dentro de <paramref name="raiz"/>, a cualquier profundidad.</summary>
    public static IEnumerable<T> Controles<T>(Control raiz) where T : Control
        => raiz.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Enumerable.Empty<T>()).Concat(Controles<T>(c)));
}
