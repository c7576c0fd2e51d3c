/*
 * Draws a twelve-month chart of income, expenses, profit and cumulative profit, with an optional
 * shaded previous year, and handles hover and legend clicks. Establecer stores the data and
 * triggers a repaint. Every paint, and every mouse move, first calls Preparar, which recomputes
 * both scales and both plot rectangles from the current size, font and visible series. The drawing
 * helpers and the hit tests read those cached fields. The legend hit boxes that clicks test
 * against are the ones recorded by the most recent paint, so a click always acts on what was last
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Services;

namespace Zalvolin.Controls
{
    /// <summary>
    /// Ingresos, gastos y evolución del beneficio mes a mes: barras de ingresos y gastos,
    /// línea de beneficio y su acumulado en el panel de abajo.
    ///
    /// Es el resumen económico de un año, de enero a diciembre, visto barra a barra.
    ///
    /// El beneficio no siempre es positivo, así que los ejes admiten negativo, y el acumulado se
    /// pinta bajo la línea de cero cuando lo es. Las dos mitades llevan su propia escala: de otro
    /// modo el acumulado, que crece cuando el año es bueno, se tragaba los meses malos.
    /// </summary>
    public class GraficoMensual : Control
    {
        /// <summary>
        /// Indexed by month 0 to 11 and used for the labels under the lower panel.
        /// </summary>
        private static readonly string[] MesesCortos =
            { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };

        /// <summary>
        /// Indexed the same way and used only for the hover box title.
        /// </summary>
        private static readonly string[] MesesLargos =
        {
            "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
            "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
        };

        // Qué se pinta. Ingresos y gastos son barras, beneficio y acumulado, líneas.
        private const int Ingresos = 0, Gastos = 1, Beneficio = 2, Acumulado = 3;

        /// <summary>
        /// Year of the current data; the previous year is shown as _anio - 1.
        /// </summary>
        private int _anio;
        /// <summary>
        /// Scales for the upper (T) and lower (B) panels, rebuilt by Preparar on every paint and
        /// mouse move and read by Y and the drawing helpers.
        /// </summary>
        private (double Min, double Max, double Paso) _escT, _escB;
        /// <summary>
        /// Plot rectangles in pixels, also rebuilt by Preparar; they share Left and Width, so both
        /// panels use the same column width.
        /// </summary>
        private Rectangle _areaT, _areaB;
        /// <summary>
        /// Empty until Establecer runs; painting and mouse handling do nothing until it holds 12
        /// months.
        /// </summary>
        private IList<ResumenEconomicoService.PuntoMensual> _act = new List<ResumenEconomicoService.PuntoMensual>();
        /// <summary>
        /// Empty means there is no comparison data, which keeps HayAnterior false.
        /// </summary>
        private IList<ResumenEconomicoService.PuntoMensual> _ant = new List<ResumenEconomicoService.PuntoMensual>();
        private bool _comparar = true;
        /// <summary>
        /// Visibility per series, indexed by the Ingresos, Gastos, Beneficio and Acumulado
        /// constants and flipped by legend clicks.
        /// </summary>
        private readonly bool[] _ver = { true, true, true, true };
        /// <summary>
        /// Hovered month 0 to 11, or -1 when the pointer is outside the plot.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Legend hit boxes paired with the series they toggle, rebuilt on every paint by
        /// DibujarLeyenda.
        /// </summary>
        private readonly List<(Rectangle R, int Serie)> _leyenda = new List<(Rectangle, int)>();

        public GraficoMensual()
        {
            // Double buffering avoids flicker on the frequent hover repaints, and ResizeRedraw
            // makes a resize repaint, so Preparar recomputes the layout.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                     | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.White;
            MinimumSize = new Size(360, 260);
        }

        /// <summary>
        /// Kept out of designer-generated code, so the value only comes from code at run time.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool Comparar
        {
            get { return _comparar; }
            set { _comparar = value; Invalidate(); }
        }

        /// <summary>
        /// Both lists must hold exactly 12 months; a null previous year becomes an empty list,
        /// which turns the comparison off without a separate flag.
        /// </summary>
        public void Establecer(int anio, IList<ResumenEconomicoService.PuntoMensual> actual,
            IList<ResumenEconomicoService.PuntoMensual> anterior)
        {
            if (actual == null || actual.Count != 12) throw new ArgumentException("Se esperan 12 meses.", nameof(actual));
            if (anterior != null && anterior.Count != 12) throw new ArgumentException("Se esperan 12 meses.", nameof(anterior));
            _anio = anio;
            _act = actual;
            _ant = anterior ?? new List<ResumenEconomicoService.PuntoMensual>();
            Invalidate();
        }

        /// <summary>Texto del cuadro al pasar por encima.</summary>
        public (string Titulo, List<(string Text, Color Color)> Lineas) TextoMes(int mes)
        {
            var p = _act[mes];
            var lineas = new List<(string, Color)>
            {
                ("Ingresos: " + FormatoEuro.Euros(p.Ingresos), PaletaGraficas.Ingresos),
                ("Gastos: " + FormatoEuro.Euros(p.Gastos), PaletaGraficas.Gastos),
                ("Beneficio: " + FormatoEuro.Euros(p.Beneficio), PaletaGraficas.Beneficio),
                ("Acumulado: " + FormatoEuro.Euros(p.BeneficioAcumulado), PaletaGraficas.Acumulado)
            };
            if (_comparar && _ant.Count == 12)
            {
                var a = _ant[mes];
                lineas.Add(($"{_anio - 1}: ingresos {FormatoEuro.Euros(a.Ingresos)}", PaletaGraficas.TextoSuave));
                lineas.Add(($"{_anio - 1}: gastos {FormatoEuro.Euros(a.Gastos)}", PaletaGraficas.TextoSuave));
                lineas.Add(($"{_anio - 1}: beneficio {FormatoEuro.Euros(a.Beneficio)}", PaletaGraficas.TextoSuave));
            }
            return ($"{MesesLargos[mes]} {_anio}", lineas);
        }

        /// <summary>
        /// Comparison is drawn only when it is switched on and a full year of previous data exists.
        /// </summary>
        private bool HayAnterior { get { return _comparar && _ant.Count == 12; } }

        private void Preparar()
        {
            // Las barras arrancan en cero, que sea aquí la línea base. El acumulado va aparte.
            double min = 0, max = 0;
            // Widens the running range to include v; because both ends start at 0, zero is always
            // inside the range.
            void Sumar(ref double mn, ref double mx, double v) { mn = Math.Min(mn, v); mx = Math.Max(mx, v); }
            // Only visible series feed the upper scale, so hiding a large series lets the rest
            // expand. Previous-year bars count too, so their shadows never overflow the panel.
            for (int i = 0; i < _act.Count; i++)
            {
                if (_ver[Ingresos]) { Sumar(ref min, ref max, (double)_act[i].Ingresos);
                    if (HayAnterior) Sumar(ref min, ref max, (double)_ant[i].Ingresos); }
                if (_ver[Gastos]) { Sumar(ref min, ref max, (double)_act[i].Gastos);
                    if (HayAnterior) Sumar(ref min, ref max, (double)_ant[i].Gastos); }
                if (_ver[Beneficio]) Sumar(ref min, ref max, (double)_act[i].Beneficio);
            }
            _escT = EscalaEje.Calcular(min, max, 4);

            // Cumulative profit gets its own range, also anchored at zero, and ignores visibility.
            double bMin = 0, bMax = 0;
            foreach (var p in _act) { bMin = Math.Min(bMin, (double)p.BeneficioAcumulado); bMax = Math.Max(bMax, (double)p.BeneficioAcumulado); }
            _escB = EscalaEje.Calcular(bMin, bMax, 3);

            // The left margin is the widest formatted end label of either scale plus 12 px, so the
            // axis labels fit to the left of the plots.
            int anchoEje = new[] { _escT.Min, _escT.Max, _escB.Min, _escB.Max }
                .Max(v => TextRenderer.MeasureText(FormatoEuro.EurosSinDecimales((decimal)v), Font).Width) + 12;

            // The Math.Max floors keep the plot at least 40 px wide and 80 px tall when the
            // control is very small.
            int izq = anchoEje, arriba = 54, derecha = Math.Max(izq + 40, Width - 12);
            int abajo = Math.Max(arriba + 80, Height - 22);
            int huecoEtiquetas = 24;   // Rótulo del acumulado.
            // Example: Height 300 gives abajo 278, total 278 - 54 - 24 = 200, altoTop 126 for the
            // upper panel and 74 for the lower one.
            int total = abajo - arriba - huecoEtiquetas;
            int altoTop = (int)(total * 0.63);
            _areaT = new Rectangle(izq, arriba, derecha - izq, altoTop);
            _areaB = new Rectangle(izq, arriba + altoTop + huecoEtiquetas, derecha - izq, total - altoTop);
        }

        /// <summary>
        /// Maps a value linearly into the area, with esc.Min at the bottom edge and esc.Max at the
        /// top. Example: Bottom 180, Height 126, Min -1000, Max 3000, v 0 gives 180 - 0.25 * 126 =
        /// 148.5.
        /// </summary>
        private static float Y(Rectangle area, (double Min, double Max, double Paso) esc, double v)
        {
            return (float)(area.Bottom - ((v - esc.Min) / (esc.Max - esc.Min)) * area.Height);
        }

        /// <summary>
        /// The hover zone spans the shared width and runs from the top of the upper panel to the
        /// bottom of the lower one, label gap included. Example: a column width of 50 and an offset
        /// of 275 px gives month 5. Min(11) absorbs rounding at the right edge.
        /// </summary>
        private int MesEn(Point p)
        {
            if (p.X < _areaT.Left || p.X >= _areaT.Right || p.Y < _areaT.Top || p.Y > _areaB.Bottom) return -1;
            return Math.Min(11, (int)((p.X - _areaT.Left) / (_areaT.Width / 12f)));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_act.Count != 12) return;
            // Preparar runs here because MesEn needs the current rectangles, which a resize may
            // have changed since the last paint.
            Preparar();
            int mes = MesEn(e.Location);
            // Repaints only when the hovered month changes, not on every pixel of movement.
            if (mes != _hover) { _hover = mes; Invalidate(); }
            // Tests against the hit boxes from the last paint.
            Cursor = _leyenda.Any(l => l.Serie >= 0 && l.R.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the column shading and the hover box once the pointer leaves the control.
            if (_hover != -1) { _hover = -1; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Toggles only the first matching entry and repaints. Preparar then rescales the upper
            // panel without the hidden series.
            foreach (var l in _leyenda)
            {
                if (l.Serie < 0 || !l.R.Contains(e.Location)) continue;
                _ver[l.Serie] = !_ver[l.Serie]; Invalidate(); return;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Without a full year, only the background is painted.
            if (_act.Count != 12) return;
            Preparar();

            // Paint order matters. The hover shading goes under the grid and bars, and the info
            // box is drawn last so it sits on top.
            using (var negrita = new Font(Font, FontStyle.Bold))
            using (var textoBrush = new SolidBrush(PaletaGraficas.Texto))
            {
                var titulo = "Ingresos, gastos y beneficio por mes · " + _anio +
                             (HayAnterior ? "  (en sombra: " + (_anio - 1) + ")" : "");
                g.DrawString(titulo, negrita, textoBrush, 6, 5);
                DibujarLeyenda(g);

                // Columns split the shared width into twelve equal parts; bars, markers and labels
                // are all placed from this value.
                float colW = _areaT.Width / 12f;
                if (_hover >= 0)
                {
                    using (var sombra = new SolidBrush(Color.FromArgb(20, 0, 0, 0)))
                    {
                        // Shades the hovered column in both panels with a faint, nearly
                        // transparent black.
                        g.FillRectangle(sombra, _areaT.Left + _hover * colW, _areaT.Top, colW, _areaT.Height);
                        g.FillRectangle(sombra, _areaB.Left + _hover * colW, _areaB.Top, colW, _areaB.Height);
                    }
                }

                DibujarEjes(g, _areaT, _escT);
                DibujarEjes(g, _areaB, _escB);
                DibujarBarras(g, colW);
                DibujarBeneficio(g, colW);
                DibujarAcumulado(g, colW, negrita);

                using (var lejano = new SolidBrush(PaletaGraficas.TextoSuave))
                using (var centrado = new StringFormat { Alignment = StringAlignment.Center })
                {
                    // Month labels sit 4 px below the lower panel; the hovered month is bold in
                    // the normal text colour.
                    for (int i = 0; i < 12; i++)
                    {
                        g.DrawString(MesesCortos[i], i == _hover ? negrita : Font,
                            i == _hover ? textoBrush : lejano,
                            new RectangleF(_areaB.Left + i * colW, _areaB.Bottom + 4, colW, 16), centrado);
                    }
                }

                if (_hover >= 0)
                {
                    var info = TextoMes(_hover);
                    var medida = CuadroInfo.Medir(g, Font, info.Titulo, info.Lineas);
                    // The box starts 6 px to the right of the hovered column; if that would pass
                    // the control's right edge, it flips to the left of the column.
                    int x = (int)(_areaT.Left + (_hover + 1) * colW + 6);
                    if (x + medida.Width > Width - 4) x = (int)(_areaT.Left + _hover * colW - medida.Width - 6);
                    CuadroInfo.Dibujar(g, Font, info.Titulo, info.Lineas,
                        new Point(x, _areaT.Top + 6), new Rectangle(0, 0, Width, Height));
                }
            }
        }

        private void DibujarLeyenda(Graphics g)
        {
            // Cleared first so that only entries drawn in this paint can be clicked.
            _leyenda.Clear();
            // Each tuple holds the label, the series index, the colour, and whether it is drawn as
            // a line with a dot (true) or as a bar swatch.
            var series = new[]
            {
                ("Ingresos", Ingresos, PaletaGraficas.Ingresos, false),
                ("Gastos", Gastos, PaletaGraficas.Gastos, false),
                ("Beneficio", Beneficio, PaletaGraficas.Beneficio, true),
                ("Beneficio acumulado", Acumulado, PaletaGraficas.Acumulado, true)
            };
            int x = 8, y = 27;
            foreach (var s in series)
            {
                bool activa = _ver[s.Item2];
                int ancho = TextRenderer.MeasureText(s.Item1, Font).Width;
                // Hidden series turn grey and have their label struck out, but stay clickable so
                // they can be shown again.
                var color = activa ? s.Item3 : Color.FromArgb(185, 185, 185);
                using (var brush = new SolidBrush(color))
                using (var pen = new Pen(color, 2.5f))
                {
                    if (s.Item4)
                    {
                        g.DrawLine(pen, x, y + 7, x + 14, y + 7);
                        g.FillEllipse(brush, x + 4, y + 4, 6, 6);
                    }
                    else
                    {
                        g.FillRectangle(brush, x, y + 2, 14, 10);
                    }
                }
                using (var f = new Font(Font, activa ? FontStyle.Regular : FontStyle.Strikeout))
                using (var brush = new SolidBrush(activa ? PaletaGraficas.Texto : PaletaGraficas.TextoSuave))
                    g.DrawString(s.Item1, f, brush, x + 18, y);
                // The hit box covers the 14 px swatch, the 4 px gap and the text, with a 2 px
                // margin. The next entry starts 38 px past the text width.
                _leyenda.Add((new Rectangle(x - 2, y - 2, ancho + 26, 18), s.Item2));
                x += ancho + 38;
            }

            // El año anterior no se puede apagar: no es una serie, es la sombra de comparación.
            if (HayAnterior)
            {
                using (var brush = new SolidBrush(Color.FromArgb(60, PaletaGraficas.TextoSuave)))
                using (var pen = new Pen(PaletaGraficas.TextoSuave))
                {
                    g.FillRectangle(brush, x, y + 2, 14, 10);
                    g.DrawRectangle(pen, x, y + 2, 14, 10);
                }
                using (var brush = new SolidBrush(PaletaGraficas.TextoSuave))
                    g.DrawString("Año anterior", Font, brush, x + 18, y);
            }
        }

        private void DibujarEjes(Graphics g, Rectangle area, (double Min, double Max, double Paso) esc)
        {
            using (var rejilla = new Pen(PaletaGraficas.Rejilla))
            using (var lejano = new SolidBrush(PaletaGraficas.TextoSuave))
            using (var derecha = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            {
                // The Paso/1000 tolerance keeps the top tick from being lost when repeated
                // additions leave v slightly above Max.
                for (double v = esc.Min; v <= esc.Max + esc.Paso / 1000; v += esc.Paso)
                {
                    float y = Y(area, esc, v);
                    g.DrawLine(rejilla, area.Left, y, area.Right, y);
                    // Labels are right-aligned in the strip left of the plot and vertically
                    // centred on their grid line.
                    g.DrawString(FormatoEuro.EurosSinDecimales((decimal)Math.Round(v, 2)), Font, lejano,
                        new RectangleF(0, y - 8, area.Left - 6, 16), derecha);
                }
            }
            // The zero line is drawn over the grid in its own colour, so it stands out even when
            // zero falls between ticks.
            using (var cero = new Pen(PaletaGraficas.EjeCero))
            {
                float y = Y(area, esc, 0);
                g.DrawLine(cero, area.Left, y, area.Right, y);
            }
        }

        private void DibujarBarras(Graphics g, float colW)
        {
            var series = new List<int>();
            if (_ver[Ingresos]) series.Add(Ingresos);
            if (_ver[Gastos]) series.Add(Gastos);
            if (series.Count == 0) return;

            // Example: a column width of 50 gives 16 px bars, a two-bar group of 34 px and a left
            // offset of 8 px to centre the group.
            float ancho = Math.Min(colW * 0.32f, 30);
            float hueco = 2;
            float grupoW = ancho * series.Count + hueco * (series.Count - 1);
            // Pixel row of zero, used as the base of every bar, so negative values hang below it.
            float base0 = Y(_areaT, _escT, 0);
            for (int i = 0; i < 12; i++)
            {
                float x = _areaT.Left + i * colW + (colW - grupoW) / 2;
                foreach (int s in series)
                {
                    Color color = s == Ingresos ? PaletaGraficas.Ingresos : PaletaGraficas.Gastos;

                    // Año anterior detrás: relleno tenue y contorno punteado, para no competir.
                    if (HayAnterior)
                    {
                        decimal v = s == Ingresos ? _ant[i].Ingresos : _ant[i].Gastos;
                        // The previous-year bar is 3 px wider on each side and is drawn before the
                        // current one, so it frames it from behind.
                        RectangleF r = Rect(x - 3, base0, Y(_areaT, _escT, (double)v), ancho + 6);
                        using (var fondo = new SolidBrush(Color.FromArgb(48, color)))
                            g.FillRectangle(fondo, r);
                        using (var borde = new Pen(Color.FromArgb(150, color)) { DashStyle = DashStyle.Dot })
                            g.DrawRectangle(borde, r.X, r.Y, r.Width, r.Height);
                    }

                    decimal valor = s == Ingresos ? _act[i].Ingresos : _act[i].Gastos;
                    // A zero current value draws nothing, rather than the 1 px sliver Rect would
                    // produce.
                    if (valor != 0)
                    {
                        using (var brush = new SolidBrush(color))
                            g.FillRectangle(brush, Rect(x, base0, Y(_areaT, _escT, (double)valor), ancho));
                    }
                    // Moves to the next bar slot in the group, 2 px apart.
                    x += ancho + hueco;
                }
            }
        }

        private static RectangleF Rect(float x, float y0, float y1, float w)
        {
            // Por debajo de la línea de cero la barra cuelga hacia abajo: de ahí viene el negativo.
            return new RectangleF(x, Math.Min(y0, y1), w, Math.Max(1, Math.Abs(y1 - y0)));
        }

        private void DibujarBeneficio(Graphics g, float colW)
        {
            if (!_ver[Beneficio]) return;
            // One point per month at the column centre, on the upper scale, so the line lines up
            // with the bars.
            var pts = Enumerable.Range(0, 12).Select(i => new PointF(_areaT.Left + (i + 0.5f) * colW,
                Y(_areaT, _escT, (double)_act[i].Beneficio))).ToArray();
            using (var pen = new Pen(PaletaGraficas.Beneficio, 2.5f) { LineJoin = LineJoin.Round })
                g.DrawLines(pen, pts);
            Marcadores(g, pts, PaletaGraficas.Beneficio);
        }

        private void DibujarAcumulado(Graphics g, float colW, Font negrita)
        {
            // The panel title is always drawn, grey with "(oculto)" while the series is hidden, so
            // the legend entry still explains the empty panel.
            using (var brush = new SolidBrush(_ver[Acumulado] ? PaletaGraficas.Acumulado : PaletaGraficas.TextoSuave))
                g.DrawString("Beneficio acumulado" + (_ver[Acumulado] ? "" : " (oculto)"), negrita, brush,
                    _areaB.Left, _areaB.Top - 19);
            if (!_ver[Acumulado]) return;

            var pts = Enumerable.Range(0, 12).Select(i => new PointF(_areaB.Left + (i + 0.5f) * colW,
                Y(_areaB, _escB, (double)_act[i].BeneficioAcumulado))).ToArray();

            // El área va al cero del panel, no al borde, para que un acumulado negativo quede
            // bajo la línea de cero.
            float cero = Y(_areaB, _escB, 0);
            // The fill polygon runs from zero under the first point, along the line, and back to
            // zero under the last point.
            var relleno = new List<PointF> { new PointF(pts[0].X, cero) };
            relleno.AddRange(pts);
            relleno.Add(new PointF(pts[11].X, cero));
            using (var brush = new SolidBrush(Color.FromArgb(38, PaletaGraficas.Acumulado)))
                g.FillPolygon(brush, relleno.ToArray());

            using (var pen = new Pen(PaletaGraficas.Acumulado, 2.5f) { LineJoin = LineJoin.Round })
                g.DrawLines(pen, pts);
            Marcadores(g, pts, PaletaGraficas.Acumulado);

            // The December value is the year-end total shown as a label at the end of the line.
            decimal fin = _act[11].BeneficioAcumulado;
            var finTxt = FormatoEuro.Euros(fin);
            SizeF tam = g.MeasureString(finTxt, negrita);
            // The label ends 6 px past the last point but is pulled left if it would cross the
            // control's right edge.
            float cx = Math.Min(pts[11].X - tam.Width + 6, Width - tam.Width - 2);
            // Non-negative totals sit above the point, and negative ones sit below it in the
            // negative colour.
            float cy = fin >= 0 ? pts[11].Y - tam.Height - 3 : pts[11].Y + 4;
            using (var brush = new SolidBrush(fin >= 0 ? PaletaGraficas.Acumulado : PaletaGraficas.Negativo))
                g.DrawString(finTxt, negrita, brush, cx, Math.Max(_areaB.Top - 2, Math.Min(cy, _areaB.Bottom - tam.Height)));
        }

        private static void Marcadores(Graphics g, PointF[] pts, Color color)
        {
            using (var pen = new Pen(color, 2f))
                foreach (var p in pts)
                {
                    // Each marker is a 7 px white disc with a coloured ring, drawn after the line
                    // so the line does not show through the marker.
                    g.FillEllipse(Brushes.White, p.X - 3.5f, p.Y - 3.5f, 7, 7);
                    g.DrawEllipse(pen, p.X - 3.5f, p.Y - 3.5f, 7, 7);
                }
        }
    }
}
