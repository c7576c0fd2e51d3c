/*
 * Kinds of on-screen notice: success, information or warning.
 */
namespace Zalvolin.Views;

public enum TipoAviso { Exito, Info, Aviso }
