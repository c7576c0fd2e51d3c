/*
 * Access-log entry kinds as string constants, and the reasons an access attempt is refused or
 * flagged.
 */
namespace Zalvolin.Models;

public static class TipoAcceso
{
    public const string Entrada = "entrada";
    public const string Salida = "salida";
    public const string Denegado = "denegado";
    public const string Manual = "manual";
}

public enum MotivoAcceso
{
    Ninguno,
    ClienteNoEncontrado,
    IdentificacionAmbigua,
    ClienteDeBaja,
    SinMatriculaActiva,
    FueraDeHorario,
    DeudaExcedida,
    LecturaRepetida,
    TarjetaDeBaja,
    YaEntroHoy
}
