/*
 * Grows fixed-height controls after a form is built so text and images fit at the current font and
 * scaling. Aplicar walks the tree depth first, so each container is measured only after its
 * children have reached their final heights, and then handles each control by its type. Buttons,
 * labels and grids grow from TextRenderer measurements. Table rows that are too short become
 * AutoSize. Containers either grow to their content through CrecerHastaContenido or, when docking
 * or anchoring fixes their height, get AutoScroll through DesplazarSiNoCabe. Heights are only ever
 * raised.
 */
using FontAwesome.Sharp;

namespace Zalvolin.Views;

/// <summary>
/// Recorre un formulario ya construido y adapta el alto de sus controles a su letra y al
/// escalado.
///
/// Los botones y las etiquetas de alto fijo se ensanchan hasta lo que su texto y su imagen
/// necesitan, <b>sin encoger nada</b>; las barras pasan a <c>AutoSize</c>; los contenedores
/// crecen hasta su contenido y, donde aun así no cabe, se genera un Scroll.
///
/// Lee solo las medidas que cada control da de serie, así que sirve igual para las pantallas
/// nuevas como para las clásicas.
/// </summary>
public static class AjusteEscalado
{
    /// <summary>Margen bajo el último control de un contenedor.</summary>
    private const int Holgura = 3;

    /// <summary>
    /// A null or disposed root is ignored. The final PerformLayout lets the root lay out again with
    /// every height raised during the walk.
    /// </summary>
    public static void Aplicar(Control? raiz)
    {
        if (raiz == null || raiz.IsDisposed) return;
        Ajustar(raiz);
        raiz.PerformLayout();
    }

    private static void Ajustar(Control c)
    {
        // Children come first because a container's content height depends on the heights its
        // children reach in this same pass.
        foreach (Control hijo in c.Controls)
            Ajustar(hijo);

        switch (c)
        {
            // A Fill-docked strip takes its size from its parent, so it is left alone. Toolstrips
            // return before any measuring.
            case ToolStrip:
                // Las barras saben estirarse con su letra: basta con dejarlas crecer.
                if (!c.AutoSize && c.Dock != DockStyle.Fill) c.AutoSize = true;
                return;
            // These derive from ButtonBase and must stay above that case, or they would be
            // measured as buttons. As placed, they are never resized.
            case CheckBox:
            case RadioButton:
                return;
            case ButtonBase:
            case Label:
            case DataGridView:
            case TableLayoutPanel:
            case TabPage:
            case SplitterPanel:
            case Panel:
            case GroupBox:
                break;
            // Any other type, such as TextBox or ComboBox, is left as it is. FlowLayoutPanel
            // derives from Panel and reaches the Panel branch.
            default:
                return;
        }

        if (c is ButtonBase b)
        {
            AjustarBoton(b);
            return;
        }

        if (c is Label l)
        {
            AjustarEtiqueta(l);
            return;
        }

        if (c is DataGridView g)
        {
            AjustarRejilla(g);
            return;
        }

        // Laying out first makes GetRowHeights current. Short fixed rows then become AutoSize
        // before the table's own height is compared with its rows.
        if (c is TableLayoutPanel t)
        {
            t.PerformLayout();
            AjustarFilas(t);
            // Crece hasta lo que sus filas piden; si el hueco no alcanza, se desplaza.
            if (!CrecerHastaContenido(t)) DesplazarSiNoCabe(t);
            return;
        }

        // TabPage and SplitterPanel derive from Panel, so this test must come before the general
        // Panel branch below.
        if (c is Panel pagina && pagina is TabPage or SplitterPanel)
        {
            // Las pestañas y las mitades de un divisor no crecen: solo se desplazan.
            pagina.PerformLayout();
            DesplazarSiNoCabe(pagina);
            return;
        }

        if (c is Panel panel)
        {
            panel.PerformLayout();
            // CrecerHastaContenido returns false only when docking or anchoring fixes the panel's
            // height, and only then is scrolling considered.
            if (!CrecerHastaContenido(panel)) DesplazarSiNoCabe(panel);
            return;
        }

        // GroupBox.
        c.PerformLayout();
        // A GroupBox is not a ScrollableControl, so there is no scrolling fallback and the result
        // is ignored.
        CrecerHastaContenido(c);
    }

    // ---------------------------------------------------- control por control

