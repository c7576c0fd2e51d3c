/*
 * Defines the fixed state strings for sending a billing record, compared with == so matching is
 * exact and case-sensitive. PorEnviar treats pendiente and error_comunicacion as still to send.
 * Texto turns each known state into interface text through IdiomaManager.GetTexto with a default,
 * returns any other value unchanged and turns null into an empty string.
 */
using Zalvolin.Domain;
using Zalvolin.Infrastructure;

namespace Zalvolin.Repositories;

/// <summary>Estado del envío de un registro de facturación a la AEAT. <see cref="ErrorComunicacion"/>: ni aceptado ni
/// rechazado, porque la transmisión falló; se reintenta. <see cref="NoAplica"/>: el registro no se remite.</summary>
public static class EstadoEnvioRegistro
{
    /// <summary>
    /// Each value also selects a Texto label; a value outside this set is shown raw.
    /// </summary>
    public const string Pendiente = "pendiente";
    public const string Correcto = "correcto";
    public const string AceptadoConErrores = "aceptado_errores";
    public const string Rechazado = "rechazado";
    public const string ErrorComunicacion = "error_comunicacion";
    public const string NoAplica = "no_aplica";

    /// <summary>Quedan por remitirse los pendientes y los que tuvieron un error de comunicación.</summary>
    public static bool PorEnviar(string estado) => estado == Pendiente || estado == ErrorComunicacion;

    /// <summary>Texto traducible del estado para la interfaz; un estado desconocido se muestra tal cual.</summary>
    public static string Texto(string estado) => estado switch
    {
        Pendiente           => Zalvolin.Infrastructure.IdiomaManager.GetTexto("VerifactuEnvio_EstadoPendiente", "Pendiente"),
        Correcto            => Zalvolin.Infrastructure.IdiomaManager.GetTexto("VerifactuEnvio_EstadoCorrecto", "Correcto"),
        AceptadoConErrores  => Zalvolin.Infrastructure.IdiomaManager.GetTexto("VerifactuEnvio_EstadoConErrores", "Aceptado con errores"),
        Rechazado           => Zalvolin.Infrastructure.IdiomaManager.GetTexto("VerifactuEnvio_EstadoRechazado", "Rechazado"),
        ErrorComunicacion   => Zalvolin.Infrastructure.IdiomaManager.GetTexto("VerifactuEnvio_EstadoErrorComunicacion", "Error de comunicación (se reintenta)"),
        NoAplica            => Zalvolin.Infrastructure.IdiomaManager.GetTexto("VerifactuEnvio_EstadoNoAplica", "No aplica"),
        _                   => estado ?? ""
    };
}
