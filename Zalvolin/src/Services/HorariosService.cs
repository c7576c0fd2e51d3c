/*
 * Checks and saves the weekly slots of the activities. Validar normalises a slot in place and
 * rejects invalid data with ReglaNegocioException. Avisos does not block: it lists the slots of
 * the centre's plan (HorariosRepository.ListarPlan) that would share the teacher or the room with
 * this one at the same time, on the same weekday and within overlapping validity dates. The teacher
 * and room compared are the effective ones: the slot's own or, when empty, the activity's.
 * Guardar and Eliminar pass the licence write check before touching the repository.
 */
using Zalvolin.Domain;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>Franjas del horario semanal: validación, avisos de choque, alta y baja.</summary>
public class HorariosService
{
    private readonly HorariosRepository _repo;
    private readonly ProfesoresService _profesores;

    public HorariosService(HorariosRepository? repo = null, ProfesoresService? profesores = null)
    {
        _repo = repo ?? new HorariosRepository();
        _profesores = profesores ?? new ProfesoresService();
    }

    /// <summary>El repositorio, para las consultas que no envuelve el servicio (listar las franjas).</summary>
    public HorariosRepository Repositorio => _repo;

    /// <summary>Las reglas de la franja: deja las horas como "HH:mm" y rechaza los datos no válidos.</summary>
    public void Validar(Horario h)
    {
        if (h == null) throw new ArgumentNullException(nameof(h));
        if (h.ActividadId <= 0) throw new ReglaNegocioException("Elija la actividad de la franja.");
        if (h.DiaSemana < 0 || h.DiaSemana > 6) throw new ReglaNegocioException("El día de la semana no es válido.");

        // Times are compared as text, so both must be normalised to two-digit hours first.
        h.HoraInicio = Semana.NormalizarHora(h.HoraInicio) ?? throw new ReglaNegocioException("La hora de inicio no es válida (HH:mm).");
        h.HoraFin = Semana.NormalizarHora(h.HoraFin) ?? throw new ReglaNegocioException("La hora de fin no es válida (HH:mm).");
        if (string.CompareOrdinal(h.HoraFin, h.HoraInicio) <= 0)
            throw new ReglaNegocioException("La hora de fin debe ser posterior a la de inicio.");

        h.FechaInicio = h.FechaInicio?.Date;
        h.FechaFin = h.FechaFin?.Date;
        if (h.FechaInicio != null && h.FechaFin != null && h.FechaFin < h.FechaInicio)
            throw new ReglaNegocioException("La fecha «hasta» es anterior a la fecha «desde».");
        if (h.Capacidad is < 1) throw new ReglaNegocioException("Las plazas de la franja deben ser 1 o más.");
    }

    /// <summary>
    /// Avisos (no errores) de choque con otras franjas activas: el mismo profesor o la misma
    /// aula a la vez. Lista vacía si no choca con nada.
    /// </summary>
    public List<string> Avisos(Horario h)
    {
        var avisos = new List<string>();
        if (h == null) return avisos;
        string? ini = Semana.NormalizarHora(h.HoraInicio), fin = Semana.NormalizarHora(h.HoraFin);
        if (ini == null || fin == null) return avisos;

        // The slot inherits the activity's teacher and room when it has none of its own, exactly
        // as ListarPlan resolves the others.
        var act = ActividadesRepository.GetAll(soloActivas: false).FirstOrDefault(a => a.Id == h.ActividadId);
        int? profesorId = h.ProfesorId ?? act?.ProfesorId;
        int? aulaId = h.AulaId ?? act?.AulaId;
        if (profesorId == null && aulaId == null) return avisos;

        var choques = new List<(TipoChoque Tipo, FranjaPlan Franja)>();
        foreach (var f in _repo.ListarPlan())
        {
            // Same weekday, overlapping times (touching ends do not clash) and overlapping dates.
            if (f.Id == h.Id || f.DiaSemana != h.DiaSemana) continue;
            string fIni = Semana.NormalizarHora(f.HoraInicio) ?? f.HoraInicio, fFin = Semana.NormalizarHora(f.HoraFin) ?? f.HoraFin;
            if (string.CompareOrdinal(ini, fFin) >= 0 || string.CompareOrdinal(fIni, fin) >= 0) continue;
            if ((h.FechaFin != null && f.Desde != null && f.Desde > h.FechaFin) ||
                (f.Hasta != null && h.FechaInicio != null && h.FechaInicio > f.Hasta)) continue;
            if (profesorId != null && f.ProfesorId == profesorId) choques.Add((TipoChoque.Profesor, f));
            if (aulaId != null && f.AulaId == aulaId) choques.Add((TipoChoque.Aula, f));
        }
        if (choques.Count == 0) return avisos;

        // Names are looked up only when there is something to report; teachers and rooms that are
        // no longer active still clash, so inactive ones are included.
        string profesor = profesorId == null ? "" :
            _profesores.Listar(soloActivos: false).FirstOrDefault(p => p.Id == profesorId)?.NombreCompleto ?? "#" + profesorId;
        string aula = aulaId == null ? "" :
            _profesores.ListarAulas(soloActivas: false).FirstOrDefault(a => a.Id == aulaId)?.Nombre ?? "#" + aulaId;
        foreach (var (tipo, f) in choques)
            avisos.Add(tipo == TipoChoque.Profesor
                ? $"El profesor {profesor} ya da {f.Descripcion}."
                : $"El aula {aula} ya está ocupada por {f.Descripcion}.");
        return avisos;
    }

    /// <summary>Alta o modificación de una franja, ya validada. Devuelve su id.</summary>
    public int Guardar(Horario h)
    {
        LicenciaService.ExigirEscritura("modificar horarios");
        Validar(h);
        return _repo.Guardar(h);
    }

    /// <summary>
    /// Quita una franja. Devuelve true si se borró; false si tenía sesiones y solo se dio de
    /// baja para conservar el histórico.
    /// </summary>
    public bool Eliminar(int id)
    {
        LicenciaService.ExigirEscritura("modificar horarios");
        return _repo.Eliminar(id);
    }
}