    private static bool TieneImagen(ButtonBase b)
        => b.Image != null || (b is IconButton ib && ib.IconChar != IconChar.None);

    /// <summary>
    /// Arriba and Abajo test whether an alignment is in the top or the bottom row. Apilado uses
    /// them to recognise an overlay that already puts the image above the text.
    /// </summary>
    private static bool Arriba(ContentAlignment a)
        => a == ContentAlignment.TopLeft || a == ContentAlignment.TopCenter || a == ContentAlignment.TopRight;

    private static bool Abajo(ContentAlignment a)
        => a == ContentAlignment.BottomLeft || a == ContentAlignment.BottomCenter
        || a == ContentAlignment.BottomRight;

    /// <summary>
    /// La pose «imagen arriba, letrero debajo»: por relación de texto e imagen, o superpuestos
    /// con la imagen arriba y el texto abajo.
    /// </summary>
    private static bool Apilado(ButtonBase b) => TieneImagen(b)
        && !string.IsNullOrEmpty(b.Text)
        && (b.TextImageRelation == TextImageRelation.ImageAboveText
            || b.TextImageRelation == TextImageRelation.TextAboveImage
            || (b.TextImageRelation == TextImageRelation.Overlay && Arriba(b.ImageAlign) && Abajo(b.TextAlign)));

    /// <summary>
    /// An IconButton with a glyph is measured by IconSize in both directions. Otherwise the button
    /// is measured by its Image, or 0 when it has none.
    /// </summary>
    private static int AltoImagen(ButtonBase b)
        => b is IconButton ib && ib.IconChar != IconChar.None
            ? ib.IconSize : (b.Image?.Height ?? 0);

    private static int AnchoImagen(ButtonBase b)
        => b is IconButton ib && ib.IconChar != IconChar.None
            ? ib.IconSize : (b.Image?.Width ?? 0);

