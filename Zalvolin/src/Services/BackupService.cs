/*
 * Defines data-only result types for local backups: a listed backup with its file, date, size,
 * kind and state, the outcome of creating a backup, and the outcome of verifying one. Whoever
 * builds them fills in every value.
 * BackupService makes, lists, verifies, restores and deletes the local copies: each one is a .zip
 * holding a consistent snapshot of the SQLite database (taken with SQLite's online backup), a small
 * manifest with its hash and integrity result and, when the options ask for it, the PDF folders
 * that live beside the database.
 */
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvolin.Infrastructure;
using Zalvolin.Services.Copias;
using Zalvolin.Helpers;

namespace Zalvolin.Services;

/// <summary>Una copia de seguridad local: dónde está, cuándo se hizo, cuánto ocupa, de qué tipo es y en qué estado.</summary>
public sealed class CopiaLocal
{
    /// <summary>
    /// Full path of the backup file; Nombre is derived from it.
    /// </summary>
    public string Ruta { get; set; }
    /// <summary>
    /// Recomputed from Ruta on every read, so it follows any later change to the path.
    /// </summary>
    public string Nombre => Path.GetFileName(Ruta);
    public DateTime Fecha { get; set; }
    public long Tamano { get; set; }
    /// <summary>Qué clase de copia es.</summary>
    public TipoCopia Tipo { get; set; }
    /// <summary>Estado de la copia.</summary>
    public EstadoCopia Estado { get; set; }
    /// <summary>El dictamen en castellano, listo para el operador, si lo hay.</summary>
    public string? Detalle { get; set; }
}

/// <summary>Lo que devuelve <see cref="BackupService.Crear"/>: la ruta guardada, si se verificó y un aviso opcional.</summary>
public sealed class ResultadoCopia
{
    /// <summary>Ruta de la copia guardada.</summary>
    public string Ruta { get; set; }
    /// <summary>True si la copia se comprobó tras guardarla.</summary>
    public bool Verificada { get; set; }
    /// <summary>
    /// Optional note that accompanies the result; null when there is nothing to add.
    /// </summary>
    public string? Aviso { get; set; }
}

/// <summary>
/// Lo que devuelve la comprobación de una copia: si es correcta y qué dictamina en castellano llano.
/// </summary>
public sealed class ResultadoVerificacion
{
    /// <summary>True si la copia es correcta.</summary>
    public bool Correcta { get; set; }
    /// <summary>En castellano llano, listo para pintarlo.</summary>
    public string? Mensaje { get; set; }
}

/// <summary>
/// Copias de seguridad locales: dónde se guardan, hacerlas, comprobarlas, restaurarlas y borrarlas.
/// Cada copia es un <c>.zip</c> con la base de datos (una foto coherente aunque el programa esté
/// trabajando), un manifiesto con su huella y, si se pide, los PDF de facturas e informes.
/// </summary>
public static class BackupService
{
    /// <summary>Entrada del .zip con los datos de la copia (huella, tamaño, integridad).</summary>
    private const string EntradaManifiesto = "copia.json";
    /// <summary>Prefijo de las entradas del .zip con los archivos que acompañan a la base de datos.</summary>
    private const string PrefijoArchivos = "archivos/";

    /// <summary>La carpeta de copias según la configuración guardada.</summary>
    public static string Carpeta => CarpetaDe(ConfigManager.Cargar()?.copias);

    /// <summary>
    /// La carpeta «backups» junto a la base de datos: la de siempre, la misma en la que deja sus
    /// copias la actualización del esquema. Sin base de datos abierta no hay carpeta.
    /// </summary>
    public static string CarpetaPorDefecto => Db.RutaBaseDatos is null
        ? throw new InvalidOperationException("La base de datos no está inicializada (Db.Inicializar).")
        : Path.Combine(Path.GetDirectoryName(Db.RutaBaseDatos)!, "backups");

