/*
 * One access point: a lector, a rele_serie and a rele_canal, a name, and funcion and rele_ms,
 * which default to "acceso" and 3000.
 */
namespace Zalvolin.Infrastructure
{
    public class PuntoAcceso
    {
        public string lector { get; set; }
        public string rele_serie { get; set; }
        public int rele_canal { get; set; }
        public string nombre { get; set; } = "";
        public string funcion { get; set; } = "acceso";
        public int rele_ms { get; set; } = 3000;
    }
}
