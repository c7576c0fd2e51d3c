namespace Zalvolin.Licencias;

/// <summary>
/// Claves de los módulos de la licencia.
/// </summary>
public static class Modulo
{
    public const string Clientes = "clientes";
    public const string Actividades = "actividades";
    public const string Facturacion = "facturacion";
    public const string Matriculas = "matriculas";
    public const string Productos = "productos";
    public const string Caja = "caja";
    public const string Reservas = "reservas";
    public const string Bonos = "bonos";
    public const string Accesos = "accesos";
    public const string Prevision = "prevision";
    public const string Domiciliacion = "domiciliacion";
    public const string Marketing = "marketing";
    public const string Moodle = "moodle";
    public const string Nube = "nube";
    public const string Informes = "informes";
    public const string Backups = "backups";
    public const string Importar = "importar";
    public const string Historial = "historial";
    public const string Rgpd = "rgpd";
    public const string Soporte = "soporte";

    /// <summary>Los módulos de la lista general (sin los adicionales).</summary>
    public static readonly IReadOnlyList<string> Todos =
        [Clientes, Actividades, Facturacion, Matriculas, Productos, Caja, Reservas, Bonos, Accesos, Prevision,
         Domiciliacion, Marketing, Informes, Backups, Importar, Historial, Soporte];

    /// <summary>
    /// Módulos adicionales, fuera de la lista general.
    /// </summary>
    public static readonly IReadOnlyList<string> Adicionales = [Nube, Rgpd, Moodle];
}
