/*
 * Adds a hidden link label to the main form's status strip that warns when the last correct backup
 * is older than the options allow, or when there is none, and opens frmCopiasSeguridad when
 * clicked. It also drives the unattended copies: the daily copy (with its cloud upload) runs on
 * install and is retried every hour, so a program left open past midnight still makes the next
 * day's copy, and the on-exit copy runs when the form closes. Refrescar recomputes the warning
 * after a manual copy or a change of options.
 */
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Services;
using Zalvolin.Services.Copias;

namespace Zalvolin.Views;

/// <summary>
/// Aviso en la barra de estado cuando hace demasiado que no hay una copia de seguridad correcta,
/// y el disparo de las copias automáticas (la diaria y la del cierre).
/// Las copias automáticas y su aviso dependen del plan: sin el módulo de copias no se instala.
/// </summary>
public static class AvisoCopias
{
    /// <summary>El refresco del aviso instalado; null mientras no haya ventana principal con aviso.</summary>
    private static Action? _refrescar;

    public static void Instalar(Form principal)
    {
        StatusStrip? tira = principal.Controls.OfType<StatusStrip>().FirstOrDefault();
        if (tira == null || !LicenciaService.Permite(Modulo.Backups)) return;

        ToolStripStatusLabel etiqueta = new()
        {
            IsLink = true,
            Visible = false,
            LinkColor = Color.Crimson,
            ToolTipText = "Pulse para abrir las copias de seguridad",
        };
        // La misma regla de acceso que el enlace de copias de la barra.
        etiqueta.Click += (_, _) =>
        {
            if (PermisosService.Puede("copias.crear") || PermisosUi.Exigir(principal, "copias.restaurar"))
                FormBase.AbrirVentana<frmCopiasSeguridad>();
        };
        tira.Items.Add(etiqueta);

        void Escribe()
        {
            try
            {
                var o = ConfigManager.Cargar()?.copias ?? new OpcionesCopias();
                var texto = CopiasAutomaticas.TextoAviso(CopiasAutomaticas.DiasDesdeUltimaCopia(DateTime.Now, o), o.aviso_dias);
                etiqueta.Visible = texto != null;
                if (texto != null) etiqueta.Text = texto;
            }
            catch (Exception ex) { Logger.Escribir("Aviso de copias: " + ex.Message); }
        }

        bool enMarcha = false;
        async void Diaria()
        {
            // Sin licencia de escritura no se hacen copias (solo se consulta); y una vuelta cada vez.
            if (enMarcha || LicenciaService.SoloLectura || principal.IsDisposed) return;
            enMarcha = true;
            try
            {
                var r = await CopiasAutomaticas.EjecutarDiariaAsync();
                if (principal.IsDisposed) return;
                if (r.Local?.Aviso != null) Avisos.Aviso(principal, r.Local.Aviso);
                if (r.ErrorNube != null) Avisos.Aviso(principal, "La copia en la nube no se ha podido subir: " + r.ErrorNube);
            }
            catch (Exception ex)
            {
                Logger.Escribir("Copia de seguridad diaria fallida: " + ex.Message);
                if (!principal.IsDisposed) Avisos.Aviso(principal, "No se ha podido hacer la copia de seguridad diaria: " + ex.Message);
            }
            finally
            {
                enMarcha = false;
                if (!principal.IsDisposed) Escribe();
            }
        }

        // Cada hora: el cambio de día con el programa abierto y el aviso que envejece.
        _refrescar = UiKit.AvisoCadaHora(principal, Diaria, Escribe);
        // La copia del cierre, si las opciones la piden (nunca lanza). En FormClosing, que es lo
        // que Application.Exit («Salir») levanta también en Mono.
        principal.FormClosing += (_, e) =>
        {
            if (!e.Cancel && !LicenciaService.SoloLectura) CopiasAutomaticas.AlCerrar();
        };

        Escribe();
        Diaria();
    }

    /// <summary>Vuelve a calcular el aviso (tras una copia a mano o un cambio de opciones).</summary>
    public static void Refrescar() => _refrescar?.Invoke();
}
