/*
 * Holds an instructor's record, pay terms and activities, both as ids and as display text.
 * NombreCompleto and TextoTarifa build the name and pay-rate strings that lists and dropdowns
 * show.
 */
namespace Zalvolin.Models;

/// <summary>
/// Monitor del centro: su ficha, sus actividades, su tarifa y, si toca, la cuenta de Moodle.
/// </summary>
public class Profesor
{
    public int Id { get; set; }

    public string? Nombre { get; set; }
    public string? Apellidos { get; set; }
    public string? Nif { get; set; }

    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? Especialidad { get; set; }
    public string? Color { get; set; }

    public DateTime? FechaAlta { get; set; }
    public DateTime? FechaBaja { get; set; }
    public bool Activo { get; set; } = true;
    public string? Notas { get; set; }

    /// <summary>Foto, null si no tiene.</summary>
    public byte[]? Foto { get; set; }

    /// <summary>Cómo se le paga, y a cuánto.</summary>
    public TipoTarifa TipoTarifa { get; set; }
    /// <summary>
    /// A null rate or Manual pay gives an empty TextoTarifa. Hora adds " / hora" and every other
    /// type adds " / sesión", with the amount in two decimals in the current culture.
    /// </summary>
    public decimal? Tarifa { get; set; }

    /// <summary>Qué actividades puede dar.</summary>
    public List<int> ActividadIds { get; set; } = new();

    /// <summary>Actividades que da, como texto (lo que se muestra en el listado).</summary>
    public string? Actividades { get; set; }

    /// <summary>Rol con el que entra en Moodle.</summary>
    public string? MoodleRol { get; set; }

    // Vínculo con la cuenta de Moodle, como en Cliente
    public int MoodleUsuarioId { get; set; }
    public string? MoodleUsername { get; set; }

    /// <summary>
    /// Skips null or blank parts and trims the rest, so " Ana " with no surname gives "Ana", and
    /// with both missing the result is an empty string.
    /// </summary>
    public string NombreCompleto => string.Join(" ",
        new[] { Nombre, Apellidos }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));

    /// <summary>"15,50 / hora", "45 / sesión" o vacío si no tiene tarifa.</summary>
    public string TextoTarifa => TipoTarifa == TipoTarifa.Manual || Tarifa is null
        ? ""
        : Tarifa.Value.ToString("N2") + (TipoTarifa == TipoTarifa.Hora ? " / hora" : " / sesión");

    /// <summary>
    /// Any list or dropdown that relies on ToString shows the full name.
    /// </summary>
    public override string ToString() => NombreCompleto;
}
