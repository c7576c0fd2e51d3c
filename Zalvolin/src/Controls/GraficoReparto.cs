/*
 * Draws how a year's total splits into parts (income by concept, expenses by category) as ranked
 * horizontal bars: the label on the left, a bar scaled to the largest part and the amount with its
 * percentage on the right. Establecer stores the parts and repaints; with no parts the empty-text
 * notice is shown instead. Parts that do not fit in the height are gathered into a last «Resto»
 * row. Hovering a row shows its figures in a CuadroInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Services;

namespace Zalvolin.Controls;

/// <summary>Reparto de un total por partidas, en barras horizontales ordenadas de mayor a menor.</summary>
public class GraficoReparto : Control
{
    /// <summary>Colores por partida cuando no se da un color base.</summary>
    private static readonly Color[] Colores =
    {
        PaletaGraficas.Ingresos, PaletaGraficas.Beneficio, PaletaGraficas.Acumulado, PaletaGraficas.Gastos,
        Color.FromArgb(22, 160, 160), Color.FromArgb(200, 160, 30), Color.FromArgb(150, 110, 80), Color.FromArgb(120, 120, 160),
    };

    private string _titulo = "";
    private string _textoVacio = "";
    private Color? _colorBase;
    private List<ResumenEconomicoService.PartidaReparto> _partidas = new();
    /// <summary>Filas pintadas en el último repintado, con la partida (o el resto agrupado) que muestran.</summary>
    private readonly List<(Rectangle R, string Concepto, decimal Importe, decimal Porcentaje)> _filas = new();
    private int _hover = -1;

    public GraficoReparto()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        MinimumSize = new Size(220, 120);
    }

    /// <summary>
    /// Partidas ya ordenadas (las da <see cref="ResumenEconomicoService"/>). Con
    /// <paramref name="colorBase"/> todas las barras van en ese color, más claras cuanto más abajo;
    /// sin él, cada partida lleva un color distinto.
    /// </summary>
    public void Establecer(string titulo, IEnumerable<ResumenEconomicoService.PartidaReparto> partidas,
        string textoVacio, Color? colorBase = null)
    {
        _titulo = titulo ?? "";
        _textoVacio = textoVacio ?? "";
        _colorBase = colorBase;
        _partidas = (partidas ?? Enumerable.Empty<ResumenEconomicoService.PartidaReparto>()).Where(p => p != null).ToList();
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int fila = _filas.FindIndex(f => f.R.Contains(e.Location));
        if (fila != _hover) { _hover = fila; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1) { _hover = -1; Invalidate(); }
    }

    private Color ColorDe(int i, decimal importe)
    {
        if (importe < 0) return PaletaGraficas.Negativo;
        if (_colorBase is Color c)
            // De opaco a un 45 %: la primera partida destaca y las siguientes se aclaran.
            return Color.FromArgb(Math.Max(115, 255 - i * 28), c);
        return Colores[i % Colores.Length];
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        _filas.Clear();

        using var negrita = new Font(Font, FontStyle.Bold);
        TextRenderer.DrawText(g, _titulo, negrita, new Rectangle(6, 5, Math.Max(0, Width - 12), negrita.Height + 2),
            PaletaGraficas.Texto, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        var area = new Rectangle(8, 12 + negrita.Height, Width - 16, Height - (12 + negrita.Height) - 6);
        if (area.Width <= 0 || area.Height <= 0) return;
        if (_partidas.Count == 0)
        {
            TextRenderer.DrawText(g, _textoVacio, Font, area, Color.DimGray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        // Tantas filas como quepan; si faltan, la última agrupa las que no caben.
        int altoFila = Math.Max(Font.Height + 10, 20);
        int caben = Math.Max(1, area.Height / altoFila);
        var filas = _partidas.Select(p => (p.Concepto ?? "", p.Importe, p.Porcentaje)).ToList();
        if (filas.Count > caben)
        {
            var resto = filas.Skip(caben - 1).ToList();
            filas = filas.Take(caben - 1).ToList();
            filas.Add(($"Resto ({resto.Count})", resto.Sum(r => r.Importe), resto.Sum(r => r.Porcentaje)));
        }

        decimal maximo = filas.Max(f => Math.Abs(f.Item2));
        int anchoEtiqueta = Math.Min(area.Width / 3, filas.Max(f => TextRenderer.MeasureText(f.Item1, Font).Width) + 6);
        int anchoCifra = filas.Max(f => TextRenderer.MeasureText(Cifra(f.Item2, f.Item3), Font).Width) + 6;
        int anchoBarra = Math.Max(10, area.Width - anchoEtiqueta - anchoCifra - 8);

        for (int i = 0; i < filas.Count; i++)
        {
            var (concepto, importe, porcentaje) = filas[i];
            var fila = new Rectangle(area.Left, area.Top + i * altoFila, area.Width, altoFila);
            if (i == _hover)
                using (var sombra = new SolidBrush(Color.FromArgb(18, 0, 0, 0))) g.FillRectangle(sombra, fila);

            TextRenderer.DrawText(g, concepto, Font, new Rectangle(fila.Left, fila.Top, anchoEtiqueta, altoFila),
                PaletaGraficas.Texto, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            float largo = maximo == 0 ? 0 : (float)(Math.Abs(importe) / maximo) * anchoBarra;
            if (largo > 0)
                using (var brush = new SolidBrush(ColorDe(i, importe)))
                    g.FillRectangle(brush, fila.Left + anchoEtiqueta, fila.Top + 4, Math.Max(2f, largo), altoFila - 8);

            TextRenderer.DrawText(g, Cifra(importe, porcentaje), Font,
                new Rectangle(fila.Left + anchoEtiqueta + (int)largo + 6, fila.Top, anchoCifra, altoFila),
                importe < 0 ? PaletaGraficas.Negativo : PaletaGraficas.TextoSuave,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            _filas.Add((fila, concepto, importe, porcentaje));
        }

        if (_hover >= 0 && _hover < _filas.Count)
        {
            var h = _filas[_hover];
            var lineas = new List<(string Text, Color Color)>
            {
                (FormatoEuro.Euros(h.Importe), h.Importe < 0 ? PaletaGraficas.Negativo : PaletaGraficas.Texto),
                (FormatoEuro.Porcentaje(h.Porcentaje) + " del total", PaletaGraficas.TextoSuave),
            };
            CuadroInfo.Dibujar(g, Font, h.Concepto, lineas, new Point(area.Left + anchoEtiqueta + 10, h.R.Bottom + 2),
                new Rectangle(0, 0, Width, Height));
        }
    }

    private static string Cifra(decimal importe, decimal porcentaje)
        => FormatoEuro.EurosSinDecimales(importe) + " · " + FormatoEuro.Porcentaje(porcentaje);
}
