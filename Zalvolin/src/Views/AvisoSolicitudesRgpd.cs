/*
 * Adds a hidden link label to the main form's status strip that sums up the data-subject requests
 * that are overdue or about to fall due, lists them in its tooltip and opens frmProteccionDatos
 * when clicked. The text comes from RgpdService.Avisos and refreshes on install, every hour through
 * a UI timer (the deadlines move with the day), and whenever Refrescar is called after a request
 * is registered, answered or a client is anonymised. Only with the rgpd add-on contracted.
 */
using Zalvolin.Helpers;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>
/// Deja a la vista las solicitudes de derechos (RGPD) vencidas o a punto de vencer: el plazo
/// para responder es legal y no se puede pasar.
/// </summary>
public static class AvisoSolicitudesRgpd
{
    /// <summary>El refresco del aviso instalado; null si no hay aviso (sin el kit RGPD); cerrada la ventana, no hace nada.</summary>
    private static Action? _refrescar;

    public static void Instalar(Form principal)
    {
        StatusStrip? tira = principal.Controls.OfType<StatusStrip>().FirstOrDefault();
        if (tira == null || !RgpdService.Contratado) return;

        ToolStripStatusLabel etiqueta = new() { IsLink = true, Visible = false, LinkColor = Color.DarkOrange };
        etiqueta.Click += (_, _) =>
        {
            if (PermisosUi.PuedeAbrir(principal, typeof(frmProteccionDatos)))
                FormBase.AbrirVentana<frmProteccionDatos>();
        };
        tira.Items.Add(etiqueta);

        RgpdService svc = new();

        void Escribe()
        {
            try
            {
                AvisosSolicitudes a = svc.Avisos();
                etiqueta.Visible = a.Hay;
                if (!a.Hay) return;
                etiqueta.Text = "RGPD: " + a.Resumen;
                etiqueta.LinkColor = a.Vencidas.Count > 0 ? Color.Crimson : Color.DarkOrange;
                etiqueta.ToolTipText = Detalle(a) + Environment.NewLine + "Pulse para abrir la protección de datos";
            }
            catch (Exception ex) { Logger.Escribir("Aviso de solicitudes RGPD: " + ex.Message); }
        }

        _refrescar = UiKit.AvisoCadaHora(principal, Escribe, Escribe);

        Escribe();
    }

    /// <summary>Vuelve a contar las solicitudes (tras registrar, responder o anonimizar).</summary>
    public static void Refrescar() => _refrescar?.Invoke();

    /// <summary>Una solicitud por línea, primero las vencidas; como mucho <paramref name="maximo"/> y «…».</summary>
    private static string Detalle(AvisosSolicitudes a, int maximo = 8)
    {
        var lineas = a.Vencidas.Select(s => $"Vencida el {s.FechaLimite:d}: {s.Solicitante} · {s.TipoMostrar}")
            .Concat(a.PorVencer.Select(s => $"Vence el {s.FechaLimite:d}: {s.Solicitante} · {s.TipoMostrar}"))
            .ToList();
        return string.Join(Environment.NewLine, lineas.Take(maximo)) + (lineas.Count > maximo ? Environment.NewLine + "…" : "");
    }
}
