/*
 * Brand-check outcomes for a card, and the channel a card session uses to exchange APDUs.
 */
namespace Zalvolin.Infrastructure.Llaveros;

public enum EstadoMarca { Original, SinMarca, FirmaInvalida, Error }

/// <summary>Canal con un programa de tarjeta: enviar un APDU y recibir la respuesta.</summary>
public interface ISesionTarjeta
{
    byte[] Enviar(byte[] apdu);
}
