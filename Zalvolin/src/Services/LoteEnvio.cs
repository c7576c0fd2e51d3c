using System.Diagnostics;

namespace Zalvolin.Services;

/// <summary>Reloj real.</summary>
public sealed class RelojSistema : IReloj
{
    private static readonly DateTime Origen = DateTime.UtcNow;
    private static readonly Stopwatch Cronometro = Stopwatch.StartNew();

    public DateTime Ahora => Origen + Cronometro.Elapsed;

    public Task EsperarAsync(TimeSpan espera, CancellationToken ct)
        => espera > TimeSpan.Zero ? Task.Delay(espera, ct) : Task.CompletedTask;
}

/// <summary>
/// Lleva el ritmo del envío: deja un intervalo fijo entre el inicio de un envío y el
/// del siguiente, para que los mensajes salgan espaciados.
/// </summary>
/// <remarks>El tiempo se pide al reloj del programa, no al del sistema.</remarks>
public sealed class LimitadorRitmo
{
    private readonly IReloj _reloj;
    private DateTime? _siguiente;

    public LimitadorRitmo(double porSegundo, IReloj reloj)
    {
        _reloj = reloj ?? throw new ArgumentNullException(nameof(reloj));
        Intervalo = TimeSpan.FromSeconds(1 / EnvioLoteService.AjustarRitmo(porSegundo));
    }

    /// <summary>Tiempo que mediará entre el inicio de un envío y el de el anterior.</summary>
    public TimeSpan Intervalo { get; }

    /// <summary>
    /// Espera a que toque enviar y reserva el turno. Llamarlo desde un único punto:
    /// si varias tareas lo llaman a la vez, el turno se repite y el ritmo se rompe.
    /// </summary>
    public async Task EsperarTurnoAsync(CancellationToken ct)
    {
        var ahora = _reloj.Ahora;
        if (_siguiente is { } cuando && cuando > ahora)
        {
            await _reloj.EsperarAsync(cuando - ahora, ct).ConfigureAwait(false);
            ahora = _reloj.Ahora;
        }

        _siguiente = ahora + Intervalo;
    }
}

/// <summary>Un mensaje del lote: a qué cliente va, a dónde y en qué estado está.</summary>
public sealed class ElementoLote
{
    /// <summary>El cliente al que va el mensaje.</summary>
    public int ClienteId { get; set; }

    /// <summary>Nombre para mostrar: razón social o nombre completo.</summary>
    public string Cliente { get; set; } = null!;

    /// <summary>Correo o teléfono adonde se envía.</summary>
    public string Destino { get; set; } = null!;

    /// <summary>El mensaje ya rellenado con los datos de el cliente.</summary>
    public string? Asunto { get; set; }

    public string Texto { get; set; } = null!;

    /// <summary>Segmentos SMS que ocupó; se guarda para saber cuánto gastó el lote.</summary>
    public int Segmentos { get; set; }

    /// <summary>En qué punto va el envío de este mensaje.</summary>
    public EstadoElementoLote Estado { get; set; }

    /// <summary>Por qué no se envió o por qué falló.</summary>
    public string? Motivo { get; set; }

    public string? Referencia { get; set; }

    /// <summary>La comunicación guardada.</summary>
    public int? ComunicacionId { get; set; }

    /// <summary>Cuándo se hizo el envío.</summary>
    public DateTime? FechaHora { get; set; }

    /// <summary>El estado escrito: <see cref="EnvioLoteService.TextoEstado"/>.</summary>
    public string EstadoMostrar => EnvioLoteService.TextoEstado(Estado);
}

/// <summary>Un lote de mensajes preparado: el canal, la plantilla y cada mensaje.</summary>
public sealed class LoteEnvio
{
    public CanalLote Canal { get; set; }

    /// <summary>La plantilla de la que sale el texto.</summary>
    public PlantillaLote Plantilla { get; set; } = null!;

    public List<ElementoLote> Elementos { get; } = [];

    public int Enviados => Elementos.Count(e => e.Estado is EstadoElementoLote.Enviado or EstadoElementoLote.Simulado);
    public int Simulados => Elementos.Count(e => e.Estado is EstadoElementoLote.Simulado);
    public int Fallidos => Elementos.Count(e => e.Estado is EstadoElementoLote.Error);
    public int Omitidos => Elementos.Count(e => e.Estado is EstadoElementoLote.Omitido);
    public int Pendientes => Elementos.Count(e => e.Estado is EstadoElementoLote.Pendiente);

    /// <summary>Los segmentos gastados entre los mensajes realmente enviados.</summary>
    public int SegmentosEnviados => Elementos
        .Where(e => e.Estado is EstadoElementoLote.Enviado or EstadoElementoLote.Simulado)
        .Sum(e => e.Segmentos);

    /// <summary>Si el lote aún tiene algo por enviar o por reintentar.</summary>
    public bool HayQueReenviar => Pendientes > 0 || Fallidos > 0;
}

/// <summary>Cómo va el envío: cuántos van, y cuál.</summary>
public sealed class ProgresoLote
{
    public int Hechos { get; set; }

    public int Total { get; set; }

    public ElementoLote? Ultimo { get; set; }
}

/// <summary>Qué pasó al enviar un lote.</summary>
public sealed class ResumenEnvioLote
{
    public int Enviados { get; set; }

    public int Simulados { get; set; }

    public int Fallidos { get; set; }

    public int Omitidos { get; set; }

    public int Pendientes { get; set; }

    public bool Cancelado { get; set; }

    public bool DetenidoPorFallos { get; set; }

    public string? UltimoError { get; set; }

    public string Texto()
    {
        var txt = $"Enviados: {Enviados}{(Simulados > 0 ? $" ({Simulados} simulados, no entregados)" : "")}"
                  + $" · Fallidos: {Fallidos} · Omitidos: {Omitidos}"
                  + (Pendientes > 0 ? $" · Pendientes: {Pendientes}" : "") + ".";
        if (Cancelado) txt += " Envío cancelado: puede reenviar los pendientes.";
        if (DetenidoPorFallos)
            txt += " Se detuvo tras 5 fallos seguidos"
                   + $" ({UltimoError}). Corrija el problema y reenvíe los pendientes.";
        return txt;
    }
}
