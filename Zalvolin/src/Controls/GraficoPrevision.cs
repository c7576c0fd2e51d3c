/*
 * Draws the collections forecast month by month: one stacked bar per month with the expected fees,
 * the fees already accrued but not invoiced and the invoices pending collection, plus the historic
 * trend as a dashed line when the forecast carries it. Establecer stores the months and repaints.
 * Each paint recomputes the scale with EscalaEje from the stacked totals and the trend; hovering a
 * month shades its column and shows its figures in a CuadroInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Services;

namespace Zalvolin.Controls;

/// <summary>Previsión de cobros: barras apiladas por mes y, si la hay, la tendencia histórica.</summary>
public class GraficoPrevision : Control
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    // Las tres fuentes de la previsión, de abajo arriba, con su color y su leyenda.
    private static readonly (string Nombre, Color Color, Func<ResumenEconomicoService.MesPrevision, decimal> Valor)[] Partes =
    {
        ("Cuotas previstas", PaletaGraficas.Ingresos, m => m.CuotasPrevistas),
        ("Cuotas sin facturar", PaletaGraficas.Acumulado, m => m.CuotasSinFacturar),
        ("Facturas pendientes", PaletaGraficas.Gastos, m => m.FacturasPendientes),
    };

    /// <summary>
    /// Month labels use Spanish abbreviations, whatever the culture of the machine.
    /// </summary>
    private List<ResumenEconomicoService.MesPrevision> _meses = new();
    /// <summary>
    /// Axis scale and plotting rectangle are set by Preparar before every paint and every hit test,
    /// because both depend on the data and on the current size.
    /// </summary>
    private (double Min, double Max, double Paso) _esc;
    private Rectangle _area;
    /// <summary>
    /// Index of the hovered month, or -1; reset to -1 with new data so it never points past a
    /// shorter list.
    /// </summary>
    private int _hover = -1;

    public GraficoPrevision()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        MinimumSize = new Size(300, 180);
    }

    public void Establecer(IEnumerable<ResumenEconomicoService.MesPrevision> meses)
    {
        // Nulls are dropped so later loops can read each month without checks; ToList enumerates
        // the source once.
        _meses = (meses ?? Enumerable.Empty<ResumenEconomicoService.MesPrevision>()).Where(m => m != null).ToList();
        _hover = -1;
        Invalidate();
    }

    /// <summary>
    /// Decides both the dashed trend line and its legend entry.
    /// </summary>
    private bool HayTendencia => _meses.Any(m => m.Tendencia.HasValue);

    /// <summary>Escala y área de dibujo para el tamaño y los datos actuales.</summary>
    private void Preparar()
    {
        // Los positivos se apilan hacia arriba y los negativos (abonos sin devolver) hacia abajo.
        double min = 0, max = 0;
        // Min and max start at 0, so zero is always inside the axis.
        foreach (var m in _meses)
        {
            // The bar top is the sum of the positive parts and the bottom the sum of the
            // negatives; e.g. parts 300, -50 and 120 give top 420 and bottom -50.
            max = Math.Max(max, (double)Partes.Sum(p => Math.Max(0, p.Valor(m))));
            min = Math.Min(min, (double)Partes.Sum(p => Math.Min(0, p.Valor(m))));
            // A trend point must also fit inside the axis.
            if (m.Tendencia is decimal t) { max = Math.Max(max, (double)t); min = Math.Min(min, (double)t); }
        }
        _esc = EscalaEje.Calcular(min, max, 4);
        // Left margin is the wider of the two end labels plus 12 pixels, leaving room for the axis
        // labels.
        int izq = new[] { _esc.Min, _esc.Max }
            .Max(v => TextRenderer.MeasureText(FormatoEuro.EurosSinDecimales((decimal)v), Font).Width) + 12;
        // The top of 50 leaves room for the title and legend; the Max calls keep the area at least
        // 40 wide and 60 tall on a small control.
        int arriba = 50, derecha = Math.Max(izq + 40, Width - 12), abajo = Math.Max(arriba + 60, Height - 24);
        _area = new Rectangle(izq, arriba, derecha - izq, abajo - arriba);
    }

    /// <summary>
    /// Min maps to the bottom edge and Max to the top. Example: scale 0–4000, area from 50 to 250,
    /// value 1000 gives 250 − 0,25 × 200 = 200.
    /// </summary>
    private float Y(double v) => (float)(_area.Bottom - (v - _esc.Min) / (_esc.Max - _esc.Min) * _area.Height);

    private int MesEn(Point p)
    {
        // Accepts 18 pixels below the area so pointing at a month label also selects that month.
        if (_meses.Count == 0 || p.X < _area.Left || p.X >= _area.Right || p.Y < _area.Top || p.Y > _area.Bottom + 18) return -1;
        // Min keeps float rounding at the right edge from yielding an index equal to the count.
        return Math.Min(_meses.Count - 1, (int)((p.X - _area.Left) / (_area.Width / (float)_meses.Count)));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_meses.Count == 0) return;
        // Recomputed so hit testing matches the current size rather than the last paint.
        Preparar();
        int mes = MesEn(e.Location);
        // Repaints only when the hovered month changes, not on every pixel of movement.
        if (mes != _hover) { _hover = mes; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1) { _hover = -1; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var negrita = new Font(Font, FontStyle.Bold);
        using var texto = new SolidBrush(PaletaGraficas.Texto);
        using var suave = new SolidBrush(PaletaGraficas.TextoSuave);
        g.DrawString("Previsión de cobros por mes", negrita, texto, 6, 5);
        if (_meses.Count == 0)
        {
            TextRenderer.DrawText(g, "Sin previsión", Font, ClientRectangle, Color.DimGray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        // Must run before the legend and any drawing, as everything below reads the scale and
        // area.
        Preparar();
        DibujarLeyenda(g, suave);

        float colW = _area.Width / (float)_meses.Count;
        // The shade is drawn first so the grid and bars cover it.
        if (_hover >= 0)
            using (var sombra = new SolidBrush(Color.FromArgb(20, 0, 0, 0)))
                g.FillRectangle(sombra, _area.Left + _hover * colW, _area.Top, colW, _area.Height);

        // Rejilla con sus rótulos y la línea del cero encima.
        using (var rejilla = new Pen(PaletaGraficas.Rejilla))
        using (var derecha = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            for (double v = _esc.Min; v <= _esc.Max + _esc.Paso / 1000; v += _esc.Paso)
            {
                // The value grows by repeated addition of the step; the loop bound tolerates a
                // thousandth of a step of drift so the top line still appears, and the label
                // rounds away the float error.
                float y = Y(v);
                g.DrawLine(rejilla, _area.Left, y, _area.Right, y);
                g.DrawString(FormatoEuro.EurosSinDecimales((decimal)Math.Round(v, 2)), Font, suave,
                    new RectangleF(0, y - 8, _area.Left - 6, 16), derecha);
            }
        using (var cero = new Pen(PaletaGraficas.EjeCero))
            g.DrawLine(cero, _area.Left, Y(0), _area.Right, Y(0));

        // Bars take 60 % of the column, at most 48 pixels, centred in it.
        float ancho = Math.Min(colW * 0.6f, 48);
        using var centrado = new StringFormat { Alignment = StringAlignment.Center };
        for (int i = 0; i < _meses.Count; i++)
        {
            var m = _meses[i];
            float x = _area.Left + i * colW + (colW - ancho) / 2;
            // Separate running ends for each direction; with parts 300, -50 and 120 the segments
            // are 0–300, 0 to -50 and 300–420.
            double arriba = 0, abajo = 0;
            foreach (var p in Partes)
            {
                double v = (double)p.Valor(m);
                // Zero parts are skipped so they don't leave the one-pixel minimum bar.
                if (v == 0) continue;
                double desde = v > 0 ? arriba : abajo, hasta = desde + v;
                if (v > 0) arriba = hasta; else abajo = hasta;
                float y0 = Y(desde), y1 = Y(hasta);
                using var brush = new SolidBrush(p.Color);
                // For a negative segment y1 lies below y0, hence Min and Abs; height never drops
                // under one pixel.
                g.FillRectangle(brush, x, Math.Min(y0, y1), ancho, Math.Max(1, Math.Abs(y1 - y0)));
            }
            g.DrawString(m.Mes.ToString("MMM yy", Es), i == _hover ? negrita : Font, i == _hover ? texto : suave,
                new RectangleF(_area.Left + i * colW, _area.Bottom + 4, colW, 16), centrado);
        }

        if (HayTendencia)
        {
            // Months without a trend are skipped, but each point keeps the centre of its own
            // column.
            var pts = _meses.Select((m, i) => (m, i)).Where(t => t.m.Tendencia.HasValue)
                .Select(t => new PointF(_area.Left + (t.i + 0.5f) * colW, Y((double)t.m.Tendencia!.Value))).ToArray();
            using var pen = new Pen(PaletaGraficas.Beneficio, 2.5f) { DashStyle = DashStyle.Dash, LineJoin = LineJoin.Round };
            // DrawLines needs two points; a single trend value shows only as its marker.
            if (pts.Length > 1) g.DrawLines(pen, pts);
            using var pen2 = new Pen(PaletaGraficas.Beneficio, 2f);
            foreach (var p in pts)
            {
                // The white fill hides the dashed line inside each marker.
                g.FillEllipse(Brushes.White, p.X - 3.5f, p.Y - 3.5f, 7, 7);
                g.DrawEllipse(pen2, p.X - 3.5f, p.Y - 3.5f, 7, 7);
            }
        }

        if (_hover >= 0)
        {
            var m = _meses[_hover];
            // One line per part, in the stacking order and colour of the bars.
            var lineas = Partes.Select(p => (p.Nombre + ": " + FormatoEuro.Euros(p.Valor(m)), p.Color)).ToList();
            lineas.Add(("Total previsto: " + FormatoEuro.Euros(m.Total), PaletaGraficas.Texto));
            if (m.Tendencia is decimal t) lineas.Add(("Tendencia de cobros: " + FormatoEuro.Euros(t), PaletaGraficas.Beneficio));
            var titulo = m.Texto;
            var medida = CuadroInfo.Medir(g, Font, titulo, lineas);
            // The box goes right of the hovered column, or left of it when it would pass the right
            // edge; Dibujar then keeps it inside the control.
            int x = (int)(_area.Left + (_hover + 1) * colW + 6);
            if (x + medida.Width > Width - 4) x = (int)(_area.Left + _hover * colW - medida.Width - 6);
            CuadroInfo.Dibujar(g, Font, titulo, lineas, new Point(x, _area.Top + 6), ClientRectangle);
        }
    }

    private void DibujarLeyenda(Graphics g, Brush suave)
    {
        // Legend row sits between the title and the area top at 50.
        int x = 8, y = 27;
        foreach (var p in Partes)
        {
            using (var brush = new SolidBrush(p.Color)) g.FillRectangle(brush, x, y + 2, 14, 10);
            g.DrawString(p.Nombre, Font, suave, x + 18, y);
            // Next entry starts after the swatch, its gap, the text and 20 pixels of spacing.
            x += TextRenderer.MeasureText(p.Nombre, Font).Width + 38;
        }
        if (!HayTendencia) return;
        using (var pen = new Pen(PaletaGraficas.Beneficio, 2.5f) { DashStyle = DashStyle.Dash })
            g.DrawLine(pen, x, y + 7, x + 14, y + 7);
        g.DrawString("Tendencia de cobros", Font, suave, x + 18, y);
    }
}
