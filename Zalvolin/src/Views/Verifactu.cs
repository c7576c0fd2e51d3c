/*
 * Decides what the status-bar indicator for invoice records should show and which tab of the
 * tax-reporting window to open, and runs a per-window background cycle that signs and sends
 * pending records. VerifactuAcceso holds pure decisions made from flags and counts. VerifactuUi
 * wires these decisions into a window: InstalarPeriodica adds a link label to the window's
 * StatusStrip, starts two UI timers and subscribes to static events of the sending and signing
 * services. Each cycle signs pending records outside the mode, sends what is pending, warns about
 * rejections and then refreshes the label; service events also trigger cycles or refreshes.
 * Subscriptions and timers are released when the window closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Services.Verifactu;
using Velopack;

namespace Zalvolin.Views;

/// <summary>Punto de acceso único a VERI*FACTU desde el resto de la aplicación.</summary>
public static class VerifactuAcceso
{
    /// <summary>
    /// Outside the mode no certificate is needed, so the setup always counts as configured; inside
    /// the mode, a non-blank certificate path is required.
    /// </summary>
    public static bool ModalidadConfigurada(ConfigVerifactu v)
        => !VerifactuOpciones.EsModoVerifactu(v)
            || !string.IsNullOrWhiteSpace(v?.certificado_ruta);

    /// <summary>
    /// Pestaña por la que debe abrirse el acceso a VERI*FACTU según su estado (en modo
    /// VERI*FACTU sin certificado, la de modalidad).
    /// </summary>
    public static PestanaVerifactu PestanaInicial(bool configurada, bool modoVerifactu)
        => configurada ? PestanaDelIndicador(modoVerifactu) : PestanaVerifactu.Modalidad;

    /// <summary>
    /// Pestaña a la que debe llevar el indicador inferior: la de envíos en modo
    /// VERI*FACTU y la de exportación en el resto.
    /// </summary>
    public static PestanaVerifactu PestanaDelIndicador(bool modoVerifactu)
        => modoVerifactu ? PestanaVerifactu.Envios : PestanaVerifactu.Exportar;

    /// <summary>
    /// Lo que ha de mostrar el indicador del pie. Registros sin firmar: aviso siempre.
    /// Sin modalidad configurada: nada. Fuera del modo VERI*FACTU: al día. En modo
    /// VERI*FACTU: nada si no se envía; si no, pendientes o rechazados, o al día si no hay.
    /// </summary>
    public static EstadoIndicadorVerifactu EstadoIndicador(bool modoVerifactu, bool configurada,
        bool envioActivo, int sinFirmar, int pendientes, int rechazados)
    {
        // Checks run in priority order, so unsigned records win even over an unconfigured setup.
        // Example: sinFirmar 0, configured, mode on, sending active, pendientes 0, rechazados 2
        // gives Pendientes; with both counts 0 or negative, the result is AlDia.
        if (sinFirmar > 0) return EstadoIndicadorVerifactu.SinFirmar;
        if (!configurada) return EstadoIndicadorVerifactu.Oculto;
        if (!modoVerifactu) return EstadoIndicadorVerifactu.AlDia;
        if (!envioActivo) return EstadoIndicadorVerifactu.Oculto;
        return pendientes <= 0 && rechazados <= 0
            ? EstadoIndicadorVerifactu.AlDia
            : EstadoIndicadorVerifactu.Pendientes;
    }

    /// <summary>Texto del indicador cuando no hay nada pendiente (gris, pie).</summary>
    public static string TextoAlDia
        => IdiomaManager.GetTexto("Verifactu_IndicadorAlDia", "VERI*FACTU: al día");
}

/// <summary>
/// Indicador de VERI*FACTU en el pie de las ventanas (registros sin firmar, envíos
/// pendientes o rechazados; pulsarlo abre la ventana de VERI*FACTU) y comprobación
/// periódica que firma los registros pendientes y envía a la AEAT lo pendiente.
/// </summary>
public static class VerifactuUi
{
    /// <summary>
    /// The first cycle runs after 15 s, and later cycles every 60 s.
    /// </summary>
    private const int RetrasoInicialMs = 15000;
    private const int ComprobacionMs = 60000;

    private static string T(string clave, string defecto)
        => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Instala la comprobación periódica en una ventana: firma los registros pendientes
    /// fuera del modo VERI*FACTU y envía los pendientes. El trabajo se hace en un hilo
    /// aparte y los temporizadores se liberan al cerrar la ventana.
    /// </summary>
    public static void InstalarPeriodica(Form principal)
    {
        // Estado de la comprobación periódica, propio de cada ventana.
        var enMarcha = false;
        // One sending service per window, reused by every cycle of that window.
        var servicio = new VerifactuEnvioService();

        ToolStripStatusLabel? etiqueta = null;
        // Only a StatusStrip directly among the form's own controls is found. Without one there is
        // no label, so refreshes return at once, but the cycles still sign and send.
        var strip = principal.Controls.OfType<StatusStrip>().FirstOrDefault();
        if (strip != null)
        {
            etiqueta = new ToolStripStatusLabel
            {
                IsLink = true,
                Visible = false,
                LinkColor = Color.DarkOrange
            };
            etiqueta.Click += (s, ev) => AbrirDesdeIndicador(principal);
            strip.Items.Add(etiqueta);
        }

        // Actualiza el indicador del pie con los registros sin firmar, pendientes y
        // rechazados actuales.
        async Task ActualizarEtiquetaAsync()
        {
            if (etiqueta == null || principal.IsDisposed) return;
            try
            {
                // Configuration and repository reads run on a pool thread; after the await, the
                // label is updated back on the window's thread.
                var (parametros, r, control, sinFirmar) = await Task.Run(() =>
                {
                    var p = VerifactuEnvioService.ParametrosDeConfiguracion();
                    var repo = new RegistrosVerifactuRepository();
                    // En modo VERI*FACTU no se cuentan registros sin firmar.
                    var sin = VerifactuService.ModoVerifactu
                        ? 0 : FirmaRegistrosService.ContarPendientes();
                    // Counts and control data are read only while sending is active; otherwise
                    // both come back null, and the state falls back to the configured or AlDia
                    // cases.
                    return p.Activo
                        ? (p, repo.Contar(p.NifEmisor), repo.LeerControl(), sin)
                        : (p, null, null, sin);
                });
                // The window may have closed while the reads ran, so the label is no longer
                // touched.
                if (principal.IsDisposed) return;

                // Registros sin firmar: aviso visible que prevalece sobre el resto.
                if (sinFirmar > 0)
                {
                    etiqueta.Visible = true;
                    etiqueta.IsLink = true;
                    etiqueta.Text = string.Format(
                        T("VerifactuNo_IndicadorFirma", "No VERI*FACTU: {0} registro(s) sin firmar"), sinFirmar);
                    etiqueta.LinkColor = Color.Crimson;
                    etiqueta.ToolTipText = T("VerifactuNo_IndicadorFirmaAyuda",
                        "Registros de facturación o de evento pendientes de firma electrónica (falta un certificado válido): pulse para firmarlos");
                    return;
                }

                // Sin modalidad configurada el indicador no aparece.
                var configurada = VerifactuAcceso.ModalidadConfigurada(
                    VerifactuOpciones.De(ConfigManager.Cargar()));

                // sinFirmar is passed as 0 because a positive count has already returned above.
                // envioActivo also requires the counts to have been read, which is what makes r
                // non-null in the Pendientes branch that uses r! below.
                var estado = VerifactuAcceso.EstadoIndicador(
                    VerifactuService.ModoVerifactu, configurada,
                    parametros.Activo && r is not null, 0, r?.Pendientes ?? 0, r?.Rechazados ?? 0);
                etiqueta.Visible = estado != EstadoIndicadorVerifactu.Oculto;
                if (estado == EstadoIndicadorVerifactu.Oculto) return;

                // Only the pending state looks like a link; AlDia shows as plain grey text, but
                // the Click handler still opens the window.
                etiqueta.IsLink = estado != EstadoIndicadorVerifactu.AlDia;
                if (estado == EstadoIndicadorVerifactu.AlDia)
                {
                    // Al día: en gris.
                    etiqueta.Text = VerifactuAcceso.TextoAlDia;
                    etiqueta.ForeColor = SystemColors.GrayText;
                    etiqueta.ToolTipText = T("Verifactu_IndicadorAlDiaAyuda",
                        "No hay envíos pendientes ni registros sin firmar: pulse para abrir VERI*FACTU");
                    return;
                }

                etiqueta.Text = string.Format(
                    T("VerifactuEnvio_Indicador", "VERI*FACTU: {0} pendientes / {1} rechazados"),
                    r!.Pendientes, r.Rechazados);
                // Any rejection turns the link red; when there are only pending records it stays
                // orange.
                etiqueta.LinkColor = r.Rechazados > 0 ? Color.Crimson : Color.DarkOrange;
                // When the control data records a last error, that error replaces the help
                // tooltip.
                etiqueta.ToolTipText = string.IsNullOrEmpty(control?.UltimoError)
                    ? T("VerifactuEnvio_IndicadorAyuda",
                        "Registros de facturación pendientes de envío o rechazados por la AEAT: pulse para ver los envíos")
                    : T("VerifactuEnvio_UltimoError", "Último error: ") + control.UltimoError;
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the label keeps its previous text.
                Logger.Escribir("VERI*FACTU (indicador): " + ex.Message);
            }
        }

        // Un ciclo: la firma y el envío pendientes y, si ha habido rechazos, un
        // aviso en la ventana.
        async void Comprobar()
        {
            // Timer ticks and service events all arrive on the window's thread, and the awaits
            // below let a new call arrive in the middle of a cycle. The flag drops such
            // overlapping calls instead of queueing them.
            if (enMarcha || principal.IsDisposed) return;
            enMarcha = true;
            // Nothing may escape this async void method, so every failure is caught and logged
            // below.
            try
            {
                // Fuera del modo VERI*FACTU se firman en segundo plano los registros
                // pendientes con el certificado configurado.
                if (!VerifactuService.ModoVerifactu)
                    await Task.Run(() => FirmaRegistrosService.FirmarPendientesConfigurado());

                // Envío de los registros pendientes.
                var r = await Task.Run(() => servicio.EnviarPendientesAsync(false));
                // A window that closed during the send gets no notice, although the finally block
                // still runs.
                if (principal.IsDisposed) return;

                // Only the first rejection message is shown; if there is none, the second
                // placeholder stays empty.
                if (r.Rechazados > 0)
                    Avisos.Aviso(principal, string.Format(
                        T("VerifactuEnvio_AvisoRechazados",
                            "VERI*FACTU: la AEAT ha rechazado {0} registro(s). {1}"),
                        r.Rechazados, r.MensajesRechazo.FirstOrDefault()));
            }
            catch (Exception ex)
            {
                Logger.Escribir("VERI*FACTU (envío periódico): " + ex.Message);
            }
            finally
            {
                // The flag is cleared before the label refresh, so a slow refresh does not block
                // the next cycle.
                enMarcha = false;
                await ActualizarEtiquetaAsync();
            }
        }

        // Primera comprobación a los 15 segundos, sin hacer esperar el arranque;
        // luego cada minuto.
        var inicial = new System.Windows.Forms.Timer { Interval = RetrasoInicialMs };
        // Stopping on the first tick makes this timer fire only once.
        inicial.Tick += (s, e) => { inicial.Stop(); Comprobar(); };
        var periodico = new System.Windows.Forms.Timer { Interval = ComprobacionMs };
        periodico.Tick += (s, e) => Comprobar();

        // Avisos del servicio de envío y de firma: llegan en un hilo cualquiera y
        // se atienden en el de la ventana.
        Action envioSolicitado = () =>
        {
            // BeginInvoke needs a window handle, hence both checks; the cycle then runs on the
            // window's thread, where enMarcha is read without locking.
            if (!principal.IsDisposed && principal.IsHandleCreated)
                principal.BeginInvoke(() => Comprobar());
        };
        Action<ResultadoEnvioVerifactu> termino = r =>
        {
            if (!principal.IsDisposed && principal.IsHandleCreated)
                principal.BeginInvoke(() => ActualizarEtiquetaAsync());
        };
        // Captured by the handler below and never reset, so it lasts as long as the window.
        var avisadoFirma = false;
        Action<string> firmaPendiente = motivo =>
        {
            if (principal.IsDisposed || !principal.IsHandleCreated) return;
            principal.BeginInvoke(() =>
            {
                _ = ActualizarEtiquetaAsync();
                if (avisadoFirma) return;
                avisadoFirma = true; // como mucho, uno por ventana
                Avisos.Aviso(principal,
                    T("VerifactuNo_AvisoFirma", "No VERI*FACTU: hay registros sin firmar. ") + motivo);
            });
        };

        // These events are static, so the handlers must be removed on close; otherwise the
        // services would keep referencing and calling into a closed window.
        VerifactuEnvioService.EnvioSolicitado += envioSolicitado;
        VerifactuEnvioService.Terminado += termino;
        FirmaRegistrosService.FirmaPendiente += firmaPendiente;
        // Both timers start together, so the periodic one first ticks at 60 s, after the one-off
        // tick at 15 s.
        inicial.Start();
        periodico.Start();
        principal.FormClosed += (s, e) =>
        {
            VerifactuEnvioService.EnvioSolicitado -= envioSolicitado;
            VerifactuEnvioService.Terminado -= termino;
            FirmaRegistrosService.FirmaPendiente -= firmaPendiente;
            inicial.Dispose();
            periodico.Dispose();
        };

        // Shows the current state immediately instead of waiting for the first cycle.
        _ = ActualizarEtiquetaAsync();
    }

    /// <summary>Acceso desde el indicador del pie: la pestaña que corresponde al modo.</summary>
    private static void AbrirDesdeIndicador(Form principal)
        => Abrir(principal, VerifactuAcceso.PestanaDelIndicador(VerifactuService.ModoVerifactu));

    /// <summary>
    /// Acceso general a VERI*FACTU: abre la ventana en la pestaña que corresponde a la
    /// configuración actual.
    /// </summary>
    public static void AbrirAcceso(Form origen)
    {
        // Configuration is reloaded on each call so the tab matches the current settings; in the
        // mode without a certificate, the modality tab opens.
        var config = VerifactuOpciones.De(ConfigManager.Cargar());
        Abrir(origen, VerifactuAcceso.PestanaInicial(
            VerifactuAcceso.ModalidadConfigurada(config),
            VerifactuOpciones.EsModoVerifactu(config)));
    }

    /// <summary>Abre la ventana de VERI*FACTU en la pestaña indicada.</summary>
    public static void Abrir(Form origen, PestanaVerifactu pestana)
    {
        // Returns without opening anything when the advanced-options permission check fails.
        if (!PermisosUi.Exigir(origen, "opciones.avanzadas")) return;
        // Shown modally and disposed once it closes.
        using var f = new frmVerifactu(pestana);
        f.ShowDialog(origen);
    }

    /// <summary>Abre la ventana de VERI*FACTU en su pestaña de envíos a la AEAT.</summary>
    public static void AbrirEnvios(Form principal)
    {
        // Same permission check as Abrir, but this path uses the window's other constructor rather
        // than a tab value.
        if (!PermisosUi.Exigir(principal, "opciones.avanzadas")) return;
        using var f = new frmVerifactu(true, false);
        f.ShowDialog(principal);
    }
}
