/*
 * Holds the migrator's entry point and what it shares: block selection with its requirements, the
 * incident and capitalisation-change records, the JSON decisions file, the migration plan and the
 * command-line parser. With no arguments or --asistente, Main drops the console and runs the
 * desktop wizard; otherwise Consola fills an Opciones. Analysis and migration both go through the
 * private Analizar, which widens the blocks with their requirements, reads the source, detects
 * incidents, applies saved decisions and a default action, then proposes capitalisation changes
 * that saved choices can switch off. Migrar stops while any incident is undecided, then runs the
 * plan and writes the report beside the destination.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zalvolin.Migrador;

// ══════════════════════════════════════════════════════════════════════════════
//  Ajustes de juicio / añadidos / correcciones: correcciones conservadoras en
//  datos antiguos, mejoras de usabilidad y añadidos locales. Mantener separado
//  del portado 1:1.
// ══════════════════════════════════════════════════════════════════════════════

// ════════════════════ Selección de bloques (control del asistente) ════════════

public static class Bloques
{
    /// <summary>
    /// Backs the «maestros» alias. The set already holds what Matriculas requires (Clientes and
    /// Actividades), so widening it with ConDependencias adds nothing.
    /// </summary>
    public const BloquesVb6 SoloMaestros = BloquesVb6.Clientes | BloquesVb6.Actividades
        | BloquesVb6.Matriculas | BloquesVb6.Usuarios;

    public static readonly BloquesVb6[] Todos =
    [
        BloquesVb6.Clientes, BloquesVb6.Actividades, BloquesVb6.Matriculas,
        BloquesVb6.Bonos, BloquesVb6.Productos, BloquesVb6.Usuarios,
        BloquesVb6.Accesos, BloquesVb6.Facturacion
    ];

    /// <summary>Qué necesita cada bloque para tener sentido.</summary>
    public static BloquesVb6 Requisitos(BloquesVb6 b) => b switch
    {
        BloquesVb6.Matriculas => BloquesVb6.Clientes | BloquesVb6.Actividades,
        BloquesVb6.Bonos or BloquesVb6.Accesos or BloquesVb6.Facturacion => BloquesVb6.Clientes,
        _ => BloquesVb6.Ninguno
    };

    /// <summary>
    /// One pass is enough because every requirement is Clientes or Actividades, and those require
    /// nothing. Example: Bonos | Facturacion gains Clientes and becomes Bonos | Facturacion |
    /// Clientes.
    /// </summary>
    public static BloquesVb6 ConDependencias(BloquesVb6 b)
    {
        foreach (var c in Todos)
            if (b.HasFlag(c)) b |= Requisitos(c);
        return b;
    }

    /// <summary>
    /// Labels for single blocks; a combined or unknown value falls back to the enum's own name.
    /// </summary>
    public static string Nombre(BloquesVb6 b) => b switch
    {
        BloquesVb6.Clientes => "Clientes (con cuentas bancarias y documentos)",
        BloquesVb6.Actividades => "Actividades (con horarios)",
        BloquesVb6.Matriculas => "Matrículas",
        BloquesVb6.Bonos => "Bonos vigentes",
        BloquesVb6.Productos => "Productos",
        BloquesVb6.Usuarios => "Usuarios del programa",
        BloquesVb6.Accesos => "Historial de accesos",
        BloquesVb6.Facturacion => "Facturación (facturas, cobros, gastos y cuotas facturadas)",
        _ => b.ToString()
    };

    // «--bloques clientes,matriculas,bonos» o los alias «todo», «maestros».
    public static BloquesVb6 Parse(string texto)
    {
        // A null or blank text yields Ninguno, and the caller then imports nothing.
        var r = BloquesVb6.Ninguno;
        // Commas, semicolons and spaces all separate tokens, so «clientes; bonos» and
        // «clientes,bonos» give the same result.
        foreach (var p in (texto ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Lowercases the token and drops the accent on í and ó, so «Matrículas» matches the
            // Matriculas name; the enum parse that follows also ignores case.
            var t = p.Trim().ToLowerInvariant().Replace("í", "i").Replace("ó", "o");
            if (t == "todo") r |= BloquesVb6.Todo;
            else if (t == "maestros") r |= SoloMaestros;
            else if (Enum.TryParse<BloquesVb6>(t, true, out var b) && b != 0 && b != BloquesVb6.Todo) r |= b;
            else throw new ArgumentException($"Bloque desconocido: «{p}». Válidos: {
                string.Join(", ", Todos.Select(x => x.ToString().ToLowerInvariant()))}, todo, maestros.");
        }
        // Repeated tokens are harmless because they are OR-ed. Requirements are not added here;
        // Analizar adds them through ConDependencias.
        return r;
    }
}

// ════════════════════ Presentación de decisiones y sus cambios ═══════════════

public sealed class Incidencia
{
    public string Regla { get; set; }
    public string Ambito { get; set; }
    public string Registro { get; set; }
    public string Descripcion { get; set; }
    public string Detalle { get; set; }
    public GravedadIncidencia Gravedad { get; set; }
    public AccionIncidencia Accion { get; set; }
    /// <summary>
    /// By default an incident may only be imported or excluded; Corregir counts only when the
    /// detector puts it in this list, and Aplicar ignores any action missing from it.
    /// </summary>
    public AccionIncidencia[] Admite { get; set; } = [AccionIncidencia.Importar, AccionIncidencia.Excluir];
    public string ValorCorregido { get; set; }

    public string QueCorrige { get; set; }

    /// <summary>
    /// Rule plus record identifies the same incident across runs. It is recomputed rather than
    /// stored, so an edited file still matches as long as Regla and Registro are unchanged.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Clave => Regla + ":" + Registro;

    /// <summary>
    /// Only an exact yyyy-MM-dd value gives a date; «2023-02-30», a different format or null gives
    /// null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? FechaCorregida => DateTime.TryParseExact(ValorCorregido, "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var f) ? f : null;
}

/// <summary>
/// Un cambio propuesto sobre un campo de texto: `Antes` y `Despues`, y si se
/// aplica o no. Se identifica por ámbito, identificador y campo.
/// </summary>
public sealed class CambioNombre
{
    public string Ambito { get; set; }
    public int Id { get; set; }
    public string Campo { get; set; }
    public string Antes { get; set; }
    public string Despues { get; set; }
    /// <summary>
    /// A proposed change applies unless a saved decision turns it off.
    /// </summary>
    public bool Aplicar { get; set; } = true;
    [System.Text.Json.Serialization.JsonIgnore]
    public string Clave => $"{Ambito}:{Id}:{Campo}";
}

// ════════════════════ Decisiones: formato, archivo y aplicación ══════════════

/// <summary>
/// El archivo de decisiones: la lista de incidencias como se lee y se guarda,
/// con la resolución elegida.
/// </summary>
public static class ArchivoDecisiones
{
    /// <summary>
    /// Enums are written and read as names, so the file shows and accepts «Importar», «Excluir» or
    /// «Corregir» instead of numbers.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Opc = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public static void Guardar(string ruta, IEnumerable<Incidencia> incidencias)
        => File.WriteAllText(ruta, System.Text.Json.JsonSerializer.Serialize(incidencias.ToList(), Opc));

    /// <summary>
    /// A file holding JSON null loads as an empty list; a missing file or malformed JSON throws to
    /// the caller.
    /// </summary>
    public static List<Incidencia> Cargar(string ruta)
        => System.Text.Json.JsonSerializer.Deserialize<List<Incidencia>>(File.ReadAllText(ruta), Opc)
           ?? new List<Incidencia>();

    /// <summary>
    /// Cruza las incidencias halladas con las decididas por ID: se copian la
    /// resolución y el valor corregido. Una decisión cuyo ID ya no existe se
    /// ignora sin avisar.
    /// </summary>
    public static void Aplicar(IEnumerable<Incidencia> detectadas, IEnumerable<Incidencia> decididas,
        AccionIncidencia? porDefecto)
    {
        // A null list counts as no decisions. When the same key appears more than once, the last
        // entry wins.
        var d = (decididas ?? Enumerable.Empty<Incidencia>())
            .GroupBy(i => i.Clave).ToDictionary(g => g.Key, g => g.Last());
        // A saved decision counts only if it is not SinDecidir and the incident admits it.
        // Otherwise the default action fills only incidents that are still undecided, again only
        // if admitted. Example: a saved Corregir on an incident that admits only Importar and
        // Excluir is dropped, and --incidencias excluir then makes it Excluir.
        foreach (var i in detectadas)
        {
            // La decisión manda en cada incidencia; el valor corregido solo se copia al corregir.
            if (d.TryGetValue(i.Clave, out var d2) && d2.Accion != AccionIncidencia.SinDecidir
                && i.Admite.Contains(d2.Accion))
            {
                i.Accion = d2.Accion;
                // For any other action the detector's ValorCorregido is kept.
                if (d2.Accion == AccionIncidencia.Corregir) i.ValorCorregido = d2.ValorCorregido;
            }
            else if (i.Accion == AccionIncidencia.SinDecidir && porDefecto.HasValue
                     && i.Admite.Contains(porDefecto.Value))
                i.Accion = porDefecto.Value;
        }
    }
}

/// <summary>
/// Todo lo elegido antes de migrar: qué bloques traer, desde cuándo regenerar
/// recibos y qué hacer con cada incidencia.
/// </summary>
public sealed class PlanMigracion
{
    /// <summary>
    /// Without a selection everything is imported; Importa tests this value with HasFlag.
    /// </summary>
    public BloquesVb6 Bloques { get; set; } = BloquesVb6.Todo;
    public DateTime? FacturarDesde { get; set; }
    public List<Incidencia> Incidencias { get; set; } = new();
    public List<CambioNombre> CambiosNombre { get; set; } = new();

    /// <summary>
    /// With a combined value HasFlag needs every bit to be set, so Importa(Clientes | Actividades)
    /// is true only when both are chosen.
    /// </summary>
    public bool Importa(BloquesVb6 b) => Bloques.HasFlag(b);

}

// ════════════════════ CLI (compatibilidad con --analizar, --decisiones, …) ════

public static class Programa
{
    public sealed class Opciones
    {
        public string Origen, Destino, RutaInforme;
        public bool Sobrescribir, ActualizarConfig;
        public DateTime? FacturarDesde;
        public List<string> Contrasenas = new();
        public BloquesVb6 Bloques = BloquesVb6.Todo;
        /// <summary>
        /// NormalizarNombres turns the whole proposal on; the other three only widen it, and
        /// Consola sets NormalizarNombres along with each of them.
        /// </summary>
        public bool NormalizarNombres, NormalizarPoblaciones, NormalizarDirecciones, NormalizarDatos;
        public List<string> Siglas;
        /// <summary>
        /// Null means there are no saved decisions; Aplicar treats it as empty.
        /// </summary>
        public List<Incidencia> Decisiones;
        public AccionIncidencia? AccionPorDefecto;
        public List<CambioNombre> CambiosNombre;
    }

    [DllImport("kernel32.dll")] static extern bool FreeConsole();

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the thread that runs the wizard.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Lets code-page encodings that .NET does not build in be looked up later through
        // Encoding.GetEncoding.
        // Mono ya trae esas páginas; registrado allí, Encoding.GetEncoding(0) pasa a llamar a kernel32 y falla.
        if (Type.GetType("Mono.Runtime") == null) System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        if (args.Length == 0 || string.Equals(args[0], "--asistente", StringComparison.OrdinalIgnoreCase))
        {
            string r = null;
            // Looks for --resultado from the second argument on; the loop bound guarantees a
            // following value, and the last occurrence wins.
            for (int j = 1; j + 1 < args.Length; j++)
                if (string.Equals(args[j], "--resultado", StringComparison.OrdinalIgnoreCase)) r = args[j + 1];
            // Este ejecutable es de consola; al abrirlo con doble clic o acceso
            // directo aparece una ventana negra detrás. El asistente de escritorio
            // se queda con la suya y esa se cierra.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) FreeConsole();   // kernel32 solo existe en Windows
            ApplicationConfiguration.Initialize();
            Application.Run(new frmAsistente(r));
            return 0;
        }
        // Any other first argument is handled as a command line.
        return Consola(args);
    }

    // Contraseñas a intentar: las escritas a mano y las que hay escritas en el
    // código del propio programa VB6 (mismo directorio).
    static IEnumerable<string> ContrasenasDe(Opciones o)
        => o.Contrasenas.Concat(FuenteAccess.ContrasenasDeFuentesVb6(
            FuenteAccess.RutasFuentesVb6Cercanas(o.Origen)));

    /// <summary>Solo revisa; no escribe nada en el destino.</summary>
    public static Analisis Analizar(Opciones o)
    {
        // The source stays open only for this call and is disposed afterwards; nothing is written.
        using var fuente = FuenteAccess.Abrir(o.Origen, ContrasenasDe(o));
        return Analizar(fuente, o);
    }

    static Analisis Analizar(FuenteAccess fuente, Opciones o)
    {
        if (fuente.Esquema.ProblemaGestion() is { } problema) throw new InvalidOperationException(problema);
        var bloques = Bloques.ConDependencias(o.Bloques); // p. ej. facturación necesita clientes
        var datos = MigradorVb6.LeerDatos(fuente, bloques);
        // Today's date is the reference for date rules, so the same source can produce different
        // incidents on different days.
        var inc = ReglasValidacionVb6.Analizar(datos, bloques, DateTime.Today);
        ArchivoDecisiones.Aplicar(inc, o.Decisiones, o.AccionPorDefecto);
        var cambios = o.NormalizarNombres
            ? ReglasValidacionVb6.CambiosNombre(datos, bloques, o.NormalizarPoblaciones, o.Siglas, o.NormalizarDirecciones, o.NormalizarDatos)
            : new List<CambioNombre>();
        // La decisión prevalece por identificador, como con las incidencias.
        if (o.CambiosNombre != null)
        {
            // Only the Aplicar flag is taken from saved changes; Antes and Despues are always the
            // freshly computed values. The last entry per key wins.
            var dec = o.CambiosNombre.GroupBy(c => c.Clave).ToDictionary(g => g.Key, g => g.Last().Aplicar);
            foreach (var c in cambios) if (dec.TryGetValue(c.Clave, out var ap)) c.Aplicar = ap;
        }
        return new Analisis { Incidencias = inc, CambiosNombre = cambios };
    }

    public static Resultado Migrar(Opciones o)
    {
        using var fuente = FuenteAccess.Abrir(o.Origen, ContrasenasDe(o));
        var analisis = Analizar(fuente, o);
        // Any incident still SinDecidir stops the run before the migrator is created or the
        // destination is written.
        if (analisis.SinDecidir > 0)
            throw new InvalidOperationException(
                $"Hay {analisis.SinDecidir} incidencia(s) graves sin decidir (fechas de factura imposibles). " +
                "Revíselas con «Analizar» (asistente) o --analizar y decida con --decisiones archivo.json o --incidencias importar|excluir|corregir.");

        // Only changes still marked Aplicar reach the plan. The blocks are passed as the user
        // chose them, and the incidents carry the actions decided above.
        var m = new MigradorVb6(fuente, new PlanMigracion
        {
            Bloques = o.Bloques, FacturarDesde = o.FacturarDesde, Incidencias = analisis.Incidencias,
            CambiosNombre = analisis.CambiosNombre.Where(c => c.Aplicar).ToList()
        });
        // Timing starts after analysis, so the reported duration covers the migration, the
        // password hashing and the configuration step.
        var t0 = DateTime.Now;
        var informe = m.Ejecutar(o.Destino, o.Sobrescribir);
        // The count returned here is shown in the report.
        int convertidas = Zalvolin.Repositories.UsuariosRepository.HashearPasswordsEnClaro();

        string contenido;
        // Centre data is copied only when the stored configuration has neither a fiscal name nor a
        // NIF, so existing values are never replaced; without m.Centro nothing is copied or
        // reported.
        if (o.ActualizarConfig && m.Centro != null)
        {
            var cfg = Zalvolin.Infrastructure.ConfigManager.Cargar();
            if (string.IsNullOrWhiteSpace(cfg.datosCentro?.nombre_fiscal) &&
                string.IsNullOrWhiteSpace(cfg.datosCentro?.nif))
            {
                cfg.datosCentro = m.Centro;
                Zalvolin.Infrastructure.ConfigManager.Guardar(cfg);
                informe.Aviso("Datos del centro copiados a la configuración del usuario actual.");
            }
            else informe.Aviso("La configuración ya tenía datos del centro: no se han sobrescrito.");
        }
        // The report is built from the Informe's text, followed by the hash count and the
        // duration.
        contenido = informe + $"{Environment.NewLine}Contraseñas convertidas a hash: {convertidas}" +
                    $"{Environment.NewLine}Duración: {(DateTime.Now - t0).TotalSeconds:0.0} s";
        // By default the report sits beside the destination: C:\datos\zalvolin.db gives
        // C:\datos\zalvolin.informe.txt.
        var rutaInforme = o.RutaInforme ?? Path.ChangeExtension(Path.GetFullPath(o.Destino), ".informe.txt");
        File.WriteAllText(rutaInforme, contenido, System.Text.Encoding.UTF8);
        return new Resultado { Informe = informe, Texto = contenido, RutaInforme = rutaInforme };
    }

    public sealed class Analisis
    {
        public List<Incidencia> Incidencias;
        public List<CambioNombre> CambiosNombre;
        /// <summary>
        /// Recounted on every read, so it reflects decisions applied after the analysis.
        /// </summary>
        public int SinDecidir => Incidencias.Count(i => i.Accion == AccionIncidencia.SinDecidir);
    }
    public sealed class Resultado
    {
        public Informe Informe;
        public string Texto;
        public string RutaInforme;
    }

    // ════════════════════ CLI (compatibilidad) ════════════════════

    static int Consola(string[] args)
    {
        var o = new Opciones();
        bool analizar = false;
        try
        {
            // Sig advances i past each option's value, so the loop resumes at the next option.
            for (int i = 0; i < args.Length; i++)
            {
                // Option names are matched case-insensitively; values keep their case.
                switch (args[i].ToLowerInvariant())
                {
                    case "--origen": o.Origen = Sig(args, ref i); break;
                    case "--destino": o.Destino = Sig(args, ref i); break;
                    case "--password": o.Contrasenas.Add(Sig(args, ref i)); break;
                    case "--password-de": o.Contrasenas.AddRange(FuenteAccess.ContrasenasDeFuenteVb6(Sig(args, ref i))); break;
                    case "--informe": o.RutaInforme = Sig(args, ref i); break;
                    case "--sobrescribir": o.Sobrescribir = true; break;
                    case "--actualizar-config": o.ActualizarConfig = true; break;
                    case "--bloques": o.Bloques = Bloques.Parse(Sig(args, ref i)); break;
                    // A date in any other format throws FormatException, which the catch turns
                    // into exit code 3.
                    case "--facturar-desde": o.FacturarDesde = DateTime.ParseExact(Sig(args, ref i), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--normalizar-nombres": o.NormalizarNombres = true; break;
                    case "--normalizar-poblaciones": o.NormalizarNombres = o.NormalizarPoblaciones = true; break;
                    case "--normalizar-direcciones": o.NormalizarNombres = o.NormalizarDirecciones = true; break;
                    case "--normalizar-datos": o.NormalizarNombres = o.NormalizarDatos = true; break;
                    case "--siglas": o.Siglas = Sig(args, ref i).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(); break;
                    case "--analizar": analizar = true; break;
                    // The file is read at once, so a missing file stops the run here; a later
                    // --decisiones replaces the earlier one.
                    case "--decisiones": o.Decisiones = ArchivoDecisiones.Cargar(Sig(args, ref i)); break;
                    case "--incidencias":
                        var acc = Sig(args, ref i);
                        // Case-insensitive; SinDecidir is refused because a default must resolve
                        // incidents.
                        if (!Enum.TryParse<AccionIncidencia>(acc, true, out var a) || a == AccionIncidencia.SinDecidir)
                            throw new ArgumentException("--incidencias admite importar, excluir o corregir.");
                        o.AccionPorDefecto = a; break;
                    // An unknown option ends with exit code 2 before the required options are
                    // checked.
                    default:
                        Console.Error.WriteLine("Opción desconocida: " + args[i]);
                        return 2;
                }
            }
            // Origin and destination are both required, even for --analizar, whose output path
            // comes from the destination.
            if (o.Origen == null || o.Destino == null)
            {
                Console.WriteLine("Uso: ZalvolinMigrador --origen <db.mdb> --destino <zalvolin.db> [--password X] [--password-de Modulo.bas] [--sobrescribir] [--informe archivo] [--actualizar-config]");
                Console.WriteLine("       [--bloques todo|maestros|clientes,actividades,matriculas,bonos,productos,usuarios,accesos,facturacion] [--facturar-desde aaaa-mm-dd]");
                Console.WriteLine("       [--normalizar-nombres] [--normalizar-poblaciones] [--normalizar-direcciones] [--normalizar-datos] [--siglas TRX,HIIT] [--analizar] [--decisiones archivo.json] [--incidencias importar|excluir|corregir]");
                Console.WriteLine("Sin parámetros se abre el asistente gráfico.");
                return 2;
            }
            if (analizar)
            {
                var an = Analizar(o);
                // Example: zalvolin.db gives zalvolin.incidencias.json next to it. Only this
                // file is written; the destination database is not touched.
                var ruta = Path.ChangeExtension(Path.GetFullPath(o.Destino), ".incidencias.json");
                ArchivoDecisiones.Guardar(ruta, an.Incidencias);
                // Prints one row per rule, severity and action with its count, ordered by rule.
                foreach (var g in an.Incidencias.GroupBy(i => (i.Regla, i.Gravedad, i.Accion)).OrderBy(g => g.Key.Regla))
                    Console.WriteLine($"  {g.Key.Regla,-28} {g.Key.Gravedad,-6} {g.Key.Accion,-10} {g.Count(),6}");
                if (o.NormalizarNombres)
                    Console.WriteLine($"  Cambios de mayúsculas propuestos: {an.CambiosNombre.Count}");
                Console.WriteLine($"Incidencias: {an.Incidencias.Count} ({an.SinDecidir} sin decidir). Guardadas en: {ruta}");
                Console.WriteLine("Edite «Accion» (Importar, Excluir, Corregir) y «ValorCorregido» y migre con --decisiones ese archivo.");
                // Exit code 1 signals that decisions are still missing.
                return an.SinDecidir > 0 ? 1 : 0;
            }

            var r = Migrar(o);
            Console.WriteLine(r.Texto);
            Console.WriteLine("Informe guardado en: " + r.RutaInforme);
            // Exit codes: 0 when the report's totals match, 1 when they do not; usage errors give
            // 2 and any exception gives 3.
            return r.Informe.TotalesCuadran ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERROR: " + ex.Message);
            return 3;
        }
    }

    /// <summary>
    /// Throws when the option is the last argument, naming that option in the message.
    /// </summary>
    static string Sig(string[] a, ref int i)
    {
        if (i + 1 >= a.Length) throw new ArgumentException("Falta el valor de " + a[i]);
        return a[++i];
    }
}

// ════════════════════ Datos leídos del origen ════════════════════

public sealed class DatosVb6
{
    /// <summary>
    /// Each list holds one dictionary per source row, with string keys mapping to raw values,
    /// filled by LeerDatos and read by the validation rules.
    /// </summary>
    public List<Dictionary<string, object>> Clientes { get; set; } = new();
    public List<Dictionary<string, object>> Actividades { get; set; } = new();
    public List<Dictionary<string, object>> Matriculas { get; set; } = new();
    public List<Dictionary<string, object>> Lineas { get; set; } = new();
    public List<Dictionary<string, object>> Accesos { get; set; } = new();
}
