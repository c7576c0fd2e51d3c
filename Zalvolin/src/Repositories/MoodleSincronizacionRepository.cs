/*
 * Defines the data shapes for syncing students with Moodle. They cover the client records, the
 * desired and already-managed course enrolments, a snapshot that combines them with debt, course
 * names, teacher pairs and active students, the activity listing, and the action log rows. The
 * types are plain holders; the only logic is three computed properties, which build a display name
 * and test two status strings.
 */
using System.Data.SQLite;
using Zalvolin.Infrastructure;
using static Zalvolin.Infrastructure.Sql;

namespace Zalvolin.Repositories;

/// <summary>Cliente con los datos que el sistema Moodle necesita de él.</summary>
public sealed class ClienteParaMoodle
{
    public int ClienteId { get; set; }
    public string? Codigo { get; set; }
    public string? Nif { get; set; }
    public string? Nombre { get; set; }
    public string? Apellidos { get; set; }
    public string? Email { get; set; }
    public int MoodleUsuarioId { get; set; }
    public string? MoodleUsername { get; set; }

    /// <summary>
    /// Joins the parts as "Apellidos, Nombre" and trims spaces and commas from both ends. With only
    /// Nombre "Ana" the result is "Ana"; with both parts null it is an empty string.
    /// </summary>
    public string NombreCompleto => $"{Apellidos}, {Nombre}".Trim(' ', ',');
}

/// <summary>Matrícula que el sistema debería tener (actividades matriculadas vigentes con curso Moodle).</summary>
public sealed class MatriculaDeseadaMoodle
{
    public int ClienteId { get; set; }
    public int CursoId { get; set; }
    public string? Curso { get; set; }
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
}

/// <summary>Matrícula ya gestionada en Moodle (<c>Moodle_Matriculas</c>).</summary>
public sealed class MatriculaGestionadaMoodle
{
    public int ClienteId { get; set; }
    public int CursoId { get; set; }
    public int MoodleUsuarioId { get; set; }
    public string? Estado { get; set; }
    public DateTime? FechaHora { get; set; }
    /// <summary>
    /// An exact, case-sensitive match on "suspendida". A null state or any other value counts as
    /// not suspended.
    /// </summary>
    public bool Suspendida => Estado == "suspendida";
}

/// <summary>
/// Instantánea del estado local de la sincronización con Moodle: lo que el sistema
/// "debería tener" (matrículas, bajas, morosidad) frente a lo que ya está en
/// <c>Moodle_Matriculas</c>.
/// </summary>
public sealed class EstadoLocalMoodle
{
    public List<ClienteParaMoodle> Clientes { get; set; } = [];
    public List<MatriculaDeseadaMoodle> Deseadas { get; set; } = [];
    public List<MatriculaGestionadaMoodle> Gestionadas { get; set; } = [];
    public HashSet<int> ConDeudaVencida { get; set; } = [];
    public Dictionary<int, string> NombresCurso { get; set; } = [];
    /// <summary>
    /// Has the same (Moodle user, course) key as the set built by
    /// MoodleProfesoresRepository.ProfesoresEnCurso.
    /// </summary>
    public HashSet<(int usuario, int curso)> ProfesoresEnCurso { get; set; } = [];
    public HashSet<int> AlumnosActivos { get; set; } = [];
}

/// <summary>Actividad del listado de control Moodle.</summary>
public sealed class ActividadMoodle
{
    public int ActividadId { get; set; }
    public string? Actividad { get; set; }
    public bool Activa { get; set; }
    public int? CursoId { get; set; }
    public string? Curso { get; set; }
    public int Matriculas { get; set; }
}

/// <summary>Registro de la tabla de acciones Moodle.</summary>
public sealed class RegistroMoodle
{
    public int Id { get; set; }
    public DateTime FechaHora { get; set; }
    public string? Accion { get; set; }
    public int? ClienteId { get; set; }
    public string? Cliente { get; set; }
    public int? ProfesorId { get; set; }
    public string? Profesor { get; set; }
    public int? MoodleUsuarioId { get; set; }
    public int? CursoId { get; set; }
    public string? Detalle { get; set; }
    public string? Resultado { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// True only when Resultado is exactly "ok". A null result or any other text counts as a
    /// failure.
    /// </summary>
    public bool Correcto => Resultado == "ok";
}
