/*
 * Classification for a client's history timeline: the category an entry belongs to, the kind of
 * record it points at (if any) and the event type.
 */
namespace Zalvolin.Services;

public enum CategoriaHistorial
{
    Ficha,
    Matriculas,
    Facturas,
    Cobros,
    Bonos,
    Citas,
    Accesos,
    Comunicaciones
}

public enum ReferenciaHistorial
{
    Ninguna,
    Cliente,
    Matricula,
    Factura,
    Bono,
    Cita,
    Acceso,
    Comunicacion,
    Documento
}

public enum TipoEventoHistorial
{
    ClienteAlta,
    ClienteBaja,
    Documento,
    MatriculaAlta,
    MatriculaBaja,
    FacturaEmitida,
    FacturaAnulada,
    FacturaRectificativa,
    Cobro,
    Devolucion,
    BonoVendido,
    BonoConsumido,
    Cita,
    Acceso,
    Comunicacion
}
