/*
 * Applies the business rules for RFID access cards: it normalises scanned codes, validates them,
 * and assigns, reactivates, retires or relabels cards. Persistence goes through
 * TarjetasAccesoRepository, and client lookups through AccesosRepository. Each write first checks
 * the permission and the licence, then runs readable pre-checks. A code is active on at most one
 * card at a time; the database unique index is the final guard, and its error is turned into a
 * business message. After each change the static Cambiado event fires, so listeners in any part of
 * the application can refresh.
 */
using System.Linq;
using Zalvolin.Licencias;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Gestión de las tarjetas de identificación (RFID) de acceso de los clientes.
/// Aquí vive el criterio: que un código lo lleva una sola tarjeta a la vez, cómo se normaliza lo que
/// el lector escribe y qué mensajes se muestran. El acceso a datos, en <c>TarjetasAccesoRepository</c>.
/// </summary>
public class TarjetasAccesoService
{
    private readonly TarjetasAccesoRepository _repo;
    private readonly AccesosRepository _accesos;

    /// <summary>Se avisa al cambiar alguna tarjeta.</summary>
    public static event System.Action Cambiado;

    /// <summary>
    /// Both repositories are optional so that other instances can be supplied; without them,
    /// default ones are created.
    /// </summary>
    public TarjetasAccesoService(TarjetasAccesoRepository repo = null, AccesosRepository accesos = null)
    {
        _repo = repo ?? new TarjetasAccesoRepository();
        _accesos = accesos ?? new AccesosRepository();
    }

    /// <summary>Acceso directo al repositorio para los listados de apoyo.</summary>
    public TarjetasAccesoRepository Repositorio => _repo;

    // ---- Normalización ----------------------------------------------------

