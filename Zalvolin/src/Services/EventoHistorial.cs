/*
 * Holds one entry of a client's timeline and formats it for display. Category and type text are
 * recomputed from Tipo through HistorialClienteService each time they are read. Dates use the
 * es-ES culture as dd/MM/yyyy, with HH:mm appended only when ConHora is true.
 */
using System.Globalization;

namespace Zalvolin.Services;

/// <summary>Hecho cronológico de la línea (ADR 0130).</summary>
public sealed class EventoHistorial
{
    /// <summary>
    /// The time part is shown only when ConHora is true: 09:30 on day 5 of month 3 displays as
    /// 05/03/yyyy 09:30, otherwise without the time.
    /// </summary>
    public DateTime Fecha { get; set; }
    /// <summary>Falso el día del cobro, que solo anota el día, no la hora (ADR 0130).</summary>
    public bool ConHora { get; set; }
    public TipoEventoHistorial Tipo { get; set; }
    public string Titulo { get; set; }
    public string Detalle { get; set; }
    public decimal? Importe { get; set; }
    /// <summary>
    /// Cobro, nota firmada o encuentro al que sigue (ADR 0130). De ahí se saben el pasillo y el
    /// identificador que necesitan las secciones del cliente.
    /// </summary>
    public ReferenciaHistorial Referencia { get; set; }
    public int? ReferenciaId { get; set; }
    /// <summary>La categoría del evento — dónde se agrupa en la línea.</summary>
    public CategoriaHistorial Categoria => HistorialClienteService.CategoriaDe(Tipo);

    // Línea de texto que lee la tabla del filtro — el tipo con sus letras, no con su nombre (II.5e).
    public string TipoMostrar => HistorialClienteService.Texto(Tipo);

    // La fecha, con la hora solo cuando existe: en un cobro anotado con solo el día no hay hora.
    public string FechaMostrar => ConHora
        ? Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-ES"))
        : Fecha.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("es-ES"));
}
