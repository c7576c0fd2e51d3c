/*
 * Fiscal and contact details of the centre stored in the settings. LicenciaService normalizes nif,
 * compares it with the licence, and fills it from the licence when it is empty.
 */
namespace Zalvolin.Infrastructure
{
    /// <summary>Datos fiscales y de contacto del centro.</summary>
    public class DatosCentro
    {
        public string nombre_fiscal { get; set; }

        public string nombre_comercial { get; set; }

        public string provincia { get; set; }

        public string poblacion { get; set; }

        public string telefono { get; set; }

        public string email { get; set; }

        public string web { get; set; }

        public string nif { get; set; }

        public string direccion { get; set; }

        public string cp { get; set; }

        public string fax { get; set; }
    }
}
