/*
 * Builds the desk screen for booking places in sessions. A filter bar (date, day or week view,
 * activity, show cancelled) sits above two grids: sessions (Hueco) at the top and their bookings
 * (ReservaDetalle) at the bottom. Every filter change and every ReservasService.Cambiado
 * notification runs Cargar. Cargar reloads both lists from ReservasService for the range Rango
 * gives, then reselects the session that was current. The toolbar actions read the current row of
 * one grid, confirm or ask for input in a modal dialog, and call the service without reloading
 * themselves. Cambiar can also deduct or refund a prepaid pass through OfrecerBono.
 */
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin;

/// <summary>Reservas de plaza: las sesiones del día (o semana) con sus plazas ocupadas y las reservas de cada sesión. Se reserva una plaza indicando el cliente.</summary>
public class frmReservas : FormBase
{
    /// <summary>
    /// dgHuecos is bound to _huecos and dgReservas to _reservas; both lists are replaced as a whole
    /// on every Cargar.
    /// </summary>
    private readonly DataGridView dgHuecos, dgReservas;
    private readonly DateTimePicker dtpFecha;
    private readonly ComboBox cmbVista, cmbActividad;
    private readonly CheckBox chkCanceladas;
    private readonly Label lblResumen;
    private readonly ReservasService _svc = new();
    private List<Hueco> _huecos = new();
    private List<ReservaDetalle> _reservas = new();
    /// <summary>
    /// Strike-out font for cancelled sessions, created on first use by the row painter and disposed
    /// when the form closes.
    /// </summary>
    private Font? _fuenteTachada;

