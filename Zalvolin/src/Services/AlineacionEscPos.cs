/*
 * Text alignment options for the ESC/POS receipt printer.
 */
namespace Zalvolin.Services;

public enum AlineacionEscPos { Izquierda, Centro, Derecha }
