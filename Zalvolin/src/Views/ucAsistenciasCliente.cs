/*
 * Shows members' access records in one of two modes, fixed at construction: a history of every
 * member, or a member's card where staff can also log a visit by hand. In both modes, Cargar is
 * the entry point. It stores the member id and, on a card, switches between the unsaved notice and
 * the content, then refreshes the status box, the grid with its summary, and the chart. The
 * filters reload only the grid or only the chart. Registrar sends a manual record to
 * AccesosService and then reloads everything. The static AccesosService.Cambiado event triggers
 * the same reload on the UI thread. The shared state is _clienteId, the pass found by CargarEstado
 * and used by Registrar, and the two flags that tell whether staff edited the time picker.
 */
using Zalvolin.Controls;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Services;
using FontAwesome.Sharp;

namespace Zalvolin.Views;

/// <summary>Listado, tarjeta y registro de asistencias.<para>
/// - Histórico: <see cref="Cargar"/> sin cliente; entradas y salidas de todos.
/// - Tarjeta (ficha del cliente): la pestaña de la ficha del cliente.
/// Da de alta una entrada o una salida a mano, con fecha y hora editables (accesos olvidados).
/// El recuadro de estado se colorea según el cliente esté dentro o fuera.
/// En ambos, la vista se recarga con los cambios de accesos y la casilla del bono muestra el nombre
/// y las sesiones que le quedan.</para></summary>
public class ucAsistenciasCliente : UserControl
{
    /// <summary>
    /// One service instance serves every load and registration; Registrar also passes it to
    /// ResultadoAccesoUi.Mostrar.
    /// </summary>
    private readonly AccesosService _svc = new();

    /// <summary>
    /// The entry colour is shared by the entry button and the "inside" status text; the next colour
    /// is for the exit button.
    /// </summary>
    private static readonly Color ColorEntrada = Color.FromArgb(46, 139, 87);
    private static readonly Color ColorSalida = Color.FromArgb(70, 90, 110);
    /// <summary>
    /// These are background colours for the status box, chosen in CargarEstado according to whether
    /// the member is inside.
    /// </summary>
    private static readonly Color ColorDentro = Color.FromArgb(225, 243, 231);
    private static readonly Color ColorFuera = Color.FromArgb(240, 241, 243);
    /// <summary>
    /// Decides the grid columns and the layout, and whether the card-only controls exist; in
    /// history mode all the nullable fields below stay null, so every method that uses them checks
    /// first.
    /// </summary>
    private readonly bool _fichaCliente;
    /// <summary>
    /// Null in history mode and for an unsaved member; Cargar keeps only positive ids.
    /// </summary>
    private int? _clienteId;
    /// <summary>
    /// Set by CargarEstado to the first usable pass, or null; Registrar reads its Id only when the
    /// checkbox is visible and ticked.
    /// </summary>
    private Bono? _bono;
    /// <summary>
    /// True once staff change the picker by hand; Registrar then uses the picker value instead of
    /// the current time, and the timer stops overwriting it.
    /// </summary>
    private bool _horaTocada;
    /// <summary>
    /// Lock raised by PonerAhora so that its own write to the picker does not set _horaTocada.
    /// </summary>
    private bool _ajustandoHora;
    /// <summary>
    /// The font last used by AplicarEstilos; if it is the same, fonts and sizes are not rebuilt.
    /// </summary>
    private Font? _fuenteEstilos;

    // Histórico y grupo «Ver»
    private readonly DateTimePicker dtpDesde;
    private readonly DateTimePicker dtpHasta;
    private readonly NumericUpDown nudAnio;
    private readonly CheckBox chkDenegados;
    private readonly DataGridView dg;
    private readonly GraficoBarras grafico;
    private readonly Label lblResumen;
    private readonly Panel pnlContenido;             // envuelve lo común cuando hay tarjeta

    // Solo en la tarjeta
    private readonly Label lblSinGuardar;            // ficha sin guardar todavía
    private readonly TableLayoutPanel? pnlRegistro;  // estado del cliente + registro a mano
    private readonly Label? lblEstado;               // «Dentro desde las…» / «Fuera»
    private readonly Label? lblEstadoDetalle;        // actividad de la entrada o hora de salida
    private readonly Label? lblTituloRegistro;       // «Registrar a mano»
    private readonly Label? lblSinModulo;            // el módulo accesos no está en la licencia
    private readonly DateTimePicker? dtpCuando;      // fecha y hora del evento (editable)
    private readonly TextBox? txtNota;
    private readonly CheckBox? chkBono;              // descontar la sesión del bono al entrar
    private readonly IconButton? btnEntrada;
    private readonly IconButton? btnSalida;
    private readonly System.Windows.Forms.Timer? _reloj; // mantiene la hora actual mientras no se edite

