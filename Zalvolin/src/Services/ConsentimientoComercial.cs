/*
 * Holds commercial consent; a null Acepta means no answer is recorded.
 */
namespace Zalvolin.Services;

/// <summary>
/// La autorización para comunicaciones comerciales (RGPD): si la ha dado y cuándo. <c>null</c> si no consta.
/// </summary>
public sealed class ConsentimientoComercial
{
    public bool? Acepta { get; set; }

    public DateTime? Fecha { get; set; }
}
