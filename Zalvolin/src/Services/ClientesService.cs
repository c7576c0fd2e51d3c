/*
 * Handles a client's lifecycle beyond editing the record: creation within the licence limit, a
 * read-only preview of a withdrawal, the withdrawal itself, and the plain active/inactive switch.
 * Enrolments come from MatriculasRepository and fee effects from CuotasAutomaticasService, both
 * injectable, while the client record goes through the static ClienteRepository. Prever only
 * reads, so its figures can be shown before DarDeBaja changes anything. DarDeBaja closes each
 * active enrolment, applies the fee consequences to it, and then marks the client inactive with
 * the same date.
 */
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Lo que pasa a las cuotas al dar de baja a un cliente. Sin GUI, para poder probarlo.
/// </summary>
public sealed class PrevisionBaja
{
    /// <summary>Ya estaba de baja: sin nada que hacer.</summary>
    public bool YaDeBaja { get; set; }

    /// <summary>Matrículas activas, que se cierran con la baja.</summary>
    public int MatriculasActivas { get; set; }

    /// <summary>Lo que debe y aún no ha cobrado: la ventana avisa si queda importe pendiente al dar de baja.</summary>
    public decimal DeudaPendiente { get; set; }

    /// <summary>Cuotas en borrador de las matrículas activas.</summary>
    public int CuotasEnBorradores { get; set; }

    /// <summary>El usuario de Moodle ligado —su nombre de usuario o <c>id N</c>— para avisar al dar de baja; <c>null</c> si no tiene.</summary>
    public string? UsuarioMoodle { get; set; }

    /// <summary>
    /// El aviso de baja en Moodle: dar de baja aquí NO toca al usuario de Moodle (sigue activo allí). <c>null</c> si no hay vínculo.
    /// </summary>
    public string? AvisoMoodle => UsuarioMoodle != null
        ? "Tiene usuario en Moodle (" + UsuarioMoodle + "): la baja NO lo borra ni lo suspende allí. Sus datos siguen en Moodle; si hay que eliminarlos, hágalo desde Moodle (o anonimice al cliente, que también lo anonimiza allí)."
        : null;
}

/// <summary>Lo que ha pasado a las matrículas y cuotas al dar de baja a un cliente.</summary>
public sealed class ResultadoBajaCliente
{
    /// <summary>
    /// Counts only the active enrolments the repository actually closed.
    /// </summary>
    public int MatriculasDadasDeBaja { get; set; }

    /// <summary>Cuotas que han quedado como «baja».</summary>
    public int CuotasAnuladas { get; set; }

    /// <summary>Cuotas ya facturadas: no se anulan.</summary>
    public int CuotasYaFacturadas { get; set; }

    /// <summary>Borradores borrados de verdad (solo si el usuario lo pidió).</summary>
    public int BorradoresEliminados { get; set; }
}

/// <summary>
/// Las acciones sobre la vida de un cliente que van más allá de guardar su ficha: darlo de alta, de baja (y, con él, lo
/// que pasa a sus cuotas), activarlo y desactivarlo.
/// </summary>
public class ClientesService
{
    private readonly MatriculasRepository _matriculas;
    private readonly CuotasAutomaticasService _cuotas;

    public ClientesService()
        : this(new MatriculasRepository(), new CuotasAutomaticasService()) { }

    public ClientesService(MatriculasRepository matriculas, CuotasAutomaticasService cuotas)
    {
        _matriculas = matriculas;
        _cuotas = cuotas;
    }

    /// <summary>
    /// The state is compared as text ignoring case, so «Activa» and «activa» both count.
    /// </summary>
    private static bool EsActiva(Matricula m) => string.Equals(m.Estado, "activa", StringComparison.OrdinalIgnoreCase);

    /// <summary>Antes de darlo de baja: las matrículas activas, las cuotas en borrador, la deuda y el vínculo con Moodle.</summary>
    public PrevisionBaja Prever(int clienteId)
    {
        var cliente = ClienteRepository.GetById(clienteId) ?? throw new ReglaNegocioException("El cliente no existe.");
        var activas = _matriculas.GetByCliente(clienteId).Where(EsActiva).ToList();
        // A Moodle link exists only when MoodleUserId is positive. Its label is the username or,
        // if that is blank, «id N», e.g. «id 42». Draft fees are summed over active enrolments
        // only.
        return new PrevisionBaja
        {
            UsuarioMoodle = cliente.MoodleUserId > 0
                ? (string.IsNullOrWhiteSpace(cliente.MoodleUsername) ? "id " + cliente.MoodleUserId : cliente.MoodleUsername) : null,
            YaDeBaja = !cliente.Activo,
            MatriculasActivas = activas.Count,
            CuotasEnBorradores = activas.Sum(m => _cuotas.CuotasEnBorradores(m.Id)),
            DeudaPendiente = _cuotas.DeudaDeCliente(clienteId).PendienteCobro,
        };
    }

