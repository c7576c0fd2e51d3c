/*
 * Records one message sent or attempted to a client: channel, destination, content, outcome, error
 * and provider details. The display properties turn the stored channel and result codes into list
 * text through ComunicacionesService.
 */
namespace Zalvolin.Services;

/// <summary>
/// Una comunicación con un cliente —correo, SMS o WhatsApp—, enviada o intentada, con su resultado.
/// </summary>
public sealed class Comunicacion
{
    public int Id { get; set; }

    public int ClienteId { get; set; }

    public DateTime FechaHora { get; set; }

    public string? Canal { get; set; }

    public string? Destino { get; set; }

    public string? Asunto { get; set; }

    public string? Mensaje { get; set; }

    public string? Plantilla { get; set; }

    public bool Comercial { get; set; }

    public string? Resultado { get; set; }

    public string? Error { get; set; }

    public int? UsuarioId { get; set; }

    public string? Proveedor { get; set; }

    public string? Referencia { get; set; }

    public int? Segmentos { get; set; }

    public string? Coste { get; set; }

    /// <summary>El canal como se muestra en la lista.</summary>
    public string CanalMostrar => ComunicacionesService.TextoCanal(Canal);

    /// <summary>El resultado como se muestra en la lista, con el error detrás si lo hubo.</summary>
    public string ResultadoMostrar => ComunicacionesService.TextoResultado(Resultado) + (string.IsNullOrEmpty(Error) ? "" : ": " + Error);
}
