/*
 * The verification result of a backup copy, from verified to damaged.
 */
namespace Zalvolin.Services;

public enum EstadoCopia { Verificada, ConErrores, SinVerificar, Danada }