    public frmReservas()
    {
        Text = "Citas y reservas"; ClientSize = new Size(1260, 640);

        var tb = UiKit.BarraHerramientas();
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.Plus, "Reservar", (_, _) => Reservar(), 100);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.Check, "Confirmar", (_, _) => Cambiar(EstadoReserva.Confirmada), 105);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.UserCheck, "Asistió", (_, _) => Cambiar(EstadoReserva.Asistio), 95);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.UserXmark, "Faltó", (_, _) => Cambiar(EstadoReserva.Falto), 85);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.Ban, "Cancelar", (_, _) => Cambiar(EstadoReserva.Cancelada), 100);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.CalendarXmark, "Anular sesión", (_, _) => AnularSesion(), 125);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.ChalkboardTeacher, IdiomaManager.GetTexto("Reservas_Profesor", "Profesor"), (_, _) => CambiarProfesor(), 100);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.Print, IdiomaManager.GetTexto("Citas_Justificante", "Justificante"), (s, _) => CitasAvisosUi.Desplegar(s, CitasAvisosUi.MenuJustificante(this, ReservaParaImprimir)), 120);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.Bell, IdiomaManager.GetTexto("Citas_Recordatorio", "Recordatorio"), (s, _) => CitasAvisosUi.Desplegar(s, CitasAvisosUi.MenuRecordatorio(this, ReservaParaImprimir, reserva: true)), 125);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.Clock, "Horarios", (_, _) => AbrirVentana<frmHorarios>(), 100);
        UiKit.BotonBarra(tb, FontAwesome.Sharp.IconChar.Xmark, "Cerrar", (_, _) => Close(), 85);

        var barra = new Panel { Dock = DockStyle.Top, Height = 38 };
        var btnAntes = UiKit.Poner(barra, new Button { Text = "◀" }, 8, 7, 32);
        dtpFecha = UiKit.Poner(barra, new DateTimePicker { Format = DateTimePickerFormat.Long, Value = DateTime.Today }, 44, 8, 250);
        var btnDespues = UiKit.Poner(barra, new Button { Text = "▶" }, 298, 7, 32);
        var btnHoy = UiKit.Poner(barra, new Button { Text = "Hoy" }, 336, 7, 55);
        cmbVista = UiKit.Poner(barra, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 400, 8, 85);
        cmbVista.Items.AddRange(new object[] { "Día", "Semana" }); cmbVista.SelectedIndex = 0;
        UiKit.Etiqueta(barra, "Actividad", 500, 8);
        cmbActividad = UiKit.Poner(barra, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 565, 8, 200);
        // The "(todas)" entry carries a null value, which ActividadFiltro passes on as "no
        // activity filter"; only activities marked Reservable are listed after it.
        cmbActividad.Items.Add(new UiKit.Item<int?>("(todas)", null));
        foreach (var a in ActividadesRepository.GetAll(true).Where(a => a.Reservable).OrderBy(a => a.Nombre)) cmbActividad.Items.Add(new UiKit.Item<int?>(a.Nombre, a.Id));
        cmbActividad.SelectedIndex = 0;
        chkCanceladas = UiKit.Poner(barra, new CheckBox { Text = "Ver canceladas", AutoSize = true }, 780, 10, 120);
        // The arrows move one week in week view and one day otherwise. Setting dtpFecha.Value
        // raises ValueChanged, which reloads, so no explicit Cargar is needed here.
        btnAntes.Click += (_, _) => { dtpFecha.Value = dtpFecha.Value.AddDays(cmbVista.SelectedIndex == 1 ? -7 : -1); };
        btnDespues.Click += (_, _) => { dtpFecha.Value = dtpFecha.Value.AddDays(cmbVista.SelectedIndex == 1 ? 7 : 1); };
        btnHoy.Click += (_, _) => { dtpFecha.Value = DateTime.Today; };
        // These handlers are attached after the combos get their initial index, so building the
        // bar triggers no reload; the constructor calls Cargar once at the end.
        dtpFecha.ValueChanged += (_, _) => Cargar();
        cmbVista.SelectedIndexChanged += (_, _) => Cargar();
        cmbActividad.SelectedIndexChanged += (_, _) => Cargar();
        chkCanceladas.CheckedChanged += (_, _) => Cargar();

        lblResumen = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };

        dgHuecos = UiKit.Rejilla(true); dgHuecos.Dock = DockStyle.Top; dgHuecos.Height = 215;
        dgHuecos.Columns.Add(UiKit.Col(nameof(Hueco.Fecha), "Fecha", 95, "ddd dd/MM"));
        dgHuecos.Columns.Add(UiKit.Col(nameof(Hueco.Franja), "Hora", 100));
        dgHuecos.Columns.Add(UiKit.Col(nameof(Hueco.Actividad), "Actividad", 240, null, rellenar: true));
        dgHuecos.Columns.Add(UiKit.Col(nameof(Hueco.Aula), "Aula", 120));
        dgHuecos.Columns.Add(UiKit.Col(nameof(Hueco.Profesor), IdiomaManager.GetTexto("Reservas_ColProfesor", "Profesor"), 160));
        dgHuecos.Columns.Add(UiKit.Col(nameof(Hueco.Ocupadas), "Ocupadas", 80, null, true));
        dgHuecos.Columns.Add(UiKit.Col(nameof(Hueco.Capacidad), "Plazas", 70, null, true));
        dgHuecos.Columns.Add(UiKit.Col(nameof(Hueco.Libres), "Libres", 70, null, true));
        // Cancelled sessions are gray with a strike-out font, full sessions crimson, and the rest
        // black. A null font makes the row fall back to the grid's font, so a row that stops being
        // cancelled loses the strike-out.
        dgHuecos.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex < 0 || dgHuecos.Rows[e.RowIndex].DataBoundItem is not Hueco h) return;
            var st = dgHuecos.Rows[e.RowIndex].DefaultCellStyle;
            st.ForeColor = h.Cancelada ? Color.Gray : h.Completo ? Color.Crimson : Color.Black;
            // The ??= builds the strike-out font once and shares it across all cancelled rows, so
            // painting does not allocate a font per row.
            st.Font = h.Cancelada ? _fuenteTachada ??= new Font(dgHuecos.Font, FontStyle.Strikeout) : null;
        };
        // Double-clicking a session opens the same booking flow as the Reservar button, for the
        // row just made current.
        dgHuecos.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Reservar(); };

        dgReservas = UiKit.Rejilla(true);
        dgReservas.Columns.Add(UiKit.Col(nameof(ReservaDetalle.Fecha), "Fecha", 95, "ddd dd/MM"));
        dgReservas.Columns.Add(UiKit.Col(nameof(ReservaDetalle.Franja), "Hora", 100));
        dgReservas.Columns.Add(UiKit.Col(nameof(ReservaDetalle.Actividad), "Actividad", 200));
        dgReservas.Columns.Add(UiKit.Col(nameof(ReservaDetalle.Cliente), "Cliente", 250, null, rellenar: true));
        dgReservas.Columns.Add(UiKit.Col(nameof(ReservaDetalle.Telefono), "Teléfono", 110));
        dgReservas.Columns.Add(UiKit.Col(nameof(ReservaDetalle.Estado), "Estado", 100));
        dgReservas.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex >= 0 && dgReservas.Rows[e.RowIndex].DataBoundItem is ReservaDetalle r)
                dgReservas.Rows[e.RowIndex].DefaultCellStyle.ForeColor = ColorDe(r.Estado);
        };
        // The Estado column shows the service's text for the enum value instead of its name;
        // FormattingApplied tells the grid the value needs no further conversion.
        dgReservas.CellFormatting += (_, e) =>
        {
            if (e.RowIndex >= 0 && dgReservas.Columns[e.ColumnIndex].DataPropertyName == nameof(ReservaDetalle.Estado) && e.Value is EstadoReserva es)
            { e.Value = Texto(es); e.FormattingApplied = true; }
        };

        // Docked controls added later are laid out first, so tb takes the top edge, barra sits
        // below it, lblResumen takes the bottom, and dgHuecos sits under barra.
        Controls.Add(dgReservas); Controls.Add(dgHuecos); Controls.Add(lblResumen); Controls.Add(barra); Controls.Add(tb);
        // Cambiado is static, so the handler is removed on FormClosed; without that, a closed form
        // would stay referenced and keep getting reload requests.
        ReservasService.Cambiado += AlCambiar;
        FormClosed += (_, _) => { ReservasService.Cambiado -= AlCambiar; _fuenteTachada?.Dispose(); };
        Cargar();
    }

    /// <summary>
    /// BeginInvoke queues Cargar on the UI thread to run after the current handler returns. The
    /// checks skip closed forms and forms whose handle does not exist yet, where BeginInvoke cannot
    /// post.
    /// </summary>
    private void AlCambiar() { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Cargar)); }

    /// <summary>
    /// Day view gives (d, d). Week view runs from the Monday Semana.Lunes returns for d to six days
    /// after it. For example, if that Monday is the 3rd, the range is the 3rd to the 9th.
    /// </summary>
    private (DateTime Desde, DateTime Hasta) Rango()
    {
        var d = dtpFecha.Value.Date;
        return cmbVista.SelectedIndex == 1 ? (Semana.Lunes(d), Semana.Lunes(d).AddDays(6)) : (d, d);
    }

    private int? ActividadFiltro => (cmbActividad.SelectedItem as UiKit.Item<int?>)?.Valor;

    private void Cargar()
    {
        // Guards against calls made before the constructor has created the lower grid and the
        // checkbox.
        if (dgReservas is null || chkCanceladas is null) return;
        try
        {
            var (desde, hasta) = Rango();
            // Rebinding the grid loses the current row, so the session's HorarioId is kept and the
            // first row with the same HorarioId is made current again after the reload.
            var seleccionado = (dgHuecos.CurrentRow?.DataBoundItem as Hueco)?.HorarioId;
            _huecos = _svc.Huecos(desde, hasta, ActividadFiltro);
            // Bookings are loaded for every session in the range, not just the selected one;
            // cancelled bookings come back only when the checkbox is ticked.
            _reservas = _svc.Reservas(desde, hasta, null, ActividadFiltro, chkCanceladas.Checked);
            dgHuecos.DataSource = _huecos;
            dgReservas.DataSource = _reservas;
            dgHuecos.ClearSelection();
            if (seleccionado is not null)
            {
                var f = dgHuecos.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.DataBoundItem is Hueco h && h.HorarioId == seleccionado);
                if (f is not null) dgHuecos.CurrentCell = f.Cells[0];
            }
            // The "por atender" count takes Pendiente and Confirmada bookings. For example, one
            // pending, one confirmed and one attended booking give "2 por atender". _avisoBono is
            // appended so a pass notice survives later reloads.
            var activas = _reservas.Count(r => r.EsActiva);
            lblResumen.Text = $"{_huecos.Count} sesión(es) · {activas} reserva(s) · {_reservas.Count(r => r.Estado == EstadoReserva.Pendiente || r.Estado == EstadoReserva.Confirmada)} por atender"
                              + (_huecos.Count == 0 ? " · No hay sesiones: defina las franjas en Horarios y marque la actividad como reservable." : "") + _avisoBono;
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
    /// <summary>
    /// Holds the last pass notice. Cambiar clears it and may set it, and every Cargar appends it to
    /// the summary.
    /// </summary>
    private string _avisoBono = "";

    private Hueco? HuecoSeleccionado() => dgHuecos.CurrentRow?.DataBoundItem as Hueco;
    private ReservaDetalle? ReservaSeleccionada() => dgReservas.CurrentRow?.DataBoundItem as ReservaDetalle;

    /// <summary>La reserva seleccionada, para el justificante y el recordatorio.</summary>
    private ReservaDetalle? ReservaParaImprimir() => ReservaSeleccionada();

    /// <summary>
    /// The session comes from the top grid and the client from ElegirCliente; a cancelled dialog
    /// ends here without calling the service, and service errors are shown through UiKit.Error.
    /// </summary>
    private void Reservar()
    {
        var h = HuecoSeleccionado();
        if (h is null) { MessageBox.Show(this, "Seleccione una sesión de la lista superior.", "Reservas"); return; }
        var clienteId = ElegirCliente(h);
        if (clienteId is null) return;
        try
        {
            _svc.Reservar(h.HorarioId, h.Fecha, clienteId.Value);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void Cambiar(EstadoReserva nuevo)
    {
        var r = ReservaSeleccionada();
        if (r is null) { MessageBox.Show(this, "Seleccione una reserva de la lista inferior.", "Reservas"); return; }
        // Only cancellation asks for confirmation; the other states are applied at once.
        if (nuevo == EstadoReserva.Cancelada && !UiKit.Confirmar(this, $"¿Cancelar la reserva de {r.Cliente} ({r.Actividad}, {r.Fecha:d} {r.Franja})?")) return;
        try
        {
            _svc.CambiarEstado(r.Id, nuevo);
            // The old notice is cleared before the pass is handled, so a notice from an earlier
            // booking does not stay in the summary.
            _avisoBono = "";
            var aviso = OfrecerBono(this, r, nuevo);
            // The notice goes both into the current label and into _avisoBono, so it is still
            // there when Cargar rebuilds the text.
            if (!string.IsNullOrEmpty(aviso)) lblResumen.Text += _avisoBono = " · Bono de " + r.Cliente + ": " + aviso;
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>Tras marcar la reserva: si hay un bono para la reserva, ofrece descontar la sesión (al marcar «asistió») o devolverla (con cualquier otro estado).</summary>
    internal static string? OfrecerBono(IWin32Window owner, ReservaDetalle r, EstadoReserva nuevo)
    {
        // Without the "bonos" licence feature nothing is offered and null is returned.
        if (!Licencias.LicenciaService.Permite("bonos")) return null;
        var bonos = new BonosService();
        if (nuevo == EstadoReserva.Asistio)
        {
            var bono = bonos.BonoParaReserva(r.Id);
            // If a consumption already exists for this booking, no second deduction is offered, so
            // marking "asistió" twice uses the pass only once.
            if (bono is null || bonos.ConsumoDeReserva(r.Id) is not null) return null;
            if (!UiKit.Confirmar(owner, $"¿Descontar una sesión del bono «{bono.Nombre}» de {r.Cliente}? (quedan {bono.Saldo})")) return null;
            bonos.ConsumirPorReserva(r.Id, bono.Id);
            return bonos.AvisoTrasConsumo(bono.Id);
        }
        // For any other state, a session already deducted for this booking can be refunded. For
        // example, changing "asistió" to "faltó" offers to return it. This path always returns
        // null.
        var consumo = bonos.ConsumoDeReserva(r.Id);
        if (consumo is not null && UiKit.Confirmar(owner, $"Esta reserva tenía una sesión descontada del bono «{consumo.Bono}». ¿Devolverla?"))
            bonos.AnularConsumo(consumo.Id);
        return null;
    }

    // ---- Sesiones: anular / reabrir, y cambio de profesor de la sesión ----

    private void AnularSesion()
    {
        var h = HuecoSeleccionado();
        if (h is null) { MessageBox.Show(this, "Seleccione una sesión de la lista superior.", "Reservas"); return; }
        try
        {
            // The button works as a toggle. On a cancelled session it offers to reopen it, leaving
            // its bookings cancelled; otherwise it offers to cancel it, stating how many bookings
            // will be cancelled.
            if (h.Cancelada)
            {
                if (UiKit.Confirmar(this, "La sesión está anulada. ¿Reabrirla? (sus reservas seguirán canceladas)"))
                    _svc.ReabrirSesion(h.HorarioId, h.Fecha);
            }
            else if (UiKit.Confirmar(this, $"¿Anular la sesión de {h.Actividad} del {h.Fecha:d} a las {h.HoraInicio}?\nSe cancelarán sus {h.Ocupadas} reserva(s)."))
                _svc.CancelarSesion(h.HorarioId, h.Fecha);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void CambiarProfesor()
    {
        var h = HuecoSeleccionado();
        if (h is null) { MessageBox.Show(this, "Seleccione una sesión de la lista superior.", "Reservas"); return; }
        // A modal dialog with an OK/Cancel result; the service is called only when the user
        // accepts.
        using var f = new Form
        {
            Text = IdiomaManager.GetTexto("Reservas_ProfesorSesion", "Profesor de la sesión"), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(440, 140), Font = Font
        };
        UiKit.Poner(f, new Label { Text = $"{h.Actividad} · {h.Fecha:dddd d 'de' MMMM} · {h.Franja}", AutoSize = true }, 12, 12, 410);
        UiKit.Etiqueta(f, IdiomaManager.GetTexto("Reservas_Profesor", "Profesor"), 12, 46);
        var cmb = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 80, 46, 345);
        // The null entry means the session uses the teacher of its time slot, with no substitute.
        cmb.Items.Add(new UiKit.Item<int?>(IdiomaManager.GetTexto("Reservas_ProfesorDeLaFranja", "(el de la franja, sin sustitución)"), null));
        foreach (var p in new ProfesoresService().Listar(true)) cmb.Items.Add(new UiKit.Item<int?>(p.NombreCompleto, p.Id));
        // Preselects the session's current teacher; when ProfesorId is null or not in the list,
        // the first entry (no substitute) is shown.
        cmb.SelectedItem = cmb.Items.OfType<UiKit.Item<int?>>().FirstOrDefault(i => i.Valor == h.ProfesorId) ?? cmb.Items[0];
        var aceptar = UiKit.Poner(f, new Button { Text = "Aceptar", DialogResult = DialogResult.OK }, 254, 96, 85);
        var cancelar = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 345, 96, 85);
        f.AcceptButton = aceptar; f.CancelButton = cancelar;
        if (f.ShowDialog(this) != DialogResult.OK) return;
        try { _svc.AsignarProfesorSesion(h.HorarioId, h.Fecha, (cmb.SelectedItem as UiKit.Item<int?>)?.Valor); }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>Diálogo sencillo de selección de cliente (con autocompletado).</summary>
    private int? ElegirCliente(Hueco h)
    {
        // The client combo is editable with autocomplete over its own items. Typed text that does
        // not match an item leaves SelectedItem null and is rejected.
        using var f = new Form
        {
            Text = "Reservar plaza", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(460, 150), Font = Font
        };
        UiKit.Poner(f, new Label { Text = $"{h.Actividad} · {h.Fecha:dddd d 'de' MMMM} · {h.Franja}\nPlazas libres: {h.Libres} de {h.Capacidad}", AutoSize = true }, 12, 12, 430);
        UiKit.Etiqueta(f, "Cliente", 12, 56);
        var cmb = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems }, 70, 56, 378);
        foreach (var c in ClienteRepository.GetAll().Where(c => c.Activo).OrderBy(c => c.Apellidos).ThenBy(c => c.Nombre))
            cmb.Items.Add(new UiKit.Item<int>((c.Apellidos + ", " + c.Nombre).Trim(' ', ',') + (string.IsNullOrEmpty(c.Nif) ? "" : "  (" + c.Nif + ")"), c.Id));
        // Reservar has no DialogResult, so the dialog closes only when its click handler sets OK
        // after a listed client is chosen.
        var aceptar = UiKit.Poner(f, new Button { Text = "Reservar" }, 268, 104, 85);
        var cancelar = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 359, 104, 85);
        f.CancelButton = cancelar;
        int? elegido = null;
        aceptar.Click += (_, _) =>
        {
            if (cmb.SelectedItem is UiKit.Item<int> i) { elegido = i.Valor; f.DialogResult = DialogResult.OK; }
            else MessageBox.Show(f, "Elija un cliente de la lista.", "Reservas");
        };
        f.AcceptButton = aceptar;
        f.ShowDialog(this);
        // Null when the dialog was cancelled or closed without a valid choice.
        return elegido;
    }

    /// <summary>
    /// Public and static so other code can show a state with the service's wording.
    /// </summary>
    public static string Texto(EstadoReserva e) => ReservasService.TextoEstado(e);

    /// <summary>
    /// Pendiente and any other unlisted state fall to black.
    /// </summary>
    private static Color ColorDe(EstadoReserva e) => e switch
    {
        EstadoReserva.Confirmada => Color.DarkBlue,
        EstadoReserva.Asistio => Color.SeaGreen,
        EstadoReserva.Falto => Color.DarkOrange,
        EstadoReserva.Cancelada => Color.Gray,
        _ => Color.Black,
    };
}
