/*
 * Holds the door-access rules as plain properties, whose initial values serve when no settings
 * exist, and the result object for one credential check. Desde turns the stored settings into
 * options, clamping negative numbers to zero and mapping the reading-mode string to a flag;
 * AplicarA checks the ranges and writes every option back, so loading and then applying keeps the
 * values. ResultadoAcceso only carries data, and its two lists start empty and can be filled but
 * not replaced.
 */
using System.Collections.Generic;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services;

/// <summary>Reglas del control de acceso, tal como se configuran en Ajustes.</summary>
public sealed class OpcionesAcceso
{
    /// <summary>Exigir la matrícula al día para permitir el paso.</summary>
    public bool ExigirMatricula { get; set; } = true;

    /// <summary>Comprobar que la lectura cae dentro del horario de la actividad.</summary>
    public bool ExigirHorario { get; set; } = true;

    /// <summary>Tener en cuenta la deuda del socio.</summary>
    public bool ControlarDeuda { get; set; } = true;

    /// <summary>Solo la deuda ya vencida cuenta.</summary>
    public bool DeudaSoloVencida { get; set; } = true;

    /// <summary>Minutos de margen antes de la hora de inicio de una actividad.</summary>
    public int MinutosAntes { get; set; } = 15;

    /// <summary>Minutos de margen tras la hora de fin de una actividad.</summary>
    public int MinutosDespues { get; set; }

    /// <summary>
    /// Segundos durante los que una misma credencial leída de nuevo no vuelve a contar.
    /// 0 = sin espera.
    /// </summary>
    public int SegundosRepeticion { get; set; } = 10;

    /// <summary>
    /// Modo de lectura: <c>false</c> = Entrada/Salida alterna; <c>true</c> = cada
    /// lectura es una entrada.
    /// </summary>
    public bool SoloEntrada { get; set; }

    /// <summary>Una sola entrada por día.</summary>
    public bool UnaEntradaAlDia { get; set; }

    /// <summary>Opciones guardadas en la configuración de la aplicación.</summary>
    public static OpcionesAcceso Desde(ConfiguracionApp config)
    {
        // A missing settings object or a missing inner section both yield the property defaults.
        var c = config?.config;   // puede faltar la configuración entera
        if (c == null) return new OpcionesAcceso();
        // Negative stored numbers load as 0, larger ones as stored. Only the exact string
        // "solo_entrada" selects entry-only mode; any other value, null included, means
        // alternating entry and exit.
        return new OpcionesAcceso
        {
            ExigirMatricula = c.acceso_exigir_matricula,
            ExigirHorario = c.acceso_exigir_horario,
            ControlarDeuda = c.acceso_controlar_deuda,
            DeudaSoloVencida = c.acceso_deuda_solo_vencida,
            MinutosAntes = System.Math.Max(0, c.acceso_minutos_antes),
            MinutosDespues = System.Math.Max(0, c.acceso_minutos_despues),
            SegundosRepeticion = System.Math.Max(0, c.acceso_segundos_repeticion),
            SoloEntrada = c.acceso_modo_lectura == "solo_entrada",
            UnaEntradaAlDia = c.acceso_una_entrada_dia,
        };
    }

    /// <summary>
    /// Reads the settings through ConfigManager.Cargar and converts them with Desde.
    /// </summary>
    public static OpcionesAcceso Cargar() => Desde(ConfigManager.Cargar());

    /// <summary>Valida las opciones y las vuelca a la configuración.</summary>
    public void AplicarA(ConfiguracionApp config)
    {
        // All checks run before any field is written, so an out-of-range value throws
        // ReglaNegocioException and leaves the settings untouched; each margin must be 0 to 240
        // minutes and the repeat wait 0 to 600 seconds, so MinutosAntes = 300 throws.
        if (MinutosAntes is < 0 or > 240 || MinutosDespues is < 0 or > 240)
            throw new ReglaNegocioException("La tolerancia de horario debe estar entre 0 y 240 minutos.");
        if (SegundosRepeticion is < 0 or > 600)
            throw new ReglaNegocioException("El tiempo de lectura repetida debe estar entre 0 y 600 segundos.");

        var c = config.config;
        c.acceso_exigir_matricula = ExigirMatricula;
        c.acceso_exigir_horario = ExigirHorario;
        c.acceso_controlar_deuda = ControlarDeuda;
        c.acceso_deuda_solo_vencida = DeudaSoloVencida;
        c.acceso_minutos_antes = MinutosAntes;
        c.acceso_minutos_despues = MinutosDespues;
        c.acceso_segundos_repeticion = SegundosRepeticion;
        // Written as one of the two strings Desde tells apart, so reloading gives the same flag.
        c.acceso_modo_lectura = SoloEntrada ? "solo_entrada" : "alternar";
        c.acceso_una_entrada_dia = UnaEntradaAlDia;
    }
}

/// <summary>Resultado de pasar una credencial por el control de acceso.</summary>
public sealed class ResultadoAcceso
{
    /// <summary>true = se permite el paso.</summary>
    public bool Permitido { get; set; }

    /// <summary>true = se ha saltado una regla a mano.</summary>
    public bool Forzado { get; set; }

    /// <summary>true = el paso quedó anotado en el registro.</summary>
    public bool Registrado { get; set; }

    /// <summary>Sentido del paso: entrada o salida.</summary>
    public string Tipo { get; set; }

    /// <summary>Lector que generó la entrada.</summary>
    public string Dispositivo { get; set; }

    /// <summary>Motivo del resultado.</summary>
    public Models.MotivoAcceso Motivo { get; set; }

    /// <summary>Texto principal para mostrar al operador.</summary>
    public string Mensaje { get; set; }

    /// <summary>Credencial leída.</summary>
    public string Identificador { get; set; }

    /// <summary>Cliente identificado (null si la credencial no casa con nadie).</summary>
    public int? ClienteId { get; set; }

    public string Cliente { get; set; }

    /// <summary>Actividad asociada al paso, si la hay.</summary>
    public int? ActividadId { get; set; }

    public string Actividad { get; set; }

    /// <summary>Deuda del cliente (null si no se consultó).</summary>
    public decimal? Deuda { get; set; }

    /// <summary>Marcación creada (null si no se creó ninguna).</summary>
    public int? RegistroId { get; set; }

    /// <summary>Sesión de bono descontada por la marcación (null si el pase no consumió nada).</summary>
    public int? ConsumoBonoId { get; set; }

    /// <summary>Momento del paso.</summary>
    public System.DateTime FechaHora { get; set; }

    /// <summary>Candidatos para elegir a mano cuando la lectura no coincide con nadie.</summary>
    public List<Repositories.ClienteAcceso> Candidatos { get; } = new();

    /// <summary>Reglas que no se han cumplido.</summary>
    public List<string> Avisos { get; } = new();

    /// <summary>true si el operador aún puede forzar el paso.</summary>
    public bool PuedeForzarse { get; set; }
}
