/*
 * The kind of business the installation is set up for.
 */
namespace Zalvolin.Infrastructure;

public enum PerfilNegocio
{
    Generico,
    Academia,
    Gimnasio,
    Peluqueria,
    Escuela
}
