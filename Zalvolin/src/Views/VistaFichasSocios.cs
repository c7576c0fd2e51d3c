/*
 * Draws a scrollable grid of equal-sized member cards inside a single control and turns mouse,
 * wheel and keyboard input into a selection index. Every card's position is computed from its
 * index, the current column count and the scroll bar value, so painting, hit testing and scrolling
 * all go through RectFicha and only walk the rows that can be on screen. The list, the selected
 * index and the scroll bar are shared state: whenever the list, the size or the font changes, the
 * bar's range is recomputed before any card is brought into view. Photos come from an optional
 * FotosSocios provider, which repaints the control when one finishes loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>
/// Vista de fichas fotográficas de socios: mosaico de «tarjetas» con la foto, el
/// nombre, el bono activo y el estado de la cuota, pensado para identificar a la
/// gente de un vistazo sin abrir su ficha. Es un <see cref="Control"/> dibujado y
/// con desplazamiento propio: coloca cada ficha mediante su índice, porque todas
/// miden lo mismo, y solo pinta las que están a la vista.
/// </summary>
public sealed class VistaFichasSocios : Control
{
    /// <summary>
    /// Thumbnail size handed to the photo provider; the photo box drawn on screen is sized
    /// separately, from the font, by AltoFoto.
    /// </summary>
    private static readonly Size TamanoMiniatura = new(220, 260);

    private IList<FichaSocio> _socios = Array.Empty<FichaSocio>();
    /// <summary>
    /// Index into _socios of the selected card, -1 for none; Seleccionar keeps it in range, and the
    /// Socios setter remaps it by Id when the list is replaced.
    /// </summary>
    private int _seleccion = -1;
    /// <summary>
    /// Its Value is the scroll offset in pixels, subtracted from every card's Y in RectFicha.
    /// </summary>
    private readonly VScrollBar _barra = new() { Dock = DockStyle.Right };

    /// <summary>Proveedor de las fotos de los socios (<c>null</c> = sin fotos).</summary>
    private FotosSocios _fotos;

    /// <summary>Se dispara cuando cambia la ficha seleccionada.</summary>
    public event EventHandler SeleccionCambiada;

    /// <summary>Se dispara al pulsar Intro o hacer doble clic sobre una ficha.</summary>
    public event Action<FichaSocio> FichaActivada;

    public VistaFichasSocios()
    {
        // Double-buffered user painting avoids flicker while cards are redrawn during scrolling;
        // Selectable together with TabStop lets the control take focus, so keys reach OnKeyDown.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = Color.FromArgb(236, 238, 241);
        AccessibleName = "Fichas de socios";
        AccessibleRole = AccessibleRole.List;

        // Both events repaint: Scroll covers the user dragging the bar, ValueChanged also covers
        // Value set from code in Desplazar and ActualizarBarra.
        _barra.Scroll += (_, _) => Invalidate();
        _barra.ValueChanged += (_, _) => Invalidate();
        Controls.Add(_barra);
    }

    /// <summary>Lector de la foto de un socio a partir de su identificador.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<int, byte[]> LeerFoto
    {
        set
        {
            // The previous provider is disposed before being replaced, so at most one exists;
            // assigning null leaves no provider and every card shows initials.
            _fotos?.Dispose();
            _fotos = value == null
                ? null
                : new FotosSocios(this, value, TamanoMiniatura, 150);
            // A finished load repaints the whole control, and the next OnPaint picks the photo up
            // through Obtener.
            if (_fotos != null) _fotos.Cargada += _ => Invalidate();
        }
    }

    /// <summary>Socios a presentar, en el orden de la lista. Conserva la selección si el socio sigue.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IList<FichaSocio> Socios
    {
        get => _socios;
        set
        {
            // Selection is carried over by member Id rather than by index, since the new list may
            // be filtered or ordered differently.
            var idPrevio = Seleccionado?.Id;
            _socios = value ?? Array.Empty<FichaSocio>();
            _fotos?.CancelarPendientes();   // de la carga anterior ya no interesan
            _seleccion = idPrevio.HasValue ? IndiceDe(idPrevio.Value) : -1;
            // The bar range must match the new count before HacerVisible, which scrolls through
            // Desplazar and reads the bar's Maximum and LargeChange.
            ActualizarBarra();
            if (_seleccion >= 0) HacerVisible(_seleccion);
            else if (_barra.Value > 0) _barra.Value = 0;
            Invalidate();
            // The event fires only when the previously selected member is gone; if the same member
            // survives at a different index, no event is raised.
            if (idPrevio.HasValue && _seleccion < 0) SeleccionCambiada?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Socio seleccionado, o null si no hay. Al asignarlo se selecciona (y se muestra);
    /// null o desconocido quita la selección.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public FichaSocio Seleccionado
    {
        // Checks the upper bound as well, returning null rather than indexing past the list.
        get => _seleccion < 0 || _seleccion >= _socios.Count ? null : _socios[_seleccion];
        set => Seleccionar(value == null ? -1 : IndiceDe(value.Id));
    }

    /// <summary>Fuerza el repintado (p. ej. tras cambiar un bono o la configuración).</summary>
    public void Refrescar() => Invalidate();

    /// <summary>Olvida la foto de un socio para que se relea en el próximo pintado.</summary>
    public void OlvidarFoto(int clienteId)
    {
        _fotos?.Olvidar(clienteId);
        Invalidate();
    }

    /// <summary>
    /// Linear search by Id; returns the first match, or -1 when absent.
    /// </summary>
    private int IndiceDe(int id)
    {
        for (var i = 0; i < _socios.Count; i++)
            if (_socios[i].Id == id) return i;
        return -1;
    }

    // -------------------------------------------------------------- geometría

    /// <summary>Alto de una línea de texto con la fuente del control.</summary>
    private int Linea => Font.Height;
    /// <summary>
    /// With a 15-pixel font line, Relleno is max(6, 7) = 7 and Separacion max(8, 7) = 8, AnchoFicha
    /// max(170, 180) = 180 and AltoFoto (180 − 14) × 1.15 = 190.
    /// </summary>
    private int Relleno => Math.Max(6, Linea / 2);
    private int Separacion => Math.Max(8, Linea / 2);

    /// <summary>Anchura de cada ficha (y, por tanto, número de columnas): ~12 líneas.</summary>
    private int AnchoFicha => Math.Max(170, Linea * 12);

    /// <summary>Alto de la foto: algo más alta que ancha.</summary>
    private int AltoFoto => (int)((AnchoFicha - 2 * Relleno) * 1.15);

    /// <summary>Alto de una ficha: la foto, el nombre, los tres renglones de datos y los márgenes.</summary>
    private int AltoFicha => Relleno + AltoFoto + Relleno + 2 * Negrita.Height + 3 * (Linea + 2) + Relleno;

    /// <summary>
    /// The bar's width is excluded only while it is shown, so showing or hiding it can change the
    /// column count.
    /// </summary>
    private int AnchoUtil => Math.Max(1, ClientSize.Width - (_barra.Visible ? _barra.Width : 0));
    /// <summary>
    /// Each column takes a card plus one gap, with one leading gap: 800 pixels with 180-pixel cards
    /// and 8-pixel gaps gives (800 − 8) / 188 = 4 columns, and never fewer than one.
    /// </summary>
    private int Columnas => Math.Max(1, (AnchoUtil - Separacion) / (AnchoFicha + Separacion));
    /// <summary>
    /// Ceiling division: 10 members in 4 columns give (10 + 3) / 4 = 3 rows; an empty list gives 0.
    /// </summary>
    private int Filas => (_socios.Count + Columnas - 1) / Columnas;
    /// <summary>
    /// A top gap plus each row with the gap after it; ActualizarBarra uses this as the bar's
    /// Maximum.
    /// </summary>
    private int AltoTotal => Separacion + Filas * (AltoFicha + Separacion);

    /// <summary>
    /// Derived fonts are built lazily from the control's Font and cached until SoltarFuentes drops
    /// them.
    /// </summary>
    private Font _negrita, _chip, _iniciales;
    private Font Negrita => _negrita ??= new Font(Font.FontFamily, Font.SizeInPoints * 1.15f, FontStyle.Bold);
    private Font Chip => _chip ??= new Font(Font.FontFamily, Math.Max(6f, Font.SizeInPoints * 0.8f), FontStyle.Bold);

    /// <summary>Iniciales de quien no tiene foto: enormes para que ocupen el recuadro.</summary>
    private Font Iniciales => _iniciales ??= new Font(Font.FontFamily,
        Math.Max(12f, AltoFoto / 4f), FontStyle.Bold, GraphicsUnit.Pixel);

    /// <summary>
    /// Disposes the cached fonts and clears the fields, so the next access rebuilds them from the
    /// current Font.
    /// </summary>
    private void SoltarFuentes()
    {
        _negrita?.Dispose();
        _chip?.Dispose();
        _iniciales?.Dispose();
        _negrita = _chip = null;
        _iniciales = null;
    }

    /// <summary>Rectángulo de la ficha i en coordenadas del control (desplazado el scroll).</summary>
    private Rectangle RectFicha(int i)
    {
        // With 4 columns, card 9 lands in row 2, column 1.
        var columna = i % Columnas;
        var fila = i / Columnas;
        var anchoRejilla = Columnas * (AnchoFicha + Separacion) - Separacion;
        // The grid is centred in the usable width but kept at least one gap from the left edge; in
        // the 800-pixel example the grid is 4 × 188 − 8 = 744 wide, so x0 = (800 − 744) / 2 = 28.
        var x0 = Math.Max(Separacion, (AnchoUtil - anchoRejilla) / 2);
        return new Rectangle(x0 + columna * (AnchoFicha + Separacion),
            Separacion + fila * (AltoFicha + Separacion) - _barra.Value,
            AnchoFicha, AltoFicha);
    }

    /// <summary>Índice de la ficha bajo un punto del control, o -1.</summary>
    private int IndiceEn(Point p)
    {
        // Starts at the first visible row and stops at the first card whose top is below the
        // client area; a point in the gaps between cards yields -1.
        for (var i = PrimeraVisible(); i < _socios.Count; i++)
        {
            var r = RectFicha(i);
            if (r.Top > ClientSize.Height) break;
            if (r.Contains(p)) return i;
        }
        return -1;
    }

    /// <summary>Primera ficha de la fila visible más alta (con el scroll a 0 sale 0).</summary>
    private int PrimeraVisible() =>
        Math.Max(0, (_barra.Value - Separacion) / (AltoFicha + Separacion)) * Columnas;

    // -------------------------------------------------------------- desplazamiento

    private void ActualizarBarra()
    {
        // When the content fits, the bar is hidden and Value reset to 0 so no card is left shifted
        // upward.
        var alto = AltoTotal;
        var visible = Math.Max(1, ClientSize.Height);
        var hay = alto > visible;
        _barra.Visible = hay;
        // Showing the bar narrows the usable width and may reduce the columns, so the height is
        // measured again with the bar in place.
        if (hay) alto = AltoTotal;
        if (!hay)
        {
            _barra.Value = 0;
            return;
        }

        _barra.Minimum = 0;
        // Maximum is the full content height and LargeChange the visible height, so the largest
        // reachable Value is alto − visible, the same limit Desplazar and the clamp below apply.
        _barra.Maximum = alto;
        _barra.LargeChange = visible;
        // A third of a card height, the same step the mouse wheel uses.
        _barra.SmallChange = Math.Max(1, AltoFicha / 3);
        // After the content shrinks or the window grows, Value is pulled back so the last row sits
        // at the bottom instead of leaving blank space below it.
        if (_barra.Value > alto - visible) _barra.Value = Math.Max(0, alto - visible);
    }

    private void Desplazar(int delta)
    {
        if (!_barra.Visible) return;
        // Clamps the new offset to 0 through Maximum − LargeChange; when the bar is hidden nothing
        // scrolls.
        var max = Math.Max(0, _barra.Maximum - _barra.LargeChange);
        _barra.Value = Math.Max(0, Math.Min(max, _barra.Value + delta));
    }

    /// <summary>Hace visible la ficha i, si no lo está del todo.</summary>
    private void HacerVisible(int i)
    {
        if (i < 0) return;
        var r = RectFicha(i);
        // Scrolls just enough to show the whole card plus one gap: a card whose top is at −50
        // scrolls by −58, one whose bottom is 30 pixels below the client area scrolls by 38.
        if (r.Top < 0) Desplazar(r.Top - Separacion);
        else if (r.Bottom > ClientSize.Height) Desplazar(r.Bottom - ClientSize.Height + Separacion);
    }

    private void Seleccionar(int i)
    {
        // Clamps to -1 through Count − 1, so stepping before the start clears the selection and
        // stepping past the end stops at the last card; on an empty list every index becomes -1.
        i = _socios.Count == 0 ? -1 : Math.Max(-1, Math.Min(_socios.Count - 1, i));
        // An unchanged index causes no scroll, repaint or event.
        if (i == _seleccion) return;
        _seleccion = i;
        HacerVisible(i);
        Invalidate();
        SeleccionCambiada?.Invoke(this, EventArgs.Empty);
    }

    // -------------------------------------------------------------- pintado

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // An empty list shows a centred, localized message instead of cards.
        if (_socios.Count == 0)
        {
            TextRenderer.DrawText(g, IdiomaManager.GetTexto("Fichas_SinResultados", "No hay socios que coincidan con la búsqueda."), Font,
                ClientRectangle, Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        for (var i = PrimeraVisible(); i < _socios.Count; i++)
        {
            var r = RectFicha(i);
            if (r.Top > ClientSize.Height) break;               // ordenadas: ya no queda ninguna
            // Cards above the top or outside the invalidated region are skipped, so a partial
            // repaint draws only the cards it touches.
            if (r.Bottom < 0 || !r.IntersectsWith(e.ClipRectangle)) continue;
            DibujarFicha(g, _socios[i], r, i == _seleccion);
        }
    }

    private void DibujarFicha(Graphics g, FichaSocio s, Rectangle r, bool seleccionada)
    {
        // Inactive members get a light grey background instead of white.
        using (var fondo = new SolidBrush(s.Activo ? Color.White : Color.FromArgb(246, 246, 246)))
            g.FillRectangle(fondo, r);
        // The selected card gets a 3-pixel highlight border; width and height are reduced by one
        // because DrawRectangle draws one pixel beyond them.
        using (var borde = new Pen(seleccionada ? SystemColors.Highlight : Color.FromArgb(205, 208, 214),
                   seleccionada ? 3 : 1))
            g.DrawRectangle(borde, r.X, r.Y, r.Width - 1, r.Height - 1);

        var m = Relleno;
        var caja = new Rectangle(r.X + m, r.Y + m, r.Width - 2 * m, AltoFoto);
        using (var gris = new SolidBrush(Color.FromArgb(228, 231, 236)))
            g.FillRectangle(gris, caja);                        // fondo del recuadro de la foto

        // Foto ajustada al recuadro sin deformarla, centrada.
        var foto = _fotos?.Obtener(s.Id, s.TieneFoto);
        if (foto != null)
        {
            // Uniform fit: a 166×190 box and a 220×260 photo give scale min(0.755, 0.731) = 0.731,
            // so the photo is drawn 160×190 and shifted 3 pixels right to centre it.
            var escala = Math.Min((double)caja.Width / foto.Width, (double)caja.Height / foto.Height);
            var anchoFoto = (int)(foto.Width * escala);
            var altoFoto = (int)(foto.Height * escala);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(foto, new Rectangle(caja.X + (caja.Width - anchoFoto) / 2,
                caja.Y + (caja.Height - altoFoto) / 2, anchoFoto, altoFoto));
        }
        else
        {
            // Without a provider, or when Obtener returns null, the initials of NombreListado are
            // drawn in a font a quarter of the photo height tall.
            TextRenderer.DrawText(g, ImpresionInformes.Iniciales(s.NombreListado), Iniciales, caja,
                Color.FromArgb(150, 155, 165), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // Chip de dentro/fuera, en una esquina de la foto.
        var dentro = s.Dentro;
        var textoChip = dentro
            ? IdiomaManager.GetTexto("Fichas_Dentro", "DENTRO")
            : IdiomaManager.GetTexto("Fichas_Fuera", "FUERA");
        var medidaChip = TextRenderer.MeasureText(textoChip, Chip);
        // The chip is the text size padded by 8 pixels across and 2 down, inset 4 pixels from the
        // photo's top-left corner.
        var cajaChip = new Rectangle(caja.X + 4, caja.Y + 4, medidaChip.Width + 8, medidaChip.Height + 2);
        using (var chip = new SolidBrush(dentro ? Color.FromArgb(32, 140, 80) : Color.FromArgb(110, 115, 125)))
            g.FillRectangle(chip, cajaChip);
        TextRenderer.DrawText(g, textoChip, Chip, cajaChip, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        if (!s.Activo)
        {
            var baja = IdiomaManager.GetTexto("Fichas_Baja", "BAJA");
            var medidaBaja = TextRenderer.MeasureText(baja, Chip);
            // Mirrors the in/out chip on the right side: width + 8 starting at Right − width − 12
            // puts its right edge 4 pixels inside the photo box.
            var cajaBaja = new Rectangle(caja.Right - medidaBaja.Width - 12, caja.Y + 4,
                medidaBaja.Width + 8, medidaBaja.Height + 2);
            g.FillRectangle(Brushes.DimGray, cajaBaja);
            TextRenderer.DrawText(g, baja, Chip, cajaBaja, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // Datos bajo la foto.
        var y = caja.Bottom + m;
        // Two bold lines high, matching 2 * Negrita.Height in AltoFicha; longer names wrap and end
        // in an ellipsis.
        var caja2 = new Rectangle(r.X + m, y, r.Width - 2 * m, 2 * Negrita.Height);
        TextRenderer.DrawText(g, s.NombreCompleto, Negrita, caja2,
            s.Activo ? Color.Black : Color.Gray,
            TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        y = caja2.Bottom;
        // Three rows of Linea + 2 each, matching 3 * (Linea + 2) in AltoFicha; changing the rows
        // here needs the same change there or text spills past the card. The pass row gets its dot
        // only when at least one pass is active.
        y = Renglon(g, s.EstadoTexto, ColorEstado(s.EstadoCuenta), r, y, true);
        y = Renglon(g, s.BonoTexto, s.BonosActivos > 0 ? Color.FromArgb(0, 120, 140) : Color.Gray, r, y, s.BonosActivos > 0);
        Renglon(g, IdiomaManager.GetTexto("Fichas_UltimaEntrada", "Últ. entrada:") + " " + s.UltimaEntradaTexto,
            Color.DimGray, r, y, false);
    }

    /// <summary>
    /// Draws one single-line row at y and returns the y of the next row, so calls chain down the
    /// card.
    /// </summary>
    private int Renglon(Graphics g, string texto, Color color, Rectangle r, int y, bool punto)
    {
        var alto = Linea + 2;
        var x = r.X + Relleno;
        if (punto)
        {
            // The dot uses the row's colour, is centred vertically, and pushes the text right by
            // its diameter plus 4 pixels.
            var d = Math.Max(6, Linea / 2);
            using (var pincel = new SolidBrush(color))
                g.FillEllipse(pincel, x, y + (alto - d) / 2, d, d);
            x += d + 4;
        }
        // Null text is drawn as empty; NoPrefix keeps an ampersand literal instead of an underline
        // marker.
        TextRenderer.DrawText(g, texto ?? "", Font, new Rectangle(x, y, r.Right - Relleno - x, alto), color,
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        return y + alto;
    }

    /// <summary>Color del rótulo de la cuota.</summary>
    public static Color ColorEstado(EstadoCuentaSocio e) => e switch
    {
        EstadoCuentaSocio.DeudaExcedida => Color.Crimson,
        EstadoCuentaSocio.ConDeuda => Color.DarkOrange,
        _ => Color.SeaGreen,
    };

    // -------------------------------------------------------------- interacción

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes focus so keyboard navigation follows a click; a click in a gap leaves the
        // selection as it was.
        Focus();
        var i = IndiceEn(e.Location);
        if (i >= 0) Seleccionar(i);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var i = IndiceEn(e.Location);
        // Double-clicking a gap raises nothing.
        if (i >= 0) FichaActivada?.Invoke(_socios[i]);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each 120-unit notch scrolls one SmallChange, a third of a card; a positive Delta, wheel
        // turned away from the user, scrolls up.
        Desplazar(-e.Delta / 120 * Math.Max(1, AltoFicha / 3));
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Las flechas, Inicio, Fin, RePág y AvPág son teclas del control, con o sin modificadores.
        var clave = keyData & Keys.KeyCode;
        // Masking with KeyCode drops modifiers, so Shift or Ctrl with these keys also reaches
        // OnKeyDown instead of moving focus.
        if (clave is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End
            or Keys.PageUp or Keys.PageDown)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Number of whole rows that fit in the client height, at least one; used as the page step.
        var filasEnPantalla = Math.Max(1, ClientSize.Height / (AltoFicha + Separacion));
        // With no selection, moves start from 0: Left and Up then give a negative index, which
        // Seleccionar turns into no selection, while Right and Down pick the first card.
        var actual = Math.Max(0, _seleccion);
        switch (e.KeyCode)
        {
            case Keys.Left: Seleccionar(actual - 1); break;
            case Keys.Right: Seleccionar(_seleccion < 0 ? 0 : actual + 1); break;
            // Up from the first row, index 2 with 4 columns, gives −2 and clears the selection;
            // Down past the last row stops at the last card.
            case Keys.Up: Seleccionar(actual - Columnas); break;
            case Keys.Down: Seleccionar(_seleccion < 0 ? 0 : actual + Columnas); break;
            case Keys.PageUp: Seleccionar(actual - Columnas * filasEnPantalla); break;
            case Keys.PageDown: Seleccionar(actual + Columnas * filasEnPantalla); break;
            case Keys.Home: Seleccionar(0); break;
            case Keys.End: Seleccionar(_socios.Count - 1); break;
            case Keys.Enter:
                if (Seleccionado != null) FichaActivada?.Invoke(Seleccionado);
                break;
            // Other keys return without setting Handled.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ActualizarBarra();   // cambia el ancho útil y el número de columnas
    }

    protected override void OnFontChanged(EventArgs e)
    {
        SoltarFuentes();     // las derivadas llevan la fuente vieja; se recrean en el próximo pintado
        base.OnFontChanged(e);
        // A new font changes card size and thus the content height, so the bar range is
        // recomputed.
        ActualizarBarra();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The provider is disposed along with the control and the cached fonts released.
            _fotos?.Dispose();
            _fotos = null;
            SoltarFuentes();
        }
        base.Dispose(disposing);
    }
}
