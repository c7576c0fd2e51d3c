/*
 * Backup settings: the local folder and triggers, how many daily, weekly and monthly copies to
 * keep locally and in the cloud, and the values for cloud access. Property initializers are the
 * defaults kept when the deserialized JSON lacks a key; nube_iteraciones and the other unset
 * numbers start at 0.
 */
using System.Text.Json.Serialization;

namespace Zalvolin.Infrastructure
{
    public class OpcionesCopias
    {
        public string carpeta { get; set; }

        public bool al_cerrar { get; set; }
        public bool automatica_diaria { get; set; } = true;
        public bool incluir_archivos { get; set; } = true;

        public int conservar_diarias { get; set; } = 7;
        public int conservar_semanales { get; set; } = 4;
        public int conservar_mensuales { get; set; } = 12;
        public int aviso_dias { get; set; } = 3;

        // Nube.
        public bool nube_activa { get; set; }
        public string nube_token { get; set; }
        public string nube_clave { get; set; }
        public string nube_sal { get; set; }
        public int nube_iteraciones { get; set; }
        public string nube_ultima_subida { get; set; }

        public int nube_conservar_diarias { get; set; } = 7;
        public int nube_conservar_semanales { get; set; } = 4;
        public int nube_conservar_mensuales { get; set; } = 6;
    }
}
