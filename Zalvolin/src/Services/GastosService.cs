/*
 * Records supplier expenses for bookkeeping. Guardar checks the permission, normalises the text
 * fields, validates them and only then persists. Errores lists blocking problems that Validar
 * turns into one exception, while Advertencias lists non-blocking warnings for the screen to show
 * before saving. Listing and filtering are separate: the repository loads a year and Filtrar
 * narrows it in memory. BaseDesdeTotal removes VAT from a total, e.g. 121 at 21% gives 121 / 1.21
 * = 100.
 */
using Zalvolin.Domain;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Gastos del centro para llevar la contabilidad y el IVA. Cada gasto registra la base y el tipo
/// de IVA aparte. Las categorías se pueden ampliar.
/// </summary>
public static class GastosService
{
    /// <summary>
    /// One repository instance shared by all the static methods.
    /// </summary>
    static readonly GastosRepository Repo = new();

    /// <summary>Años hacia delante que se admiten en la fecha de un gasto.</summary>
    public const int MaxAniosFuturo = 1;

    /// <summary>Categorías habituales por defecto.</summary>
    public static readonly string[] CategoriasPorDefecto =
        ["Alquiler", "Suministros", "Profesores", "Material", "Mantenimiento", "Publicidad", "Seguros",
         "Gestoría", "Comisiones bancarias", "Impuestos y tasas", "Otros"];

    /// <summary>Tipos de IVA habituales en España para un gasto.</summary>
    public static readonly decimal[] TiposIva = [21, 10, 4, 0];

    /// <summary>Categorías habituales del centro más las ya usadas, sin repetir y ordenadas.</summary>
    public static List<string> Categorias() => CategoriasPorDefecto.Concat(Repo.Categorias())
        .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Proveedores ya usados.</summary>
    public static List<string> Proveedores() => Repo.Proveedores();

    /// <summary>
    /// Datos del último gasto del mismo proveedor, o <c>null</c> si no hay ninguno.
    /// </summary>
    public static (string? Nif, string? Categoria)? UltimoDeProveedor(string? proveedor)
        => Repo.UltimoDeProveedor(proveedor);

    /// <summary>Base que corresponde a un total con IVA, redondeada.</summary>
    public static decimal BaseDesdeTotal(decimal total, decimal tipoIva)
        => CalculadoraFactura.Redondear(total / (1 + tipoIva / 100m));

    /// <summary>Prepara un gasto para guardarlo: texto recortado (o nulo si queda vacío) y NIF normalizado si es válido. Sin tocar la BD.</summary>
    public static void Normalizar(Gasto g)
    {
        // Blank text becomes null, so empty fields are stored as null and the duplicate check sees
        // no value.
        static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        g.Proveedor = Limpio(g.Proveedor);
        g.NumeroFactura = Limpio(g.NumeroFactura);
        g.Concepto = Limpio(g.Concepto);
        g.Categoria = Limpio(g.Categoria);
        g.Notas = Limpio(g.Notas);
        g.ProveedorNif = Limpio(g.ProveedorNif);
        // The NIF is normalised only if it is valid; an invalid one stays trimmed as typed so
        // Advertencias can quote it.
        if (g.ProveedorNif != null && Nif.EsValido(g.ProveedorNif)) g.ProveedorNif = Nif.Normalizar(g.ProveedorNif);
    }

    /// <summary>
    /// Comprueba que un gasto trae lo mínimo y lanza <see cref="ReglaNegocioException"/> si va vacío de concepto,
    /// con el importe a cero, con un IVA fuera de rango o con una fecha absurda. Se llama al guardar
    /// para no depender de lo que pinte la pantalla.
    /// </summary>
    public static void Validar(Gasto g, DateTime? hoy = null)
    {
        // hoy can be injected so the date rule can be checked against a fixed day; otherwise today
        // is used.
        var errores = Errores(g, hoy ?? DateTime.Today);
        // All problems are reported together, one per line, in a single exception.
        if (errores.Count > 0)
            throw new ReglaNegocioException(string.Join("\n", errores));
    }