    /// <summary>La carpeta elegida en las opciones (con variables de entorno) o, si no hay, la de por defecto.</summary>
    public static string CarpetaDe(OpcionesCopias? opciones) => string.IsNullOrWhiteSpace(opciones?.carpeta)
        ? CarpetaPorDefecto
        : Path.GetFullPath(Environment.ExpandEnvironmentVariables(opciones!.carpeta.Trim()));

    /// <summary>
    /// Las copias de una carpeta, la más reciente primero: los .zip con nombre de copia y los .db
    /// de versiones anteriores (nunca la base de datos en uso). Una carpeta que no existe no tiene copias.
    /// </summary>
    public static List<CopiaLocal> Listar(string carpeta)
    {
        var lista = new List<CopiaLocal>();
        if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return lista;
        foreach (var f in new DirectoryInfo(carpeta).GetFiles())
        {
            if (!EsCopia(f.FullName)) continue;
            var copia = new CopiaLocal
            {
                Ruta = f.FullName,
                Fecha = NombreCopia.Fecha(f.Name) ?? f.LastWriteTime,
                Tamano = f.Length,
                Tipo = NombreCopia.Tipo(f.Name),
                Estado = EstadoCopia.SinVerificar,
            };
            // Solo se lee el índice del .zip y el manifiesto: listar no descomprime la base de datos.
            if (EsZip(f.FullName)) (copia.Estado, copia.Detalle) = EstadoDe(f.FullName);
            lista.Add(copia);
        }
        return lista.OrderByDescending(c => c.Fecha).ToList();
    }

