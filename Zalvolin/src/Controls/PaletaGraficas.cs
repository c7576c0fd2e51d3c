/*
 * The colours shared by the economic-summary charts and key-figure cards, so that income, expenses
 * and profit keep the same colour in every card, bar, line and hover box.
 */
using System.Drawing;

namespace Zalvolin.Controls;

/// <summary>Colores de las gráficas del resumen económico y de sus tarjetas.</summary>
public static class PaletaGraficas
{
    public static readonly Color Ingresos = Color.FromArgb(70, 130, 180);
    public static readonly Color Gastos = Color.FromArgb(230, 126, 34);
    public static readonly Color Beneficio = Color.FromArgb(39, 150, 90);
    public static readonly Color Acumulado = Color.FromArgb(125, 80, 170);

    /// <summary>Variaciones favorables y desfavorables, y los importes en negativo.</summary>
    public static readonly Color Positivo = Color.FromArgb(30, 132, 73);
    public static readonly Color Negativo = Color.FromArgb(192, 57, 43);

    /// <summary>Texto principal, el mismo gris oscuro de <see cref="GraficoBarras"/>.</summary>
    public static readonly Color Texto = Color.FromArgb(60, 60, 60);
    /// <summary>Rótulos de ejes, leyendas apagadas y datos de comparación.</summary>
    public static readonly Color TextoSuave = Color.FromArgb(125, 125, 125);
    public static readonly Color Rejilla = Color.FromArgb(232, 232, 232);
    /// <summary>La línea del cero, más marcada que la rejilla.</summary>
    public static readonly Color EjeCero = Color.FromArgb(150, 150, 150);
}
