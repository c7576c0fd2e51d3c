/*
 * The drop-down menus of the "Justificante" and "Recordatorio" buttons, shared by the bookings
 * desk (frmReservas) and the client's Citas tab. Each menu receives a function that returns the
 * selected appointment when an item is clicked, not when the menu is built. The receipt goes out as
 * an A5 PDF (ImpresionCitas) or on the ticket printer (TicketCita). The reminder goes to that one
 * client by SMS or email through ComunicacionesService, with the text RecordatorioCitasService
 * composes, or opens WhatsApp with it. From the desk, the reminder menu also opens the batch of
 * tomorrow's reminders (DialogoRecordatorios).
 */
using System.Diagnostics;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>Justificante y recordatorio de una cita, como menú desplegable.</summary>
public static class CitasAvisosUi
{
    static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>Despliega el menú bajo el botón que lo pide (o donde esté el ratón).</summary>
    public static void Desplegar(object? sender, ContextMenuStrip menu)
    {
        if (sender is Control c) menu.Show(c, new Point(0, c.Height));
        else menu.Show(Cursor.Position);
    }

    /// <summary>Justificante de la cita: en PDF o en la impresora de tickets.</summary>
    public static ContextMenuStrip MenuJustificante(Control owner, Func<ReservaDetalle?> cita)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(T("Citas_JustificantePdf", "Justificante en PDF"), null, (_, _) => ConCita(owner, cita, c =>
            ImpresionFacturas.Abrir(ImpresionCitas.GenerarJustificante(c, ConfigManager.Cargar()?.datosCentro))));
        menu.Items.Add(T("Citas_JustificanteTicket", "Ticket en la impresora de tickets"), null, (_, _) => ConCita(owner, cita, c =>
            TicketCita.Imprimir(c, ImpresoraTickets.Opciones())));
        return menu;
    }

    /// <summary>
    /// Recordatorio de la cita a su cliente por SMS, email o WhatsApp. <paramref name="reserva"/>
    /// (la agenda de reservas) añade el envío de los recordatorios de todas las citas de mañana.
    /// </summary>
    public static ContextMenuStrip MenuRecordatorio(Control owner, Func<ReservaDetalle?> cita, bool reserva)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(T("Citas_RecordatorioSms", "Por SMS…"), null, async (_, _) => await EnviarAsync(owner, cita, CanalLote.Sms));
        menu.Items.Add(T("Citas_RecordatorioEmail", "Por email…"), null, async (_, _) => await EnviarAsync(owner, cita, CanalLote.Email));
        menu.Items.Add(T("Citas_RecordatorioWhatsApp", "Por WhatsApp…"), null, (_, _) => ConCita(owner, cita, c => WhatsApp(owner, c)));
        if (reserva)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(T("Citas_RecordatoriosManana", "Citas de mañana (todas)…"), null, (_, _) =>
            {
                using var dlg = new DialogoRecordatorios();
                dlg.ShowDialog(owner.FindForm() ?? (IWin32Window)owner);
            });
        }
        return menu;
    }

    // ---------------------------------------------------------------- interno

    /// <summary>Lee la cita en el momento del clic; sin cita, lo dice y no hace nada.</summary>
    static void ConCita(Control owner, Func<ReservaDetalle?> cita, Action<ReservaDetalle> accion)
    {
        var c = Elegida(owner, cita);
        if (c == null) return;
        try { accion(c); }
        catch (Exception ex) { UiKit.Error(owner, ex); }
    }

    static ReservaDetalle? Elegida(Control owner, Func<ReservaDetalle?> cita)
    {
        var c = cita?.Invoke();
        if (c == null) MessageBox.Show(owner, T("Citas_ElijaCita", "Seleccione una cita de la lista."), "Citas");
        return c;
    }

    /// <summary>Un recordatorio por SMS o email a esa cita, tras enseñar el texto y confirmar.</summary>
    static async Task EnviarAsync(Control owner, Func<ReservaDetalle?> cita, CanalLote canal)
    {
        var c = Elegida(owner, cita);
        if (c == null) return;
        try
        {
            if (!Recordable(owner, c)) return;
            var svc = new RecordatorioCitasService();
            var problema = svc.ComprobarConfiguracion(canal);
            if (problema != null) throw new ReglaNegocioException(problema);
            var r = svc.Preparar(new[] { c }, canal).First();
            // Already reminded today: a second one is sent only if the user asks for it again.
            if (r.Motivo == MotivoExclusion.YaEnviadoHoy)
            {
                if (!UiKit.Confirmar(owner, T("Citas_YaRecordada", "Ya se le envió hoy este recordatorio. ¿Enviarlo otra vez?"))) return;
            }
            else if (!r.Valido)
            {
                Avisos.Aviso(owner, string.Format(T("Citas_NoSeEnvia", "No se puede enviar el recordatorio a {0}: {1}."), c.Cliente, EnvioLoteService.TextoMotivo(r.Motivo)));
                return;
            }
            if (!UiKit.Confirmar(owner, string.Format(T("Citas_ConfirmarRecordatorio", "¿Enviar este recordatorio por {0} a {1}?"),
                    EnvioLoteService.TextoCanal(canal), r.Destino) + "\n\n" + (r.Asunto != null ? r.Asunto + "\n\n" : "") + r.Texto))
                return;

            var com = new ComunicacionesService();
            Comunicacion enviada;
            owner.UseWaitCursor = true;
            try
            {
                enviada = canal == CanalLote.Sms
                    ? await com.EnviarSmsAsync(c.ClienteId, r.Destino, r.Texto, PlantillaMensaje.RecordatorioCita, false, RecordatorioCitasService.AsuntoRegistro)
                    : com.EnviarEmail(c.ClienteId, r.Destino, r.Asunto, r.Texto, PlantillaMensaje.RecordatorioCita);
            }
            finally { if (!owner.IsDisposed) owner.UseWaitCursor = false; }
            if (owner.IsDisposed) return;
            if (enviada.Resultado == "simulado")
                Avisos.Aviso(owner, T("Citas_RecordatorioSimulado", "Recordatorio registrado, pero el proveedor de SMS es simulado: no se ha entregado."));
            else
                Avisos.Exito(owner, string.Format(T("Citas_RecordatorioEnviado", "Recordatorio enviado a {0}."), c.Cliente));
        }
        catch (Exception ex) { if (!owner.IsDisposed) UiKit.Error(owner, ex); }
    }

    /// <summary>Abre WhatsApp con el recordatorio escrito; el usuario es quien lo envía.</summary>
    static void WhatsApp(Control owner, ReservaDetalle c)
    {
        if (!Recordable(owner, c)) return;
        var telefono = ComunicacionesService.TelefonoParaWhatsApp(ClienteRepository.GetById(c.ClienteId))
            ?? throw new ReglaNegocioException(T("Citas_SinTelefono", "El cliente no tiene ningún teléfono válido."));
        var aviso = ComunicacionesService.AvisoAntesDeWhatsApp(telefono);
        if (aviso != null && !UiKit.Confirmar(owner, aviso)) return;
        var texto = new RecordatorioCitasService().Componer(c, CanalLote.Sms).Texto;
        var url = new ComunicacionesService().PrepararWhatsApp(c.ClienteId, telefono, texto,
            PlantillaMensaje.RecordatorioCita, false, RecordatorioCitasService.AsuntoRegistro);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        Avisos.Info(owner, ComunicacionesService.TextoWhatsAppAbierto(telefono));
    }

    /// <summary>Una cita cancelada o ya pasada no se recuerda.</summary>
    static bool Recordable(Control owner, ReservaDetalle c)
    {
        if (c.EsActiva && c.Fecha.Date >= DateTime.Today) return true;
        MessageBox.Show(owner, T("Citas_NoRecordable", "Solo se recuerdan las citas que no están canceladas ni han pasado."), "Citas");
        return false;
    }
}
