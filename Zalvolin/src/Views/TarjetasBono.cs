/*
 * Draws and lays out the cards and rows of a client's session-pack screen using GDI+.
 * PanelRedondeado paints a rounded card with an optional coloured left stripe and leaves a
 * transparent gap at the bottom, so Dock-Top siblings appear separated; TarjetaTipo and FilaBono
 * build on it. Each card or row only raises events (sell, give away, deduct, print and so on), and
 * the owner subscribes to them and performs the work. FilaBono derives every colour, text and
 * enabled flag once in its constructor from the pack's state on the given day; after that, Colocar
 * only repositions controls when the width changes. BarraSesiones draws the used-sessions fill
 * inside a rounded track.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using FontAwesome.Sharp;

namespace Zalvolin.Views;

/// <summary>Tarjeta redondeada con borde sutil: franja de color opcional a la izquierda y hueco
/// inferior para apilar tarjetas. Dibujo redondeado con GDI+; el fondo del propio control es
/// transparente.</summary>
internal class PanelRedondeado : Panel
{
    /// <summary>Color del fondo de la tarjeta.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Fondo { get; set; } = ucBonosCliente.ColTarjeta;

    /// <summary>
    /// Colour of the one-pixel outline drawn last in OnPaint, over the fill and the stripe.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Borde { get; set; } = ucBonosCliente.ColBorde;

    /// <summary>Color de la franja vertical izquierda (sin franja si es null).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color? Franja { get; set; }

    /// <summary>Píxeles recortados por abajo: deja separación entre tarjetas apiladas.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int HuecoInferior { get; set; }

    public PanelRedondeado()
    {
        DoubleBuffered = true;
        // SupportsTransparentBackColor must be set before the next line, because WinForms rejects
        // a transparent BackColor on a control that does not declare that style.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The rectangle is one pixel short on each axis so the pen stroke stays inside the client
        // area, and HuecoInferior more pixels short at the bottom so that strip stays unpainted.
        var r = new Rectangle(0, 0, Width - 1, Height - 1 - HuecoInferior);
        // A panel that is not yet sized, or whose gap is at least its height, paints nothing.
        if (r.Width <= 0 || r.Height <= 0) return;

        using var path = ucBonosCliente.Redondeado(r, 6);
        using (var pincel = new SolidBrush(Fondo)) g.FillPath(pincel, path);
        if (Franja.HasValue)
        {
            // The stripe is clipped to the rounded path so it follows the left corners. Save and
            // Restore remove the clip, so the border drawn afterwards is not cut off.
            var guardado = g.Save();
            g.SetClip(path);
            using var franja = new SolidBrush(Franja.Value);
            g.FillRectangle(franja, 0, 0, 5, r.Height + 1);
            g.Restore(guardado);
        }
        using var lapiz = new Pen(Borde);
        g.DrawPath(lapiz, path);
    }
}

/// <summary>Tarjeta de la sección «Vender un bono»: tipo de bono con su precio por sesión y
/// los botones «Vender» y «Regalar».</summary>
internal sealed class TarjetaTipo : PanelRedondeado
{
    public event Action? Vender;
    public event Action? Regalar;

    /// <summary>
    /// The shared ToolTip belongs to the caller, which keeps it alive for all cards. Each label
    /// gets the card's Fondo as its background instead of transparency, so it blends with the
    /// painted fill.
    /// </summary>
    public TarjetaTipo(TipoBono t, ToolTip tips)
    {
        // The size must be set before the button and link are placed, because they use Width: 204
        // - 96 puts both at x = 108.
        Size = new Size(204, 122);
        Margin = new Padding(0, 0, 10, 0);
        Fondo = ucBonosCliente.ColTarjeta;

        var lblNombre = new Label
        {
            Text = t.Nombre,
            Font = ucBonosCliente.FNegrita,
            AutoEllipsis = true,
            Location = new Point(12, 9),
            Size = new Size(180, 20),
            BackColor = Fondo
        };
        var lblFormato = new Label
        {
            Text = ucBonos.DescribirTipo(t),
            Font = ucBonosCliente.FPequena,
            ForeColor = ucBonosCliente.ColSuave,
            AutoEllipsis = true,
            Location = new Point(12, 31),
            Size = new Size(180, 30),
            BackColor = Fondo
        };
        // The large price shows PrecioConIva, while the Sell tooltip further down quotes Precio as
        // the amount before IVA.
        var lblPrecio = new Label
        {
            Text = $"{t.PrecioConIva:N2} €",
            Font = ucBonosCliente.FPrecio,
            AutoSize = true,
            Location = new Point(9, 66),
            BackColor = Fondo
        };
        var lblIva = new Label
        {
            Text = string.Format(IdiomaManager.GetTexto("BonosFicha_IvaIncluido", "IVA {0:0.##} % incl."), t.TipoIva),
            Font = ucBonosCliente.FPequena,
            ForeColor = ucBonosCliente.ColSuave,
            AutoSize = true,
            Location = new Point(12, 94),
            BackColor = Fondo
        };
        var btnVender = ucBonosCliente.BotonPrimario(IdiomaManager.GetTexto("BonosFicha_Vender", "Vender"),
            IconChar.CartPlus, 84);
        btnVender.Location = new Point(Width - 96, 66);
        // Clicks are forwarded as parameterless events; the owner knows which TipoBono this card
        // belongs to.
        btnVender.Click += (s, e) => Vender?.Invoke();
        var lnkRegalar = new LinkLabel
        {
            Text = IdiomaManager.GetTexto("BonosFicha_Regalar", "Regalar"),
            Font = ucBonosCliente.FPequena,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(Width - 96, 96),
            Size = new Size(84, 16),
            LinkBehavior = LinkBehavior.HoverUnderline,
            LinkColor = ucBonosCliente.ColSuave,
            ActiveLinkColor = ucBonosCliente.ColAcento,
            BackColor = Fondo
        };
        lnkRegalar.LinkClicked += (s, e) => Regalar?.Invoke();

        tips.SetToolTip(lblNombre, t.Nombre);
        tips.SetToolTip(btnVender, string.Format(IdiomaManager.GetTexto("BonosFicha_VenderTip", "Vender «{0}»: {1:N2} € sin IVA. Podrá elegir la forma de cobro."), t.Nombre, t.Precio));
        tips.SetToolTip(lnkRegalar, IdiomaManager.GetTexto("BonosFicha_RegalarTip", "Dar este bono sin cobrar (cortesía, sin factura)."));
        Controls.AddRange([lblNombre, lblFormato, lblPrecio, lblIva, btnVender, lnkRegalar]);
    }
}

/// <summary>Fila de un bono del cliente: estado, sesiones, caducidad, descontar, imprimir y más.</summary>
internal sealed class FilaBono : PanelRedondeado
{
    /// <summary>
    /// Alto is the visible card height. Hueco is added to the control height and then removed from
    /// the painted area, so each row is 70 pixels tall with an 8-pixel gap.
    /// </summary>
    private const int Alto = 62;
    private const int Hueco = 8;
    private const int AnchoProgreso = 200;
    private const int AnchoCaducidad = 170;

    // Los controles van como campos para la colocación en OnResize.
    private readonly Label lblNombre;
    private readonly Label lblInsignia;
    private readonly Label lblDetalle;
    private readonly BarraSesiones barra;
    private readonly Label lblSesiones;
    private readonly Label lblCad1;
    private readonly Label lblCad2;
    private readonly IconButton btnDescontar;
    private readonly IconButton btnImprimir;
    private readonly IconButton btnMas;

    public event Action? Descontar;
    public event Action? FacturarCobrar;
    public event Action? VerSesiones;
    public event Action? DevolverUltima;
    public event Action? Anular;
    public event Action? Eliminar;
    /// <summary>true = extracto de consumos; false = tarjeta del bono.</summary>
    public event Action<bool>? Imprimir;

    /// <summary>
    /// hoy fixes the reference day for state and expiry. diasAviso goes to BonosService.Caducidad,
    /// and saldoAviso is the remaining-session count at or below which progress turns amber.
    /// Nothing is recomputed after construction, so a changed pack needs a new row.
    /// </summary>
    public FilaBono(Bono b, DateTime hoy, int diasAviso, int saldoAviso, ToolTip tips)
    {
        Dock = DockStyle.Top;
        // Setting Height can trigger OnResize while the control fields are still null; Colocar
        // guards against this.
        Height = Alto + Hueco;
        HuecoInferior = Hueco;

        var estado = b.EstadoA(hoy);
        // Exhausted, expired, voided and uninvoiced packs are dimmed: grey text, grey bar and a
        // slightly lighter background.
        bool atenuar = estado is EstadoBono.Agotado or EstadoBono.Caducado or EstadoBono.Anulado or EstadoBono.SinFactura;
        Franja = ucBonosCliente.ColorEstado(estado);
        Fondo = atenuar ? Color.FromArgb(0xFA, 0xFB, 0xFC) : ucBonosCliente.ColTarjeta;

        // ----- izquierda: nombre, estado y datos -----
        lblNombre = new Label
        {
            Text = b.Nombre,
            Font = ucBonosCliente.FNegrita,
            AutoSize = true,
            AutoEllipsis = true,
            Location = new Point(18, 10),
            BackColor = Fondo,
            ForeColor = atenuar ? ucBonosCliente.ColSuave : ucBonosCliente.ColTexto
        };
        var cEstado = ucBonosCliente.ColorEstado(estado);
        // A pack pending invoice gets its own badge text; every other state uses Bono.Texto.
        // Active and pending badges use a darkened state colour, and all others use the muted
        // colour.
        lblInsignia = new Label
        {
            Text = estado == EstadoBono.PendienteFactura
                ? IdiomaManager.GetTexto("BonosFicha_SinFacturar", "Sin facturar")
                : Bono.Texto(estado),
            Font = ucBonosCliente.FInsignia,
            AutoSize = true,
            Padding = new Padding(5, 1, 5, 1),
            ForeColor = estado is EstadoBono.Activo or EstadoBono.PendienteFactura ? Darker(cEstado) : ucBonosCliente.ColSuave,
            BackColor = ucBonosCliente.Tenue(cEstado, 0.88)
        };
        lblDetalle = new Label
        {
            Text = Detalle(b),
            Font = ucBonosCliente.FPequena,
            ForeColor = ucBonosCliente.ColSuave,
            AutoEllipsis = true,
            Location = new Point(18, 35),
            Height = 16,
            BackColor = Fondo
        };

        // Progreso: barra + «X de Y usadas · quedan N».
        barra = new BarraSesiones
        {
            Usadas = Math.Min(b.Consumidas, b.SesionesTotales),
            Total = b.SesionesTotales,
            Size = new Size(AnchoProgreso, 8),
            BackColor = Fondo
        };
        // Dimmed packs are grey. Active packs are amber when few sessions remain and green
        // otherwise. Any remaining non-dimmed state, such as pending invoice, is amber.
        barra.Color = atenuar ? ucBonosCliente.ColGris
            : estado == EstadoBono.Activo && b.Saldo <= saldoAviso ? ucBonosCliente.ColAmbar
            : estado == EstadoBono.Activo ? ucBonosCliente.ColVerde
            : ucBonosCliente.ColAmbar;
        lblSesiones = new Label
        {
            Text = string.Format(IdiomaManager.GetTexto("BonosFicha_Sesiones", "{0} de {1} usadas · quedan {2}"), b.Consumidas, b.SesionesTotales, b.Saldo),
            Font = ucBonosCliente.FPequena,
            AutoSize = true,
            BackColor = Fondo,
            ForeColor = !atenuar && b.Saldo <= saldoAviso ? ucBonosCliente.ColAmbar : ucBonosCliente.ColSuave
        };

        // Caducidad (color por nivel + variante verbal en gris).
        var nivel = BonosService.Caducidad(b, hoy, diasAviso);
        int? falta = b.DiasParaCaducar(hoy);
        // Expired counts as current here, so an expired pack still shows its expiry in red and
        // bold even though the rest of the row is dimmed.
        bool vigente = estado == EstadoBono.Activo || estado == EstadoBono.PendienteFactura || estado == EstadoBono.Caducado;
        var colCad = !vigente ? ucBonosCliente.ColSuave
            : nivel == BonosService.NivelCaducidad.Caducado ? ucBonosCliente.ColRojo
            : nivel == BonosService.NivelCaducidad.PorCaducar ? ucBonosCliente.ColAmbar
            : ucBonosCliente.ColTexto;
        lblCad1 = new Label
        {
            AutoSize = true,
            BackColor = Fondo,
            ForeColor = colCad,
            Font = vigente && nivel is BonosService.NivelCaducidad.Caducado or BonosService.NivelCaducidad.PorCaducar
                ? ucBonosCliente.FNormalNegrita : ucBonosCliente.FNormal
        };
        lblCad2 = new Label
        {
            AutoSize = true,
            BackColor = Fondo,
            Font = ucBonosCliente.FPequena,
            ForeColor = vigente && nivel != BonosService.NivelCaducidad.Vigente ? colCad : ucBonosCliente.ColSuave
        };
        // A null day count means no expiry date. That case overrides the level colour with the
        // muted one and leaves the second line empty.
        if (falta == null)
        {
            lblCad1.Text = IdiomaManager.GetTexto("BonosFicha_SinCaducidad", "Sin caducidad");
            lblCad1.ForeColor = ucBonosCliente.ColSuave;
            lblCad2.Text = "";
        }
        else if (falta < 0)
        {
            lblCad1.Text = string.Format(IdiomaManager.GetTexto("BonosFicha_Caduco", "Caducó el {0:d}"), b.FechaCaducidad);
            // The sign is flipped for display: with falta = -3 the text reads "hace 3 días".
            // Exactly -1 reads "ayer".
            lblCad2.Text = falta == -1 ? IdiomaManager.GetTexto("BonosFicha_Ayer", "ayer") : string.Format(IdiomaManager.GetTexto("BonosFicha_HaceDias", "hace {0} días"), -falta);
        }
        else
        {
            lblCad1.Text = string.Format(IdiomaManager.GetTexto("BonosFicha_Caduca", "Caduca el {0:d}"), b.FechaCaducidad);
            // 0 means today is the last valid day and 1 means tomorrow; larger counts use the "en
            // N días" form.
            lblCad2.Text = falta == 0 ? IdiomaManager.GetTexto("BonosFicha_Hoy", "hoy es el último día") : falta == 1 ? IdiomaManager.GetTexto("BonosFicha_Manana", "mañana") : string.Format(IdiomaManager.GetTexto("BonosFicha_EnDias", "en {0} días"), falta);
        }

        // ----- derecha: acciones -----
        if (estado == EstadoBono.PendienteFactura)
        {
            // The same btnDescontar field holds either button, so Colocar lays out both variants
            // the same way. For a pending-invoice pack it invoices instead of deducting.
            btnDescontar = ucBonosCliente.BotonPrimario(IdiomaManager.GetTexto("BonosFicha_FacturarCobrar", "Facturar / cobrar"), IconChar.FileInvoiceDollar, 140);
            btnDescontar.Click += (s, e) => FacturarCobrar?.Invoke();
            tips.SetToolTip(btnDescontar, IdiomaManager.GetTexto("BonosFicha_TipFacturar", "Emite la factura del bono (desde ese momento se puede usar) y abre el cobro."));
        }
        else
        {
            btnDescontar = ucBonosCliente.BotonSecundario(IdiomaManager.GetTexto("BonosFicha_DescontarSesion", "Descontar sesión"), IconChar.MinusCircle, 140);
            // The deduct button is shown for every other state but clickable only when the pack is
            // active, and only then does it get a tooltip.
            btnDescontar.Enabled = estado == EstadoBono.Activo;
            btnDescontar.Click += (s, e) => Descontar?.Invoke();
            if (estado == EstadoBono.Activo)
                tips.SetToolTip(btnDescontar, IdiomaManager.GetTexto("BonosFicha_TipDescontar", "Gasta una sesión del bono (asistencia sin reserva)."));
        }
        btnImprimir = ucBonosCliente.BotonSecundario(IdiomaManager.GetTexto("BonosFicha_Imprimir", "Imprimir"), IconChar.Print, 96);
        var menuImprimir = new ContextMenuStrip { Font = ucBonosCliente.FNormal };
        menuImprimir.Items.Add(IdiomaManager.GetTexto("BonosFicha_Tarjeta", "Tarjeta del bono (PDF)"), null, (s, e) => Imprimir?.Invoke(false));
        menuImprimir.Items.Add(IdiomaManager.GetTexto("BonosFicha_Extracto", "Extracto de consumos (PDF)"), null, (s, e) => Imprimir?.Invoke(true));
        // The menu opens just below the button's bottom-left corner; the bool passed on tells the
        // owner which PDF was chosen.
        btnImprimir.Click += (s, e) => menuImprimir.Show(btnImprimir, new Point(0, btnImprimir.Height));

        btnMas = ucBonosCliente.BotonSecundario("", IconChar.EllipsisVertical, 32);
        tips.SetToolTip(btnMas, IdiomaManager.GetTexto("BonosFicha_MasAcciones", "Más acciones"));
        var menu = new ContextMenuStrip { Font = ucBonosCliente.FNormal };
        menu.Items.Add(IdiomaManager.GetTexto("BonosFicha_VerSesiones", "Sesiones descontadas…"), null, (s, e) => VerSesiones?.Invoke());
        // Items.Add returns the created item, so each Enabled flag is set inline. This entry
        // follows ucBonos.SePuedeFacturarOCobrar.
        menu.Items.Add(IdiomaManager.GetTexto("BonosFicha_FacturarCobrarMenu", "Facturar / cobrar…"), null, (s, e) => FacturarCobrar?.Invoke()).Enabled = ucBonos.SePuedeFacturarOCobrar(b);
        menu.Items.Add(IdiomaManager.GetTexto("BonosFicha_DevolverUltima", "Devolver la última sesión…"), null,
            (s, e) => DevolverUltima?.Invoke()).Enabled = b.Consumidas > 0 && estado != EstadoBono.Anulado;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(IdiomaManager.GetTexto("BonosFicha_Anular", "Anular bono…"), null, (s, e) => Anular?.Invoke()).Enabled = estado != EstadoBono.Anulado;
        // Deletion is offered only when no invoice state is recorded and no session has been
        // consumed; otherwise only voiding remains.
        menu.Items.Add(IdiomaManager.GetTexto("BonosFicha_Eliminar", "Eliminar"), null, (s, e) => Eliminar?.Invoke()).Enabled = b.FacturaEstado == null && b.Consumidas == 0;
        // The x offset aligns the menu's right edge with the button's right edge, so the menu
        // opens leftward under it.
        btnMas.Click += (s, e) => menu.Show(btnMas, new Point(btnMas.Width - menu.PreferredSize.Width, btnMas.Height));

        // Los ContextMenuStrip son Component, no Control: no se liberan en cascada con la fila.
        Disposed += (s, e) => { menuImprimir.Dispose(); menu.Dispose(); };
        // Only a double-click on the row's own background reaches this handler; child labels and
        // buttons take their own mouse events.
        DoubleClick += (s, e) => VerSesiones?.Invoke();

        Controls.AddRange([lblNombre, lblInsignia, lblDetalle, barra, lblSesiones, lblCad1, lblCad2,
            btnDescontar, btnImprimir, btnMas]);
        // Called once after the controls are added so the initial width gets a layout. Docking
        // then triggers OnResize for the real width.
        Colocar();
    }

    /// <summary>
    /// Each channel is scaled to 80 % and truncated, for example 200 becomes 160; alpha becomes
    /// opaque.
    /// </summary>
    private static Color Darker(Color c) => Color.FromArgb((int)(c.R * 0.8), (int)(c.G * 0.8), (int)(c.B * 0.8));

    /// <summary>
    /// Builds the grey subline from the purchase date plus the optional origin, invoice number or
    /// draft, activity restriction and void reason, joined with " · ". For example: "Comprado el …
    /// · cortesía · factura …".
    /// </summary>
    private static string Detalle(Bono b)
    {
        var partes = new List<string> { string.Format(IdiomaManager.GetTexto("BonosFicha_Comprado", "Comprado el {0:d}"), b.FechaCompra) };
        if (b.Origen == "cortesia") partes.Add(IdiomaManager.GetTexto("BonosFicha_Cortesia", "cortesía"));
        else if (b.Origen == "importacion") partes.Add(IdiomaManager.GetTexto("BonosFicha_Importado", "importado"));
        if (!string.IsNullOrEmpty(b.FacturaNumero)) partes.Add(string.Format(IdiomaManager.GetTexto("BonosFicha_Factura", "factura {0}"), b.FacturaNumero));
        else if (b.FacturaEstado == "borrador") partes.Add(IdiomaManager.GetTexto("BonosFicha_FacturaBorrador", "factura en borrador"));
        if (b.ActividadId != null) partes.Add(string.Format(IdiomaManager.GetTexto("Bonos_SoloActividad", "solo {0}"), b.ActividadMostrar));
        if (b.Anulado && !string.IsNullOrWhiteSpace(b.MotivoAnulacion)) partes.Add(string.Format(IdiomaManager.GetTexto("BonosFicha_Motivo", "motivo: {0}"), b.MotivoAnulacion));
        return string.Join(" · ", partes);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Colocar();
    }

    /// <summary>Coloca las tres columnas de la derecha y, cuando el ancho los permite, la de
    /// progreso y la de caducidad; el resto de la fila queda para el nombre y los datos.</summary>
    private void Colocar()
    {
        // OnResize can fire during construction before btnMas is assigned; all fields used below
        // exist once btnMas does.
        if (btnMas == null) return; // aún no creado
        int w = Width;
        // Columns are placed right to left from the row's right edge, each with a 6-pixel gap
        // between buttons and 20 pixels between columns.
        int filaTop = 17;
        btnMas.Location = new Point(w - 12 - btnMas.Width, filaTop);
        btnImprimir.Location = new Point(btnMas.Left - 6 - btnImprimir.Width, filaTop);
        btnDescontar.Location = new Point(btnImprimir.Left - 6 - btnDescontar.Width, filaTop);

        // If the buttons are 32, 96 and 140 wide, xCad = w - 482 and xProg = w - 702.
        int xCad = btnDescontar.Left - 20 - AnchoCaducidad;
        lblCad1.Location = new Point(xCad, 12);
        lblCad2.Location = new Point(xCad, 34);

        int xProg = xCad - 20 - AnchoProgreso;
        barra.Location = new Point(xProg, 18);
        lblSesiones.Location = new Point(xProg - 1, 33);

        // With those widths, progress shows from w ≥ 970 and expiry from w ≥ 750. For w = 900,
        // xCad = 418 so expiry shows, and xProg = 198 so progress is hidden.
        bool conProgreso = xProg - 38 >= 230;   // progreso y acciones caben con nombre mínimo
        // Progress is never shown without expiry, because a visible progress column implies the
        // expiry column also fits.
        bool conCaducidad = conProgreso || xCad - 38 >= 230;
        barra.Visible = lblSesiones.Visible = conProgreso;
        lblCad1.Visible = lblCad2.Visible = conCaducidad;

        int inicioDatos = conProgreso ? xProg : conCaducidad ? xCad : btnDescontar.Left;
        // The text area ends 20 pixels before the first visible column and starts at x = 18, with
        // a 120-pixel minimum. For w = 900 this gives 418 - 38 = 380.
        int anchoNombre = Math.Max(120, inicioDatos - 20 - 18);
        // The name is capped so the badge, placed right after the name's auto-sized right edge,
        // stays within the same width.
        lblNombre.MaximumSize = new Size(Math.Max(60, anchoNombre - lblInsignia.Width - 8), 20);
        lblInsignia.Location = new Point(lblNombre.Right + 8, 13);
        lblDetalle.Width = anchoNombre;
    }
}

/// <summary>Barra de progreso de sesiones de un bono: pista redondeada y relleno proporcional.</summary>
internal sealed class BarraSesiones : Control
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Usadas { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Total { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Color { get; set; } = ucBonosCliente.ColVerde;

    public BarraSesiones()
    {
        // The control paints every pixel itself in OnPaint, so double buffering and skipping the
        // background erase avoid flicker on resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners outside the rounded track are filled with BackColor, which FilaBono sets to
        // the row colour.
        using (var fondo = new SolidBrush(BackColor)) g.FillRectangle(fondo, ClientRectangle);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        // Half the height gives fully round ends: an 8-pixel bar gives r.Height 7 and a radius of
        // 3.
        int radio = Math.Max(1, r.Height / 2);
        using (var pista = ucBonosCliente.Redondeado(r, radio))
        using (var cPista = new SolidBrush(ucBonosCliente.ColPista)) g.FillPath(cPista, pista);
        // With no total or no used sessions, only the empty track is drawn.
        if (Total <= 0 || Usadas <= 0) return;
        // The fill is proportional and capped at full. For example, a 200-pixel bar gives r.Width
        // 199, and 3 of 10 sessions gives 59.7, rounded to 60.
        var ancho = (int)Math.Round(r.Width * Math.Min(1.0, Usadas / (double)Total));
        // A fill narrower than the bar's height is widened to that height, so one used session of
        // many still shows as a small rounded pill.
        if (ancho < r.Height) ancho = r.Height; // que el extremo se vea redondeado
        using var progreso = ucBonosCliente.Redondeado(new Rectangle(r.X, r.Y, ancho, r.Height), radio);
        using var cProg = new SolidBrush(Color);
        g.FillPath(cProg, progreso);
    }
}
