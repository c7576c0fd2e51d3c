/*
 * Draws a key-indicator card by hand. Establecer stores the title, value, detail and colours, then
 * invalidates so that OnPaint redraws with them. The two static helpers build the year-on-year
 * detail text and its colour, which callers then pass into Establecer. The read-only properties
 * return whatever was set last.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zalvolin.Controls;

/// <summary>
/// Tarjeta de indicador clave: un título pequeño (la métrica) y debajo un valor grande. Se pinta
/// a mano para evitar redibujados parpadeantes del control de escritorio.
/// </summary>
public class TarjetaKpi : Control
{
    private string _titulo = "";
    /// <summary>
    /// Until Establecer is called, the card shows a dash as its value.
    /// </summary>
    private string _valor = "–";
    private string _detalle = "";
    private Color _colorValor = PaletaGraficas.Texto;
    private Color _colorDetalle = PaletaGraficas.TextoSuave;
    private Color _acento = PaletaGraficas.Ingresos;

    public TarjetaKpi()
    {
        // Double buffering, with all painting done in WM_PAINT, prevents flicker. ResizeRedraw
        // repaints the whole card on resize, because the layout uses Width and Height.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.White;
        MinimumSize = new Size(120, 64);
    }

    public string Titulo => _titulo;
    public string Valor => _valor;
    public string Detalle => _detalle;

    public void Establecer(string titulo, string valor, string detalle, Color acento,
                           Color? color = null, Color? colorVariacion = null)
    {
        _titulo = titulo;
        _valor = valor;
        _detalle = detalle;
        _acento = acento;
        // Leaving out the optional colours resets them to the palette defaults; the previous
        // colours are not kept.
        _colorValor = color ?? PaletaGraficas.Texto;
        _colorDetalle = colorVariacion ?? PaletaGraficas.TextoSuave;
        Invalidate();
    }

    /// <summary>Texto de variación respecto al año anterior. Sin año anterior: «Sin datos de» y el año.</summary>
    public static string TextoVariacion(decimal? variacion, int anioAnterior)
    {
        if (variacion is null) return $"Sin datos de {anioAnterior}";
        // For example, 3.5 gets the up triangle, −2 the down triangle and 0 an equals sign.
        // FormatoEuro.PorcentajeConSigno then formats the number with one decimal.
        string signo = variacion > 0 ? "▲ " : variacion < 0 ? "▼ " : "= ";
        return $"{signo}{FormatoEuro.PorcentajeConSigno(variacion.Value, 1)} vs {anioAnterior}";
    }

    /// <summary>Colores condicionados de una variación. <paramref name="subirEsBueno"/> da la vuelta
    /// al semáforo (p.ej. la deuda: que suba es lo contrario de bueno).</summary>
    public static Color ColorVariacion(decimal? variacion, bool subirEsBueno)
    {
        // Both null and zero give the neutral soft colour.
        if (variacion is null or 0) return PaletaGraficas.TextoSuave;
        bool sube = variacion > 0;
        // For example, debt rising with subirEsBueno false gives Negativo, while income rising
        // with true gives Positivo.
        return sube == subirEsBueno ? PaletaGraficas.Positivo : PaletaGraficas.Negativo;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);

        var area = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var borde = new Pen(Color.FromArgb(215, 215, 215))) g.DrawRectangle(borde, area);
        // The accent is a 4-pixel strip down the left edge, and the texts start at x = 12 to clear
        // it.
        using (var acento = new SolidBrush(_acento)) g.FillRectangle(acento, 0, 0, 4, Height);

        using var valorFont = new Font(Font.FontFamily, 14f, FontStyle.Bold);
        TextRenderer.DrawText(g, _titulo, Font, new Rectangle(12, 5, Width - 16, 16), PaletaGraficas.TextoSuave,
                              TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, _valor, valorFont, new Rectangle(12, 21, Width - 16, 26), _colorValor,
                              TextFormatFlags.Left | TextFormatFlags.NoPadding
                              | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The detail row is anchored to the bottom, at Height − 21, while the title and value keep
        // fixed tops.
        TextRenderer.DrawText(g, _detalle, Font, new Rectangle(12, Height - 21, Width - 16, 16), _colorDetalle,
                              TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
