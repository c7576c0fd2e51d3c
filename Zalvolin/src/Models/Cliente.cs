/*
 * Holds a client record as flat nullable fields: identity, address, contact details, body
 * measurements, billing preferences, an optional photo and the fields of an external account link.
 * Almost everything is nullable, so a record with only some data filled in is still representable.
 */
namespace Zalvolin.Models;

/// <summary>
/// Representa un cliente de la aplicación.
/// </summary>
public class Cliente
{
    public int Id { get; set; }

    public string? Codigo { get; set; }
    public string? Nif { get; set; }
    public string? Nombre { get; set; }
    public string? Apellidos { get; set; }

    public string? Direccion { get; set; }
    public string? Cp { get; set; }
    public string? Poblacion { get; set; }
    public string? Provincia { get; set; }
    public string? Pais { get; set; }

    public DateTime? FechaNacimiento { get; set; }
    public string? Sexo { get; set; }

    // Medidas corporales (kg y cm), opcional
    public double? Peso { get; set; }
    public double? Altura { get; set; }

    public string? Telefono1 { get; set; }
    public string? Telefono2 { get; set; }
    public string? Email { get; set; }

    /// <summary>Estado administrativo del cliente.</summary>
    public bool Activo { get; set; } = true;

    public string? Dato1 { get; set; }
    public string? Dato2 { get; set; }
    public string? Dato3 { get; set; }
    public string? Dato4 { get; set; }

    public DateTime? FechaAlta { get; set; }
    public DateTime? FechaBaja { get; set; }

    public string? FormaPago { get; set; }
    /// <summary>
    /// DeudaMaxima and Descuento are double, unlike the decimal amounts on invoices and fees, and
    /// null means no value was set.
    /// </summary>
    public double? DeudaMaxima { get; set; }
    public double? Descuento { get; set; }

    public string? Memo { get; set; }

    // Foto del cliente; null si no tiene.
    public byte[]? Foto { get; set; }

    // Vínculo con Moodle
    public bool MoodleSync { get; set; }
    /// <summary>
    /// Plain int, so an unlinked client carries 0 rather than null.
    /// </summary>
    public int MoodleUserId { get; set; }
    public string? MoodleUsername { get; set; }
}
