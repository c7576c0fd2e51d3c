/*
 * Permission keys as dotted area.action strings, grouped by area. The areas are clients,
 * activities, enrolments, invoices and tax submission, direct-debit batches, till, products,
 * vouchers, bookings, attendance and RFID cards, economics, reports, communications, backups,
 * options, users, licence, the learning platform and data protection.
 */
namespace Zalvolin.Services;

/// <summary>
/// Claves de los permisos de usuario.
/// </summary>
public static class Permiso
{
    /// <summary>
    /// The key is the string value, not the constant name. Renaming a constant keeps the same key,
    /// but editing its text makes a different key.
    /// </summary>
    public const string ClientesVer = "clientes.ver";
    public const string ClientesEditar = "clientes.editar";
    public const string ClientesBorrar = "clientes.borrar";  // baja y reactivación
    public const string ClientesExportar = "clientes.exportar";
    public const string Actividades = "actividades.gestionar";
    public const string Matriculas = "matriculas.gestionar";
    /// <summary>
    /// Invoice rights are split into view, issue, collect and cancel, so each one can be granted on
    /// its own.
    /// </summary>
    public const string FacturasVer = "facturas.ver";
    public const string FacturasEmitir = "facturas.emitir";
    public const string FacturasCobrar = "facturas.cobrar";
    public const string FacturasAnular = "facturas.anular";
    public const string VerifactuSubsanar = "verifactu.subsanar";
    public const string Remesas = "remesas.sepa";
    public const string Caja = "caja.usar";
    public const string Productos = "productos.gestionar";
    public const string Bonos = "bonos.gestionar";
    public const string Citas = "citas.gestionar";
    public const string Asistencia = "asistencia.usar";
    public const string AsistenciaForzar = "asistencia.forzar"; // dar entrada en uno que ya entró
    public const string TarjetasGestionar = "tarjetas.gestionar"; // llaveros RFID
    public const string Economia = "economia.ver";
    public const string Informes = "informes.ver";
    public const string InformesFiscales = "informes.fiscales";
    public const string ComunicacionesEmail = "comunicaciones.email";
    public const string ComunicacionesSms = "comunicaciones.sms";
    public const string ComunicacionesLote = "comunicaciones.lote";
    /// <summary>
    /// Creating and restoring backups are separate keys, so a user can be allowed to make copies
    /// without being allowed to restore them.
    /// </summary>
    public const string CopiasCrear = "copias.crear";
    public const string CopiasRestaurar = "copias.restaurar";
    public const string OpcionesBasicas = "opciones.basicas";
    public const string OpcionesAvanzadas = "opciones.avanzadas";
    public const string Usuarios = "usuarios.gestionar";
    public const string Licencia = "licencia.gestionar";
    public const string Moodle = "moodle.usar";
    public const string ProteccionDatos = "rgpd.gestionar"; // derechos y supresión
}