    /// <summary>Atajo a la traducción. Los controles se crean con el texto; lo que va en mensajes
    /// generados sobre la marcha se resuelve además en cada uso.</summary>
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// The parameterless form opens the history mode.
    /// </summary>
    public ucAsistenciasCliente() : this(false) { }

    public ucAsistenciasCliente(bool fichaCliente)
    {
        _fichaCliente = fichaCliente;
        Dock = DockStyle.Fill;

        // ---- filtros arriba ----
        Panel arriba = new() { Dock = DockStyle.Top, Height = 36 };
        UiKit.Etiqueta(arriba, "Desde", 6, 6);
        // The default range runs from one month ago to today.
        dtpDesde = UiKit.Poner(arriba, new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddMonths(-1) }, 48, 6, 100);
        UiKit.Etiqueta(arriba, "hasta", 156, 6);
        dtpHasta = UiKit.Poner(arriba, new DateTimePicker { Format = DateTimePickerFormat.Short, Value = DateTime.Today }, 195, 6, 100);
        chkDenegados = UiKit.Poner(arriba, new CheckBox { Text = "Ver denegados", AutoSize = true }, 305, 8, 110);
        UiKit.Etiqueta(arriba, "Año de la gráfica", 440, 6);
        // The chart year is limited to 2000–2100 and starts at the current year.
        nudAnio = UiKit.Poner(arriba, new NumericUpDown { Minimum = 2000, Maximum = 2100, Value = DateTime.Today.Year }, 545, 6, 65);

        // The date range and the denied checkbox only affect the grid, so they reload the list;
        // only the year reloads the chart.
        dtpDesde.ValueChanged += (_, _) => CargarLista();
        dtpHasta.ValueChanged += (_, _) => CargarLista();
        chkDenegados.CheckedChanged += (_, _) => CargarLista();
        nudAnio.ValueChanged += (_, _) => CargarGrafica();

        // ---- resumen del histórico ----
        lblResumen = new Label { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };

        // ---- gráfica ----
        grafico = new GraficoBarras { Dock = DockStyle.Bottom, Height = 190 };

