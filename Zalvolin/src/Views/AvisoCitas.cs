/*
 * Adds a hidden link label to the main form's status strip that counts today's appointments still
 * to be attended, and opens frmReservas when clicked. The count refreshes on install, every five
 * minutes through a UI timer, and whenever ReservasService.Cambiado fires, passed through
 * BeginInvoke. Closing the form stops the timer and unsubscribes from the event.
 */
using Zalvolin.Helpers;
using Zalvolin.Licencias;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>
/// Deja siempre a la vista del recepcionista que hay citas pendientes de atender.
///
/// Sin esto había que acordarse de abrir las reservas. Basta consultarlo de cuando en cuando
/// y al cambiar las reservas.
///
/// Solo cuenta las citas de <b>hoy</b> todavía por atender.
/// </summary>
public static class AvisoCitas
{
    public static void Instalar(Form principal)
    {
        // La etiqueta va en la barra de estado, y solo con la licencia de reservas.
        StatusStrip? tira = principal.Controls.OfType<StatusStrip>().FirstOrDefault();
        if (tira == null || !LicenciaService.Permite("reservas")) return;

        ToolStripStatusLabel etiqueta = new()
        {
            IsLink = true,
            Visible = false,
            ToolTipText = "Citas de hoy pendientes de atender: pulse para abrir las reservas",
        };
        etiqueta.Click += (_, _) => FormBase.AbrirVentana<frmReservas>();
        tira.Items.Add(etiqueta);

        ReservasService svc = new();
        System.Windows.Forms.Timer timer = new() { Interval = 5 * 60 * 1000 };

        void Escribe()
        {
            try
            {
                // A zero count hides the label. Any failure is only logged and leaves the label as
                // it was.
                int n = svc.CitasPorAtender(DateTime.Today);
                etiqueta.Visible = n > 0;
                // Singular y plural: «1 cita hoy» y «3 citas hoy».
                etiqueta.Text = n == 1 ? "1 cita hoy" : $"{n} citas hoy";
                etiqueta.LinkColor = Color.DarkOrange;
            }
            catch (Exception ex) { Logger.Escribir("Aviso de citas: " + ex.Message); }
        }

        // BeginInvoke al avisar desde otro hilo, y nunca con el formulario ya cerrado.
        void Set()
        {
            // The refresh is also skipped before the form's handle exists, because BeginInvoke
            // would throw there.
            if (!principal.IsDisposed && principal.IsHandleCreated) principal.BeginInvoke(Escribe);
        }

        // Timer ticks already run on the UI thread, so they call Escribe without BeginInvoke.
        timer.Tick += (_, _) => Escribe();
        timer.Start();

        Action alCambiar = Set;
        ReservasService.Cambiado += alCambiar;
        // Unsubscribing stops the static event from holding the label and the service after the
        // form closes.
        principal.FormClosed += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            ReservasService.Cambiado -= alCambiar;
        };

        // The first count happens at once, without waiting five minutes for the first tick.
        Escribe();
    }
}
