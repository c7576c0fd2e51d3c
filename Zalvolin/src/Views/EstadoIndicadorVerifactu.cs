/*
 * States of the tax-submission indicator, and the tabs of its window.
 */
namespace Zalvolin.Views;

public enum EstadoIndicadorVerifactu { Oculto, SinFirmar, Pendientes, AlDia }
public enum PestanaVerifactu { Modalidad, Envios, Exportar }
