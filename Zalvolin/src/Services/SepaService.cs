/*
 * Plain data carriers for a bank direct-debit batch. ReciboSepa holds one receipt to collect, with
 * its debtor, account and mandate. Acreedor holds the centre as the collecting party.
 * RemesaResumen holds one stored batch for the history list. None of these classes has behaviour
 * or validation, and every property can be set freely.
 */
namespace Zalvolin.Services
{
    /// <summary>Un recibo de la remesa (una factura pendiente de un cliente domiciliado).</summary>
    public sealed class ReciboSepa
    {
        public int FacturaId { get; set; }
        public string NumeroFactura { get; set; }
        public DateTime Fecha { get; set; }
        public int ClienteId { get; set; }
        public string Deudor { get; set; }
        public decimal Importe { get; set; }
        public int CuentaId { get; set; }
        public string Iban { get; set; }
        public string Bic { get; set; }
        public string MandatoReferencia { get; set; }
        public DateTime MandatoFecha { get; set; }
        public bool PrimerAdeudo { get; set; }

        /// <summary>Motivo por el que no se puede incluir (sin IBAN, sin mandato...).</summary>
        public string? Problema { get; set; }
        /// <summary>
        /// Starts as true, so every new receipt counts as chosen until something clears it, even
        /// when Problema is set.
        /// </summary>
        public bool Seleccionado { get; set; } = true;
    }

    /// <summary>Datos del acreedor (el centro) que van en la remesa.</summary>
    public sealed class Acreedor
    {
        public string Nombre { get; set; }
        public string Iban { get; set; }
        public string Bic { get; set; }
        /// <summary>Identificador del acreedor.</summary>
        public string Identificador { get; set; }
    }

    /// <summary>Una remesa generada, para el historial.</summary>
    public sealed class RemesaResumen
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaCargo { get; set; }
        public decimal Importe { get; set; }
        public string Estado { get; set; }
        /// <summary>
        /// This is the number of receipts in the batch, not the receipts themselves.
        /// </summary>
        public int Recibos { get; set; }
        public string XmlPath { get; set; }
    }
}
