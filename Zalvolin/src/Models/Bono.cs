/*
 * Models a client's prepaid session pack and each session taken from or returned to it. Bono
 * derives its remaining balance, its status and its ticket code from stored fields. EstadoA
 * applies the status rule against a given date or the current one. Estado and EstadoMostrar call
 * it again with today on every read, so the shown status can change overnight with no data change.
 * Each BonoConsumo row points at a pack through BonoId.
 */
namespace Zalvolin.Models;

/// <summary>Un bono de sesiones adquirido por un cliente.</summary>
public class Bono
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public string? Cliente { get; set; }
    public int? TipoId { get; set; }
    public string Nombre { get; set; } = null!;
    public int? ActividadId { get; set; }
    public string? Actividad { get; set; }
    public int SesionesTotales { get; set; }
    public decimal Precio { get; set; }
    public decimal TipoIva { get; set; } = 21m;
    public DateTime FechaCompra { get; set; }
    public DateTime? FechaCaducidad { get; set; }
    public bool Anulado { get; set; }
    public string? MotivoAnulacion { get; set; }
    public string? Origen { get; set; } = "venta";
    public string? Notas { get; set; }
    public int Consumidas { get; set; }
    /// <summary>
    /// Clamped at zero, so 10 sessions with 12 consumed gives 0 rather than -2, which EstadoA then
    /// treats as used up.
    /// </summary>
    public int Saldo => Math.Max(0, SesionesTotales - Consumidas);
    public int? FacturaId { get; set; }
    public string? FacturaEstado { get; set; }
    public string? FacturaNumero { get; set; }
    public bool Rectificado { get; set; }

    /// <summary>El estado del bono a partir de sus propiedades, la caducidad y la fecha.</summary>
    /// <remarks>
    /// Regla (primera coincidencia): anulado, rectificado o con su factura anulada → anulado; venta sin
    /// factura → sin factura; venta aún en borrador → pendiente de facturar; sin saldo → agotado; con fecha
    /// de caducidad ya pasada → caducado; y en el resto → activo.
    /// </remarks>
    public EstadoBono EstadoA(DateTime? hoy = null)
    {
        // Only the date part is compared, so a pack expiring today is still not expired at any
        // hour of today.
        var d = (hoy ?? DateTime.Today).Date;

        // Checked first, so a cancelled pack reports Anulado even when it also has no balance or
        // is past expiry.
        if (Anulado || Rectificado || FacturaEstado == "anulada")
            return EstadoBono.Anulado;

        // Solo los vendidos siguen al estado de su factura.
        if (Origen == "venta")
        {
            if (FacturaEstado is null) return EstadoBono.SinFactura;
            if (FacturaEstado == "borrador") return EstadoBono.PendienteFactura;
        }

        // Example: an invoiced sale of 10 sessions with 10 consumed and an expiry last week
        // returns Agotado, because the balance is checked before the expiry. A pack whose Origen
        // is not "venta" skips the invoice checks and comes straight here.
        if (Saldo <= 0) return EstadoBono.Agotado;
        if (FechaCaducidad is not null && FechaCaducidad.Value.Date < d) return EstadoBono.Caducado;
        return EstadoBono.Activo;
    }

    /// <summary>El código del talón (BON-000123).</summary>
    public string Codigo => CodigoDe(Id);

    /// <summary>
    /// Pads to at least six digits, so 123 becomes BON-000123; ids of a million or more keep all
    /// their digits and still parse back through IdDeCodigo.
    /// </summary>
    public static string CodigoDe(int id) => "BON-" + id.ToString("D6");

    /// <summary>El Id que hay detrás de un código del talón, o null si no es uno bien formado.</summary>
    public static int? IdDeCodigo(string codigo)
    {
        // A null code becomes empty and surrounding spaces are trimmed; the prefix match ignores
        // case, so " bon-000123 " gives 123.
        var c = (codigo ?? "").Trim();
        if (c.Length < 5 || !c.StartsWith("BON-", StringComparison.OrdinalIgnoreCase)) return null;
        // NumberStyles.None rejects signs, spaces and separators after the prefix, so "BON-0",
        // "BON-12a" and a value too large for int all return null.
        return int.TryParse(c[4..], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;
    }

    /// <summary>Días que le quedan para caducar (negativo si ya ha caducado); null si no tiene caducidad.</summary>
    public int? DiasParaCaducar(DateTime? hoy = null)
        => FechaCaducidad is null ? null : (int)(FechaCaducidad.Value.Date - (hoy ?? DateTime.Today).Date).TotalDays;

    public EstadoBono Estado => EstadoA();

    public string EstadoMostrar => Texto(Estado);

    public static string Texto(EstadoBono e) => e switch
    {
        EstadoBono.PendienteFactura => "Pendiente de facturar",
        EstadoBono.SinFactura => "Sin factura",
        EstadoBono.Agotado => "Agotado",
        EstadoBono.Caducado => "Caducado",
        EstadoBono.Anulado => "Anulado",
        _ => "Activo",
    };

    public string SesionesMostrar => $"{Consumidas}/{SesionesTotales}";
    public string ActividadMostrar => string.IsNullOrEmpty(Actividad) ? "(cualquiera)" : Actividad!;
}

/// <summary>
/// Una sesión descontada (o devuelta) a un bono.
/// </summary>
public class BonoConsumo
{
    public int Id { get; set; }
    public int BonoId { get; set; }
    public DateTime FechaHora { get; set; }
    public int? ReservaId { get; set; }
    public int? UsuarioId { get; set; }
    public string? Usuario { get; set; }
    public string? Notas { get; set; }
    /// <summary>
    /// A returned session keeps its row with Anulado set, and EstadoMostrar then shows it as
    /// Anulado instead of Descontado.
    /// </summary>
    public bool Anulado { get; set; }
    public DateTime? FechaAnulacion { get; set; }

    // Denormalizado para el historial del bono
    public string? Bono { get; set; }
    public string? Cliente { get; set; }

    public string EstadoMostrar => Anulado ? "Anulado" : "Descontado";
    /// <summary>
    /// A consumption with no ReservaId is shown as manual; any with one counts as coming from a
    /// booking.
    /// </summary>
    public string OrigenMostrar => ReservaId is null ? "Manual" : "Reserva";
}
