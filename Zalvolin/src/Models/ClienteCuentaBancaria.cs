/*
 * Stores one bank account of a client, linked by ClienteId, with holder data that may differ from
 * the client and optional debtor address fields. One client may have several such rows, each with
 * its own EsPrincipal and Activa flags.
 */
namespace Zalvolin.Models;

/// <summary>
/// Una cuenta bancaria asociada a un cliente (para cobros y la remesa SEPA pain.008).
/// </summary>
public class ClienteCuentaBancaria
{
    public int Id { get; set; }
    public int ClienteId { get; set; }

    public string? Iban { get; set; }
    public string? Titular { get; set; }
    public string? NifTitular { get; set; }
    public string? Descripcion { get; set; }

    public bool EsPrincipal { get; set; }
    /// <summary>
    /// New accounts start active, and FechaBaja is a separate nullable date that nothing here ties
    /// to this flag.
    /// </summary>
    public bool Activa { get; set; } = true;

    public DateTime? FechaAlta { get; set; }
    public DateTime? FechaBaja { get; set; }

    // Datos del deudor (Debtor) para la remesa SEPA si difieren del cliente
    public string? DireccionEntidad { get; set; }
    public string? CpEntidad { get; set; }
    public string? PoblacionEntidad { get; set; }
    public string? PaisEntidad { get; set; }
}