    /// <summary>
    /// El alto que pide el letrero medido con el ancho real del botón, más su imagen.
    /// </summary>
    public static int AltoNecesario(ButtonBase b)
    {
        bool apilada = Apilado(b);
        // Con la imagen al lado del texto, el letrero dispone de menos ancho.
        bool conIcono = TieneImagen(b) && !apilada && b.TextImageRelation != TextImageRelation.Overlay;
        // This is the width left for the text: button width minus padding, a fixed 8 px, and the
        // image width when the image sits beside the text. Example: width 120, no padding and a 24
        // px icon beside the text give 120 − 8 − 24 = 88. Math.Max keeps the result at least 1 for
        // very narrow buttons.
        int ancho = Math.Max(1, b.Width - b.Padding.Horizontal - 8 - (conIcono ? AnchoImagen(b) : 0));
        // The text is measured with word wrap at that width and an unbounded height, so a long
        // caption yields the height of all its lines. NoPrefix keeps an ampersand from being read
        // as a mnemonic.
        int texto = string.IsNullOrEmpty(b.Text)
            ? 0 : TextRenderer.MeasureText(b.Text, b.Font, new Size(ancho, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        int imagen = TieneImagen(b) ? AltoImagen(b) : 0;
        // When stacked, text and image heights add up; side by side or overlaid, the taller one
        // wins. Example: 15 px of text, a 24 px icon and no padding give 15 + 24 + 8 = 47 when
        // stacked and 24 + 8 = 32 when beside each other.
        return (apilada ? texto + imagen : Math.Max(texto, imagen)) + b.Padding.Vertical + 8;
    }

    private static void AjustarBoton(ButtonBase b)
    {
        // Imagen encima y letrero debajo, centrados.
        if (b.TextImageRelation == TextImageRelation.Overlay && Apilado(b))
        {
            // This also runs for AutoSize buttons, before the height check, so the layout sets the
            // text under the image instead of on top of it.
            b.TextImageRelation = TextImageRelation.ImageAboveText;
            b.ImageAlign = ContentAlignment.MiddleCenter;
            b.TextAlign = ContentAlignment.MiddleCenter;
        }

        // AutoSize buttons size themselves, and docking or anchoring may fix the height. In both
        // cases the height is not touched.
        if (b.AutoSize || !PuedeCrecerEnAlto(b)) return;

        int necesario = AltoNecesario(b);
        // The height is only raised: a button that is already taller than needed keeps its height.
        if (necesario > b.Height) b.Height = necesario;
    }

    private static void AjustarEtiqueta(Label l)
    {
        // AutoSize labels, empty text and labels whose height is fixed by docking or anchoring are
        // skipped.
        if (l.AutoSize || string.IsNullOrEmpty(l.Text) || !PuedeCrecerEnAlto(l)) return;

        int ancho = Math.Max(1, l.Width - l.Padding.Horizontal);
        // Con puntos suspensivos una línea basta.
        int necesario = (l.AutoEllipsis
            ? TextRenderer.MeasureText("Ág", l.Font).Height
            : TextRenderer.MeasureText(l.Text, l.Font, new Size(ancho, int.MaxValue),
                  TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height)
            + l.Padding.Vertical;
        // Like buttons, labels only grow.
        if (necesario > l.Height) l.Height = necesario;
    }

    /// <summary>
    /// Header and row heights are raised to one text line plus a fixed margin. The sample "Ág" has
    /// an accented capital and a descender, so it measures the full line height.
    /// </summary>
    private static void AjustarRejilla(DataGridView g)
    {
        // La cabecera, medida con su propia letra.
        int cabecera = TextRenderer.MeasureText("Ág", g.ColumnHeadersDefaultCellStyle.Font
            ?? g.Font).Height + 10;
        // The header height changes only when headers are shown and not auto-sized, and only
        // upward.
        if (g.ColumnHeadersVisible
            && g.ColumnHeadersHeightSizeMode != DataGridViewColumnHeadersHeightSizeMode.AutoSize
            && g.ColumnHeadersHeight < cabecera)
            g.ColumnHeadersHeight = cabecera;

        // Si la rejilla ya ajusta sola el alto de sus filas, no se toca.
        if (g.AutoSizeRowsMode != DataGridViewAutoSizeRowsMode.None) return;

        // The row font falls back from RowsDefaultCellStyle to DefaultCellStyle and then to the
        // grid's own font.
        int fila = TextRenderer.MeasureText("Ág", g.RowsDefaultCellStyle.Font ?? g.DefaultCellStyle.Font
            ?? g.Font).Height + 6;
        // If the template is already tall enough, existing rows are not inspected either.
        if (g.RowTemplate.Height >= fila) return;

        g.RowTemplate.Height = fila; // Las que añada code-behind en ejecución.
        // SharedRow reads the height without unsharing the row. Rows[i], which does unshare it, is
        // used only for rows that must change.
        for (int i = 0; i < g.Rows.Count; i++)
            if (g.Rows.SharedRow(i).Height < fila)
                g.Rows[i].Height = fila; // Las que ya están puestas.
    }

    /// <summary>
    /// Dentro de un FlowLayoutPanel siempre; acoplado a la izquierda, a la derecha o relleno,
    /// nunca; sin acoplar, solo si no está anclado arriba y abajo a la vez.
    /// </summary>
    private static bool PuedeCrecerEnAlto(Control c)
    {
        if (c.Parent is FlowLayoutPanel) return true;
        switch (c.Dock)
        {
            case DockStyle.Left: case DockStyle.Right: case DockStyle.Fill: return false;
            case DockStyle.None: return (c.Anchor & (AnchorStyles.Top | AnchorStyles.Bottom)) != (AnchorStyles.Top | AnchorStyles.Bottom);
            default: return true;
        }
    }

    /// <summary>
    /// Returns true when the control is dealt with here: it scrolls, it sizes itself, or it grew as
    /// needed. Returns false only when its height is fixed, so the caller falls back to scrolling.
    /// </summary>
    private static bool CrecerHastaContenido(Control c)
    {
        // Los paneles con barra de desplazamiento se recorren con la barra: no se agrandan.
        if (c is ScrollableControl scroll && scroll.AutoScroll) return true;
        // Los que con AutoSize se miden solos.
        if (c.AutoSize) return true;

        if (!PuedeCrecerEnAlto(c)) return false; // en el hueco que le ha tocado

        // Growth equals the shortfall between content height and client height. Example: content
        // 86 and client 70 give Height += 16. A zero or negative shortfall changes nothing, so
        // containers never shrink.
        int necesario = AltoContenido(c) - c.ClientSize.Height;
        if (necesario > 0) c.Height += necesario;

        return true;
    }

    /// <summary>
    /// Donde el hueco le queda corto al contenido se generan las barras de desplazamiento.
    /// </summary>
    private static void DesplazarSiNoCabe(ScrollableControl c)
    {
        // Con AutoSize se mide solo; los que ya se desplazan no hace falta marcarlos.
        if (c.AutoScroll || c.AutoSize) return;
        // One pixel of tolerance means content that overshoots the client area by a single pixel
        // does not bring up scroll bars.
        if (AltoContenido(c) <= c.ClientSize.Height + 1) return;
        c.AutoScroll = true;
    }

    // --------------------------------------------------------------------- medidas

    private static int AltoContenido(Control c)
    {
        // El FlowLayoutPanel mide su contenido con su ancho real.
        if (c is FlowLayoutPanel fl)
            return fl.GetPreferredSize(new Size(fl.Width, 0)).Height;

        // El TableLayoutPanel, por la suma de sus filas.
        if (c is TableLayoutPanel tl)
        {
            int filas = 0;
            // This sums the current row heights, so it is only accurate after a layout, which
            // AjustarFilas triggers once it changes any row.
            foreach (int f in tl.GetRowHeights()) filas += f;
            return filas + tl.Padding.Vertical;
        }

        // El resto, por el borde inferior de sus hijos visibles sin acoplar ni anclar abajo.
        int fondo = 0;
        // Docked and bottom-anchored children follow the container's own height, so counting them
        // would make the container chase itself. Hidden children take no space; while the container
        // itself is not shown (a tab not selected, a form not yet shown) every child reads as hidden,
        // so then all of them count.
        foreach (Control hijo in c.Controls)
            if ((hijo.Visible || !c.Visible) && hijo.Dock == DockStyle.None
                && (hijo.Anchor & AnchorStyles.Bottom) == 0)
                fondo = Math.Max(fondo, hijo.Bottom + hijo.Margin.Bottom);

        // Adds the bottom padding, never less than Holgura. Example: a lowest child at Bottom 80
        // with Margin.Bottom 3 and no padding gives 83 + 3 = 86. With no such child the result is
        // 0, so the container neither grows nor scrolls.
        return fondo == 0 ? 0 : fondo + Math.Max(c.Padding.Bottom, Holgura);
    }

    /// <summary>
    /// Las filas de tamaño fijo del TableLayoutPanel que se le queden cortas a su contenido
    /// pasan a AutoSize.
    /// </summary>
    private static void AjustarFilas(TableLayoutPanel t)
    {
        // These are the heights from the last layout. A row switches to AutoSize only when some
        // child needs more height than the row has now.
        int[] actuales = t.GetRowHeights();
        bool cambio = false;
        // The loop is bounded by both counts because RowStyles and the actual rows can differ in
        // number.
        for (int f = 0; f < t.RowStyles.Count && f < actuales.Length; f++)
        {
            // Percent and AutoSize rows are left as they are.
            if (t.RowStyles[f].SizeType != SizeType.Absolute) continue;

            int necesario = 0;
            // Only visible children that lie wholly in this row count, all of them while the table
            // is not shown. Children that span several rows are ignored.
            foreach (Control hijo in t.Controls)
                if ((hijo.Visible || !t.Visible) && t.GetRowSpan(hijo) == 1
                    && t.GetPositionFromControl(hijo).Row == f)
                    necesario = Math.Max(necesario, AltoPreferido(hijo) + hijo.Margin.Vertical);

            if (necesario <= actuales[f]) continue;

            t.RowStyles[f] = new RowStyle(SizeType.AutoSize);
            cambio = true;
        }
        // One relayout after all changes lets the caller's GetRowHeights see the new row heights.
        if (cambio) t.PerformLayout();
    }

    /// <summary>
    /// The preferred height depends on the type and uses the control's current width. A fixed-size
    /// control of any other type returns 0, so it never forces its row to AutoSize.
    /// </summary>
    private static int AltoPreferido(Control c) => c switch
    {
        ToolStrip => c.GetPreferredSize(Size.Empty).Height,
        CheckBox or RadioButton => c.GetPreferredSize(new Size(c.Width, 0)).Height,
        ButtonBase b => AltoNecesario(b),
        Label or TextBox or ComboBox => c.GetPreferredSize(new Size(c.Width, 0)).Height,
        _ => c.AutoSize ? c.GetPreferredSize(new Size(c.Width, 0)).Height : 0,
    };
}
