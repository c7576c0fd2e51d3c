/*
 * Lets staff book a session for one saved customer and manage that customer's appointments. On the
 * left, a calendar day and an activity filter produce a list of slot cards from ReservasService.
 * The chosen card is kept in _elegido and booked by the button. On the right, a grid shows the
 * customer's upcoming or past appointments and changes their status. Cargar must run first: every
 * other path returns early while _clienteId is null. Any ReservasService.Cambiado event reloads
 * both sides through Refrescar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Domain;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Repositories;

namespace Zalvolin.Views
{
    /// <summary>"Citas" de un cliente en su ficha: una pestaña distinta de las reservas de
    /// una sesión concreta (frmReservas), pensada para coger una cita del centro para este cliente.
    ///
    /// Se da la vuelta al flujo: en vez de "elige una sesión y le apunto a él", aquí se elige a
    /// él y se le ofrecen los huecos libres de cualquier actividad reservable.</summary>
    public class ucCitasCliente : UserControl
    {
        /// <summary>
        /// One service instance serves every query and booking this control makes.
        /// </summary>
        private readonly ReservasService _svc = new ReservasService();
        private int? _clienteId;
        /// <summary>
        /// Opening hours start from the built-in defaults and are replaced by
        /// HorarioCentroService.Cargar on each Cargar call.
        /// </summary>
        private HorarioCentro _horario = HorarioCentro.PorDefecto();
        /// <summary>
        /// The slot card currently picked. It is cleared whenever the day or activity changes, and
        /// CargarFranjas only restores it when the same HorarioId is still available.
        /// </summary>
        private OfertaCita? _elegido;
        /// <summary>
        /// Calendar range whose bold dates were last computed. Setting it to default forces the
        /// next MarcarDiasConPlazas to query again, because default never equals a real displayed
        /// range.
        /// </summary>
        private (DateTime desde, DateTime hasta) _rangoMarcado;
        private List<ReservaDetalle> _citas = new List<ReservaDetalle>();
        /// <summary>
        /// Stays false until the activity combo is filled, so setting its first index during the
        /// fill does not trigger a slot reload.
        /// </summary>
        private bool _actividadesCargadas;

        private static readonly Color ColorPanel = Color.FromArgb(247, 248, 250);
        private static readonly Color ColorAcento = Color.FromArgb(0, 120, 212);
        private static readonly Color ColorElegida = Color.FromArgb(222, 236, 252);
        private static readonly Color ColorDesactivado = Color.FromArgb(160, 175, 190);

        /// <summary>Texto traducible de la interfaz (con respaldo en castellano si el idioma no
        /// lo tiene).</summary>
        private static string T(string clave, string defecto) => Infrastructure.IdiomaManager.GetTexto(clave, defecto);

        // Controles que se recolocan cuando cambia la fuente de la interfaz.
        private Font? _fuenteEstilos;
        private readonly Panel pnlContenido;
        private readonly Label lblSinGuardar;
        private readonly TableLayoutPanel _tabla;
        private readonly TableLayoutPanel _columnasIzq;
        private readonly Label lblTituloNueva, lblDia, lblHorarioDia;
        private readonly MonthCalendar cal;
        private readonly ComboBox cmbActividad;
        private readonly FlowLayoutPanel pnlFranjas;
        private readonly FontAwesome.Sharp.IconButton btnReservar;
        private readonly Label lblTituloCitas, lblResumen;
        private readonly RadioButton rbProximas, rbHistorial;
        private readonly CheckBox chkCanceladas;
        private readonly DataGridView dg;

        public ucCitasCliente()
        {
            Dock = DockStyle.Fill;

            lblSinGuardar = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.DimGray, Visible = false,
                Text = T("Citas_GuardeCliente", "Guarde el cliente para darle citas."),
            };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = ColorPanel,
                ColumnCount = 2, RowCount = 1,
                Padding = new Padding(12, 8, 12, 10),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The left-hand two-column grid (calendar side and slot list) is kept so
            // AplicarEstilos can resize its first column to fit the calendar.
            _columnasIzq = grid;

            var izquierda = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 0) };
            var columnaIzq = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            lblTituloNueva = new Label
            {
                Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft,
                Text = T("Citas_NuevaCita", "Nueva cita"),
            };
            cal = new MonthCalendar
            {
                MaxSelectionCount = 1, ShowTodayCircle = true, Location = new Point(0, 2),
            };
            var wrapCal = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 0, 0, 6) };
            wrapCal.Controls.Add(cal);
            // A different day invalidates the picked slot, so it is dropped before the cards are
            // rebuilt.
            cal.DateChanged += (s, e) => { _elegido = null; CargarFranjas(); };

            var filaTipo = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 32, ColumnCount = 2,
            };
            filaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filaTipo.Controls.Add(new Label { Text = T("Citas_Actividad", "Actividad"), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 6, 0) }, 0, 0);
            cmbActividad = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 0) };
            filaTipo.Controls.Add(cmbActividad, 1, 0);
            // A new filter changes both the slot list and which calendar days have places. The
            // picked slot and the bold-date cache are therefore reset before reloading.
            cmbActividad.SelectedIndexChanged += (s, e) => { if (_actividadesCargadas) { _elegido = null; _rangoMarcado = default; CargarFranjas(); } };
            lblDia = new Label
            {
                Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft,
            };
            lblHorarioDia = new Label
            {
                Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.TopLeft,
                ForeColor = Color.DimGray, Padding = new Padding(0, 6, 0, 0),
            };
            pnlFranjas = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true,
                Padding = new Padding(0, 2, 0, 4), BackColor = ColorPanel,
            };
            // Cards have a fixed width, so they are resized whenever the list panel changes size.
            pnlFranjas.Resize += (s, e) => AjustarAnchoTarjetas();

            btnReservar = new FontAwesome.Sharp.IconButton
            {
                Dock = DockStyle.Bottom, Height = 38,
                IconChar = FontAwesome.Sharp.IconChar.CalendarPlus, IconColor = Color.White,
                IconSize = 20,
                ForeColor = Color.White, BackColor = ColorAcento,
                FlatStyle = FlatStyle.Flat, TextImageRelation = TextImageRelation.ImageBeforeText,
                Text = " " + T("Citas_Reservar", "Reservar cita"),
                Cursor = Cursors.Hand, Enabled = false,
            };
            btnReservar.FlatAppearance.BorderSize = 0;
            // Keeps the button colour tied to its enabled state.
            btnReservar.EnabledChanged += (s, e) => btnReservar.BackColor = btnReservar.Enabled ? ColorAcento : ColorDesactivado;
            // The colour is also set here because Enabled was already false in the initializer,
            // before the handler existed, so no EnabledChanged event fired.
            btnReservar.BackColor = ColorDesactivado;
            // Reads _elegido at click time, so the button always books the card selected last.
            btnReservar.Click += (s, e) => Reservar(_elegido);
            var pie = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = ColorPanel };
            // Docked controls are added from the bottom up: the last one added claims the top edge
            // first. pnlFranjas is added first in its column so its Fill takes the space left
            // under lblDia and the thin spacer.
            izquierda.Controls.Add(btnReservar);
            izquierda.Controls.Add(lblHorarioDia);
            izquierda.Controls.Add(filaTipo);
            izquierda.Controls.Add(wrapCal);
            izquierda.Controls.Add(lblTituloNueva);
            columnaIzq.Controls.Add(pnlFranjas);
            columnaIzq.Controls.Add(pie);
            columnaIzq.Controls.Add(lblDia);
            grid.Controls.Add(izquierda, 0, 0);
            grid.Controls.Add(columnaIzq, 1, 0);

            // ---- Derecha: citas del cliente.
            var derecha = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 0, 0) };
            var bar = UiKit.BarraHerramientas();
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Check, T("Citas_Confirmar", "Confirmar"), (s, e) => Cambiar(EstadoReserva.Confirmada), 110);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.UserCheck, T("Citas_Asistio", "Asistió"), (s, e) => Cambiar(EstadoReserva.Asistio), 100);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.UserXmark, T("Citas_Falto", "Faltó"), (s, e) => Cambiar(EstadoReserva.Falto), 90);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Ban, T("Citas_Cancelar", "Cancelar"), (s, e) => Cambiar(EstadoReserva.Cancelada), 105);
            // The print and reminder menus receive a function that reads the grid's current row,
            // rather than a fixed appointment.
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Print, T("Citas_Justificante", "Justificante"),
                (s, e) => CitasAvisosUi.Desplegar(s, CitasAvisosUi.MenuJustificante(this, () => CitaSeleccionada())), 120);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.Bell, T("Citas_Recordatorio", "Recordatorio"),
                (s, e) => CitasAvisosUi.Desplegar(s, CitasAvisosUi.MenuRecordatorio(this, () => CitaSeleccionada(), false)), 125);
            UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.CalendarDays, T("Citas_Agenda", "Agenda"),
                (s, e) => FormBase.AbrirVentana<frmReservas>(), 100);

            var filtros = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            lblTituloCitas = new Label { AutoSize = true, Text = T("Citas_DelCliente", "Citas del cliente"), Margin = new Padding(0, 3, 16, 0) };
            rbProximas = new RadioButton { AutoSize = true, Text = T("Citas_Proximas", "Próximas"), Checked = true, Margin = new Padding(0, 3, 10, 0) };
            rbHistorial = new RadioButton { AutoSize = true, Text = T("Citas_Historial", "Historial"), Margin = new Padding(0, 3, 18, 0) };
            chkCanceladas = new CheckBox { AutoSize = true, Text = T("Citas_VerCanceladas", "Ver canceladas"), Margin = new Padding(0, 3, 0, 0) };
            filtros.Controls.AddRange(new Control[] { lblTituloCitas, rbProximas, rbHistorial, chkCanceladas });
            rbProximas.CheckedChanged += (s, e) => { if (rbProximas.Checked) MostrarCitas(); };
            rbHistorial.CheckedChanged += (s, e) => { if (rbHistorial.Checked) MostrarCitas(); };
            chkCanceladas.CheckedChanged += (s, e) => MostrarCitas();

            // Columns bind by property name to ReservaDetalle. The date column uses the given
            // format string, so it shows the abbreviated weekday plus day, month and two-digit
            // year.
            dg = UiKit.Rejilla(soloLectura: true);
            dg.Columns.Add(UiKit.Col("Fecha", T("Citas_ColFecha", "Fecha"), 112, "ddd dd/MM/yy"));
            dg.Columns.Add(UiKit.Col("Franja", T("Citas_ColHora", "Hora"), 92));
            dg.Columns.Add(UiKit.Col("Actividad", T("Citas_ColActividad", "Actividad"), 180, rellenar: true));
            dg.Columns.Add(UiKit.Col("Aula", T("Citas_ColAula", "Aula"), 80));
            dg.Columns.Add(UiKit.Col("Profesor", T("Citas_ColProfesor", "Profesor"), 110));
            dg.Columns.Add(UiKit.Col("Estado", T("Citas_ColEstado", "Estado"), 90));
            dg.CellFormatting += (s, e) =>
            {
                // Only the Estado column is rewritten, and only for data rows; the header row has
                // index -1.
                if (e.RowIndex < 0 || dg.Columns[e.ColumnIndex].DataPropertyName != nameof(ReservaDetalle.Estado)) return;
                // Replaces the enum value with the text frmReservas uses for that status.
                // FormattingApplied stops the grid from formatting it again.
                if (e.Value is EstadoReserva est) { e.Value = frmReservas.Texto(est); e.FormattingApplied = true; }
            };
            dg.RowPrePaint += (s, e) =>
            {
                // Each row's text colour follows its appointment status through ColorDe.
                if (e.RowIndex >= 0 && dg.Rows[e.RowIndex].DataBoundItem is ReservaDetalle d)
                    dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = ColorDe(d.Estado);
            };
            var menu = new ContextMenuStrip();
            menu.Items.Add(T("Citas_Confirmar", "Confirmar"), null, (s, e) => Cambiar(EstadoReserva.Confirmada));
            menu.Items.Add(T("Citas_Asistio", "Asistió"), null, (s, e) => Cambiar(EstadoReserva.Asistio));
            menu.Items.Add(T("Citas_Falto", "Faltó"), null, (s, e) => Cambiar(EstadoReserva.Falto));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(T("Citas_Cancelar", "Cancelar"), null, (s, e) => Cambiar(EstadoReserva.Cancelada));
            menu.Items.Add(new ToolStripSeparator());
            // These menu entries build the same menus as the toolbar buttons and show them at the
            // mouse position.
            menu.Items.Add(T("Citas_ImprimirJustificante", "Imprimir justificante…"), null, (s, e) => CitasAvisosUi.MenuJustificante(this, () => CitaSeleccionada()).Show(Cursor.Position));
            menu.Items.Add(T("Citas_EnviarRecordatorio", "Enviar recordatorio…"), null, (s, e) =>
                CitasAvisosUi.MenuRecordatorio(this, () => CitaSeleccionada(), false).Show(Cursor.Position));
            dg.ContextMenuStrip = menu;
            UiKit.SeleccionarConBotonDerecho(dg);
            lblResumen = new Label
            {
                Dock = DockStyle.Bottom, Height = 28,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0),
                BackColor = SystemColors.ControlLight,
            };
            derecha.Controls.Add(dg);
            derecha.Controls.Add(lblResumen);
            derecha.Controls.Add(filtros);
            derecha.Controls.Add(bar);

            _tabla = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty,
            };
            // Starting width of the whole left block. AplicarEstilos recomputes it from the
            // calendar width once a font is known.
            _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 560));
            _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Margin = derecha.Margin = Padding.Empty;
            _tabla.Controls.Add(grid, 0, 0);
            _tabla.Controls.Add(derecha, 1, 0);

            pnlContenido = new Panel { Dock = DockStyle.Fill };
            pnlContenido.Controls.Add(_tabla);
            Controls.Add(pnlContenido);
            Controls.Add(lblSinGuardar);

            // Cambiado is a static event, so it can be raised off the UI thread or while this
            // control is gone. The guard skips disposed controls, controls without a window handle
            // (BeginInvoke needs one) and controls with no customer loaded. BeginInvoke then runs
            // Refrescar later on the UI thread.
            Action alCambiar = () =>
            {
                if (IsDisposed || !IsHandleCreated || _clienteId == null) return;
                BeginInvoke(new Action(() => Refrescar()));
            };
            ReservasService.Cambiado += alCambiar;
            // Unsubscribing on dispose stops the static event from keeping this control alive and
            // calling into it afterwards.
            Disposed += (s, e) => ReservasService.Cambiado -= alCambiar;
        }

        /// <summary>Carga las citas del cliente. null si no es un cliente guardado: las citas
        /// cuelgan de clientes guardados.</summary>
        public void Cargar(int? clienteId)
        {
            // Zero, negative and null ids all become null. For example, Cargar(0) shows the "save
            // the customer first" label and hides the panels.
            _clienteId = clienteId is > 0 ? clienteId : null;
            lblSinGuardar.Visible = _clienteId == null;
            pnlContenido.Visible = _clienteId != null;
            if (_clienteId == null) return;
            // Runs before the data load so column widths already match the current font when the
            // cards are sized.
            AplicarEstilos();
            try
            {
                _horario = HorarioCentroService.Cargar();
                // Activities are read only once for the life of the control. Opening hours are
                // reloaded on every call.
                if (!_actividadesCargadas) CargarActividades();
                // The reloaded opening hours may change which days fit, so the bold dates are
                // recomputed.
                _rangoMarcado = default;
                Refrescar();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>Recoloca los controles tras un cambio de la fuente de la interfaz: que el
        /// texto les cabe otra vez y que el calendario no se come a las franjas.</summary>
        private void AplicarEstilos()
        {
            var baseFont = Font;
            // Fonts are rebuilt only when Font has changed since the last run, so repeated Cargar
            // calls cost nothing here.
            if (Equals(baseFont, _fuenteEstilos)) return;
            _fuenteEstilos = baseFont;
            lblTituloNueva.Font = new Font(baseFont.FontFamily, baseFont.Size + 2, FontStyle.Bold);
            lblTituloCitas.Font = new Font(baseFont, FontStyle.Bold);
            lblDia.Font = new Font(baseFont, FontStyle.Bold);
            lblResumen.Font = new Font(baseFont, FontStyle.Bold);
            btnReservar.Font = new Font(baseFont, FontStyle.Bold);
            // Sizes the left layout from the calendar's actual width. For example, a calendar 230
            // wide gives a first column of 244. With the 24 pixels of horizontal padding, the
            // whole left block becomes 244 + 300 + 24 = 568, which leaves about 300 for the slot
            // cards.
            int anchoCal = cal.Width + 14;
            _columnasIzq.ColumnStyles[0].Width = anchoCal;
            _tabla.ColumnStyles[0].Width = anchoCal + 300 + _columnasIzq.Padding.Horizontal;
        }

        /// <summary>Rellena el filtro de actividades con todas las reservables.</summary>
        private void CargarActividades()
        {
            cmbActividad.Items.Clear();
            // The first entry carries a null value, and a null filter means every activity.
            cmbActividad.Items.Add(new UiKit.Item<int?>(T("Citas_Todas", "(todas)"), null));
            // Only reservable activities are offered, sorted by name. The argument true is passed
            // to the repository unchanged.
            foreach (var a in ActividadesRepository.GetAll(true)
                         .Where(a => a.Reservable).OrderBy(a => a.Nombre))
                cmbActividad.Items.Add(new UiKit.Item<int?>(a.Nombre, a.Id));
            cmbActividad.SelectedIndex = 0;
            _actividadesCargadas = true;
        }

        /// <summary>
        /// Null when "(todas)" is selected or when nothing is selected.
        /// </summary>
        private int? ActividadFiltro => (cmbActividad.SelectedItem as UiKit.Item<int?>)?.Valor;

        private void Refrescar()
        {
            if (_clienteId == null) return;
            _rangoMarcado = default;
            CargarFranjas();
            CargarCitas();
        }

        // --- Picker de huecos a la izquierda ---

        private void CargarFranjas()
        {
            if (_clienteId == null) return;
            // The header, the opening-hours line and the bold days are all updated before the
            // offers are fetched. If the fetch fails, the day still shows why it may be empty.
            var d = cal.SelectionStart.Date;
            lblDia.Text = Mayuscula(d.ToString("dddd, d 'de' MMMM"));
            DescribirHorarioDelDia(d);
            MarcarDiasConPlazas();
            List<OfertaCita> lista;
            try { lista = _svc.OfertasDelDia(d, _clienteId.Value, _horario, ActividadFiltro); }
            catch (Exception ex) { UiKit.Error(this, ex); return; }
            // Remembers the picked slot's HorarioId so the same card can be highlighted again
            // after the list is rebuilt. This is the case after a refresh caused by a status
            // change or a failed booking.
            var idAntes = _elegido?.Hueco.HorarioId;
            _elegido = null;

            pnlFranjas.SuspendLayout();
            // Clearing the collection does not dispose the removed cards, so they are disposed
            // first.
            foreach (var c in pnlFranjas.Controls.Cast<Control>().ToList()) c.Dispose();
            pnlFranjas.Controls.Clear();
            // With no offers, a grey label explains where bookable slots come from. Elegir ignores
            // it because it is not a Button.
            if (lista.Count == 0)
                pnlFranjas.Controls.Add(new Label
                {
                    AutoSize = false, Width = AnchoTarjeta(), Height = 70,
                    ForeColor = Color.DimGray,
                    Text = T("Citas_SinSesiones", "No hay sesiones este día.") + "\n" +
                           T("Citas_SinSesionesAyuda", "Las citas se dan en las franjas de Horarios de las actividades reservables."),
                });
            foreach (var o in lista)
            {
                var tarjeta = CrearTarjeta(o);
                pnlFranjas.Controls.Add(tarjeta);
                // A remembered slot is restored only if it is still available. For example, if
                // that session filled up meanwhile, nothing stays selected and the button is
                // disabled.
                if (o.Disponible && o.Hueco.HorarioId == idAntes) Elegir(o, tarjeta);
            }
            pnlFranjas.ResumeLayout();
            btnReservar.Enabled = _elegido != null;
        }

        /// <summary>Una línea con lo que dice la ficha del centro de ese día ("Centro cerrado"
        /// + festivo, día sin apertura, o el horario normal). Es para que se vea el motivo de que
        /// no salga ningún hueco ese día.</summary>
        private void DescribirHorarioDelDia(DateTime fecha)
        {
            lblHorarioDia.ForeColor = Color.DimGray;
            // With the centre's timetable switched off, no hours line is shown.
            if (!_horario.Activo) { lblHorarioDia.Text = ""; return; }
            var festivo = _horario.Festivo(fecha);
            var tramos = _horario.Tramos(fecha);
            // A holiday wins over the weekly hours, even if that weekday normally has opening
            // periods.
            if (festivo != null)
            {
                lblHorarioDia.ForeColor = Color.DarkOrange;
                lblHorarioDia.Text = T("Citas_CentroCerrado", "Centro cerrado") + (string.IsNullOrWhiteSpace(festivo.Motivo) ? "" : ": " + festivo.Motivo);
                return;
            }
            if (tramos.Count == 0)
            {
                lblHorarioDia.ForeColor = Color.DarkOrange;
                lblHorarioDia.Text = T("Citas_CentroCierraHoy", "El centro no abre este día de la semana");
                return;
            }
            // Lists the day's opening periods by their string form, joined with " y ".
            lblHorarioDia.Text = T("Citas_HorarioCentro", "Horario del centro:") + " " + string.Join(" y ", tramos);
        }

        /// <summary>Marca en el calendario los días con huecos futuros no cancelados ni completos
        /// que caben en el horario del centro. Solo se vuelve a consultar cuando cambia el rango
        /// visible del calendario.</summary>
        private void MarcarDiasConPlazas()
        {
            // GetDisplayRange(false) also covers the leading and trailing days of the neighbouring
            // months shown in the grid.
            var visible = cal.GetDisplayRange(false);
            // Browsing days inside the same month view does not query again. A month change or a
            // reset of _rangoMarcado does.
            if (_rangoMarcado == (visible.Start.Date, visible.End.Date)) return;
            _rangoMarcado = (visible.Start.Date, visible.End.Date);
            try
            {
                var hoy = DateTime.Today;
                // A day is bold when at least one slot is dated today or later, is neither
                // cancelled nor full, and fits inside the centre's hours. Distinct keeps one entry
                // per date even when a day has several such slots.
                cal.BoldedDates = _svc.Huecos(visible.Start.Date, visible.End.Date, ActividadFiltro)
                    .Where(h => h.Fecha >= hoy && !h.Cancelada && !h.Completo
                                && _horario.CabeFranja(h.Fecha, h.HoraInicio, h.HoraFin))
                    .Select(h => h.Fecha.Date)
                    .Distinct()
                    .ToArray();
            }
            catch (Exception) { cal.BoldedDates = Array.Empty<DateTime>(); }
        }

        /// <summary>
        /// Builds one clickable card for a slot. Available slots get the activity colour and a
        /// free-places line, for example "3 de 12 plazas libres · Aula 2". Unavailable ones get
        /// grey styling and the service's reason, prefixed with a tick when the customer already
        /// holds that slot.
        /// </summary>
        private Button CrearTarjeta(OfertaCita o)
        {
            var h = o.Hueco;
            var color = o.Disponible ? ColorActividad(h.Color) : Color.Silver;
            var texto = o.Disponible
                ? string.Format(T("Citas_PlazasLibres", "{0} de {1} plazas libres"), h.Libres, h.Capacidad)
                : (o.YaReservada ? "✓ " : "") + o.Motivo;
            if (!string.IsNullOrWhiteSpace(h.Aula)) texto += " · " + h.Aula;
            if (!string.IsNullOrWhiteSpace(h.Profesor)) texto += " · " + h.Profesor;
            var tarjeta = new Button
            {
                Width = AnchoTarjeta(), Height = 50,
                Margin = new Padding(0, 0, 0, 6),
                FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 4, 0),
                BackColor = Color.White, Cursor = o.Disponible ? Cursors.Hand : Cursors.Default,
                Text = $"{h.Franja}   {h.Actividad}\n{texto}",
                Tag = o, Enabled = o.Disponible,
                UseMnemonic = false,
            };
            tarjeta.FlatAppearance.BorderColor = o.Disponible ? Color.FromArgb(205, 212, 222) : Color.Gainsboro;
            tarjeta.FlatAppearance.BorderSize = 1;
            // Tira de color de la actividad a la izquierda.
            tarjeta.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 5, BackColor = color, Enabled = false });
            // Only available cards can be picked. Picking one also enables the booking button,
            // which CargarFranjas otherwise sets from _elegido.
            if (o.Disponible) tarjeta.Click += (s, e) => { Elegir(o, tarjeta); btnReservar.Enabled = true; };
            return tarjeta;
        }

        private void Elegir(OfertaCita o, Button tarjeta)
        {
            // Every card first gets its normal border back; disabled cards keep a lighter border.
            // Then only the chosen card is highlighted, so at most one looks selected.
            foreach (var c in pnlFranjas.Controls.OfType<Button>())
            {
                c.BackColor = Color.White;
                c.FlatAppearance.BorderSize = 1;
                c.FlatAppearance.BorderColor = c.Enabled ? Color.FromArgb(205, 212, 222) : Color.Gainsboro;
            }
            tarjeta.BackColor = ColorElegida;
            tarjeta.FlatAppearance.BorderColor = ColorAcento;
            tarjeta.FlatAppearance.BorderSize = 2;
            _elegido = o;
        }

        /// <summary>
        /// Always reserves the scrollbar's width, so cards do not overflow sideways when a
        /// scrollbar appears. For example, a client width of 300 with no horizontal padding and a
        /// 17-pixel scrollbar gives 300 - 0 - 17 - 2 = 281. It never goes below 160.
        /// </summary>
        private int AnchoTarjeta() =>
            Math.Max(160, pnlFranjas.ClientSize.Width - pnlFranjas.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);

        private void AjustarAnchoTarjetas()
        {
            int w = AnchoTarjeta();
            foreach (Control c in pnlFranjas.Controls) c.Width = w;
        }

        /// <summary>Apunta al cliente a la sesión elegida. Si falla (llena o fuera de los
        /// horarios del centro) se refrescan los huecos para que se vea lo que hay.</summary>
        private void Reservar(OfertaCita? elegido)
        {
            if (_clienteId == null) return;
            if (elegido == null) { Avisos.Info(this, T("Citas_ElijaSesion", "Elija una sesión de la lista.")); return; }
            var h = elegido.Hueco;
            try
            {
                // After a booking, the bold-date cache is reset because free places have changed,
                // and both the slot list and the appointment grid are reloaded.
                _svc.Reservar(h.HorarioId, h.Fecha, _clienteId.Value);
                _elegido = null;
                _rangoMarcado = default;
                Refrescar();
                Avisos.Exito(this, string.Format(T("Citas_Reservada", "Cita reservada: {0}, {1} {2}"), h.Actividad, h.Fecha.ToString("dddd d MMM"), h.Franja));
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
                // _elegido is not cleared on failure. The rebuilt list therefore keeps the same
                // card picked if it is still available, and drops it otherwise.
                CargarFranjas();
            }
        }

        // --- Citas del cliente ---

        private void CargarCitas()
        {
            // Callers only reach this with a customer loaded. If loading fails, the grid shows an
            // empty list rather than the previous customer's rows.
            try { _citas = _svc.CitasDeCliente(_clienteId!.Value); }
            catch (Exception ex) { UiKit.Error(this, ex); _citas = new List<ReservaDetalle>(); }
            MostrarCitas();
        }

        private void MostrarCitas()
        {
            if (_clienteId == null) return;
            // The selected appointment's Id is kept so the same row can be selected again after
            // rebinding, even when its position in the list changes.
            var idSel = (dg.CurrentRow?.DataBoundItem as ReservaDetalle)?.Id;
            // Appointments are split into upcoming and past relative to the current time.
            var (proximas, historial) = ReservasService.SepararCitas(_citas, DateTime.Now);
            // Cancelled or inactive appointments stay hidden unless "Ver canceladas" is ticked.
            var lista = (rbHistorial.Checked ? historial : proximas)
                .Where(r => chkCanceladas.Checked || r.EsActiva)
                .ToList();
            dg.DataSource = lista;
            dg.ClearSelection();
            var fila = idSel == null ? null : dg.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(r => r.DataBoundItem is ReservaDetalle x && x.Id == idSel);
            if (fila != null) { fila.Selected = true; dg.CurrentCell = fila.Cells[0]; }

            // The counts use both full lists, whatever tab or checkbox is chosen. For example, 2
            // active upcoming, 1 cancelled upcoming, 5 attended and 1 missed give "2 próxima(s) ·
            // 5 asistida(s) · 1 falta(s)".
            int activas = proximas.Count(r => r.EsActiva);
            int asistidas = historial.Count(r => r.Estado == EstadoReserva.Asistio);
            int faltadas = historial.Count(r => r.Estado == EstadoReserva.Falto);
            lblResumen.Text = string.Format(T("Citas_Resumen", "{0} próxima(s) · {1} asistida(s) · {2} falta(s)"), activas, asistidas, faltadas) +
                              (lista.Count == 0 ? " · " + (rbHistorial.Checked ? T("Citas_SinHistorial", "Sin citas pasadas") : T("Citas_SinProximas", "Sin citas pendientes")) : "");
        }

        private ReservaDetalle? CitaSeleccionada() => dg.CurrentRow?.DataBoundItem as ReservaDetalle;

        private void Cambiar(EstadoReserva nuevo)
        {
            var r = dg.CurrentRow?.DataBoundItem as ReservaDetalle;
            if (r == null) { Avisos.Info(this, T("Citas_ElijaCita", "Seleccione una cita de la lista.")); return; }
            // Only cancelling asks for confirmation. The other statuses are applied at once.
            if (nuevo == EstadoReserva.Cancelada && !UiKit.Confirmar(this, string.Format(T("Citas_ConfirmarCancelar", "¿Cancelar la cita de {0} del {1:d} ({2})?"), r.Actividad, r.Fecha, r.Franja))) return;
            try
            {
                _svc.CambiarEstado(r.Id, nuevo);
                // Called after the status change succeeds and before the reload. Any text it
                // returns is shown after the success message.
                var aviso = frmReservas.OfrecerBono(this, r, nuevo);
                CargarCitas();
                // Slots and bold dates are reloaded too, because a changed status can free or take
                // a place in a session.
                _rangoMarcado = default;
                CargarFranjas();
                Avisos.Exito(this, string.Format(T("Citas_EstadoCambiado", "Cita del {0:d} ({1}): {2}"), r.Fecha, r.Franja, frmReservas.Texto(nuevo).ToLowerInvariant()));
                if (!string.IsNullOrEmpty(aviso)) Avisos.Aviso(this, T("Citas_Bono", "Bono:") + " " + aviso);
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>
        /// Upper-cases the first character, so a weekday name such as "lunes" from the date format
        /// becomes "Lunes". Null and empty strings are returned as they are.
        /// </summary>
        private static string Mayuscula(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        /// <summary>
        /// Empty or unparsable colours fall back to SteelBlue. So do colours with a brightness
        /// above 0.85, such as "#FFFFFF", which would not show against the white card.
        /// </summary>
        private static Color ColorActividad(string? html)
        {
            Color c;
            try { c = string.IsNullOrWhiteSpace(html) ? Color.SteelBlue : ColorTranslator.FromHtml(html); }
            catch (Exception) { c = Color.SteelBlue; }
            return c.GetBrightness() > 0.85f ? Color.SteelBlue : c;
        }

        /// <summary>
        /// Text colour for grid rows by status. Any status not listed here is drawn in black.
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
}