    /// <summary>
    /// Alta de un cliente, si la licencia permite dar de alta uno más.
    /// </summary>
    public int Crear(Cliente cliente)
    {
        if (cliente == null) throw new ArgumentNullException(nameof(cliente));
        // The licence must allow one more client before anything is written.
        LicenciaService.ExigirAltaPermitida("dar de alta clientes", 1);
        return ClienteRepository.Insert(cliente);
    }

    /// <summary>
    /// Da de baja al cliente: cierra sus matrículas activas con la fecha dada (hoy, por defecto), aplica a las cuotas de
    /// cada una lo que corresponde a su baja (con <paramref name="eliminarBorradores"/>, los borradores se borran) y deja
    /// su ficha inactiva con esa misma fecha.
    /// </summary>
    public ResultadoBajaCliente DarDeBaja(int clienteId, DateTime? fecha = null, bool eliminarBorradores = false)
    {
        // Permission and licence are checked before the client is loaded, so a refused call fails
        // without reading data.
        PermisosService.Exigir("clientes.borrar");
        LicenciaService.ExigirEscritura("dar de baja clientes");
        var cliente = ClienteRepository.GetById(clienteId) ?? throw new ReglaNegocioException("El cliente no existe.");
        // A client counts as already withdrawn only when inactive and with a withdrawal date. One
        // made inactive without a date can still come through here and get one.
        if (!cliente.Activo && cliente.FechaBaja != null) throw new ReglaNegocioException("El cliente ya está de baja.");

        // The time part is dropped. Today or any past date is accepted; a later one is refused.
        var f = (fecha ?? DateTime.Today).Date;
        if (f > DateTime.Today) throw new ReglaNegocioException("La fecha de baja no puede ser posterior a hoy.");

        var resultado = new ResultadoBajaCliente();
        foreach (var m in _matriculas.GetByCliente(clienteId).Where(EsActiva))
        {
            // When the repository does not close an enrolment, its fees are left untouched and it
            // is not counted.
            if (!_matriculas.DarDeBaja(m.Id, f)) continue;
            // Totals add up across enrolments: two enrolments with 3 and 2 fees set to «baja» give
            // CuotasAnuladas = 5.
            var b = _cuotas.AlDarDeBajaMatricula(m.Id, f, eliminarBorradores);
            resultado.MatriculasDadasDeBaja++;
            resultado.CuotasAnuladas += b.CuotasAnuladas;
            resultado.CuotasYaFacturadas += b.CuotasYaFacturadas;
            resultado.BorradoresEliminados += b.BorradoresEliminados;
        }
        // Runs even when there were no active enrolments, so the client always ends inactive with
        // date f.
        ClienteRepository.CambiarEstado(clienteId, false, f);
        return resultado;
    }

    /// <summary>
    /// El interruptor Activo/Inactivo a secas. Pasar a inactivo no se puede si el cliente tiene matrículas activas, y en
    /// ese caso el mensaje dice qué hacer. Pasar a activo no lleva requisitos ni crea matrículas ni cuotas.
    /// </summary>
    public void CambiarActivo(int clienteId, bool activo)
    {
        PermisosService.Exigir("clientes.editar");
        LicenciaService.ExigirEscritura(activo ? "reactivar clientes" : "desactivar clientes");

        var cliente = ClienteRepository.GetById(clienteId) ?? throw new ReglaNegocioException("El cliente no existe.");
        // Asking for the current state returns silently, though only after the permission and
        // licence checks.
        if (cliente.Activo == activo) return;

        if (!activo)
        {
            // Active enrolments block only deactivation, and the message differs for one and for
            // several.
            var activas = _matriculas.GetByCliente(clienteId).Count(EsActiva);
            if (activas > 0)
                throw new ReglaNegocioException(activas == 1
                    ? "No se puede pasar a inactivo: tiene 1 matrícula activa. Dé de baja la matrícula primero (o dé de baja al cliente, que cierra todas)."
                    : $"No se puede pasar a inactivo: tiene {activas} matrículas activas. Dé de baja las matrículas primero (o dé de baja al cliente, que las cierra todas).");
        }
        // No date is passed here, unlike in DarDeBaja.
        ClienteRepository.CambiarEstado(clienteId, activo);
    }

    /// <summary>Reactiva a un cliente inactivo.</summary>
    public void Reactivar(int clienteId)
    {
        LicenciaService.ExigirEscritura("reactivar clientes");
        var cliente = ClienteRepository.GetById(clienteId) ?? throw new ReglaNegocioException("El cliente no existe.");
        // Unlike CambiarActivo, reactivating an already active client is an error rather than a
        // no-op.
        if (cliente.Activo) throw new ReglaNegocioException("El cliente ya está activo.");
        ClienteRepository.CambiarEstado(clienteId, true);
    }
}
