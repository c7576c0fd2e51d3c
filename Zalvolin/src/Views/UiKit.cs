/*
 * Static helpers that build and configure Windows Forms controls so every screen shares one look:
 * a coloured, wrapping toolbar for icon buttons, wrapping filter panels, full-row-select grids
 * with uniform text columns, and small message and input dialogs. Callers first create a container
 * with BarraHerramientas, PanelFiltros or Rejilla. They then pass it to the helpers that add
 * children (BotonBarra, Fila, Etiqueta, Poner), or add the columns returned by Col to the grid
 * themselves. Payment-method and collection-status enums are mapped here to display texts and
 * colours, and any unlisted value falls back to a default. No state is kept between calls apart
 * from the theme colour, which is read on each use.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;

namespace Zalvolin.Views;

/// <summary>
/// Piezas de diseño comunes a todas las ventanas: barra de herramientas coloreada con
/// botones de icono, panel de filtros con etiquetas, rejillas y columnas uniformes,
/// mensajes al usuario y textos y colores de los estados de cobro.
/// </summary>
public static class UiKit
{
    /// <summary>
    /// Minimum toolbar height, chosen so one row of buttons fits exactly: top padding 2 + button
    /// height 46 + bottom margin 2 = 50.
    /// </summary>
    private const int AltoBarra = 50;
    private const int AltoBoton = 46;

    /// <summary>
    /// Read from the business profile theme on every access, so bars built after a theme change
    /// take the new colour, while existing bars keep the colour they were created with.
    /// </summary>
    public static Color ColorBarra => Infrastructure.PerfilesNegocio.Tema.Barra;

    /// <summary>Barra de herramientas horizontal (se añade con Dock = Top).</summary>
    public static Panel BarraHerramientas()
    {
        // AutoSize with GrowAndShrink plus WrapContents lets the bar grow into extra rows when the
        // buttons do not fit the window width, never shrinking below AltoBarra.
        var barra = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            MinimumSize = new Size(0, AltoBarra),
            Padding = new Padding(2, 2, 2, 0),
            BackColor = ColorBarra
        };
        // Los botones alineados a la izquierda; el resto de controles centrados.
        barra.ControlAdded += (s, e) =>
        {
            // Icon buttons keep the margin set in BotonBarra; every other control gets a left gap
            // of 10 that separates it from the buttons before it.
            if (e.Control is FontAwesome.Sharp.IconButton) return;
            e.Control.Anchor = AnchorStyles.Left;
            e.Control.Margin = new Padding(10, 3, 3, 3);
        };
        return barra;
    }

    /// <summary>Botón de la barra, siempre del mismo tamaño mínimo (icono delante del texto), con la fuente heredada del formulario.</summary>
    public static FontAwesome.Sharp.IconButton BotonBarra(Panel barra, FontAwesome.Sharp.IconChar icono,
        string texto, EventHandler click, int ancho = 105)
    {
        // The text starts with a space to keep a gap after the icon; GrowOnly lets a long text
        // widen the button past ancho, but never below it.
        var b = new FontAwesome.Sharp.IconButton
        {
            IconChar = icono,
            IconColor = Color.White,
            IconSize = 20,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            FlatStyle = FlatStyle.Flat,
            TextImageRelation = TextImageRelation.ImageBeforeText,
            Text = " " + texto,
            Cursor = Cursors.Hand,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            MinimumSize = new Size(ancho, AltoBoton),
            Size = new Size(ancho, AltoBoton),
            Padding = new Padding(4, 0, 6, 0),
            Margin = new Padding(2, 0, 2, 2)
        };
        // Without a border, the transparent button shows only the bar colour behind it.
        b.FlatAppearance.BorderSize = 0;
        b.Click += click;
        // A plain Panel has no flow layout, so the button is placed by hand just right of the
        // rightmost existing child. With no children, DefaultIfEmpty gives 0 and the first button
        // lands at x = 4; after a neighbour ending at Right = 109, the next lands at 113.
        if (barra is not FlowLayoutPanel)
        {
            int x = barra.Controls.OfType<Control>().Select(c => c.Right).DefaultIfEmpty(0).Max() + 4;
            b.Location = new Point(x, 2);
        }
        barra.Controls.Add(b);
        return b;
    }

    /// <summary>Panel de filtros: etiqueta + campo en cada «fila», con espaciado uniforme.</summary>
    public static FlowLayoutPanel PanelFiltros(DockStyle dock = DockStyle.Top)
        => new()
        {
            Dock = dock,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(4, 4, 4, 2)
        };

    /// <summary>Añade al panel un control de filtro con el margen estándar.</summary>
    public static T Fila<T>(FlowLayoutPanel panel, T control, int ancho = 0) where T : Control
    {
        // A width of 0 or less leaves the control's own width untouched.
        if (ancho > 0) control.Width = ancho;
        // Labels are forced to AutoSize so their text is never clipped inside the flowing row.
        if (control is Label { AutoSize: false } l0) l0.AutoSize = true;
        if (control is Button b0)
        {
            b0.AutoSize = true;
            b0.AutoSizeMode = AutoSizeMode.GrowOnly;
        }
        control.Anchor = AnchorStyles.Left;
        // A right margin of 6 separates each label from the field that follows it in the same row.
        control.Margin = new Padding(3, 3, 6, 3);
        panel.Controls.Add(control);
        return control;
    }

    /// <summary>Etiqueta de filtro sobre un control libre (p. ej. al lado de un DateTimePicker).</summary>
    public static Label Etiqueta(Control padre, string texto, int x, int y)
    {
        // The label sits 3 pixels below y so its text lines up with a field placed at the same y
        // through Poner.
        var l = new Label { Text = texto, AutoSize = true, Location = new Point(x, y + 3) };
        padre.Controls.Add(l);
        return l;
    }

    /// <summary>Coloca un control libre dentro del panel de filtros.</summary>
    public static T Poner<T>(Control padre, T control, int x, int y, int ancho) where T : Control
    {
        // Location only takes effect when padre positions children by coordinates; a
        // FlowLayoutPanel such as the one from PanelFiltros ignores it and places controls by
        // order.
        control.Location = new Point(x, y);
        control.Width = ancho;
        padre.Controls.Add(control);
        return control;
    }

    /// <summary>Rejilla de listado (llena el área de trabajo; las columnas se añaden aparte).</summary>
    public static DataGridView Rejilla(bool soloLectura = true)
        => new()
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            ReadOnly = soloLectura,
            RowHeadersVisible = false,
            BackgroundColor = SystemColors.Window,
            MultiSelect = false,
            ColumnHeadersHeightSizeMode =
                DataGridViewColumnHeadersHeightSizeMode.AutoSize
        };

    /// <summary>
    /// Seleccionar con el botón derecho también (estándar de todas las rejillas):
    /// si el click cae sobre una fila no seleccionada, la selecciona antes de que el
    /// evento del menú contextual pregunte por qué fila fue — así el menú de clic
    /// derecho actúa sobre el registro en el que te has parado, sin marcarlo aparte.
    /// Lo seleccionado (con Ctrl, etc.) no se toca. Los clics del botón izquierdo
    /// siguen su camino normal.
    /// </summary>
    public static void SeleccionarConBotonDerecho(DataGridView dg)
        => dg.CellMouseDown += (s, e) =>
        {
            // A RowIndex of -1 is the column header row; those clicks and all non-right clicks are
            // left alone.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            var fila = dg.Rows[e.RowIndex];
            if (!fila.Selected)
            {
                // An unselected row replaces the whole selection, whereas a right click inside an
                // existing multi-row selection keeps that selection.
                dg.ClearSelection();
                fila.Selected = true;
            }
            // La celda «actual» decide la fila de todo evento que mire por la celda
            // activa; si está en otra fila, se mueve a la del clic conservando la
            // selección que hubiera.
            if (dg.CurrentCell?.RowIndex == e.RowIndex) return;
            // Assigning CurrentCell can reset which rows are selected, so the selection is
            // captured first and restored afterwards.
            var seleccion = dg.SelectedRows.Cast<DataGridViewRow>().ToList();
            // Math.Max turns a column index of -1 (the row header area) into the first cell, since
            // -1 is not a valid cell index.
            dg.CurrentCell = fila.Cells[Math.Max(0, e.ColumnIndex)];
            foreach (var r in seleccion) r.Selected = true;
        };

    /// <summary>
    /// Columnas uniformes. <paramref name="rellenar"/> las deja repartirse el ancho
    /// sobrante (Fill); las de solo lectura llevan fondo gris claro.
    /// </summary>
    public static DataGridViewTextBoxColumn Col(string propiedad, string titulo, int ancho,
        string? formato = null, bool derecha = false, bool soloLectura = false, bool rellenar = false, bool oculta = false)
    {
        // Name and DataPropertyName both take propiedad, so the column binds to that property and
        // can also be found by the same name.
        var c = new DataGridViewTextBoxColumn
        {
            Name = propiedad,
            DataPropertyName = propiedad,
            HeaderText = titulo,
            Width = ancho,
            ReadOnly = soloLectura,
            Visible = !oculta,
            AutoSizeMode = rellenar
                ? DataGridViewAutoSizeColumnMode.Fill
                : DataGridViewAutoSizeColumnMode.None
        };
        // formato is a .NET format string applied to displayed values; for example, "N2" shows
        // 1234.5 with two decimals and group separators of the current culture.
        if (formato != null) c.DefaultCellStyle.Format = formato;
        if (derecha) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // This only colours the cells; whether they can be edited depends on ReadOnly above and on
        // the grid's own ReadOnly.
        if (soloLectura) c.DefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
        return c;
    }

    /// <summary>
    /// Business-rule exceptions appear with a warning icon and everything else with an error icon;
    /// both show only the exception message.
    /// </summary>
    public static void Error(IWin32Window owner, Exception ex)
        => MessageBox.Show(owner, ex.Message, "Zalvolin",
            MessageBoxButtons.OK, ex is Services.ReglaNegocioException
                ? MessageBoxIcon.Warning : MessageBoxIcon.Error);

    /// <summary>
    /// Only an explicit Yes returns true; No or closing the box returns false.
    /// </summary>
    public static bool Confirmar(IWin32Window owner, string texto)
        => MessageBox.Show(owner, texto, "Confirmar",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>Cuadro de diálogo sencillo para pedir un texto (archivar, rechazar...).</summary>
    public static string? PedirTexto(IWin32Window owner, string titulo, string pregunta, string valor = "")
    {
        // The form is disposed when the method returns, which is after its text has been read.
        using var f = new Form
        {
            Text = titulo,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(420, 120)
        };
        var lbl = new Label { Text = pregunta, Location = new Point(12, 12), AutoSize = true };
        var txt = new TextBox { Text = valor, Location = new Point(12, 36), Width = 396 };
        // Because DialogResult is set on the buttons, clicking one closes the modal form with no
        // click handler.
        var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Location = new Point(242, 76), Width = 80 };
        var no = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(328, 76), Width = 80 };
        f.Controls.AddRange(new Control[] { lbl, txt, ok, no });
        // Enter triggers Aceptar and Escape triggers Cancelar.
        f.AcceptButton = ok;
        f.CancelButton = no;
        // Cancelling or closing returns null, while accepting returns the trimmed text, which may
        // be an empty string, so callers must tell null from "".
        return f.ShowDialog(owner) == DialogResult.OK ? txt.Text.Trim() : null;
    }

    /// <summary>
    /// Any value not listed, whatever its name, is shown as Efectivo.
    /// </summary>
    public static string Texto(Models.FormaPago fp) => fp switch
    {
        Models.FormaPago.Domiciliacion => "Domiciliación",
        Models.FormaPago.Transferencia => "Transferencia",
        Models.FormaPago.Tarjeta => "Tarjeta",
        Models.FormaPago.Cheque => "Cheque",
        Models.FormaPago.Financiado => "Financiado",
        Models.FormaPago.Paypal => "PayPal",
        Models.FormaPago.Otro => "Otro",
        _ => "Efectivo"
    };

    /// <summary>Texto del estado del cobro en los listados.</summary>
    public static string Texto(Models.EstadoCobro e) => e switch
    {
        Models.EstadoCobro.Cobrada => "Cobrada",
        Models.EstadoCobro.Parcial => "Cobro parcial",
        Models.EstadoCobro.Vencida => "Vencida",
        Models.EstadoCobro.Anulada => "Anulada",
        Models.EstadoCobro.Borrador => "Borrador",
        _ => "Pendiente"
    };

    /// <summary>Color del estado en los listados (verde·naranja·rojo·gris·azul).</summary>
    public static Color ColorDe(Models.EstadoCobro e) => e switch
    {
        Models.EstadoCobro.Cobrada => Color.SeaGreen,
        Models.EstadoCobro.Parcial => Color.DarkOrange,
        Models.EstadoCobro.Vencida => Color.Crimson,
        Models.EstadoCobro.Anulada => Color.Gray,
        Models.EstadoCobro.Borrador => Color.DimGray,
        _ => Color.DarkBlue
    };

    /// <summary>Elemento texto/valor para combos de filtros.</summary>
    public sealed class Item<T>
    {
        public string Texto { get; set; } = "";
        public T Valor { get; set; } = default!;
        public Item(string texto, T valor) { Texto = texto; Valor = valor; }
        /// <summary>
        /// Returning Texto lets a ComboBox show the caption without a DisplayMember, while Valor
        /// carries the value used for filtering.
        /// </summary>
        public override string ToString() => Texto;
    }

    /// <summary>
    /// Aviso de la barra de estado de la ventana principal: <paramref name="cadaHora"/> corre cada
    /// hora mientras la ventana está abierta. Devuelve el refresco del aviso, que llama a
    /// <paramref name="escribe"/> en el hilo de la ventana y no hace nada una vez cerrada.
    /// </summary>
    public static Action AvisoCadaHora(Form principal, Action cadaHora, Action escribe)
    {
        System.Windows.Forms.Timer timer = new() { Interval = 60 * 60 * 1000 };
        timer.Tick += (_, _) => cadaHora();
        timer.Start();
        bool cerrada = false;
        principal.FormClosed += (_, _) =>
        {
            cerrada = true;
            timer.Stop();
            timer.Dispose();
        };
        return () =>
        {
            if (cerrada || principal.IsDisposed || !principal.IsHandleCreated) return;
            if (principal.InvokeRequired) principal.BeginInvoke(escribe);
            else escribe();
        };
    }
}

/// <summary>
/// Etiqueta y Poner también como métodos del contenedor (<c>grupo.Poner(...)</c>); en UiKit
/// siguen siendo estáticos normales para quien los importa con <c>using static</c>.
/// </summary>
public static class UiKitExtensiones
{
    public static Label Etiqueta(this Control padre, string texto, int x, int y) => UiKit.Etiqueta(padre, texto, x, y);

    public static T Poner<T>(this Control padre, T control, int x, int y, int ancho) where T : Control
        => UiKit.Poner(padre, control, x, y, ancho);
}
