/*
 * Draws a simple vertical bar chart by hand: a title, one bar per label scaled to the largest
 * value, the value above each bar and the label below it. Establecer stores the data and repaints;
 * with no data, or all values at zero, the chart shows a "sin datos" notice instead of bars.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalvolin.Controls;

/// <summary>
/// Gráfica de barras sencilla (p. ej. las asistencias de un año, una barra por mes). Se pinta a
/// mano con doble búfer para que no parpadee al redimensionar.
/// </summary>
public class GraficoBarras : Control
{
    private static readonly Color ColorBarra = Color.FromArgb(70, 130, 180);
    private static readonly Color ColorTexto = Color.FromArgb(60, 60, 60);
    private static readonly Color ColorEje = Color.FromArgb(200, 200, 200);

    private string _titulo = "";
    private string[] _etiquetas = Array.Empty<string>();
    private double[] _valores = Array.Empty<double>();

    public GraficoBarras()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
    }

    /// <summary>
    /// Datos de la gráfica: una barra por etiqueta. Si las listas no miden lo mismo se pintan las
    /// que tienen pareja.
    /// </summary>
    public void Establecer(string titulo, string[] etiquetas, double[] valores)
    {
        _titulo = titulo ?? "";
        int n = Math.Min(etiquetas?.Length ?? 0, valores?.Length ?? 0);
        _etiquetas = (etiquetas ?? Array.Empty<string>()).Take(n).ToArray();
        _valores = (valores ?? Array.Empty<double>()).Take(n).ToArray();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        using var negrita = new Font(Font, FontStyle.Bold);
        int altoTexto = Font.Height;
        TextRenderer.DrawText(g, _titulo, negrita, new Rectangle(6, 4, Math.Max(0, Width - 12), negrita.Height + 2),
            ColorTexto, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);

        // Zona de las barras: bajo el título, con sitio arriba para la cifra y abajo para la etiqueta.
        var area = new Rectangle(10, 8 + negrita.Height + altoTexto, Width - 20, Height - (8 + negrita.Height + altoTexto) - altoTexto - 8);
        if (area.Width <= 0 || area.Height <= 0) return;

        double maximo = _valores.Length == 0 ? 0 : _valores.Max();
        if (maximo <= 0)
        {
            TextRenderer.DrawText(g, "Sin datos", Font, area, Color.DimGray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        using (var eje = new Pen(ColorEje))
            g.DrawLine(eje, area.Left, area.Bottom, area.Right, area.Bottom);

        float columna = (float)area.Width / _valores.Length;
        float ancho = Math.Max(2f, columna * 0.6f);
        using var relleno = new SolidBrush(ColorBarra);
        for (int i = 0; i < _valores.Length; i++)
        {
            double v = Math.Max(0, _valores[i]);
            float alto = (float)(v / maximo * area.Height);
            float x = area.Left + i * columna + (columna - ancho) / 2;
            if (alto > 0) g.FillRectangle(relleno, x, area.Bottom - alto, ancho, alto);

            // La cifra encima de la barra y la etiqueta debajo, centradas en su columna.
            var celda = (int)Math.Round(columna);
            int xc = (int)Math.Round(area.Left + i * columna);
            TextRenderer.DrawText(g, v.ToString("0.##"), Font,
                new Rectangle(xc, (int)(area.Bottom - alto) - altoTexto - 1, celda, altoTexto),
                ColorTexto, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoClipping);
            TextRenderer.DrawText(g, _etiquetas[i], Font,
                new Rectangle(xc, area.Bottom + 3, celda, altoTexto),
                Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
