/*
 * The migrator's enums: the blocks of data that can be imported (flags, combined with | and tested
 * with HasFlag), how serious an analysis incident is, and what to do with the affected record.
 * They are written by name in the decisions file, so the names are part of its format.
 */
namespace Zalvolin.Migrador;

/// <summary>Bloques de datos del VB6 que se pueden importar.</summary>
[Flags]
public enum BloquesVb6
{
    Ninguno = 0,
    Clientes = 1,
    Actividades = 2,
    Matriculas = 4,
    Bonos = 8,
    Productos = 16,
    Usuarios = 32,
    Accesos = 64,
    Facturacion = 128,
    Todo = Clientes | Actividades | Matriculas | Bonos | Productos | Usuarios | Accesos | Facturacion
}

/// <summary>Gravedad de una incidencia del análisis: un error hay que decidirlo antes de migrar.</summary>
public enum GravedadIncidencia
{
    Aviso,
    Error
}

/// <summary>Qué se hace con el registro de una incidencia al migrar.</summary>
public enum AccionIncidencia
{
    SinDecidir,
    Importar,
    Excluir,
    Corregir
}

/// <summary>Valores por defecto de Windows Forms para el asistente.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
    }
}
