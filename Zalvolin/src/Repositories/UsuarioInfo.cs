/*
 * Plain data holders for desktop user accounts: one for the signed-in user, one for listing and
 * editing accounts.
 */
using System.Data.Common;
using Zalvolin.Infrastructure;

namespace Zalvolin.Repositories;

/// <summary>
/// Holds the signed-in user's id, name, role and whether a password change is still required.
/// </summary>
public sealed class UsuarioAutenticado
{
    public int Id { get; set; }
    public string Username { get; set; } = null!;
    public string Rol { get; set; } = null!;
    public bool DebeCambiarPassword { get; set; }
}

/// <summary>Datos de un usuario del escritorio para su gestión.</summary>
public sealed class UsuarioInfo
{
    public int Id { get; set; }
    public string Username { get; set; } = null!;
    public string Rol { get; set; } = null!;
    public bool Activo { get; set; }
    public bool DebeCambiarPassword { get; set; }
}
