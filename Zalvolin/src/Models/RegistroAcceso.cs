/*
 * Holds one door-log row plus display text derived from it, and a per-month attendance tally.
 * Hora, TipoMostrar and Detalle are recomputed on every read from FechaHora, Tipo, Concepto and
 * Descripcion.
 */
namespace Zalvolin.Models;

/// <summary>
/// Un paso por la puerta. `Tipo` es `entrada`, `salida`, `denegado` o `manual`; los
/// demás campos pueden venir vacíos (un denegado no tiene cliente, un
/// "olvido de fichar" tiene descripción y poco más).
/// </summary>
public class RegistroAcceso
{
    public int Id { get; set; }
    public int? ClienteId { get; set; }
    public int? ActividadId { get; set; }
    public DateTime FechaHora { get; set; }
    public string Tipo { get; set; }
    public string Concepto { get; set; }
    public string Dispositivo { get; set; }
    public string Tarjeta { get; set; }
    public string Descripcion { get; set; }

    // Calculados aparte para mostrarlo sin otra consulta.
    public string Cliente { get; set; }
    public string Actividad { get; set; }

    public string Hora => FechaHora.ToString("HH:mm:ss");

    /// <summary>
    /// Any other Tipo value passes through unchanged, null included.
    /// </summary>
    public string TipoMostrar => Tipo switch
    {
        "entrada" => "Entrada",
        "salida" => "Salida",
        "denegado" => "Denegado",
        "manual" => "Manual",
        _ => Tipo
    };

    /// <summary>
    /// Uses a middle dot only when both parts are non-empty. For example, Concepto "Bono" with an
    /// empty Descripcion gives "Bono". With an empty Concepto it returns Descripcion as is, which
    /// may be null.
    /// </summary>
    public string Detalle =>
        !string.IsNullOrEmpty(Concepto)
            ? (string.IsNullOrEmpty(Descripcion) ? Concepto : $"{Concepto} · {Descripcion}")
            : Descripcion;
}

/// <summary>Cuántas entradas tuvo el socio en cada mes del año (los que llegan hasta hoy).</summary>
public class AsistenciasMes
{
    public int Mes { get; set; }
    public int Entradas { get; set; }
    public int Dias { get; set; }
}
