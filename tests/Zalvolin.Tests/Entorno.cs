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
}
