/*
 * Decides from the current invoice selection and the user's permission whether the client record
 * can be opened, and if not, which reason applies.
 */
using Zalvolin.Models;

namespace Zalvolin.Services;

/// <summary>
/// Si se puede abrir la ficha del cliente desde la factura seleccionada —sólo con una factura
/// seleccionada, con cliente y teniendo permiso para ver clientes—, y si no, por qué.
/// </summary>
public enum EstadoFichaDesdeFactura
{
    /// <summary>Hay una factura con cliente al que puede verse su ficha.</summary>
    Disponible,
    /// <summary>No hay nada seleccionado.</summary>
    SinSeleccion,
    /// <summary>Hay más de una: la ficha del cliente se ofrece sólo con una de ellas.</summary>
    VariasFacturas,
    /// <summary>La factura no está asociada a ningún cliente.</summary>
    SinCliente,
    /// <summary>La factura pertenece a un cliente cuya ficha <b>no</b> se puede ver con los permisos del usuario.</summary>
    SinPermiso
}

public static class FichaDesdeFactura
{
    /// <summary>
    /// Estado a partir de las facturas seleccionadas y de los permisos del usuario.
    /// Sin permiso para ver clientes devuelve <c>SinPermiso</c>, para no mostrar datos de
    /// un cliente cuya ficha no puede verse.
    /// </summary>
    public static EstadoFichaDesdeFactura Estado(IReadOnlyList<Factura>? seleccion, bool puedeVerClientes)
    {
        // Null entries are dropped before counting, so a selection of [null, f] counts as a single
        // invoice.
        var fs = seleccion?.Where(f => f != null).ToList();
        if (fs == null || fs.Count == 0) return EstadoFichaDesdeFactura.SinSeleccion;
        if (fs.Count > 1) return EstadoFichaDesdeFactura.VariasFacturas;
        var f = fs[0];
        // A client id of zero or less is treated the same as no client.
        if (f.ClienteId is null or <= 0) return EstadoFichaDesdeFactura.SinCliente;
        // Permission is checked last, so an invoice without a client reports SinCliente whatever
        // the user's permissions.
        if (!puedeVerClientes) return EstadoFichaDesdeFactura.SinPermiso;
        return EstadoFichaDesdeFactura.Disponible;
    }
}
