/*
 * Links the access-card reader to the main window. Instalar hooks two handlers onto GestorAcceso
 * events that post every read to the UI thread. It removes them and stops the reader when the
 * window closes, and calls Aplicar, which starts or stops the reader from the local setting and
 * the licence. A reception read opens reception for the card's member. An access result becomes a
 * success, information or warning notice, with an optional photo and a link to the member's
 * record.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Services;
using System;
using System.Windows.Forms;

namespace Zalvolin.Views;

public static class LectorTarjetasUi
{
    static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// La lectura viene de otro hilo y se lleva al de la interfaz (BeginInvoke). Se engancha al evento siempre: que el
    /// control de acceso esté activado lo decide el arranque y los ajustes, no este componente.
    /// </summary>
    public static void Instalar(Form principal)
    {
        void Resultado(ResultadoAcceso r)
        {
            // Reads that arrive before the window has a handle, or after it is disposed, are
            // dropped, since BeginInvoke needs a live handle.
            if (principal.IsDisposed || !principal.IsHandleCreated) return;
            principal.BeginInvoke(new Action(() => Avisar(principal, r)));
        }
        void Recepcion(string uid)
        {
            if (principal.IsDisposed || !principal.IsHandleCreated) return;
            principal.BeginInvoke(new Action(() => AbrirRecepcion(principal, uid)));
        }
        GestorAcceso.ResultadoLeido += Resultado;
        GestorAcceso.TarjetaRecepcion += Recepcion;
        // Unsubscribing works because the same local-function delegates that were added above are
        // passed to -=.
        // FormClosing, que es lo que Application.Exit («Salir») levanta también en Mono: con el
        // lector sin parar, Mono no termina el proceso.
        principal.FormClosing += (_, e) =>
        {
            if (e.Cancel) return;
            GestorAcceso.ResultadoLeido -= Resultado;
            GestorAcceso.TarjetaRecepcion -= Recepcion;
            GestorAcceso.Detener();
        };
        Aplicar();
    }

    /// <summary>
    /// Enciende o apaga el lector según la licencia y el ajuste de esta máquina.
    /// </summary>
    public static void Aplicar()
    {
        // A missing setting counts as on, so only an explicit false turns the reader off.
        var encendido = ConfigManager.Cargar().config?.acceso_lector_tarjetas ?? true;
        if (!encendido || !LicenciaService.Permite("accesos"))
        {
            GestorAcceso.Detener();
            return;
        }
        // si ha cambiado la configuración, se para antes de volver a abrirlo
        if (GestorAcceso.ConfiguracionCambiada()) GestorAcceso.Detener();
        GestorAcceso.Iniciar();
    }

    /// <summary>Abre la recepción con el socio de la tarjeta leída.</summary>
    /// <param name="principal">Ventana sobre la que se avisa</param>
    /// <param name="uid">UID de la tarjeta leída</param>
    static void AbrirRecepcion(Form principal, string uid)
    {
        var tarjeta = new TarjetasAccesoService().Buscar(uid);
        if (tarjeta == null)
        {
            Avisos.Aviso(principal, string.Format(T("Tarjetas_Desconocida", "Tarjeta desconocida ({0}). Asígnela en la ficha del cliente › Tarjetas."), uid));
            return;
        }
        frmRecepcion.Mostrar(tarjeta.ClienteId);
    }

    public static string Texto(ResultadoAcceso r)
    {
        var nombre = string.IsNullOrWhiteSpace(r.Cliente) ? null : r.Cliente;
        if (r.Motivo == MotivoAcceso.LecturaRepetida)
            return r.Mensaje + " " + string.Format(T("Tarjetas_Repetida", "Si es una lectura nueva, espere {0} s y vuelva a pasar la tarjeta."), OpcionesAcceso.Cargar().SegundosRepeticion);
        if (r.Permitido)
        {
            var accion = r.Tipo == "salida" ? T("Tarjetas_Salida", "salida registrada") : T("Tarjetas_Entrada", "entrada registrada");
            // Only one extra is shown, in this order: forced access, the first warning, a positive
            // debt. For example, a debt of 12.5 with no warnings adds " · debe 12,50 €" under a
            // Spanish culture.
            var extra = r.Forzado ? " · " + T("Tarjetas_Forzado", "acceso forzado")
                : (r.Avisos.Count > 0 ? " · " + r.Avisos[0]
                    : (r.Deuda is > 0 ? " · " + string.Format(T("Tarjetas_Debe", "debe {0:N2} €"), r.Deuda) : ""));
            return nombre + ": " + accion + extra;
        }
        if (r.Motivo == MotivoAcceso.ClienteNoEncontrado)
            return string.Format(T("Tarjetas_Desconocida", "Tarjeta desconocida ({0}). Asígnela en la ficha del cliente › Tarjetas."), r.Identificador);
        return (nombre != null ? nombre + ": " : "") + r.Mensaje;
    }

    static void Avisar(Form principal, ResultadoAcceso r)
    {
        var texto = Texto(r);
        // mostrar la foto al pasar, si está activo. Las pasadas repetidas no refrescan la ventana.
        if ((ConfigManager.Cargar().config?.acceso_foto_al_pasar ?? false) && r.ClienteId is { } cidFoto
            && r.Motivo != MotivoAcceso.LecturaRepetida)
        {
            byte[] foto = null;
            // A failed photo lookup is ignored and the photo window opens with no photo.
            try { foto = new AccesosService().Repositorio.Foto(cidFoto); } catch { }
            FotoAccesoUi.Mostrar(r, foto, texto);
        }
        var accion = T("Tarjetas_AbrirFicha", "Abrir ficha");
        // The action and its label exist only when the result carries a member Id; otherwise both
        // stay null.
        Action ir = r.ClienteId is { } id ? () => frmCliente.AbrirFicha(id) : null;
        accion = ir == null ? null : accion;
        // éxito, información o aviso según el resultado de la lectura
        if (r.Permitido && !r.Forzado && r.Avisos.Count == 0 && r.Deuda is not > 0)
            Avisos.Exito(principal, texto, accion, ir);
        else if (r.Permitido)
            Avisos.Info(principal, texto, accion, ir);
        else if (r.Motivo == MotivoAcceso.LecturaRepetida)
            Avisos.Info(principal, texto, accion, ir);
        else
            Avisos.Aviso(principal, texto, accion, ir);
    }
}
