/*
 * Vocabulary for client messaging: channel names as lowercase string constants, phone-number
 * kinds, request deadline status, per-item and per-invoice batch outcomes, recipient filters,
 * templates and batch channels.
 */
namespace Zalvolin.Services;

public static class CanalComunicacion
{
    public const string Email = "email";
    public const string WhatsApp = "whatsapp";
    public const string Sms = "sms";
}

public enum TipoTelefono { NoValido, Movil, Fijo, Internacional }
public enum PlazoSolicitud { Respondida, EnPlazo, PorVencer, Vencida }
public enum EstadoElementoLote { Pendiente, Enviado, Simulado, Error, Omitido }
public enum EstadoEnvioLote { Enviada, YaEnviada, SinEmail, NoEmitida, Error, Cancelada }
public enum FiltroLote { Morosos, Bonos, Actividad, Activos, Manual }
/// <summary>
/// Reasons a recipient can be excluded. They cover consent, contact data, debt, vouchers, an empty
/// message and a repeat on the same day.
/// </summary>
public enum MotivoExclusion
{
    Ninguno,
    Anonimizado,
    DeBaja,
    RechazaComerciales,
    ComercialNoConsta,
    SoloFijo,
    SinMovil,
    SinEmail,
    SinDeuda,
    SinBonos,
    MensajeVacio,
    YaEnviadoHoy
}
public enum PlantillaMensaje { Libre, RecordatorioDeuda, Bienvenida, BonoPorCaducar, RecordatorioCita }
public enum CanalLote { Sms, Email }
