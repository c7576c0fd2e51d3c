/*
 * Adds a hidden link label to the main form's status strip. The label sums up expiring or
 * low-balance passes, gives the details in its tooltip and opens frmBonos when clicked. The text
 * refreshes on install, every 30 minutes through a UI timer, and whenever BonosService.Cambiado
 * fires. Closing the form stops the timer and unsubscribes from the event.
 */
using Zalvolin.Helpers;
using Zalvolin.Licencias;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>
/// Deja siempre a la vista de la recepción si hay bonos a punto de caducar o con poco saldo.
///
/// Todo el texto que muestra sale de <see cref="BonosService.Avisos"/>. Aquí nunca se toca
/// nada: las decisiones se toman desde Bonos.
/// </summary>
public static class AvisoBonos
{
    public static void Instalar(Form principal)
    {
        StatusStrip? tira = principal.Controls.OfType<StatusStrip>().FirstOrDefault();
        if (tira == null || !LicenciaService.Permite("bonos")) return;

        ToolStripStatusLabel etiqueta = new()
        {
            IsLink = true,
            Visible = false,
            LinkColor = Color.DarkOrange,
            ToolTipText = "Bonos a punto de caducar o con poco saldo: pulse para abrir los bonos",
        };
        etiqueta.Click += (_, _) => FormBase.AbrirVentana<frmBonos>();
        tira.Items.Add(etiqueta);

        BonosService svc = new();
        // 30 minutos: es un aviso de rutina, no el de citas de cinco.
        System.Windows.Forms.Timer timer = new() { Interval = 30 * 60 * 1000 };

        void Set(Action a)
        {
            // BeginInvoke runs the refresh on the form's UI thread. It is skipped once the form is
            // disposed or before its handle exists, where BeginInvoke would throw.
            if (!principal.IsDisposed && principal.IsHandleCreated) principal.BeginInvoke(a);
        }

        void Escribe()
        {
            // A failure is only logged, and the label keeps its previous state.
            try
            {
                BonosService.AvisosBonos a = svc.Avisos();
                // With nothing to report, the label is hidden and keeps its last text.
                etiqueta.Visible = a.Hay;
                if (!a.Hay) return;
                etiqueta.Text = "Bonos: " + a.Resumen;
                etiqueta.ToolTipText = Detalle(a);
            }
            catch (Exception ex) { Logger.Escribir("Aviso de bonos: " + ex.Message); }
        }

        // Timer ticks already run on the UI thread, so they call Escribe directly.
        timer.Tick += (_, _) => Escribe();
        timer.Start();

        // Cada vez que cambian los bonos.
        Action alCambiar = () => Set(Escribe);
        BonosService.Cambiado += alCambiar;
        // Without this, the static event would keep these closures, the label and the service
        // alive after the form closes.
        principal.FormClosed += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            BonosService.Cambiado -= alCambiar;
        };

        Escribe();
    }

    /// <summary>Un bono por línea, primero los que caducan y luego los de saldo bajo; el resto, «…».</summary>
    public static string Detalle(BonosService.AvisosBonos a, int maximo = 8)
    {
        // Each list is capped at maximo separately, and low-balance passes already listed as
        // expiring are dropped. Example: 10 expiring and 3 low-balance passes, one of them also
        // expiring, with maximo 8, give 8 + 2 = 10 lines.
        List<string> lineas = a.PorCaducar.Take(maximo)
            .Select(b => $"Caduca {b.FechaCaducidad:d}: {b.Cliente} · {b.Nombre} (quedan {b.Saldo})")
            .Concat(a.SaldoBajo.Where(b => !a.PorCaducar.Any(p => p.Id == b.Id)).Take(maximo)
                .Select(b => $"Saldo {b.Saldo}: {b.Cliente} · {b.Nombre}"))
            .ToList();
        // The ellipsis line is added when a.Total is greater than the number of lines shown.
        return string.Join(Environment.NewLine, lineas) + (a.Total > lineas.Count ? Environment.NewLine + "…" : "");
    }
}
