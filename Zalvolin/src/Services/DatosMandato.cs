/*
 * Holds one SEPA direct-debit mandate: its reference and date, the creditor's details, the
 * debtor's details and bank account. It contains no logic.
 */
namespace Zalvolin.Services;

/// <summary>Datos de un mandato SEPA.</summary>
public sealed class DatosMandato
{
    public string? Referencia { get; set; }
    public DateTime Fecha { get; set; }
    public string? IdentificadorAcreedor { get; set; }
    public string? AcreedorNombre { get; set; }
    public string? AcreedorDireccion { get; set; }
    public string? DeudorNombre { get; set; }
    public string? DeudorNif { get; set; }
    public string? DeudorDireccion { get; set; }
    public string? Iban { get; set; }
    public string? Bic { get; set; }
}
