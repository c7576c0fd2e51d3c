/*
 * Holds a full invoice: header, recipient snapshot, collection and rectification links, totals,
 * chain fields, and the lists of lines, tax breakdown and payments. Totals and Cobrado are stored
 * values, not sums taken from the lists. Pendiente, EsEditable, EsRectificativa, NumeroMostrar and
 * FechaMostrar are derived on each read from Estado, Tipo, the number and the dates. A draft has
 * no number or issue date, so the display properties fall back to its Id and creation date.
 */
namespace Zalvolin.Models;

/// <summary>
/// Factura completa: cabecera + líneas + impuestos + pagos.
/// </summary>
public class Factura
{
    public int Id { get; set; }
    public int SerieId { get; set; }
    public string? SerieCodigo { get; set; }
    public int? Ejercicio { get; set; }
    public int? Numero { get; set; }
    public string? NumeroCompleto { get; set; }
    public EstadoFactura Estado { get; set; }
    public string Tipo { get; set; } = "F1";
    public string Origen { get; set; } = "manual";

    public DateTime? FechaExpedicion { get; set; }
    public DateTime? FechaOperacion { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    /// <summary>
    /// Defaults to the time the object is constructed; FechaMostrar uses only its date part.
    /// </summary>
    public DateTime FechaCreacion { get; set; } = DateTime.Now;

    // Destinatario (snapshot para no perder datos si cambia el cliente)
    public int? ClienteId { get; set; }
    public string? ClienteNombre { get; set; }
    public string? ClienteNif { get; set; }
    public string? ClienteDireccion { get; set; }
    public string? ClienteCp { get; set; }
    public string? ClientePoblacion { get; set; }
    public string? ClienteProvincia { get; set; }
    public string? ClientePais { get; set; }

    // Cobro
    public FormaPago FormaPago { get; set; }
    public int? CuentaCargoId { get; set; }

    // Rectificativa
    public int? FacturaRectificadaId { get; set; }
    public string? MotivoRectificacion { get; set; }

    // Importes
    public decimal BaseImponible { get; set; }
    public decimal CuotaIva { get; set; }
    /// <summary>
    /// Pendiente subtracts Cobrado from this for issued invoices only: Total 100 with 40 collected
    /// leaves 60, and a rectifying invoice of -100 with nothing paid leaves -100.
    /// </summary>
    public decimal Total { get; set; }

    // Abonado a la factura (suma de sus pagos) y su estado de cobro, calculado en la consulta
    public decimal Cobrado { get; set; }

    /// <summary>Pendiente de cobrar: solo las emitidas que aún no están íntegramente cobradas (las rectificativas salen negativas).</summary>
    public decimal Pendiente => Estado == EstadoFactura.Emitida ? Total - Cobrado : decimal.Zero;

    public EstadoCobro EstadoCobro { get; set; }

    /// <summary>
    /// Only drafts are editable; an issued or cancelled invoice reports false whatever its
    /// payments.
    /// </summary>
    public bool EsEditable => Estado == EstadoFactura.Borrador;

    /// <summary>True para las rectificativas (R1…R5).</summary>
    public bool EsRectificativa => Tipo is not null && Tipo.StartsWith("R", StringComparison.Ordinal);

    /// <summary>Número de factura a mostrar; un borrador todavía no tiene (se numera al emitirla).</summary>
    public string NumeroMostrar => NumeroCompleto ?? $"(borrador {Id})";

    /// <summary>Fecha de expedición si ya está emitida; en un borrador, la de creación.</summary>
    public DateTime FechaMostrar => FechaExpedicion ?? FechaCreacion.Date;

    // AEAT / Verifactu
    public string? Huella { get; set; }
    public string? HuellaAnterior { get; set; }
    public DateTime? FechaHoraRegistro { get; set; }
    public string? EstadoAeat { get; set; }

    public string? Notas { get; set; }
    public int? CreadoPor { get; set; }

    /// <summary>
    /// The three lists start empty rather than null, so items can be added without a null check.
    /// </summary>
    public List<FacturaLinea> Lineas { get; set; } = new();
    public List<FacturaImpuesto> Impuestos { get; set; } = new();
    public List<Pago> Pagos { get; set; } = new();
}