    /// <summary>
    /// Hace una copia ahora: la foto de la base de datos, comprobada, comprimida y vuelta a leer
    /// para verificarla. Si la carpeta elegida no se puede usar, la copia va a la de por defecto y
    /// se avisa. Las copias de los tipos con retención aplican después la de las opciones.
    /// </summary>
    /// <param name="carpeta">Dónde guardarla; null, la carpeta de las opciones.</param>
    public static ResultadoCopia Crear(TipoCopia tipo, OpcionesCopias? opciones = null, string? carpeta = null)
    {
        if (Db.RutaBaseDatos is null)
            throw new InvalidOperationException("La base de datos no está inicializada (Db.Inicializar).");
        opciones ??= ConfigManager.Cargar()?.copias ?? new OpcionesCopias();
        carpeta ??= CarpetaDe(opciones);
        var avisos = new List<string>();

        var foto = ArchivoTemporal(".db");
        try
        {
            // La copia en caliente de SQLite: coherente aunque otra conexión esté escribiendo.
            using (var origen = Db.Abrir())
            using (var destino = AbrirArchivo(foto, soloLectura: false))
                origen.BackupDatabase(destino, "main", "main", -1, null, 0);

            var (esquema, integridad) = Comprobar(foto);
            var manifiesto = new Manifiesto
            {
                fecha = DateTime.Now,
                tipo = NombreCopia.Sufijo(tipo),
                programa = typeof(BackupService).Assembly.GetName().Version?.ToString(),
                esquema = esquema,
                tamano = new FileInfo(foto).Length,
                sha256 = Sha256(foto),
                integridad = integridad,
            };
            if (integridad != "ok")
                avisos.Add("La base de datos tiene errores de integridad (" + integridad + "). La copia se ha guardado igualmente; conviene revisarla.");

            string ruta;
            try { ruta = EscribirZip(carpeta, tipo, foto, manifiesto, opciones.incluir_archivos, avisos); }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                                       && !MismaRuta(carpeta, CarpetaPorDefecto))
            {
                // La carpeta elegida no está (un disco externo, una unidad de red): la copia no se pierde.
                avisos.Add($"No se ha podido usar la carpeta de copias «{carpeta}» ({ex.Message}). La copia se ha guardado en «{CarpetaPorDefecto}».");
                carpeta = CarpetaPorDefecto;
                ruta = EscribirZip(carpeta, tipo, foto, manifiesto, opciones.incluir_archivos, avisos);
            }

            // Se vuelve a leer lo escrito: una copia que no se puede leer no sirve de nada.
            var error = ComprobarCopia(ruta);
            if (error != null && manifiesto.integridad == "ok")
            {
                try { File.Delete(ruta); } catch (IOException) { }
                throw new ReglaNegocioException("La copia no ha superado la verificación y se ha descartado: " + error);
            }

            if (NombreCopia.EntraEnRetencion(tipo))
                AplicarRetencion(carpeta, ruta, opciones, avisos);

            return new ResultadoCopia
            {
                Ruta = ruta,
                Verificada = error == null,
                Aviso = avisos.Count == 0 ? null : string.Join(Environment.NewLine, avisos),
            };
        }
        finally { BorrarTemporal(foto); }
    }

    /// <summary>
    /// Comprueba una copia a fondo: que se pueda leer, que la base de datos sea la misma que se
    /// guardó (su huella) y que supere la comprobación de integridad de SQLite.
    /// </summary>
    public static ResultadoVerificacion Verificar(string ruta)
    {
        if (!File.Exists(ruta))
            return new ResultadoVerificacion { Correcta = false, Mensaje = $"No existe la copia «{ruta}»." };
        var error = ComprobarCopia(ruta);
        return new ResultadoVerificacion
        {
            Correcta = error == null,
            Mensaje = error ?? "La copia se lee entera y su base de datos supera la comprobación de integridad.",
        };
    }

    /// <summary>
    /// Restaura una copia sobre la base de datos en uso. Antes la verifica y guarda una copia
    /// previa de los datos actuales, cuya ruta devuelve. Después hay que reiniciar el programa.
    /// </summary>
    public static string Restaurar(string ruta)
    {
        if (Db.RutaBaseDatos is null)
            throw new InvalidOperationException("La base de datos no está inicializada (Db.Inicializar).");
        if (!File.Exists(ruta)) throw new ReglaNegocioException($"No existe la copia «{ruta}».");
        if (MismaRuta(ruta, Db.RutaBaseDatos)) throw new ReglaNegocioException("Ese archivo es la base de datos en uso, no una copia.");

        string? temporal = null;
        try
        {
            var bd = ruta;
            var error = ComprobarZip(ruta, out temporal);
            if (error != null) throw new ReglaNegocioException("Esta copia no se puede restaurar: " + error);
            if (temporal != null) bd = temporal;

            var esquema = Comprobar(bd).Esquema;
            if (esquema > MigradorEsquema.VersionActual)
                throw new ReglaNegocioException($"La copia es de una versión más reciente de Zalvolin (esquema {esquema}; este programa llega al {MigradorEsquema.VersionActual}). Actualice el programa antes de restaurarla.");

            // Primero, lo que hay ahora: si algo sale mal, se puede volver atrás.
            var previa = Crear(TipoCopia.Previa).Ruta;

            // La copia en caliente al revés: página a página sobre la base de datos en uso, sin
            // sustituir el archivo (que otro proceso podría tener abierto).
            SQLiteConnection.ClearAllPools();
            using (var origen = AbrirArchivo(bd, soloLectura: true))
            using (var destino = Db.Abrir())
                origen.BackupDatabase(destino, "main", "main", -1, null, 0);

            if (EsZip(ruta)) RestaurarArchivos(ruta);
            Logger.Escribir($"Copia restaurada: {ruta}. Los datos anteriores están en {previa}");
            return previa;
        }
        finally { if (temporal != null) BorrarTemporal(temporal); }
    }

    /// <summary>Borra una copia. Solo copias: nunca la base de datos en uso ni otros archivos.</summary>
    public static void Borrar(string ruta)
    {
        if (!EsCopia(ruta))
            throw new ReglaNegocioException($"«{Path.GetFileName(ruta)}» no es una copia de seguridad.");
        File.Delete(ruta);
    }

    /// <summary>Fecha de la última copia verificada, en la carpeta elegida o en la de por defecto; null si no hay ninguna.</summary>
    public static DateTime? UltimaCopiaCorrecta(OpcionesCopias? opciones = null)
    {
        opciones ??= ConfigManager.Cargar()?.copias;
        return Todas(opciones).Where(c => c.Estado == EstadoCopia.Verificada)
            .Select(c => (DateTime?)c.Fecha).FirstOrDefault();
    }

    /// <summary>
    /// La copia automática del día, si las opciones la piden y hoy no hay todavía una verificada.
    /// null: no tocaba.
    /// </summary>
    public static ResultadoCopia? CopiaDiariaSiToca(OpcionesCopias opciones)
    {
        if (opciones is null || !opciones.automatica_diaria || Db.RutaBaseDatos is null) return null;
        var hoy = DateTime.Today;
        if (Todas(opciones).Any(c => c.Tipo == TipoCopia.Automatica && c.Estado == EstadoCopia.Verificada && c.Fecha.Date == hoy))
            return null;
        return Crear(TipoCopia.Automatica, opciones);
    }

    // -------------------------------------------------------------------

    /// <summary>Las copias de la carpeta elegida y, si es otra, de la de por defecto, la más reciente primero.</summary>
    private static List<CopiaLocal> Todas(OpcionesCopias? opciones)
    {
        var carpeta = CarpetaDe(opciones);
        var lista = Listar(carpeta);
        if (!MismaRuta(carpeta, CarpetaPorDefecto)) lista.AddRange(Listar(CarpetaPorDefecto));
        return lista.OrderByDescending(c => c.Fecha).ToList();
    }

    /// <summary>
    /// Aplica la retención de las opciones a las copias verificadas de los tipos que entran en ella.
    /// La recién hecha va delante: a igual fecha (mismo segundo) es la que se conserva, y nunca se borra.
    /// </summary>
    private static void AplicarRetencion(string carpeta, string nueva, OpcionesCopias o, List<string> avisos)
    {
        var politica = new PoliticaRetencion(o.conservar_diarias, o.conservar_semanales, o.conservar_mensuales);
        var candidatas = Listar(carpeta).Where(c => NombreCopia.EntraEnRetencion(c.Tipo) && c.Estado == EstadoCopia.Verificada)
            .OrderBy(c => MismaRuta(c.Ruta, nueva) ? 0 : 1);
        foreach (var c in RetencionCopias.ABorrar(candidatas, c => c.Fecha, politica).Where(c => !MismaRuta(c.Ruta, nueva)))
        {
            try { File.Delete(c.Ruta); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                avisos.Add($"No se ha podido borrar la copia antigua «{c.Nombre}»: {ex.Message}");
            }
        }
    }

    /// <summary>Escribe el .zip con un nombre provisional y lo deja con el suyo solo cuando está completo.</summary>
    private static string EscribirZip(string carpeta, TipoCopia tipo, string foto, Manifiesto manifiesto,
        bool incluirArchivos, List<string> avisos)
    {
        Directory.CreateDirectory(carpeta);
        var fecha = manifiesto.fecha;
        var ruta = Path.Combine(carpeta, NombreCopia.Nuevo(fecha, tipo));
        // Dos copias del mismo tipo en el mismo segundo: la segunda, un segundo después.
        while (File.Exists(ruta)) ruta = Path.Combine(carpeta, NombreCopia.Nuevo(fecha = fecha.AddSeconds(1), tipo));

        var parcial = ruta + ".parcial";
        int sinCopiar = 0;
        try
        {
            using (var zip = ZipFile.Open(parcial, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(foto, Db.NombreArchivo, CompressionLevel.Optimal);
                if (incluirArchivos)
                    foreach (var (nombre, dir) in CarpetasArchivos())
                    {
                        if (!Directory.Exists(dir)) continue;
                        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        {
                            var relativa = f.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            // Un PDF abierto en otro programa no impide la copia de los datos.
                            try { zip.CreateEntryFromFile(f, PrefijoArchivos + nombre + "/" + relativa.Replace('\\', '/'), CompressionLevel.Optimal); }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { sinCopiar++; }
                        }
                    }
                using var salida = zip.CreateEntry(EntradaManifiesto).Open();
                JsonSerializer.Serialize(salida, manifiesto);
            }
            File.Move(parcial, ruta);
        }
        catch
        {
            try { File.Delete(parcial); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        if (sinCopiar > 0)
            avisos.Add($"No se han podido incluir {sinCopiar} archivo(s) de facturas o informes (¿abiertos en otro programa?).");
        return ruta;
    }

    /// <summary>Vuelve a dejar en su sitio los archivos que lleva la copia (los existentes se sustituyen).</summary>
    private static void RestaurarArchivos(string zipRuta)
    {
        using var zip = ZipFile.OpenRead(zipRuta);
        var carpetas = CarpetasArchivos();
        foreach (var e in zip.Entries)
        {
            if (!e.FullName.StartsWith(PrefijoArchivos, StringComparison.Ordinal) || string.IsNullOrEmpty(e.Name)) continue;
            var resto = e.FullName.Substring(PrefijoArchivos.Length);
            var barra = resto.IndexOf('/');
            if (barra <= 0) continue;
            var dir = carpetas.FirstOrDefault(c => c.Nombre == resto.Substring(0, barra)).Ruta;
            if (dir == null) continue;
            var raiz = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var destino = Path.GetFullPath(Path.Combine(raiz, resto.Substring(barra + 1).Replace('/', Path.DirectorySeparatorChar)));
            // Nada fuera de su carpeta, aunque el .zip venga manipulado.
            if (!destino.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            e.ExtractToFile(destino, overwrite: true);
        }
    }

    /// <summary>Las carpetas de archivos que acompañan a la base de datos y viajan con la copia.</summary>
    private static List<(string Nombre, string Ruta)> CarpetasArchivos() => new()
    {
        ("facturas", ImpresionFacturas.CarpetaPdf),
        ("informes", ImpresionInformes.CarpetaPdf),
    };

    /// <summary>Estado para la lista, leyendo solo el índice y el manifiesto del .zip.</summary>
    private static (EstadoCopia Estado, string? Detalle) EstadoDe(string zipRuta)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipRuta);
            var bd = zip.GetEntry(Db.NombreArchivo);
            if (bd == null) return (EstadoCopia.Danada, "no contiene la base de datos");
            var m = LeerManifiesto(zip);
            // Copia sin manifiesto (hecha a mano o por otro programa): hay que verificarla.
            if (m == null) return (EstadoCopia.SinVerificar, null);
            if (m.tamano != bd.Length) return (EstadoCopia.Danada, "la base de datos no tiene el tamaño con el que se guardó");
            return m.integridad == "ok" ? (EstadoCopia.Verificada, null) : (EstadoCopia.ConErrores, m.integridad);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            return (EstadoCopia.Danada, ex.Message);
        }
    }

    /// <summary>Comprueba una copia (.zip o .db): null si está bien o el motivo en castellano.</summary>
    private static string? ComprobarCopia(string ruta)
    {
        var error = ComprobarZip(ruta, out var temporal);
        if (temporal != null) BorrarTemporal(temporal);
        return error;
    }

    /// <summary>
    /// Comprueba una copia (.zip o .db). Devuelve null si está bien o el motivo en castellano.
    /// La base de datos de un .zip se extrae a <paramref name="temporal"/>, que el que llama borra
    /// (si la comprobación falla, se borra aquí y vuelve null).
    /// </summary>
    private static string? ComprobarZip(string ruta, out string? temporal)
    {
        temporal = null;
        if (!EsZip(ruta)) return ComprobarBd(ruta, null);
        try
        {
            Manifiesto? m;
            using (var zip = ZipFile.OpenRead(ruta))
            {
                var entrada = zip.GetEntry(Db.NombreArchivo);
                if (entrada == null) return "La copia no contiene la base de datos.";
                m = LeerManifiesto(zip);
                temporal = ArchivoTemporal(".db");
                entrada.ExtractToFile(temporal, overwrite: true);
            }
            var error = ComprobarBd(temporal, m);
            if (error != null) { BorrarTemporal(temporal); temporal = null; }
            return error;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            if (temporal != null) { BorrarTemporal(temporal); temporal = null; }
            return "La copia está dañada o no se puede leer: " + ex.Message;
        }
    }

    /// <summary>La huella (si hay manifiesto) y la integridad de un archivo de base de datos; null si está bien.</summary>
    private static string? ComprobarBd(string bd, Manifiesto? m)
    {
        try
        {
            if (m != null && !string.Equals(Sha256(bd), m.sha256, StringComparison.OrdinalIgnoreCase))
                return "La base de datos de la copia no es la que se guardó: el archivo se ha dañado.";
            var integridad = Comprobar(bd).Integridad;
            return integridad == "ok" ? null : "La base de datos de la copia tiene errores de integridad: " + integridad;
        }
        catch (SQLiteException ex) { return "La copia no es una base de datos de Zalvolin legible: " + ex.Message; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "No se puede leer la copia: " + ex.Message; }
    }

    /// <summary>Versión del esquema y resultado de <c>PRAGMA integrity_check</c> («ok» o los primeros problemas).</summary>
    private static (int Esquema, string Integridad) Comprobar(string bd)
    {
        using var conn = AbrirArchivo(bd, soloLectura: true);
        var problemas = new List<string>();
        using (var cmd = new SQLiteCommand("PRAGMA integrity_check(5);", conn))
        using (var rd = cmd.ExecuteReader())
            while (rd.Read()) problemas.Add(Convert.ToString(rd.GetValue(0)));
        // Un archivo que no es de Zalvolin (sin tablas) tampoco vale como copia.
        using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table';", conn))
            if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) problemas = new List<string> { "no tiene ninguna tabla" };
        int esquema;
        using (var cmd = new SQLiteCommand("PRAGMA user_version;", conn))
            esquema = Convert.ToInt32(cmd.ExecuteScalar());
        var integridad = problemas.Count == 1 && problemas[0] == "ok" ? "ok" : string.Join("; ", problemas);
        return (esquema, integridad);
    }

    private static SQLiteConnection AbrirArchivo(string ruta, bool soloLectura)
    {
        var conn = new SQLiteConnection(new SQLiteConnectionStringBuilder
        {
            DataSource = ruta,
            ReadOnly = soloLectura,
            FailIfMissing = soloLectura,
            Pooling = false,
        }.ToString());
        conn.Open();
        return conn;
    }

    private static Manifiesto? LeerManifiesto(ZipArchive zip)
    {
        var e = zip.GetEntry(EntradaManifiesto);
        if (e == null) return null;
        using var s = e.Open();
        return JsonSerializer.Deserialize<Manifiesto>(s);
    }

    private static string Sha256(string ruta)
    {
        using var f = File.OpenRead(ruta);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(f)).ToLowerInvariant();
    }

    private static bool EsZip(string ruta) => string.Equals(Path.GetExtension(ruta), ".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>Un .zip con nombre de copia o un .db que no sea la base de datos en uso.</summary>
    private static bool EsCopia(string ruta) =>
        EsZip(ruta) ? NombreCopia.Fecha(ruta) != null
        : string.Equals(Path.GetExtension(ruta), ".db", StringComparison.OrdinalIgnoreCase)
          && !(Db.RutaBaseDatos != null && MismaRuta(ruta, Db.RutaBaseDatos));

    private static bool MismaRuta(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    private static string ArchivoTemporal(string extension) =>
        Path.Combine(Path.GetTempPath(), "zalvolin_" + Guid.NewGuid().ToString("N") + extension);

    private static void BorrarTemporal(string ruta)
    {
        try { File.Delete(ruta); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Logger.Escribir("No se pudo borrar el temporal " + ruta + ": " + ex.Message); }
    }

    /// <summary>Lo que se guarda dentro de cada copia para poder comprobarla después.</summary>
    private sealed class Manifiesto
    {
        public DateTime fecha { get; set; }
        public string? tipo { get; set; }
        public string? programa { get; set; }
        public int esquema { get; set; }
        public long tamano { get; set; }
        public string? sha256 { get; set; }
        public string? integridad { get; set; }
    }
}
