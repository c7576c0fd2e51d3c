namespace Zalvolin.Models;

/// <summary>
/// Equivalencia estable entre los valores del dominio y el código que se guarda
/// en la base de datos (en minúsculas). Vive en un solo sitio.
/// </summary>
public static class Codigo
{
    /// <summary>El código del valor (<c>Activo</c> → "activo").</summary>
    public static string De<T>(T valor) where T : struct, Enum
        => valor.ToString()!.ToLowerInvariant();

    /// <summary>El valor que corresponde a un código (sin distinguir mayúsculas); <paramref name="porDefecto"/> si no lo hay.</summary>
    public static T A<T>(string? codigo, T porDefecto = default) where T : struct, Enum
        => Enum.TryParse<T>(codigo, ignoreCase: true, out var v) ? v : porDefecto;

    /// <summary>Todos los valores, en orden de definición.</summary>
    public static IEnumerable<T> Todos<T>() where T : struct, Enum
        => Enum.GetValues<T>();
}
