/*
 * A plain activity record with a creation date, an optional FechaDesde–FechaHasta window and
 * FechaBaja, booking settings, colour, notes and optional ProfesorId and AulaId links. It carries
 * no logic.
 */
namespace Zalvolin.Models;

public class Actividad
{
    public int Id { get; set; }
    public string Nombre { get; set; }
    public int MoodleId { get; set; }
    public string MoodleShortname { get; set; }
    public int MoodleCategoryId { get; set; }
    public string MoodleSummary { get; set; }
    /// <summary>
    /// Precio and Tax are double here, unlike the decimal amounts in TipoBono.
    /// </summary>
    public double Precio { get; set; }
    public double Tax { get; set; }
    public DateTime FechaAlta { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public DateTime? FechaBaja { get; set; }
    public bool Reservable { get; set; }
    public int ReservasPorHora { get; set; }
    public bool Activo { get; set; }
    public string Color { get; set; }
    public string Notas { get; set; }
    public int? ProfesorId { get; set; }
    public int? AulaId { get; set; }
}
