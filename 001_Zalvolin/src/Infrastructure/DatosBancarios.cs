/*
 * Bank details of the centre; only the account holder is stored.
 */
namespace Zalvolin.Infrastructure
{
    /// <summary>Datos bancarios del centro.</summary>
    public class DatosBancarios
    {
        public string titular { get; set; }
    }
}
