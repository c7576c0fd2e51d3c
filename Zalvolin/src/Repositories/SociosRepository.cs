/*
 * Holds the small records that show a member in the access window, along with the member's current
 * enrolments.
 */
using Zalvolin.Models;

namespace Zalvolin.Repositories;

/// <summary>
/// Datos mínimos de un abonado para mostrarlos en la ventana de acceso: el operador solo necesita el
/// nombre para comprobar quién es.
/// </summary>
public sealed class ClienteAcceso
{
    public int Id { get; set; }
    public string? Codigo { get; set; }
    public string? Nif { get; set; }
    public string Nombre { get; set; }
    public string Apellidos { get; set; }
    public bool Activo { get; set; }
    public decimal? DeudaMaxima { get; set; }

    /// <summary>
    /// Trim drops the space left when either part is empty, and a null part joins as empty.
    /// </summary>
    public string NombreCompleto => (Nombre + " " + Apellidos).Trim();
}

/// <summary>Una matrícula vigente de un abonado en una actividad.</summary>
public sealed class MatriculaVigente
{
    public int MatriculaId { get; set; }
    public int ActividadId { get; set; }
    public string? Actividad { get; set; }
}
