/*
 * Settings for the Moodle connection. The token is protected by ConfigManager.Guardar before it is
 * written.
 */
namespace Zalvolin.Infrastructure
{
    /// <summary>Opciones de la conexión con Moodle.</summary>
    public class OpcionesMoodle
    {
        public string url { get; set; }

        public string token { get; set; }

        public bool suspender_con_deuda { get; set; }

        public bool sincronizar_profesores { get; set; }

        public bool sincronizacion_periodica { get; set; }

        public string ultima_sincronizacion { get; set; }

        public string ultima_sincronizacion_resumen { get; set; }

        public bool ultima_sincronizacion_correcta { get; set; }

        /// <summary>
        /// Initializer defaults apply both to new objects and to fields absent from the file,
        /// because deserialization starts from a constructed object.
        /// </summary>
        public string formato_usuario { get; set; } = "email";

        public string al_dar_de_baja { get; set; } = "suspender";

        public bool sincronizar_al_matricular { get; set; } = true;

        public int rol_id { get; set; } = 5;

        public string rol_profesor { get; set; } = "editingteacher";

        public int rol_profesor_id { get; set; } = 3;

        public int rol_profesor_sin_edicion_id { get; set; } = 4;

        public int intervalo_horas { get; set; } = 6;
    }
}