    /// <summary>Motivos por los que el gasto no vale (la lista viene vacía si vale).</summary>
    public static List<string> Errores(Gasto g, DateTime hoy)
    {
        var errores = new List<string>();
        if (string.IsNullOrWhiteSpace(g.Concepto)) errores.Add("Escriba el concepto del gasto.");
        // Only zero is rejected; a negative base is allowed as a supplier credit and only produces
        // a warning.
        if (g.Base == 0) errores.Add("El importe (base) no puede ser cero.");
        // Both bounds are inclusive: 0 and 100 pass, while -1 or 101 are rejected.
        if (g.TipoIva is < 0 or > 100) errores.Add("El tipo de IVA debe estar entre 0 y 100.");
        // Dates before year 2000, or more than MaxAniosFuturo years after hoy, block the save. A
        // date after today that stays within that limit only warns.
        if (g.Fecha.Year < 2000 || g.Fecha.Date > hoy.AddYears(MaxAniosFuturo))
            errores.Add($"La fecha {g.Fecha:dd/MM/yyyy} no es válida: revise el año.");
        return errores;
    }

    /// <summary>
    /// Avisos no bloqueantes antes de guardar: fecha futura, NIF no válido, importe negativo o
    /// gasto que ya existe (mismo proveedor + nº de factura).
    /// </summary>
    public static List<string> Advertencias(Gasto g, DateTime? hoy = null)
    {
        var a = new List<string>();
        var h = hoy ?? DateTime.Today;
        if (g.Fecha.Date > h)
            a.Add($"La fecha ({g.Fecha:dd/MM/yyyy}) es posterior a hoy.");
        if (!string.IsNullOrWhiteSpace(g.ProveedorNif) && !Nif.EsValido(g.ProveedorNif))
            a.Add("El NIF «" + g.ProveedorNif!.Trim() + "» no es un NIF español válido (si el proveedor es extranjero, puede dejarlo).");
        // Un abono del proveedor se registra con la base en negativo
        if (g.Base < 0)
            a.Add("El importe es negativo: se guardará como un abono del proveedor.");
        // The gasto's own Id is passed so editing an existing expense does not flag it as its own
        // duplicate.
        if (Repo.ExisteFactura(g.ProveedorNif, g.Proveedor, g.NumeroFactura, g.Id))
            a.Add("Ya hay un gasto con la factura nº «" + g.NumeroFactura!.Trim() +
                  "» de este proveedor.");
        return a;
    }

    /// <summary>Crea o actualiza un gasto y devuelve su id. Exige el permiso <c>economia.ver</c>.</summary>
    public static int Guardar(Gasto g)
    {
        // The permission is checked before Normalizar, so an unauthorised call leaves g untouched.
        // Validation then sees trimmed values, and the repository stores them.
        PermisosService.Exigir("economia.ver");
        Normalizar(g);
        Validar(g);
        return Repo.Guardar(g);
    }

    /// <summary>Borra un gasto. Exige el permiso <c>economia.ver</c>.</summary>
    public static void Eliminar(int id)
    {
        // Deleting requires the same permission as saving.
        PermisosService.Exigir("economia.ver");
        Repo.Eliminar(id);
    }

    /// <summary>Gastos de un año.</summary>
    public static List<Gasto> Listar(int anio) => Repo.Listar(anio);

    /// <summary>
    /// Gastos que casan con la búsqueda y el filtro. El texto se busca entre proveedor, NIF, nº de factura,
    /// concepto y notas, sin distinguir mayúsculas; la categoría, por igual. Solo en memoria.
    /// </summary>
    public static List<Gasto> Filtrar(IEnumerable<Gasto> gastos, string? texto, string? categoria, bool soloPendientes)
    {
        // The text is trimmed; if nothing is left, the text filter is skipped.
        var t = texto?.Trim();
        // Null fields never match, and the match is a case-insensitive substring search.
        bool Casa(string? s) => s != null && s.IndexOf(t!, StringComparison.CurrentCultureIgnoreCase) >= 0;
        // All three conditions must hold; soloPendientes keeps only the unpaid expenses.
        return gastos.Where(g =>
            (string.IsNullOrEmpty(t) || Casa(g.Proveedor) || Casa(g.ProveedorNif) || Casa(g.NumeroFactura) || Casa(g.Concepto) || Casa(g.Notas))
            && (string.IsNullOrEmpty(categoria) || string.Equals(g.Categoria, categoria, StringComparison.CurrentCultureIgnoreCase))
            && (!soloPendientes || !g.Pagado))
            .ToList();
    }

}
