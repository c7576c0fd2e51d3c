/*
 * Measures and draws the hover box of the charts: a bold title and one coloured line of text per
 * figure, on a white box with a thin border and a soft shadow. Medir returns the box size so the
 * chart can decide on which side to place it, and Dibujar keeps the box inside the given bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Zalvolin.Controls;

/// <summary>Cuadro de información que sigue al ratón en las gráficas.</summary>
public static class CuadroInfo
{
    private const int Margen = 8;
    private const int Interlinea = 2;

    /// <summary>Tamaño total del cuadro, márgenes incluidos.</summary>
    public static Size Medir(Graphics g, Font font, string titulo, IList<(string Text, Color Color)> lineas)
    {
        using var negrita = new Font(font, FontStyle.Bold);
        var tamTitulo = TextRenderer.MeasureText(g, titulo ?? "", negrita, Size.Empty, TextFormatFlags.NoPadding);
        int ancho = tamTitulo.Width, alto = tamTitulo.Height;
        foreach (var (texto, _) in lineas ?? Array.Empty<(string, Color)>())
        {
            var t = TextRenderer.MeasureText(g, texto ?? "", font, Size.Empty, TextFormatFlags.NoPadding);
            ancho = Math.Max(ancho, t.Width);
            alto += t.Height + Interlinea;
        }
        return new Size(ancho + 2 * Margen, alto + 2 * Margen);
    }

    /// <summary>
    /// Pinta el cuadro con su esquina superior izquierda en <paramref name="origen"/>, desplazado
    /// lo necesario para que no se salga de <paramref name="limites"/>.
    /// </summary>
    public static void Dibujar(Graphics g, Font font, string titulo, IList<(string Text, Color Color)> lineas,
        Point origen, Rectangle limites)
    {
        lineas ??= Array.Empty<(string, Color)>();
        var tam = Medir(g, font, titulo, lineas);
        // Primero se encaja por la derecha y por abajo y luego por la izquierda y por arriba, de
        // modo que si no cabe entero se vea al menos su principio.
        int x = Math.Max(limites.Left, Math.Min(origen.X, limites.Right - tam.Width - 1));
        int y = Math.Max(limites.Top, Math.Min(origen.Y, limites.Bottom - tam.Height - 1));
        var caja = new Rectangle(x, y, tam.Width, tam.Height);

        using (var sombra = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
            g.FillRectangle(sombra, new Rectangle(caja.X + 2, caja.Y + 2, caja.Width, caja.Height));
        using (var fondo = new SolidBrush(Color.FromArgb(245, 255, 255, 255)))
            g.FillRectangle(fondo, caja);
        using (var borde = new Pen(Color.FromArgb(200, 200, 200)))
            g.DrawRectangle(borde, caja);

        using var negrita = new Font(font, FontStyle.Bold);
        int cy = caja.Y + Margen;
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(g, titulo ?? "", negrita, new Point(caja.X + Margen, cy), PaletaGraficas.Texto, flags);
        cy += TextRenderer.MeasureText(g, titulo ?? "", negrita, Size.Empty, TextFormatFlags.NoPadding).Height;
        foreach (var (texto, color) in lineas)
        {
            cy += Interlinea;
            TextRenderer.DrawText(g, texto ?? "", font, new Point(caja.X + Margen, cy), color, flags);
            cy += TextRenderer.MeasureText(g, texto ?? "", font, Size.Empty, TextFormatFlags.NoPadding).Height;
        }
    }
}
