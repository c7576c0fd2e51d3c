/*
 * Plain data holders used when listing billing-record submissions: the send cycle's control state,
 * one row per billing record, a count of pending, rejected and with-errors records, and one row
 * per past send. Only FilaRegistroEnvio has logic. Subsanable and EstadoTexto both read Estado,
 * Tipo and SustituidoPor, and a non-null SustituidoPor both blocks correction and changes the
 * label shown.
 */
namespace Zalvolin.Repositories;

/// <summary>Estado del ciclo de envíos: tamaño del lote, próximo envío y reintentos tras fallos seguidos.</summary>
public sealed class ControlEnvioVerifactu
{
    /// <summary>
    /// Starts at 1000 unless it is set otherwise.
    /// </summary>
    public int TamanoLote { get; set; } = 1000;
    public DateTime? ProximoEnvio { get; set; }
    public int FallosSeguidos { get; set; }
    public DateTime? ProximoReintento { get; set; }
    public string UltimoError { get; set; }
}

/// <summary>Una fila del listado de registros de facturación con su estado de envío a la AEAT.</summary>
public sealed class FilaRegistroEnvio
{
    public int Id { get; set; }
    public string Generado { get; set; }
    public string Tipo { get; set; }
    public string Factura { get; set; }
    public string Estado { get; set; }
    /// <summary>
    /// Subsanable needs this to be null and compares Tipo with the exact literal 'Alta'. A rejected
    /// record of any type qualifies; an accepted-with-errors record qualifies only when Tipo is
    /// 'Alta'.
    /// </summary>
    public int? SustituidoPor { get; set; }
    public int? SustituyeA { get; set; }
    public string Marcas { get; set; }

    /// <summary>Admite la subsanación: rechazado, o aceptado con errores si es un alta, y aún no sustituido.</summary>
    public bool Subsanable => SustituidoPor == null
                               && (Estado == EstadoEnvioRegistro.Rechazado
                                   || (Estado == EstadoEnvioRegistro.AceptadoConErrores && Tipo == "Alta"));
    /// <summary>
    /// Replaced records get their own label. Estado 'rechazado' with SustituidoPor 7 shows
    /// 'Rechazado (sustituido)', while SustituidoPor null shows the plain Texto label. Any other
    /// state shows Texto even when replaced.
    /// </summary>
    public string EstadoTexto => SustituidoPor != null && Estado == EstadoEnvioRegistro.Rechazado
        ? Zalvolin.Infrastructure.IdiomaManager.GetTexto("VerifactuEnvio_EstadoSubsanado", "Rechazado (sustituido)")
        : SustituidoPor != null && Estado == EstadoEnvioRegistro.AceptadoConErrores
            ? Zalvolin.Infrastructure.IdiomaManager.GetTexto("VerifactuEnvio_EstadoConErroresSubsanado", "Aceptado con errores (sustituido)")
            : EstadoEnvioRegistro.Texto(Estado);

    public string Codigo { get; set; }
    public string Error { get; set; }
    public string Csv { get; set; }

    public string FechaEnvio { get; set; }
    public string Entorno { get; set; }
    public int Intentos { get; set; }
}

/// <summary>Recuento de registros pendientes, rechazados y aceptados con errores.</summary>
public sealed class RecuentoEnvioVerifactu
{
    public int Pendientes { get; set; }
    public int Rechazados { get; set; }
    public int ConErrores { get; set; }
}

/// <summary>Un envío del historial: cuándo fue, contra qué entorno, cuántos registros llevó, el resultado, el CSV, el
/// tiempo de espera indicado y el recuento por estado.</summary>
public sealed class FilaHistorialEnvio
{
    public int Id { get; set; }
    public string Fecha { get; set; }
    public string Entorno { get; set; }
    public int Registros { get; set; }
    public string Resultado { get; set; }
    public string Csv { get; set; }
    /// <summary>
    /// Nullable, so a send can be recorded without a wait time.
    /// </summary>
    public int? TiempoEspera { get; set; }
    public int Correctos { get; set; }
    public int ConErrores { get; set; }
    public int Rechazados { get; set; }
    public string Mensaje { get; set; }
}
