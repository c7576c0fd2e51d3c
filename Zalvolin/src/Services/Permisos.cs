/*
 * Decides what each role may do. A fixed catalogue of permission definitions carries the factory
 * default for Gestor and Usuario, and the Permisos_Rol table stores the administrator's choices.
 * Puede first resolves the definition, so unknown keys throw. It then grants everything to Admin,
 * denies roles not in RolesEditables, and otherwise uses the stored row or, failing that, the
 * catalogue default. Exigir turns a denial into a ReglaNegocioException. Guardar rewrites a role's
 * full set of rows in one transaction and clears the cache. Every table read goes through a single
 * locked cache, rebuilt after 30 seconds, after InvalidarCache, or when Db.RutaBaseDatos changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using Zalvolin.Infrastructure;

// Permisos por rol. En desktop el «usuario logueado» lo marca Session.Rol; antes de este sistema
// nada impedía que la Recepción viera contabilidad, cerrara el ejercicio, anulara facturas ni
// tocara la configuración: el rol existía pero mandaba lo mismo que un administrador. El
// administrador decide qué puede hacer cada uno de los otros roles en el panel de Usuarios.
//
// El rol «Admin» siempre tiene todos los permisos: no se puede quitar ni editar, así que no hay
// manera de dejar el programa sin nadie que lo administre. Solo «Gestor» y «Usuario» son editables.
namespace Zalvolin.Services;

/// <summary>Un permiso del catálogo de la aplicación.</summary>
public sealed class DefinicionPermiso
{
    /// <summary>Identificador estable; es el que guardan los roles en la base de datos.</summary>
    public string Clave { get; }
    /// <summary>Lo que ve el administrador en la tabla.</summary>
    public string Nombre { get; }
    /// <summary>La sección en la que se muestra (Clientes, Cobros, Sistema…).</summary>
    public string Grupo { get; }
    /// <summary>Que el Gestor vaya a poder hacerlo al abrir la base de datos.</summary>
    public bool PorDefectoGestor { get; }
    /// <summary>Lo mismo, para la Recepción.</summary>
    public bool PorDefectoUsuario { get; }

    public DefinicionPermiso(string clave, string nombre, string grupo, bool gestor, bool usuario)
    {
        Clave = clave;
        Nombre = nombre;
        Grupo = grupo;
        PorDefectoGestor = gestor;
        PorDefectoUsuario = usuario;
    }

    /// <summary>Lo que viene marcado de fábrica para un rol. El Admin lo tiene todo.</summary>
    public bool PorDefecto(string rol)
        => rol switch
        {
            "Admin" => true,
            "Gestor" => PorDefectoGestor,
            "Usuario" => PorDefectoUsuario,
            _ => false,
        };
}

/// <summary>
/// All state here is static and shared by every caller. The catalogue and its lookup are built once
/// at type initialisation, and the cache fields further down are guarded by Cerrojo.
/// </summary>
public static class PermisosService
{
    /// <summary>
    /// Admin is not listed: any role missing from this array is denied in Puede and rejected in
    /// Guardar.
    /// </summary>
    public static readonly string[] RolesEditables = { "Gestor", "Usuario" };

    // Los nombres de los grupos, uno por cada apartado de la aplicación.
    public const string GrupoClientes = "Clientes";
    public const string GrupoActividades = "Actividades y matrículas";
    public const string GrupoFacturacion = "Facturación";
    public const string GrupoVentas = "Ventas";
    public const string GrupoAgenda = "Citas y accesos";
    public const string GrupoAnalisis = "Economía e informes";
    public const string GrupoComunicaciones = "Comunicaciones";
    public const string GrupoCopias = "Copias de seguridad";
    public const string GrupoSistema = "Sistema";

    // El orden en que salen, que es el de la aplicación: lo primero lo que más se usa y lo
    // peligroso, las copias y los usuarios, lo último.
    //
    // El Gestor trae de fábrica casi todo lo operativo del centro, y la Recepción solo lo del
    // mostrador. Restaurar copias, los usuarios, la licencia y la configuración avanzada no se le
    // dan a nadie por defecto.
    public static readonly IReadOnlyList<DefinicionPermiso> Catalogo = new List<DefinicionPermiso>
    {
        // Clientes
        D("clientes.ver",      "Ver clientes",                          GrupoClientes,  true,  true),
        D("clientes.editar",   "Crear y editar clientes",               GrupoClientes,  true,  true),
        D("clientes.borrar",   "Dar de baja clientes",                  GrupoClientes,  true,  false),
        D("clientes.exportar", "Exportar e importar clientes",          GrupoClientes,  true,  false),
        // Actividades y matrículas
        D("actividades.gestionar", "Actividades, horarios, profesores y aulas", GrupoActividades, true, false),
        D("matriculas.gestionar",  "Matrículas",                        GrupoActividades, true, false),
        // Facturación
        D("facturas.ver",      "Ver facturas",                          GrupoFacturacion, true,  false),
        D("facturas.emitir",   "Crear y emitir facturas",               GrupoFacturacion, true,  false),
        D("facturas.cobrar",   "Cobrar facturas",                       GrupoFacturacion, true,  true),
        D("facturas.anular",   "Anular y rectificar facturas",          GrupoFacturacion, true,  false),
        D("verifactu.subsanar","Subsanar registros VERI*FACTU rechazados por la AEAT", GrupoFacturacion, true, false),
        D("remesas.sepa",      "Remesas de domiciliación SEPA",         GrupoFacturacion, true,  false),
        // Ventas
        D("caja.usar",         "Caja (venta directa)",                  GrupoVentas,    true,  true),
        D("productos.gestionar","Productos",                           GrupoVentas,    true,  false),
        D("bonos.gestionar",   "Bonos de sesiones",                     GrupoVentas,    true,  false),
        // Citas y accesos
        D("citas.gestionar",    "Citas",                                GrupoAgenda,    true,  true),
        D("asistencia.usar",    "Asistencia y control de accesos",      GrupoAgenda,    true,  true),
        D("asistencia.forzar",  "Forzar accesos denegados",             GrupoAgenda,    true,  false),
        D("tarjetas.gestionar", "Asignar y dar de baja tarjetas de acceso (RFID)", GrupoAgenda, true, true),
        // Economía e informes
        D("economia.ver",      "Ingresos, gastos, gráficas y previsión",GrupoAnalisis,  true,  false),
        D("informes.ver",      "Informes",                              GrupoAnalisis,  true,  false),
        D("informes.fiscales", "Informes fiscales",                     GrupoAnalisis,  true,  false),
        // Comunicaciones
        D("comunicaciones.email","Enviar emails",                       GrupoComunicaciones, true, false),
        D("comunicaciones.sms",  "Enviar SMS",                          GrupoComunicaciones, true, false),
        D("comunicaciones.lote", "Envío en lote (SMS y email)",         GrupoComunicaciones, true, false),
        // Copias de seguridad
        D("copias.crear",      "Hacer copias de seguridad",             GrupoCopias,    true,  false),
        D("copias.restaurar",  "Restaurar y borrar copias de seguridad",GrupoCopias,    false, false),
        // Sistema
        D("opciones.basicas",  "Opciones y configuración",              GrupoSistema,   true,  false),
        D("opciones.avanzadas","Opciones avanzadas (series, VERI*FACTU, base de datos, nube, importación)", GrupoSistema, false, false),
        D("usuarios.gestionar","Usuarios y permisos",                   GrupoSistema,   false, false),
        D("licencia.gestionar","Licencia",                              GrupoSistema,   false, false),
        D("moodle.usar",       "Moodle",                                GrupoSistema,   true,  false),
        D("rgpd.gestionar",    "Protección de datos (RGPD)",            GrupoSistema,   true,  false),
    };

    /// <summary>
    /// Static initialisers run in textual order, so this must stay below Catalogo or it would read
    /// null. ToDictionary throws on a repeated key, so a duplicated Clave fails the first time the
    /// class is used instead of hiding an entry.
    /// </summary>
    private static readonly Dictionary<string, DefinicionPermiso> PorClave =
        Catalogo.ToDictionary(d => d.Clave);

    /// <summary>
    /// Short factory so each catalogue entry fits on one line. The two booleans are the Gestor and
    /// Usuario defaults, in that order.
    /// </summary>
    private static DefinicionPermiso D(string clave, string nombre, string grupo, bool gestor, bool usuario)
        => new(clave, nombre, grupo, gestor, usuario);

    /// <summary>Pide la definición de un permiso del catálogo por su clave.</summary>
    public static DefinicionPermiso Definicion(string permiso)
    {
        // The lookup uses the default ordinal, case-sensitive comparison: "Clientes.ver" is
        // unknown and throws, just like null.
        if (permiso == null || !PorClave.TryGetValue(permiso, out var d))
            throw new ArgumentException("Permiso desconocido: «" + permiso + "».", nameof(permiso));
        return d;
    }

    // ── Consulta ────────────────────────────────────────────────

    /// <summary>¿El usuario logueado puede hacer esto?</summary>
    public static bool Puede(string permiso) => Puede(Session.Rol, permiso);

    /// <summary>¿Puede un rol determinado?</summary>
    public static bool Puede(string rol, string permiso)
    {
        // The key is resolved before the role checks, so a mistyped key throws even for Admin
        // instead of being granted.
        var definicion = Definicion(permiso);

        // El Admin no se consulta ni se puede tocar: lo tiene todo, siempre.
        if (string.IsNullOrEmpty(rol) || rol == "Admin") return true;

        // Un rol que no existe no puede nada.
        if (!RolesEditables.Contains(rol)) return false;

        // For example, with no stored rows for Usuario, Puede("Usuario", "caja.usar") is true and
        // Puede("Usuario", "facturas.ver") is false, both taken straight from the catalogue.
        var concesion = Cargar(rol);
        // Si el administrador todavía no ha tocado este rol (base de datos recién estrenada, o un
        // permiso nuevo que la versión acaba de añadir), manda lo que diga el catálogo de serie.
        return concesion.TryGetValue(permiso, out var permitido) ? permitido : definicion.PorDefecto(rol);
    }

    /// <summary>
    /// Comprueba el permiso y, si no lo tiene, aborta la operación con un mensaje en castellano que
    /// la pantalla muestra al usuario (es el mismo mecanismo que las reglas de negocio).
    /// </summary>
    public static void Exigir(string permiso)
    {
        // Definicion is reached only on a denial. Puede has already thrown for an unknown key, so
        // the entry is always found here.
        if (Puede(permiso)) return;
        var def = Definicion(permiso);
        // For facturas.anular the message reads «No tiene permiso para esta operación (anular y
        // rectificar facturas)…», using the lower-cased display name.
        throw new ReglaNegocioException($"No tiene permiso para esta operación ({def.Nombre.ToLowerInvariant()}). Pídale a un administrador que se lo conceda en Usuarios › Permisos por rol.");
    }

    /// <summary>Todos los permisos que tiene marcados un rol (los que se mostrarán en su tabla).</summary>
    public static HashSet<string> Concedidos(string rol)
        => new(Catalogo.Where(d => Puede(rol, d.Clave)).Select(d => d.Clave));

    /// <summary>Los permisos por defecto de un rol (para restablecer).</summary>
    public static HashSet<string> PorDefecto(string rol)
        => new(Catalogo.Where(d => d.PorDefecto(rol)).Select(d => d.Clave));

    // ── Cambios (solo administrador) ────────────────────────────

    /// <summary>Sustituye la lista de permisos de un rol. Solo un administrador puede hacerlo.</summary>
    public static void Guardar(string rol, IEnumerable<string> permitidos)
    {
        // The admin check runs before any role validation, so a non-admin gets the same refusal
        // whatever role is passed, including Admin.
        ExigirAdmin();
        if (rol == "Admin")
            throw new ReglaNegocioException("El rol Admin siempre tiene todos los permisos: no se puede cambiar.");
        if (!RolesEditables.Contains(rol))
            throw new ReglaNegocioException("El rol debe ser Gestor o Usuario.");

        // Null is treated as an empty selection, which stores every permission as denied. The set
        // also drops duplicate keys.
        var marcados = new HashSet<string>(permitidos ?? Enumerable.Empty<string>());
        // Every key is checked before the connection opens, so one unknown key aborts with
        // ArgumentException and nothing is written.
        foreach (var clave in marcados) Definicion(clave); // rechaza claves que no son del catálogo

        // The delete and the inserts share one transaction. If any statement throws, the
        // transaction is disposed without Commit and the role keeps its previous rows.
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();

        // Se reescriben TODOS los permisos del rol, los marcados y los que no, de modo que la tabla
        // represente siempre el estado completo y la pantalla no tenga que interpretar lo que falta.
        Sql.Ejecutar(cn, tx, "DELETE FROM Permisos_Rol WHERE rol = @r", ("@r", rol));
        // Writes one row per catalogue entry, with 1 or 0, so after a save the role has an
        // explicit value for all 33 current permissions. Only permissions added to the catalogue
        // later still fall back to their defaults.
        foreach (var d in Catalogo)
            Sql.Ejecutar(cn, tx,
                "INSERT INTO Permisos_Rol(rol, permiso, permitido) VALUES (@r, @p, @v)",
                ("@r", rol), ("@p", d.Clave), ("@v", marcados.Contains(d.Clave) ? 1 : 0));

        // Commit comes before InvalidarCache. Clearing first could let another caller reload the
        // old rows and keep them for up to 30 seconds.
        tx.Commit();
        InvalidarCache();
    }

    /// <summary>Devuelve al rol sus permisos de fábrica.</summary>
    public static void Restablecer(string rol) => Guardar(rol, PorDefecto(rol));

    /// <summary>
    /// Checks Session.EsAdmin rather than Puede, so no grant in the table can let Gestor or Usuario
    /// change permissions.
    /// </summary>
    private static void ExigirAdmin()
    {
        if (!Session.EsAdmin)
            throw new ReglaNegocioException("Solo un administrador puede cambiar los permisos.");
    }

    // ── Caché ────────────────────────────────────────────────────
    //
    // Se consulta el permiso en cada botón y cada menú, así que la consulta se cachea durante unos
    // segundos. Lo normal es que se cambie un permiso y la pantalla se actualice sola al poco.

    private static readonly object Cerrojo = new();
    /// <summary>
    /// Changes made through Guardar show at once. Rows changed any other way can take up to this
    /// long to be picked up.
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maps each role to a dictionary of permission key → allowed, for every role in the table,
    /// loaded by one query. Null means not loaded yet, or invalidated.
    /// </summary>
    private static Dictionary<string, Dictionary<string, bool>>? _cache;
    /// <summary>
    /// UTC time of the last load, compared with Vigencia. Using UTC keeps the age correct across
    /// local clock shifts.
    /// </summary>
    private static DateTime _cargadaEn;
    /// <summary>
    /// The database path the cache was read from. A mismatch with Db.RutaBaseDatos forces a reload.
    /// </summary>
    private static string? _cacheDeBd;

    /// <summary>Vacía la caché para que el próximo Puede() vuelva a leer la base de datos.</summary>
    public static void InvalidarCache()
    {
        // Only the dictionary is cleared. The timestamp and path can stay as they are, because a
        // null cache reloads regardless.
        lock (Cerrojo) _cache = null;
    }

    /// <summary>La lista completa de un rol, ya sea de la caché o leyéndola de la base de datos.</summary>
    private static Dictionary<string, bool> Cargar(string rol)
    {
        // The whole check-and-reload runs under the lock, so concurrent callers wait for one
        // database read instead of each running their own.
        lock (Cerrojo)
        {
            // Si se ha cambiado de base de datos, la caché de la anterior no vale.
            if (_cache == null || _cacheDeBd != Db.RutaBaseDatos || DateTime.UtcNow - _cargadaEn > Vigencia)
            {
                // The data is built in a local dictionary and published only at the end, so an
                // exception while reading leaves the previous cache (or null) in place.
                var todo = new Dictionary<string, Dictionary<string, bool>>();
                using var cn = Db.Abrir();
                using var cmd = Sql.Cmd(cn, "SELECT rol, permiso, permitido FROM Permisos_Rol");
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var r = rd.GetString(0);
                    if (!todo.TryGetValue(r, out var lista)) todo[r] = lista = new Dictionary<string, bool>();
                    // Any non-zero permitido counts as allowed. A repeated (rol, permiso) pair
                    // keeps the value read last.
                    lista[rd.GetString(1)] = rd.GetInt32(2) != 0;
                }
                _cache = todo;
                _cargadaEn = DateTime.UtcNow;
                _cacheDeBd = Db.RutaBaseDatos;
            }
            // A role with rows gets the cached inner dictionary itself, shared by all callers; a
            // role with no rows gets a new empty one.
            return _cache.TryGetValue(rol, out var del) ? del : new Dictionary<string, bool>();
        }
    }
}
