/*
 * Loads tomorrow's appointments once, when the dialog is built, and rebuilds the preview every
 * time the channel changes. The service's Preparar turns each appointment into an entry with
 * destination, validity and exclusion reason. Those entries feed the grid, the summary label, the
 * sample message and whether the send button is enabled. Sending asks for confirmation and locks
 * the channel controls. It then hands the original appointment list to the service asynchronously,
 * shows progress in the summary label, reports the outcome, and finally unlocks the controls and
 * recomputes the preview.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>
/// Recordatorios por SMS o email de las citas del día siguiente. Qué citas se
/// envían lo decide <see cref="RecordatorioCitasService" />. Este diálogo
/// muestra la previsión —cuántas se enviarán, cuántas quedan excluidas y por
/// qué— antes del envío y deja elegir el canal.
/// </summary>
internal sealed class DialogoRecordatorios : Form
{
    private readonly RadioButton rbSms;
    private readonly RadioButton rbEmail;
    private readonly DataGridView dg;
    private readonly Label lblResumen;
    private readonly TextBox txtEjemplo;
    private readonly Button btnEnviar;
    private readonly Button btnCerrar;
    /// <summary>
    /// True only while Enviar is running. Actualizar recomputes btnEnviar.Enabled, so without this
    /// flag any refresh during a send would re-enable the button and allow a second, overlapping
    /// batch.
    /// </summary>
    private bool _enviando;

    private static string T(string clave, string defecto) =>
        IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// _citas is filled once, in Cargar. _preparados is recomputed by Actualizar for the current
    /// channel. Enviar counts valid entries in _preparados but sends _citas, leaving the final
    /// decision to the service.
    /// </summary>
    private readonly RecordatorioCitasService _svc = new();
    private List<ReservaDetalle> _citas = [];
    private List<RecordatorioCita> _preparados = [];

    public DialogoRecordatorios()
    {
        Text = T("Recordar_Titulo", "Recordar las citas de mañana");
        Font = FormBase.FuenteAplicacion ?? new Font("Segoe UI", 9F);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = new Size(860, 560);
        MinimumSize = new Size(700, 420);

        // Canal
        var barra = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 8, 0, 0),
            WrapContents = false };
        barra.Controls.Add(new Label { AutoSize = true, Text = T("Recordar_Canal", "Enviar por:"),
            Margin = new Padding(0, 3, 10, 0) });
        rbSms = new RadioButton { AutoSize = true, Text = "SMS", Checked = true,
            Margin = new Padding(0, 1, 14, 0) };
        rbEmail = new RadioButton { AutoSize = true, Text = "Email", Margin = new Padding(0, 1, 0, 0) };
        barra.Controls.Add(rbSms);
        barra.Controls.Add(rbEmail);
        // Only rbSms is subscribed. Its CheckedChanged fires both when it gets checked and when it
        // gets unchecked, so every switch between the two buttons triggers exactly one refresh.
        rbSms.CheckedChanged += (_, _) => Actualizar();

        // Resumen de la previsión
        lblResumen = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 64,
            Padding = new Padding(10, 2, 10, 0), ForeColor = Color.DimGray };

        // Ejemplo del mensaje con el que quedará cada destinatario
        txtEjemplo = new TextBox { Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, Height = 90,
            ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
        var etiqueta = new Label { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(10, 4, 0, 0),
            Text = T("Recordar_Ejemplo", "Ejemplo del primer mensaje (la plantilla se edita en Opciones › Recordatorios de citas):") };

        // Pie
        var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 12, 0) };
        btnCerrar = new Button { Text = T("Recordar_Cerrar", "Cerrar"), Width = 100, Height = 30,
            DialogResult = DialogResult.Cancel };
        btnEnviar = new Button { Text = T("Recordar_Enviar", "Enviar recordatorios"), Width = 170, Height = 30 };
        btnEnviar.Click += async (_, _) => await Enviar();
        pie.Controls.Add(btnCerrar);
        pie.Controls.Add(btnEnviar);
        CancelButton = btnCerrar;

        dg = UiKit.Rejilla(soloLectura: true);
        dg.Columns.Add(UiKit.Col(nameof(Fila.Hora), T("Recordar_ColHora", "Hora"), 70, null, false));
        dg.Columns.Add(UiKit.Col(nameof(Fila.Cliente), T("Recordar_ColCliente", "Cliente"), 220, null, rellenar: true));
        dg.Columns.Add(UiKit.Col(nameof(Fila.Actividad), T("Recordar_ColActividad", "Actividad"), 170, null, false));
        dg.Columns.Add(UiKit.Col(nameof(Fila.Destino), T("Recordar_ColDestino", "Destino"), 170, null, false));
        dg.Columns.Add(UiKit.Col(nameof(Fila.Estado), T("Recordar_ColEstado", "Estado"), 230, null, false));

        // Docking is laid out from the last control added to the first. barra goes to the very
        // top, with lblResumen under it. pie goes to the very bottom, with txtEjemplo and then
        // etiqueta stacked above it. dg is laid out last, into the space the others leave.
        Controls.Add(dg);
        Controls.Add(etiqueta);
        Controls.Add(txtEjemplo);
        Controls.Add(pie);
        Controls.Add(lblResumen);
        Controls.Add(barra);

        // Runs synchronously in the constructor, so the service is queried before the dialog is
        // shown.
        Cargar();
    }

    private CanalLote Canal => rbSms.Checked ? CanalLote.Sms : CanalLote.Email;

    private void Cargar()
    {
        // If loading fails, the list is left empty. The summary then reports no appointments, and
        // the send button stays disabled because there are zero valid entries.
        try { _citas = _svc.CitasDeManana(); }
        catch (Exception ex) { UiKit.Error(this, ex); _citas = []; }
        Actualizar();
    }

    private void Actualizar()
    {
        try
        {
            // Preparar is called again on every channel switch, because the destination and the
            // reasons for exclusion depend on whether the channel is SMS or email.
            _preparados = _svc.Preparar(_citas, Canal);
            dg.DataSource = _preparados.Select(r => new Fila
            {
                Hora = r.Cita.HoraInicio,
                Cliente = r.Cita.Cliente,
                Actividad = r.Cita.Actividad,
                Destino = r.Destino,
                Estado = r.Valido ? T("Recordar_SeEnviara", "Se enviará")
                    : EnvioLoteService.TextoMotivo(r.Motivo),
            }).ToList();

            // For example, with 5 appointments of which 3 are valid, the summary reads 5, 3 and 2
            // excluded.
            int validos = _preparados.Count(r => r.Valido);
            string configuracion = _svc.ComprobarConfiguracion(Canal);

            var resumen = new System.Text.StringBuilder();
            resumen.Append(_citas.Count == 0
                ? T("Recordar_SinCitas", "No hay citas pendientes para mañana.")
                : string.Format(T("Recordar_Resumen", "{0} cita(s) para mañana: {1} recibirán el recordatorio y {2} quedan excluidas."),
                    _citas.Count, validos, _citas.Count - validos));
            // A non-null configuration message means the channel cannot be used. It takes
            // precedence over the simulated-SMS notice, and it also disables sending below.
            if (configuracion != null)
                resumen.Append('\n').Append(configuracion);
            else if (Canal == CanalLote.Sms && _svc.SmsSimulado())
                resumen.Append('\n').Append(T("Recordar_Simulado", "Proveedor de SMS simulado: no se entregará ningún mensaje."));
            lblResumen.Text = resumen.ToString();

            btnEnviar.Enabled = validos > 0 && configuracion == null && !_enviando;

            var ejemplo = _preparados.FirstOrDefault(r => r.Valido);
            // The subject is prepended only when the entry has one. Bare \n is turned into \r\n
            // because a multiline TextBox needs CRLF to break lines.
            txtEjemplo.Text = ejemplo == null
                ? ""
                : (ejemplo.Asunto != null ? ejemplo.Asunto + "\r\n\r\n" : "") + ejemplo.Texto.Replace("\n", "\r\n");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private async Task Enviar()
    {
        int validos = _preparados.Count(r => r.Valido);
        // Counted from the preview for the current channel. With none valid, the method returns
        // without asking.
        if (validos == 0) return;
        if (!UiKit.Confirmar(this, string.Format(
                T("Recordar_Confirmar", "¿Enviar {0} recordatorio(s) por {1}?"),
                validos, Canal == CanalLote.Sms ? "SMS" : "email")))
            return;

        // Locking the channel buttons stops Actualizar from running mid-send with a different
        // channel and overwriting _preparados and the progress text.
        _enviando = true;
        btnEnviar.Enabled = false;
        rbSms.Enabled = rbEmail.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // Progress<T> is created on the UI thread, so its callbacks run there and can write to
            // the label directly.
            var progreso = new Progress<ProgresoLote>(p => lblResumen.Text =
                string.Format(T("Recordar_Progreso", "Enviando… {0} de {1}"), p.Hechos, p.Total));
            // The first element of the returned tuple is discarded. Only the summary is used for
            // the final message.
            var (_, resumen) = await _svc.EnviarLoteAsync(_citas, Canal, progreso);
            // The dialog can be closed while the await is pending, because Cerrar stays enabled.
            // In that case no control is touched afterwards.
            if (IsDisposed) return;

            // Any failure, or a batch stopped because of failures, is shown as a warning rather
            // than a success. The message is parented to the owner when there is one.
            if (resumen.Fallidos > 0 || resumen.DetenidoPorFallos)
                Avisos.Aviso(Owner ?? this, resumen.Texto());
            else
                Avisos.Exito(Owner ?? this, resumen.Texto());
        }
        catch (Exception ex)
        {
            if (!IsDisposed) UiKit.Error(this, ex);
        }
        finally
        {
            // Cleared before Actualizar, so the recomputed button state can be enabled again. The
            // progress text in the label is also replaced by the fresh summary.
            _enviando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                rbSms.Enabled = rbEmail.Enabled = true;
                Actualizar();
            }
        }
    }

    /// <summary>
    /// The property names must match the grid columns, which are bound through nameof(Fila.*).
    /// </summary>
    private sealed class Fila
    {
        public string Hora { get; set; }
        public string Cliente { get; set; }
        public string Actividad { get; set; }
        public string Destino { get; set; }
        public string Estado { get; set; }
    }
}
