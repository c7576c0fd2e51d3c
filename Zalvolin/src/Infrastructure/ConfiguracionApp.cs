/*
 * Root object of the settings file. Each property is one JSON section whose key is the property
 * name exactly as written.
 */
namespace Zalvolin.Infrastructure
{
    /// <summary>Configuración completa del programa.</summary>
    public class ConfiguracionApp
    {
        public DatosCentro datosCentro { get; set; }

        public DatosBancarios datosBancarios { get; set; }

        public OpcionesMoodle moodle { get; set; }

        public Config config { get; set; }

        public OpcionesCopias copias { get; set; }

        public ConfigVerifactu verifactu { get; set; } = new ConfigVerifactu();

        public OpcionesTicket ticket { get; set; } = new OpcionesTicket();

        public OpcionesSms sms { get; set; } = new OpcionesSms();

        public OpcionesCitas citas { get; set; } = new OpcionesCitas();

        public OpcionesPosiblesBajas posibles_bajas { get; set; } = new OpcionesPosiblesBajas();

        /// <summary>
        /// The constructor creates every section, so a new configuration has none that are null. A
        /// section written as null in the file can still arrive null after deserialization.
        /// </summary>
        public ConfiguracionApp()
        {
            datosCentro = new DatosCentro();
            datosBancarios = new DatosBancarios();
            moodle = new OpcionesMoodle();
            config = new Config();
            copias = new OpcionesCopias();
        }
    }
}
