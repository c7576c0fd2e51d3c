/*
 * Holds a client's enrolment in an activity with price, tax, discount and total as double, a start
 * date and an optional end date, a frequency and a free-text state.
 */
namespace Zalvolin.Models;

public class Matricula
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public int ActividadId { get; set; }
    public double Precio { get; set; }
    public double Tax { get; set; }
    public double Descuento { get; set; }
    public double Total { get; set; }
    public DateTime FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public int Frecuencia { get; set; }
    public string? Estado { get; set; }
    public string? Notas { get; set; }

    public string? NombreActividad { get; set; }
}
