/*
 * Plain settings classes that hold option values in lower-case properties suited to JSON:
 * thresholds for flagging possible cancellations, appointment notice texts, SMS provider details,
 * and the VERI*FACTU certificate, mode and environment. None of them has behaviour. The property
 * initializers give the values an object keeps when it is created without them.
 */
using System.Text.Json.Serialization;

namespace Zalvolin.Infrastructure
{
    #region Zalvolin - OpcionesPosiblesBajas
    /// <summary>
    /// Thresholds that default to 30 days without attending, 2 unpaid invoices and 90 days for
    /// returns; aviso starts switched on.
    /// </summary>
    public class OpcionesPosiblesBajas
    {
        public int dias_sin_asistir { get; set; } = 30;
        public int facturas_impagadas { get; set; } = 2;
        public int dias_devoluciones { get; set; } = 90;
        public bool aviso { get; set; } = true;
    }
    #endregion

    #region Zalvolin - OpcionesCitas
    /*
     *  Qué son: los textos de los avisos de citas (email y SMS).
     */
    public class OpcionesCitas
    {
        public string asunto_email { get; set; }
        public string texto_email { get; set; }
        public string texto_sms { get; set; }
    }
    #endregion

    #region Zalvolin - OpcionesSms
    /*
     * Configuración del proveedor de SMS.
     */
    public class OpcionesSms
    {
        public string proveedor { get; set; }
        public string usuario { get; set; }
        public string token { get; set; }
        public string remitente { get; set; }
        public bool modo_prueba { get; set; }
        public double lote_por_segundo { get; set; }
    }
    #endregion

    #region Zalvolin - ConfigVerifactu
    /*
     *  Qué son:
     *   El certificado de la instalación, el modo VERI*FACTU/no y el entorno de envío.
     */
    public class ConfigVerifactu
    {
        /// <summary>
        /// These constants are the string values that modo, entorno and tipo_certificado take; a
        /// new instance starts as verifactu, pruebas and persona.
        /// </summary>
        public const string ModoVerifactu = "verifactu";
        public const string ModoNoVerifactu = "no_verifactu";
        public const string EntornoPruebas = "pruebas";
        public const string EntornoProduccion = "produccion";
        public const string CertificadoPersona = "persona";
        public const string CertificadoSello = "sello";

        public string certificado_ruta { get; set; }
        public string certificado_password { get; set; }
        public string numero_instalacion { get; set; }
        public string modo { get; set; } = ModoVerifactu;
        public string entorno { get; set; } = EntornoPruebas;
        public string tipo_certificado { get; set; } = CertificadoPersona;
    }
    #endregion
}
