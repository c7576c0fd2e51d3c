/*
 * Holds the option and result types for fee generation. OpcionesCuotasAuto reads the
 * automatic-generation settings with defaults, and the two result classes carry the counters from
 * a generation pass or a member cancellation.
 */
using Zalvolin.Infrastructure;

namespace Zalvolin.Services;

/// <summary>
/// Opciones de la generación automática de cuotas, leídas de ConfiguracionApp.
/// </summary>
public sealed class OpcionesCuotasAuto
{
    public bool Activa { get; set; } = true;
    public int DiasAntelacion { get; set; } = 0;
    public int MesesRetroactivos { get; set; } = 1;

    public static OpcionesCuotasAuto Desde(ConfiguracionApp? config)
    {
        Config? c = config?.config;
        // A missing config means generation is on, with no advance days and one retroactive month.
        // Negative stored values are clamped to 0.
        return new OpcionesCuotasAuto
        {
            Activa = c?.generar_borradores_cuotas ?? true,
            DiasAntelacion = Math.Max(0, c?.dias_antelacion_cuotas ?? 0),
            MesesRetroactivos = Math.Max(0, c?.meses_retroactivos_cuotas ?? 1),
        };
    }
}

/// <summary>Resumen de un pasado de generación, para el toast del listado.</summary>
public sealed class ResultadoGeneracion
{
    public int CuotasCreadas { get; set; }
    public int BorradoresCreados { get; set; }
    public int BorradoresAmpliados { get; set; }

    /// <summary>Cuotas del borrador editado que sigue en su mes y no se han emitido: sin tocar.</summary>
    public int CuotasEnBorrador { get; set; }
    public List<int> FacturaIds { get; } = [];

    /// <summary>
    /// Drafts created or extended do not make this true on their own; only created fees, or fees
    /// left in a draft, do.
    /// </summary>
    public bool HuboCambios => CuotasCreadas > 0 || CuotasEnBorrador > 0;
}

/// <summary>Resumen del pasado de baja de un socio, para el toast y el historial.</summary>
public sealed class ResultadoBaja
{
    public int CuotasAnuladas { get; set; }
    public int LineasQuitadasDeBorradores { get; set; }
    public int BorradoresEliminados { get; set; }
    public int CuotasYaFacturadas { get; set; }
}
