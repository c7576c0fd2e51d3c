/*
 * Gathers a connection test's outcome: site info, the course count or its separate error, and the
 * functions the token lacks. FaltanObligatorias is true when any missing one is mandatory.
 */
namespace Zalvolin.Services.Moodle;

/// <summary>Resultado de "Probar conexión": si Moodle responde, hace falta algo, etc.</summary>
public sealed class ResultadoPruebaMoodle
{
    /// <summary>
    /// null! means whoever builds the result must set Info before it is read.
    /// </summary>
    public InfoSitioMoodle   Info     { get; set; } = null!;

    /// <summary>Nº de cursos que puede listar el token; <c>null</c> si la llamada falló.</summary>
    public int?              Cursos   { get; set; }
    /// <summary>Error al listar cursos (distinto del de conexión): <c>null</c> si fue bien.</summary>
    public string?           ErrorCursos { get; set; }

    /// <summary>Funciones que el servicio no trae.</summary>
    public List<FuncionMoodle> Faltan  { get; set; } = new();

    /// <summary>Hay funciones obligatorias sin dar de alta: el token no vale tal cual está.</summary>
    public bool              FaltanObligatorias => Faltan.Any(f => f.Obligatoria);
}
