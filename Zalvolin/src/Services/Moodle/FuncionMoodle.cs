/*
 * Describes one REST function the program relies on: whether it is mandatory and what degrades
 * without it. ResultadoPruebaMoodle lists missing ones in Faltan.
 */
namespace Zalvolin.Services.Moodle;

/// <summary>Una función REST que el servicio web necesita (o usa en una opción concreta).</summary>
public sealed class FuncionMoodle
{
    public string? Nombre      { get; set; }
    /// <summary>Para qué la usa el programa.</summary>
    public string? ParaQue     { get; set; }
    /// <summary>Sin ella no funciona el programa.</summary>
    public bool    Obligatoria { get; set; }
    /// <summary>Si el servicio no la incluye, qué pasa (p. ej. "los cursos salen sin fechas").</summary>
    public string? Alternativa { get; set; }
}