    /// <summary>
    /// El código, como se va a comparar: mayúsculas y sin separadores (espacios, dos puntos, guiones,
    /// puntos y comas); sin esto, «53:F9:BB:D1» y «53F9BBD1» serían dos tarjetas distintas.
    /// </summary>
    public static string Normalizar(string codigo)
    {
        // Null or blank input yields "", which EsCodigoValido then rejects.
        if (string.IsNullOrWhiteSpace(codigo)) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var c in codigo.Trim())
        {
            // For example, "53:f9-bb d1" becomes "53F9BBD1"; any other character, letters and
            // digits included, is kept and upper-cased.
            if (char.IsWhiteSpace(c) || c == ':' || c == '-' || c == '.' || c == ',') continue;
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Un código razonable: de 4 a 40 caracteres, todos letras o cifras.
    /// </summary>
    public static bool EsCodigoValido(string normalizado)
        => !string.IsNullOrEmpty(normalizado) && normalizado.Length >= 4 && normalizado.Length <= 40
           && normalizado.All(char.IsLetterOrDigit);

    // ---- Consultas --------------------------------------------------------

    public System.Collections.Generic.List<Models.TarjetaAcceso> Listar(int clienteId, bool incluirBajas = true)
        => _repo.ListarDeCliente(clienteId, incluirBajas);

    /// <summary>¿Puede recibir tarjetas? Solo si el cliente existe y está activo.</summary>
    public bool ClienteActivo(int clienteId) => _accesos.ObtenerCliente(clienteId)?.Activo == true;

    /// <summary>
    /// Normalising first means a code typed with separators finds the same active card as the raw
    /// reader output.
    /// </summary>
    public Models.TarjetaAcceso Buscar(string codigo) => _repo.ObtenerActiva(Normalizar(codigo));

    // ---- Operaciones ------------------------------------------------------

    /// <summary>
    /// Asigna una tarjeta a un cliente. Lanza <see cref="ReglaNegocioException"/> si el código no es
    /// válido, ya lo lleva otro cliente activo, o el cliente no existe. La comprobación previa es la
    /// que da un mensaje útil («ya la tiene X»); el índice único de la base de datos cierra la carrera
    /// cuando dos puestos asignan a la vez.
    /// </summary>
    public Models.TarjetaAcceso Asignar(int clienteId, string codigo, string etiqueta = null,
                                         System.DateTime? fecha = null)
    {
        // Permission and licence are checked before any input validation, so an unauthorised user
        // never sees validation messages.
        PermisosService.Exigir("tarjetas.gestionar");
        LicenciaService.ExigirEscritura("asignar tarjetas");

        // The normalised form is what gets stored, so every later lookup must normalise too, as
        // Buscar does.
        var normalizado = Normalizar(codigo);
        if (!EsCodigoValido(normalizado))
            throw new ReglaNegocioException("El código de la tarjeta no es válido: debe tener entre 4 y 40 letras o cifras.");

        // Si se exige que la tarjeta esté verificada, se comprueba antes de asignarla para dar un mensaje claro.
        if (MarcasVerificadas.Exigir && !MarcasVerificadas.EstaVerificada(normalizado))
            throw new ReglaNegocioException(MarcasVerificadas.TextoNoValida(MarcasVerificadas.Estado(normalizado)));

        // Only existence is checked here; ClienteActivo is a separate query.
        if (_accesos.ObtenerCliente(clienteId) == null)
            throw new ReglaNegocioException("El cliente no existe.");

        // The message depends on who holds the code: this same client, or another client named in
        // the text.
        var ocupada = _repo.ObtenerActiva(normalizado);
        if (ocupada != null)
            throw new ReglaNegocioException(ocupada.ClienteId == clienteId
                ? "Esa tarjeta ya está asignada a este cliente."
                : $"Esa tarjeta ya está asignada a {ocupada.Cliente}. Désela de baja allí antes de asignarla a otro cliente.");

        int id;
        // The catch filter tests the SQLite message text for "UNIQUE"; any other database error
        // propagates unchanged.
        try
        {
            id = _repo.Insertar(clienteId, normalizado, etiqueta, fecha ?? System.DateTime.Today);
        }
        catch (System.Data.SQLite.SQLiteException ex) when (ex.Message.IndexOf("UNIQUE", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Otro puesto asignó el mismo código entre la comprobación y el INSERT.
            throw new ReglaNegocioException("Esa tarjeta acaba de asignarse a otro cliente.");
        }

        // Fires only after a successful insert; every subscriber of the static event is notified,
        // whichever instance made the change.
        Cambiado?.Invoke();
        // The card is re-read by Id so the caller gets it as stored.
        return _repo.ObtenerPorId(id);
    }

    /// <summary>
    /// Vuelve a activar una tarjeta de baja sin que haya que pasar el lector otra vez. Comprueba que el
    /// código siga libre, porque entretanto puede llevarlo otro cliente.
    /// </summary>
    public Models.TarjetaAcceso Reactivar(int tarjetaId)
    {
        PermisosService.Exigir("tarjetas.gestionar");
        LicenciaService.ExigirEscritura("reactivar tarjetas");
        // A missing card and an already active card are rejected before the code-ownership check.
        var tarjeta = _repo.ObtenerPorId(tarjetaId) ?? throw new ReglaNegocioException("La tarjeta no existe.");
        if (tarjeta.Activa) throw new ReglaNegocioException("La tarjeta ya está activa.");

        // The stored code is already normalised, so it can be looked up directly.
        var ocupada = _repo.ObtenerActiva(tarjeta.Codigo);
        if (ocupada != null)
            throw new ReglaNegocioException($"Esa tarjeta está ahora asignada a {ocupada.Cliente}. Désela de baja allí antes de reactivarla.");

        try
        {
            // The same unique-index race as in Asignar is handled in the same way.
            _repo.Reactivar(tarjetaId);
        }
        catch (System.Data.SQLite.SQLiteException ex) when (ex.Message.IndexOf("UNIQUE", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            throw new ReglaNegocioException("Esa tarjeta acaba de asignarse a otro cliente.");
        }

        Cambiado?.Invoke();
        return _repo.ObtenerPorId(tarjetaId);
    }

    /// <summary>Da de baja una tarjeta (se pierde, se rompe, deja de usarla). Su código queda libre.</summary>
    public void DarDeBaja(int tarjetaId, string motivo, System.DateTime? fecha = null)
    {
        PermisosService.Exigir("tarjetas.gestionar");
        LicenciaService.ExigirEscritura("dar de baja tarjetas");
        var tarjeta = _repo.ObtenerPorId(tarjetaId) ?? throw new ReglaNegocioException("La tarjeta no existe.");
        // Retiring a card that is already inactive throws instead of overwriting its earlier
        // retirement date and reason.
        if (!tarjeta.Activa) throw new ReglaNegocioException("La tarjeta ya estaba de baja.");
        _repo.DarDeBaja(tarjetaId, fecha ?? System.DateTime.Today, motivo);
        Cambiado?.Invoke();
    }

    /// <summary>Cambia o borra la etiqueta de una tarjeta.</summary>
    public void CambiarEtiqueta(int tarjetaId, string etiqueta)
    {
        PermisosService.Exigir("tarjetas.gestionar");
        LicenciaService.ExigirEscritura("modificar tarjetas");
        // No existence or active-state check is made here; whatever the repository does with an
        // unknown Id, the event still fires.
        _repo.CambiarEtiqueta(tarjetaId, etiqueta);
        Cambiado?.Invoke();
    }
}