        // ---- rejilla ----
        dg = UiKit.Rejilla(soloLectura: true);
        dg.Columns.Add(UiKit.Col("FechaHora", "Fecha y hora", 135, "dd/MM/yyyy HH:mm"));
        // The member column appears only in history mode, because a card lists a single member.
        if (!fichaCliente) dg.Columns.Add(UiKit.Col("Cliente", "Cliente", 200));
        dg.Columns.Add(UiKit.Col("TipoMostrar", "Tipo", 80));
        dg.Columns.Add(UiKit.Col("Actividad", "Actividad", 140));
        dg.Columns.Add(UiKit.Col("Dispositivo", "Dispositivo", 90));
        dg.Columns.Add(UiKit.Col("Detalle", "Detalle", 250, null, false, rellenar: true));
        // Rows are coloured at paint time from their bound RegistroAcceso through ColorDe; index
        // -1 is the header row and is skipped.
        dg.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            if (dg.Rows[e.RowIndex].DataBoundItem is RegistroAcceso a)
                dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = ColorDe(a);
        };

        // ---- agrupación: el histórico (lista, resumen, rejilla y gráfica) queda aparte ----
        pnlContenido = new Panel { Dock = DockStyle.Fill };
        // On a card, the grid and the member's monthly chart sit side by side (58% and 42%) and
        // the summary goes beneath them.
        if (fichaCliente)
        {
            // A la derecha, la gráfica por meses de este cliente.
            TableLayoutPanel centroF = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            centroF.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            centroF.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            centroF.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grafico.Dock = DockStyle.Fill;
            dg.Margin = new Padding(0, 0, 6, 0);
            centroF.Controls.Add(dg, 0, 0);
            centroF.Controls.Add(grafico, 1, 0);
            pnlContenido.Controls.Add(centroF);
            pnlContenido.Controls.Add(lblResumen); // debajo de la rejilla
        }
        else
        {
            pnlContenido.Controls.Add(dg);
            pnlContenido.Controls.Add(lblResumen); // encima de la gráfica
            pnlContenido.Controls.Add(grafico);
        }
        // WinForms docks the controls added last first, so the filter bar takes the top edge
        // before the grid fills the rest; on a card, pnlRegistro is added later still and ends up
        // above the filters.
        pnlContenido.Controls.Add(arriba);

        // ---- aviso de ficha sin guardar (solo tarjeta) ----
        lblSinGuardar = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.DimGray,
            Visible = false,
            Text = T("Asistencia_GuardeCliente", "Guarde el cliente para registrar y consultar sus asistencias."),
        };

        // These controls exist only on a card: the status box on the left, the manual form in the
        // middle, and the buttons or the licence notice on the right.
        if (fichaCliente)
        {
            // Registro a mano y estado del cliente, arriba de la pestaña.
            pnlRegistro = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(10, 8, 10, 8),
                BackColor = Color.FromArgb(247, 248, 250),
            };
            // The first column is 250 px wide; AplicarEstilos widens it when the status text needs
            // more room.
            pnlRegistro.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            pnlRegistro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pnlRegistro.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            Panel pnlEstado = new()
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 12, 0),
                BackColor = ColorFuera,
                Padding = new Padding(10, 6, 6, 6),
                MinimumSize = new Size(0, 74),
            };
            lblEstadoDetalle = new Label { Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = ContentAlignment.TopLeft };
            lblEstado = new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft };
            // The detail label is added before the title so that the title docks at the top first
            // and the detail fills the space below it.
            pnlEstado.Controls.Add(lblEstadoDetalle);
            pnlEstado.Controls.Add(lblEstado);

            TableLayoutPanel formR = new()
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 4,
                Margin = new Padding(0),
            };
            formR.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            formR.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            formR.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            lblTituloRegistro = new Label { AutoSize = true, Text = T("Asistencia_RegistrarAMano", "Registrar a mano"), Margin = new Padding(0, 0, 0, 4) };
            formR.Controls.Add(lblTituloRegistro, 0, 0);
            formR.SetColumnSpan(lblTituloRegistro, 3);

            formR.Controls.Add(new Label { AutoSize = true, Text = T("Asistencia_FechaHora", "Fecha y hora"), Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 0) }, 0, 1);
            dtpCuando = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Width = 150, Margin = new Padding(0, 3, 6, 3) };
            // Any change that does not come from PonerAhora counts as a manual edit.
            dtpCuando.ValueChanged += (_, _) => { if (!_ajustandoHora) _horaTocada = true; };
            formR.Controls.Add(dtpCuando, 1, 1);
            LinkLabel lnkAhora = new() { AutoSize = true, Text = T("Asistencia_Ahora", "Ahora"), Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 0) };
            lnkAhora.LinkClicked += (_, _) => PonerAhora();
            formR.Controls.Add(lnkAhora, 2, 1);

            formR.Controls.Add(new Label { AutoSize = true, Text = T("Asistencia_Nota", "Nota (opcional)"), Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 0) }, 0, 2);
            txtNota = new TextBox { Dock = DockStyle.Fill, MaxLength = 200, Margin = new Padding(0, 3, 0, 3) };
            formR.Controls.Add(txtNota, 1, 2);
            formR.SetColumnSpan(txtNota, 2);

            // Stays hidden until CargarEstado finds a usable pass.
            chkBono = new CheckBox { AutoSize = true, Visible = false, Margin = new Padding(0, 4, 0, 0) };
            formR.Controls.Add(chkBono, 0, 3);
            formR.SetColumnSpan(chkBono, 3);

            FlowLayoutPanel botonesR = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(12, 0, 0, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            btnEntrada = BotonGrande(IconChar.ArrowRightToBracket, T("Asistencia_RegistrarEntrada", "Registrar entrada"), ColorEntrada);
            btnSalida = BotonGrande(IconChar.ArrowRightFromBracket, T("Asistencia_RegistrarSalida", "Registrar salida"), ColorSalida);
            // These type strings are the same ones that CargarEstado and CargarLista compare
            // against.
            btnEntrada.Click += (_, _) => Registrar("entrada");
            btnSalida.Click += (_, _) => Registrar("salida");
            botonesR.Controls.Add(btnEntrada);
            botonesR.Controls.Add(btnSalida);
            // Shown in place of the buttons when the licence lacks the access module; its text is
            // built once, here.
            lblSinModulo = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(300, 0),
                ForeColor = Color.DimGray,
                Visible = false,
                Text = "El módulo «" + LicenciaUi.Nombre("accesos") + "» no está incluido en su licencia actual: puede consultar el histórico, pero no registrar accesos.",
            };
            botonesR.Controls.Add(lblSinModulo);

            pnlRegistro.Controls.Add(pnlEstado, 0, 0);
            pnlRegistro.Controls.Add(formR, 1, 0);
            pnlRegistro.Controls.Add(botonesR, 2, 0);

            pnlContenido.Controls.Add(pnlRegistro);

            // La hora del recuadro «Ahora» se actualiza mientras no se haya tocado; si se ha tocado, no se pisa.
            _reloj = new System.Windows.Forms.Timer { Interval = 20_000 };
            _reloj.Tick += (_, _) => { if (!_horaTocada && Visible) PonerAhora(); };
            Disposed += (_, _) => _reloj.Dispose();
        }

        // Cuando cambian los accesos se recarga todo: el recuadro de estado, la rejilla, el resumen y
        // la gráfica. La suscripción es estática: se quita al destruir el control.
        Action alCambiarAccesos = () => { if (!IsDisposed && IsHandleCreated) BeginInvoke(() => { if (Visible && (_clienteId.HasValue || !_fichaCliente)) Cargar(_clienteId); }); };
        AccesosService.Cambiado += alCambiarAccesos;
        Disposed += (_, _) => AccesosService.Cambiado -= alCambiarAccesos;

        // Both fill the control; on a card, Cargar shows exactly one of them, and in history mode
        // the notice stays hidden.
        Controls.Add(pnlContenido);
        Controls.Add(lblSinGuardar);
    }

    /// <summary>Botón grande de la tarjeta: icono y texto a color.</summary>
    private static IconButton BotonGrande(IconChar icono, string texto, Color color) => new()
    {
        IconChar = icono,
        IconColor = Color.White,
        IconSize = 26,
        ForeColor = Color.White,
        BackColor = color,
        FlatStyle = FlatStyle.Flat,
        TextImageRelation = TextImageRelation.ImageBeforeText,
        ImageAlign = ContentAlignment.MiddleLeft,
        Text = " " + texto,
        Size = new Size(190, 58),
        Margin = new Padding(0, 0, 8, 0),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0 },
    };

    /// <summary>
    /// Denied records are drawn in crimson, and records whose Concepto is exactly "Acceso forzado"
    /// in orange; everything else is black.
    /// </summary>
    public static Color ColorDe(RegistroAcceso a)
    {
        if (a.Tipo == "denegado") return Color.Crimson;
        if (a.Concepto == "Acceso forzado") return Color.DarkOrange; // entrada forzada a mano
        return Color.Black;
    }

    /// <summary><paramref name="clienteId"/> = null al abrir desde el menú (histórico); con un número
    /// se abre en su ficha.</summary>
    public void Cargar(int? clienteId)
    {
        // Zero or negative ids count as no member, so Cargar(0) on a card shows the unsaved
        // notice.
        int? anterior = _clienteId;
        _clienteId = clienteId is > 0 ? clienteId : null;
        if (_fichaCliente)
        {
            bool sinGuardar = !_clienteId.HasValue;
            lblSinGuardar.Visible = sinGuardar;
            pnlContenido.Visible = !sinGuardar;
            // With no member, only the timer needs stopping: CargarLista and CargarGrafica return
            // at once in this case.
            if (sinGuardar)
            {
                _reloj?.Stop();
            }
            else
            {
                // Fonts are sized before the status is filled. PonerAhora clears any edited time
                // left over from the previous member; a time edited for this member is kept.
                AplicarEstilos();
                if (_clienteId != anterior || !_horaTocada) PonerAhora();
                _reloj?.Start();
                CargarEstado();
            }
        }
        // In history mode these always run with a null id, which lists every member.
        CargarLista();
        CargarGrafica();
    }

    /// <summary>Tipos de letra del recuadro de estado y de los botones, a partir del tipo de letra del
    /// control. Si cambia, se vuelven a medir.</summary>
    private void AplicarEstilos()
    {
        Font fuenteBase = Font;
        // The null checks make this a no-op outside a card.
        if (Equals(fuenteBase, _fuenteEstilos) || pnlRegistro == null || lblEstado == null || lblTituloRegistro == null
            || btnEntrada == null || btnSalida == null) return;
        _fuenteEstilos = fuenteBase;
        // For a 9 pt base font, the status text becomes 12 pt bold and the buttons 10 pt bold.
        lblEstado.Font = new Font(fuenteBase.FontFamily, fuenteBase.Size + 3, FontStyle.Bold);
        lblTituloRegistro.Font = new Font(fuenteBase, FontStyle.Bold);
        Font fuenteBoton = new(fuenteBase.FontFamily, fuenteBase.Size + 1, FontStyle.Bold);
        foreach (IconButton boton in new[] { btnEntrada, btnSalida })
        {
            boton.Font = fuenteBoton;
            // Width is the text width plus the 26 px icon plus 30, but never under 190; height is
            // twice the font height plus 16, never under 58.
            int ancho = TextRenderer.MeasureText(boton.Text, fuenteBoton).Width + boton.IconSize + 30;
            boton.Size = new Size(Math.Max(190, ancho), Math.Max(58, fuenteBoton.Height * 2 + 16));
        }
        lblEstado.Height = Math.Max(30, lblEstado.Font.Height + 8);
        // The longest "inside" text is measured so that the status column fits it, never going
        // under 250 px.
        int anchoLateral = TextRenderer.MeasureText("● Dentro desde las 00:00", lblEstado.Font).Width + 30;
        pnlRegistro.ColumnStyles[0].Width = Math.Max(250, anchoLateral);
    }

    /// <summary>Pone el selector con la fecha y la hora actuales, sin que cuente como edición.
    /// El cerrojo evita que el cambio marque la hora como tocada.</summary>
    private void PonerAhora()
    {
        // History mode has no picker.
        if (dtpCuando == null) return;
        _ajustandoHora = true;
        // The finally releases the lock even if setting Value throws.
        try { dtpCuando.Value = DateTime.Now; }
        finally { _ajustandoHora = false; }
        // Cleared after the write so that the next registration uses the live time.
        _horaTocada = false;
    }

    /// <summary>Recuadro «Control actual» (entró / salió / cuándo) y el check del bono. Se usa solo dentro de la tarjeta.</summary>
    private void CargarEstado()
    {
        // Runs only on a card with a saved member.
        if (pnlRegistro == null || !_clienteId.HasValue) return;
        try
        {
            // Módulo accesos fuera de la licencia: se deja consultar pero no registrar.
            bool permiteRegistrar = LicenciaService.Permite("accesos");
            btnEntrada!.Visible = btnSalida!.Visible = permiteRegistrar;
            lblSinModulo!.Visible = !permiteRegistrar;
            dtpCuando!.Enabled = txtNota!.Enabled = permiteRegistrar;

            RegistroAcceso? ultimo = _svc.UltimoMovimiento(_clienteId.Value);
            // The member counts as inside only when the latest movement is an entry; no movement
            // or an exit shows "Fuera".
            bool dentro = ultimo != null && ultimo.Tipo == "entrada";
            lblEstado!.Parent!.BackColor = dentro ? ColorDentro : ColorFuera;
            lblEstado.ForeColor = dentro ? ColorEntrada : Color.FromArgb(90, 90, 90);
            lblEstado.Text = dentro ? $"● Dentro desde las {ultimo!.FechaHora:HH:mm}" : "○ Fuera";
            // Three cases: with no movement, "has not entered today"; when inside, the activity or
            // a generic inside text; otherwise the exit time.
            lblEstadoDetalle!.Text = ultimo == null ? T("Asistencia_HoyNoHaEntrado", "Hoy no ha entrado.")
                : dentro ? (string.IsNullOrEmpty(ultimo.Actividad) ? T("Asistencia_ConstaDentro", "Consta dentro del centro.") : ultimo.Actividad)
                : $"Salió a las {ultimo!.FechaHora:HH:mm}.";

            // Si tiene bono utilizable se le ofrece descontar la sesión al entrar.
            _bono = null;
            // A pass is offered only when both the access and pass modules are licensed, and only
            // the first usable one is taken.
            if (permiteRegistrar && LicenciaService.Permite("bonos"))
                _bono = new BonosService().Utilizables(_clienteId.Value).FirstOrDefault();
            // Unticked on every load, so a tick left over from before never uses up a session.
            chkBono!.Checked = false;
            chkBono.Visible = _bono != null;
            if (_bono != null) chkBono.Text = $"Descontar también una sesión del bono «{_bono.Nombre}» (le quedan {_bono.Saldo})";
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void Registrar(string tipo)
    {
        if (!_clienteId.HasValue) return; // el botón solo se usa en la tarjeta (ya hay cliente)
        if (!LicenciaUi.Exigir(FindForm(), "accesos")) return; // sin el módulo accesos ni se registra ni se descuenta nada
        try
        {
            // El momento que ha puesto a mano, o ahora mismo si no lo ha tocado.
            DateTime cuando = _horaTocada && dtpCuando != null ? dtpCuando.Value : DateTime.Now;
            // When the box is hidden or unticked, the id is null and the service records the visit
            // without touching any pass.
            int? bonoId = chkBono!.Visible && chkBono.Checked ? _bono?.Id : null;
            // The service returns the outcome rather than throwing for a refusal; the branches
            // below pick how to show it.
            ResultadoAcceso r = _svc.RegistrarManual(_clienteId.Value, tipo, cuando, txtNota!.Text, bonoId);
            // This is a normal, unforced success. Example: an entry at 10:15 that used a pass,
            // with no warnings, shows "Entrada registrada a las 10:15. Se ha descontado una sesión
            // del bono." as a success.
            if (r.Permitido && !r.Forzado)
            {
                string movimiento = tipo == "entrada" ? "Entrada" : "Salida";
                string mensaje = movimiento + $" registrada a las {r.FechaHora:HH:mm}."
                    + (r.ConsumoBonoId != null ? " Se ha descontado una sesión del bono." : "")
                    + (r.Avisos.Count > 0 ? " " + string.Join(" ", r.Avisos) : "");
                // Any warning starting "No se descontó" turns the message into a warning.
                if (r.Avisos.Any(a => a.StartsWith("No se descontó", StringComparison.Ordinal)))
                    Avisos.Aviso(this, mensaje); else Avisos.Exito(this, mensaje);
            }
            else if (r.Motivo == MotivoAcceso.LecturaRepetida)
                Avisos.Aviso(this, r.Mensaje);
            else ResultadoAccesoUi.Mostrar(FindForm(), _svc, r);
            // This runs after every outcome that did not throw. After an exception, the note and
            // the edited time are kept so staff can retry.
            txtNota!.Clear();
            PonerAhora(); // la hora de partida para el siguiente
            CargarEstado();
            CargarLista();
            CargarGrafica();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void CargarLista()
    {
        // El diseñador ejecuta el constructor y puede disparar eventos antes de montar los controles.
        if (dg == null || (_fichaCliente && !_clienteId.HasValue)) return;
        try
        {
            // On a card the member id narrows the list; in history mode null brings everyone.
            // Denied records are included only when the box is ticked.
            List<RegistroAcceso> lista = _svc.Listar(dtpDesde.Value, dtpHasta.Value,
                _clienteId, chkDenegados.Checked);
            dg.DataSource = lista;
            // Example: three entries (two on Monday, one on Tuesday) and two exits give "5
            // apunte(s) · 3 entrada(s) en 2 día(s)". The denied count is appended only when the
            // box is ticked.
            int entradas = lista.Count(a => a.Tipo == "entrada");
            int dias = lista.Where(a => a.Tipo == "entrada").Select(a => a.FechaHora.Date).Distinct().Count();
            lblResumen.Text = $"{lista.Count} apunte(s) · {entradas} entrada(s) en {dias} día(s)"
                + (chkDenegados.Checked ? $" · {lista.Count(a => a.Tipo == "denegado")} denegado(s)" : "");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void CargarGrafica()
    {
        // Ídem: el diseñador puede disparar el evento del selector de año antes de crear la gráfica.
        if (grafico == null || (_fichaCliente && !_clienteId.HasValue)) return;
        try
        {
            // The chart follows the selected year and the same member filter as the list.
            List<AsistenciasMes> datos = _svc.PorMes((int)nudAnio.Value, _clienteId);
            // Month names always come from the es-ES culture, whatever the UI language.
            string[] nombres = System.Globalization.CultureInfo.GetCultureInfo("es-ES").DateTimeFormat.AbbreviatedMonthNames;
            // Mes is 1-based, hence the -1 when indexing the names; only the months that PorMes
            // returns get a bar.
            grafico.Establecer($"Asistencias de {nudAnio.Value} (entradas por mes)",
                datos.Select(m => nombres[m.Mes - 1]).ToArray(),
                datos.Select(m => (double)m.Entradas).ToArray());
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}
