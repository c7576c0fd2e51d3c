/*
 * Reads, loads and applies the centre's opening hours in the configuration object. Both reading
 * and storing go through Copia().Normalizar(), so no caller shares the stored instance.
 */
using Zalvolin.Domain;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services;

/// <summary>
/// Horario del centro, guardado en la configuración.
/// </summary>
public static class HorarioCentroService
{
    /// <summary>Horario de un objeto de configuración, con <see cref="HorarioCentro.PorDefecto"/>
    /// si no hay ninguno. Devuelve siempre una copia normalizada.</summary>
    public static HorarioCentro De(ConfiguracionApp cfg)
        => (cfg?.config?.horario_centro ?? HorarioCentro.PorDefecto()).Copia().Normalizar();

    /// <summary>El horario guardado, para las pantallas que no tienen a mano el objeto de configuración.</summary>
    public static HorarioCentro Cargar() => De(ConfigManager.Cargar());

    /// <summary>
    /// Aplica y valida un nuevo horario sobre el objeto de configuración. Valida ANTES de tocar nada:
    /// si falla, no se ha modificado la configuración en memoria.
    /// </summary>
    public static void Aplicar(ConfiguracionApp cfg, HorarioCentro horario)
    {
        // A null schedule is rejected as a business rule, not a null reference.
        if (horario == null) throw new ReglaNegocioException("Falta el horario del centro.");
        // Validar returns null when valid or a message, which is prefixed with "Horario del centro
        // · ".
        var error = horario.Validar();
        // Throwing here leaves cfg.config.horario_centro unchanged, since the assignment comes
        // after.
        if (error != null) throw new ReglaNegocioException("Horario del centro · " + error);
        // Se guarda una copia normalizada: el objeto de la pantalla queda así intacto.
        cfg.config.horario_centro = horario.Copia().Normalizar();
    }
}
