/*
 * General program options, stored in the config section of the settings file. Besides plain
 * preferences, this section holds state that LicenciaService maintains: the licence token, the
 * protected last-run day and the protected start of the client-limit grace period. Fields without
 * an initializer are null, zero or false when absent from the file.
 */
namespace Zalvolin.Infrastructure
{
    using System.Collections.Generic;

    /// <summary>Opciones generales del programa.</summary>
    public class Config
    {
        /// <summary>
        /// These serve as the initial values of fuente and tamano_fuente below.
        /// </summary>
        public const string FuentePorDefecto = "Segoe UI";
        public const float TamanoFuentePorDefecto = 10f;

        /// <summary>
        /// Protected yyyy-MM-dd text written by HoyFiable. It holds the latest day seen and is
        /// replaced only when the clock shows a later one.
        /// </summary>
        public string ultexe { get; set; }

        /// <summary>
        /// Protected yyyy-MM-dd text of the first day over the client limit, or null.
        /// ActualizarGracia sets and clears it.
        /// </summary>
        public string limite_superado_desde { get; set; }

        public string idioma { get; set; }

        public string perfil_negocio { get; set; }

        public string ultimo_usuario { get; set; }

        public string hora_inicio { get; set; }

        public string hora_fin { get; set; }

        public int intervalo { get; set; }

        public string rutaBD { get; set; }

        public string moneda { get; set; }

        public string prefijo_facturas { get; set; }

        public int tamano_archivo_log { get; set; }

        public int print_size { get; set; }

        public int dias_previos { get; set; }

        public string smtp_server { get; set; }

        public int smtp_port { get; set; }

        public int smtp_connection_timeout { get; set; }

        public string smtp_username { get; set; }

        /// <summary>
        /// After Cargar this is held in plain text in memory; Guardar protects it only in the
        /// written copy.
        /// </summary>
        public string smtp_password { get; set; }

        public int smtp_ssl { get; set; }

        public string smtp_remitente { get; set; }

        public string sms_prefix { get; set; }

        /// <summary>
        /// The signed token as pasted, with outer whitespace trimmed by Instalar; Evaluar treats
        /// null or blank as demo mode.
        /// </summary>
        public string licencia { get; set; }

        public bool mayusculas_visuales { get; set; }

        public int dias_antelacion_cuotas { get; set; }

        public int acceso_minutos_despues { get; set; }

        public bool acceso_una_entrada_dia { get; set; }

        public bool acceso_foto_al_pasar { get; set; }

        public List<int> opciones { get; set; } = new List<int>();

        public decimal tipo_iva_defecto { get; set; } = 21m;

        public string fuente { get; set; } = FuentePorDefecto;

        public float tamano_fuente { get; set; } = TamanoFuentePorDefecto;

        public bool matriculas_duplicadas { get; set; } = true;

        public bool generar_borradores_cuotas { get; set; } = true;

        public int meses_retroactivos_cuotas { get; set; } = 1;

        public int bonos_dias_aviso { get; set; } = 7;

        public int bonos_saldo_aviso { get; set; } = 1;

        public Zalvolin.Domain.HorarioCentro horario_centro { get; set; } = Zalvolin.Domain.HorarioCentro.PorDefecto();

        public bool acceso_exigir_matricula { get; set; } = true;

        public bool acceso_exigir_horario { get; set; } = true;

        public bool acceso_controlar_deuda { get; set; } = true;

        public bool acceso_deuda_solo_vencida { get; set; } = true;

        public int acceso_minutos_antes { get; set; } = 15;

        public int acceso_segundos_repeticion { get; set; } = 10;

        public bool acceso_vista_fichas { get; set; } = true;

        public bool acceso_lector_tarjetas { get; set; } = true;

        public string acceso_funcion_lector { get; set; } = "acceso";

        public string acceso_modo_lectura { get; set; } = "alternar";

        public List<PuntoAcceso> acceso_puntos { get; set; } = new List<PuntoAcceso>();
    }
}
