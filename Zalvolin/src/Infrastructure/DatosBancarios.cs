/*
 * Bank details of the centre: the account holder, and the account and creditor identifier that
 * SepaService uses for direct-debit batches.
 */
namespace Zalvolin.Infrastructure
{
    /// <summary>Datos bancarios del centro.</summary>
    public class DatosBancarios
    {
        public string titular { get; set; }

        public string iban { get; set; }

        public string bic { get; set; }

        /// <summary>Identificador de acreedor SEPA; null = se calcula del NIF del centro.</summary>
        public string identificador_acreedor { get; set; }
    }
}
