/*
 * Licence check outcomes, and the situation of the client limit, including a grace period.
 */
namespace Zalvolin.Licencias;

/// <summary>Estado en que quedó la licencia tras cada comprobación.</summary>
public enum EstadoLicencia
{
    Valida,
    Demo,
    Caducada,
    VersionNoCubierta,
    LimiteClientes,
    Invalida,
    NifNoCoincide
}

public enum SituacionLimite { Normal, EnGracia, GraciaAgotada }
