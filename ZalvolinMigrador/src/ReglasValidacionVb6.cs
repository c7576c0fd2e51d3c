/*
 * Checks rows read from the old database for suspicious values and turns each finding into an
 * Incidencia with a rule code, a severity, a proposed action and, where it applies, a corrected
 * value. It also lists proposed spelling changes for names, towns, addresses and free fields.
 * Analizar runs the per-table checks for the selected blocks. Each check walks its rows once and
 * keeps dictionaries of keys already seen, so a repeat is reported against the first record that
 * had the key. Enrolments and invoice lines are walked in id order, which decides the earlier
 * record that is named and the previous good invoice date used for proposals. All date limits are
 * measured from the date passed in as today.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Zalvolin.Domain;

namespace Zalvolin.Migrador;

/// <summary>
/// Reglas de datos sospechosos que conviene revisar antes de dar por buena una
/// migración. La mayoría son avisos: la intención es poder importar los datos
/// tal cual están y corregirlos después desde el programa.
///
/// <para>
/// Solo se comprueban las tablas que se van a llevar.
/// </para>
/// </summary>
public static class ReglasValidacionVb6
{
    public const int DiasMargenFuturo = 31;
    /// <summary>
    /// Lines whose absolute quantity times price exceeds this are flagged; for example 3 × 2000 =
    /// 6000 is over the limit.
    /// </summary>
    public const decimal ImporteLineaMaximo = 5000m;
    /// <summary>
    /// Quantities above this in absolute value, of either sign, are flagged; 100 itself passes.
    /// </summary>
    public const decimal CantidadMaxima = 100m;
    /// <summary>
    /// Invoice dates before this count as impossible, and it also decides between the old-date and
    /// future-date rule codes.
    /// </summary>
    public static readonly DateTime FechaMinima = new(1990, 1, 1);

    /// <summary>
    /// Tax rates are rounded to two decimals before lookup, so 21.004 matches 21 while 20.5 is
    /// flagged as unusual.
    /// </summary>
    public static readonly decimal[] TiposIvaConocidos =
        [0m, 4m, 5m, 6m, 7m, 8m, 10m, 12m, 13m, 15m, 16m, 18m, 21m];

    private static readonly Regex Email = new(
        @"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]{2,}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Truncates today to midnight so every margin counts whole days; each selected block is
    /// checked independently, and findings are appended in the fixed order clients, activities,
    /// enrolments, invoicing, accesses.
    /// </summary>
    public static List<Incidencia> Analizar(DatosVb6 d, BloquesVb6 bloques, DateTime hoy)
    {
        var r = new List<Incidencia>();
        hoy = hoy.Date;

        if (bloques.HasFlag(BloquesVb6.Clientes))
            r.AddRange(Clientes(d.Clientes, hoy));
        if (bloques.HasFlag(BloquesVb6.Actividades))
            r.AddRange(Actividades(d.Actividades));
        if (bloques.HasFlag(BloquesVb6.Matriculas))
            r.AddRange(Matriculas(d.Matriculas, hoy));
        if (bloques.HasFlag(BloquesVb6.Facturacion))
            r.AddRange(Facturas(d.Lineas, hoy));
        if (bloques.HasFlag(BloquesVb6.Accesos))
            r.AddRange(Accesos(d.Accesos, hoy));

        return r;
    }

    /// <summary>
    /// Used in messages; a missing date is shown as a readable placeholder instead of failing.
    /// </summary>
    private static string F(DateTime? d) =>
        d?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "(sin fecha)";

    /// <summary>
    /// Sortable form used both for proposed values and inside comparison keys; null becomes an
    /// empty string, so a missing date still produces a usable key.
    /// </summary>
    private static string Iso(DateTime? d) =>
        d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Joins first name and surname and trims, so a row with only one of them gets no stray space
    /// and a row with neither gives an empty string.
    /// </summary>
    private static string NombreCliente(Dictionary<string, object?> s) =>
        (V.S(s, "nombre") + " " + V.S(s, "apellidos")).Trim();

    // ------------------------------------------------------------------
    //  Clientes
    // ------------------------------------------------------------------

    public static IEnumerable<Incidencia> Clientes(
        IEnumerable<Dictionary<string, object?>> socios, DateTime hoy)
    {
        // Maps a normalised NIF to the first client id that had it; only NIFs that pass validation
        // are ever stored.
        var vistosNif = new Dictionary<string, int>();
        // Maps upper-case full name plus ISO birth date to the first client id with that pair.
        var vistosNombre = new Dictionary<string, int>();

        foreach (var s in socios)
        {
            int id = V.I(s, "id");
            string desc = $"{id} · {NombreCliente(s)}";

            // Builds a warning for the current row, capturing its id and description; a
            // correctable finding also offers Corregir, otherwise only import or exclude are
            // offered.
            Incidencia ap(string regla, string detalle, AccionIncidencia accion,
                bool corregible = false, string? queCorrige = null, string valor = "")
            {
                return new Incidencia
                {
                    Regla = regla, Ambito = "Cliente", Registro = id.ToString(CultureInfo.InvariantCulture),
                    Descripcion = desc, Detalle = detalle, Gravedad = GravedadIncidencia.Aviso,
                    Accion = accion, QueCorrige = queCorrige, ValorCorregido = valor,
                    Admite = corregible
                        ? [AccionIncidencia.Importar, AccionIncidencia.Excluir, AccionIncidencia.Corregir]
                        : [AccionIncidencia.Importar, AccionIncidencia.Excluir],
                };
            }

            string? dni = V.S(s, "dni");
            if (dni is not null)
            {
                string norm = Nif.Normalizar(dni);
                string? conLetra = Nif.CompletarLetra(dni);
                // A DNI that CompletarLetra can complete is reported here with the completed value
                // as the proposal, and it is neither validated further nor stored for repeat
                // detection.
                if (conLetra is not null)
                {
                    yield return ap("CLIENTE_DNI_SIN_LETRA",
                        "DNI o NIE sin letra de control: «" + dni + "».",
                        AccionIncidencia.Corregir, corregible: true,
                        queCorrige: "Añadir la letra de control", valor: conLetra);
                }
                else if (!Nif.EsValido(dni))
                {
                    // Defaults to importing the NIF as it is, while offering to blank it.
                    yield return ap("CLIENTE_NIF_INVALIDO",
                        "NIF «" + dni + "» con formato o letra de control incorrectos.",
                        AccionIncidencia.Importar, corregible: true,
                        queCorrige: "Dejar el NIF en blanco", valor: "");
                }
                else if (vistosNif.TryGetValue(norm, out int otro))
                {
                    // The first valid holder keeps the entry, so a third client with the same NIF
                    // is also reported against the first, not the second.
                    yield return ap("CLIENTE_NIF_REPETIDO",
                        $"El NIF {norm} ya lo tiene el cliente {otro} (¿duplicado o familiar?).",
                        AccionIncidencia.Importar);
                }
                else vistosNif[norm] = id;
            }

            DateTime? nac = V.D(s, "fechanacimiento");
            // Impossible means later than today or more than 110 years before it; both bounds are
            // strict, so a birth exactly 110 years ago passes.
            if (nac is { } n && (n > hoy || n < hoy.AddYears(-110)))
            {
                yield return ap("CLIENTE_NACIMIENTO",
                    "Fecha de nacimiento imposible: " + F(nac) + ".",
                    AccionIncidencia.Corregir, corregible: true,
                    queCorrige: "Dejar la fecha de nacimiento en blanco", valor: "");
            }

            DateTime? alta = V.D(s, "fechaalta");
            // Dates up to 31 days ahead are tolerated; beyond that the proposed replacement is
            // today's date.
            if (alta is { } al && al > hoy.AddDays(DiasMargenFuturo))
            {
                yield return ap("CLIENTE_ALTA_FUTURA",
                    "Fecha de alta en el futuro: " + F(alta) + ".",
                    AccionIncidencia.Corregir, corregible: true,
                    queCorrige: "Poner esta fecha de alta", valor: Iso(hoy));
            }

            string? email = V.S(s, "email");
            // Only checked when an email is present; a failed match defaults to importing, with
            // the option to blank it.
            if (email is not null && !Email.IsMatch(email))
            {
                yield return ap("CLIENTE_EMAIL",
                    "Email no válido: «" + email + "».",
                    AccionIncidencia.Importar, corregible: true,
                    queCorrige: "Dejar el email en blanco", valor: "");
            }

            // An impossible birth date still forms part of the key, because this check runs
            // regardless of the one above.
            if (nac is not null && NombreCliente(s).Length > 0)
            {
                // Upper-casing makes the match case-insensitive, but spacing inside the name is
                // compared exactly.
                string clave = NombreCliente(s).ToUpperInvariant() + "|" + Iso(nac);
                if (vistosNombre.TryGetValue(clave, out int otro))
                {
                    yield return ap("CLIENTE_DUPLICADO",
                        $"Mismo nombre y fecha de nacimiento que el cliente {otro}.",
                        AccionIncidencia.Importar);
                }
                else vistosNombre[clave] = id;
            }
        }
    }

    // ------------------------------------------------------------------
    //  Actividades
    // ------------------------------------------------------------------

    public static IEnumerable<Incidencia> Actividades(
        IEnumerable<Dictionary<string, object?>> actividades)
    {
        // Activities are taken in input order, so the first one seen with a name is the one later
        // ones are reported against.
        var vistos = new Dictionary<string, int>();
        foreach (var a in actividades)
        {
            int id = V.I(a, "id");
            string nombre = V.S(a, "nombre") ?? "";

            // Every activity finding is a warning that defaults to import and carries no
            // correction.
            Incidencia ap(string regla, string detalle) => new()
            {
                Regla = regla, Ambito = "Actividad", Registro = id.ToString(CultureInfo.InvariantCulture),
                Descripcion = $"{id} · {nombre}", Detalle = detalle,
                Gravedad = GravedadIncidencia.Aviso, Accion = AccionIncidencia.Importar,
            };

            // A zero price passes; only negative prices are flagged, and they are shown with
            // Spanish number formatting.
            if (V.M(a, "precio") < 0)
            {
                yield return ap("ACTIVIDAD_PRECIO",
                    "Precio negativo: " + V.M(a, "precio").ToString("N2", CultureInfo.GetCultureInfo("es-ES")) + " €.");
            }

            // Names are compared trimmed and upper-cased; blank names are never counted as
            // repeats.
            string norm = nombre.Trim().ToUpperInvariant();
            if (norm.Length > 0)
            {
                if (vistos.TryGetValue(norm, out int otra))
                    yield return ap("ACTIVIDAD_NOMBRE_REPETIDO",
                        $"Mismo nombre que la actividad {otra}.");
                else vistos[norm] = id;
            }
        }
    }

    // ------------------------------------------------------------------
    //  Matrículas
    // ------------------------------------------------------------------

    public static IEnumerable<Incidencia> Matriculas(
        IEnumerable<Dictionary<string, object?>> matriculas, DateTime hoy)
    {
        // Keyed by client and activity, counting only enrolments with no end date.
        var vistas = new Dictionary<(int socio, int actividad), int>();

        // Sorting by id makes the lowest id the reference copy when a duplicate is reported.
        foreach (var m in matriculas.OrderBy(x => V.I(x, "id")))
        {
            int id = V.I(m, "id");
            DateTime? alta = V.D(m, "fechaalta");
            DateTime? baja = V.D(m, "fechabaja");

            // All enrolment findings default to import; only the future start date offers a
            // correction.
            Incidencia ap(string regla, string detalle, bool corregible = false,
                string? queCorrige = null, string valor = "") => new()
            {
                Regla = regla, Ambito = "Matrícula", Registro = id.ToString(CultureInfo.InvariantCulture),
                Descripcion = $"{id} · cliente {V.I(m, "idsocio")}, actividad {V.I(m, "idactividad")}",
                Detalle = detalle, Gravedad = GravedadIncidencia.Aviso, Accion = AccionIncidencia.Importar,
                QueCorrige = queCorrige, ValorCorregido = valor,
                Admite = corregible
                    ? [AccionIncidencia.Importar, AccionIncidencia.Excluir, AccionIncidencia.Corregir]
                    : [AccionIncidencia.Importar, AccionIncidencia.Excluir],
            };

            if (alta is { } al && al > hoy.AddDays(DiasMargenFuturo))
            {
                yield return ap("MATRICULA_ALTA_FUTURA",
                    "Fecha de alta en el futuro: " + F(alta) + ".",
                    corregible: true, queCorrige: "Poner esta fecha de alta", valor: Iso(hoy));
            }
            // Needs both dates; an enrolment missing either one is not compared.
            if (alta is not null && baja is not null && baja < alta)
            {
                yield return ap("MATRICULA_BAJA_ANTES_ALTA",
                    $"Baja ({F(baja)}) anterior al alta ({F(alta)}).");
            }

            // More than 12 between charges is flagged; a frequency of 12 passes.
            if (V.I(m, "frecuencia") > 12)
            {
                yield return ap("MATRICULA_FRECUENCIA",
                    $"Frecuencia de {V.I(m, "frecuencia")} meses.");
            }

            // Enrolments with an end date neither register nor match, so only two open enrolments
            // for the same pair are reported.
            if (baja is null)
            {
                var clave = (V.I(m, "idsocio"), V.I(m, "idactividad"));
                if (vistas.TryGetValue(clave, out int otra))
                {
                    yield return ap("MATRICULA_DUPLICADA",
                        $"El cliente ya tiene activa la matrícula {otra} en la misma actividad.");
                }
                else vistas[clave] = id;
            }
        }
    }

    // ------------------------------------------------------------------
    //  Facturación
    // ------------------------------------------------------------------

    public static IEnumerable<Incidencia> Facturas(
        IEnumerable<Dictionary<string, object?>> lineas, DateTime hoy)
    {
        var es = CultureInfo.GetCultureInfo("es-ES");
        // Maps each duplicate-detection key to the first line id that produced it.
        var encontradas = new Dictionary<string, int>();
        // Date of the most recent earlier line whose dates passed, used to propose replacements;
        // it depends on the id ordering below.
        DateTime? anteriorBuena = null;

        // Sorting by id makes anteriorBuena the nearest preceding good line and the lower id the
        // reference for duplicates.
        foreach (var l in lineas.OrderBy(x => V.I(x, "id")))
        {
            int id = V.I(l, "id");
            DateTime? fechaFac = V.D(l, "fecha_factura");
            DateTime? fechaCon = V.D(l, "fecha_conceptual");
            decimal cantidad = V.M(l, "cantidad");
            decimal precio = V.M(l, "precio");
            decimal tax = V.M(l, "tax");
            string concepto = V.S(l, "concepto") ?? "(sin concepto)";

            // Rules starting with COBRO are filed under payments and the rest under invoices; a
            // client id of 0 is described with the (caja) marker instead of a client number.
            Incidencia ap(string regla, string detalle,
                GravedadIncidencia g = GravedadIncidencia.Aviso,
                AccionIncidencia accion = AccionIncidencia.Importar,
                bool corregible = false, string? queCorrige = null, string valor = "") => new()
            {
                Regla = regla, Ambito = regla.StartsWith("COBRO", StringComparison.Ordinal) ? "Cobro" : "Factura",
                Registro = id.ToString(CultureInfo.InvariantCulture),
                Descripcion = $"{id} · {F(fechaFac ?? fechaCon)} · {concepto}" +
                    (V.I(l, "idsocio") == 0 ? " (caja)" : $" · cliente {V.I(l, "idsocio")}"),
                Detalle = detalle, Gravedad = g, Accion = accion,
                QueCorrige = queCorrige, ValorCorregido = valor,
                Admite = corregible
                    ? [AccionIncidencia.Importar, AccionIncidencia.Excluir, AccionIncidencia.Corregir]
                    : [AccionIncidencia.Importar, AccionIncidencia.Excluir],
            };

            // --- fechas -----------------------------------------------
            // No se acepta ninguna como buena sin mirarla: o se excluye, o se
            // pone una fecha, o se importa a sabiendas.
            bool malaFac = FechaImposible(fechaFac, hoy);
            // A missing date is not impossible by itself, so a line with one good date and the
            // other absent passes.
            bool malaCon = FechaImposible(fechaCon, hoy);
            // Only lines that pass here update anteriorBuena, so a run of bad lines all draw
            // proposals from the same last good line.
            if (malaFac || malaCon || (fechaFac is null && fechaCon is null))
            {
                // The invoice date is reported first when both dates are bad; null here means both
                // dates are missing.
                var malfecha = !malaFac ? (!malaCon ? null : fechaCon) : fechaFac;
                string detfecha = malfecha is null ? "Sin fecha de factura."
                    : malfecha < FechaMinima ? "Fecha anterior a 1990: " + F(malfecha) + "."
                    : "Fecha en el futuro: " + F(malfecha) + ".";
                // The rule code follows the message: no date, a date before FechaMinima, otherwise
                // a future date. These are errors left undecided so the user must choose, and the
                // proposal looks first at the line's other date.
                yield return ap(
                    malfecha is null ? "FACTURA_SIN_FECHA"
                    : malfecha < FechaMinima ? "FACTURA_FECHA_ANTIGUA" : "FACTURA_FECHA_FUTURA",
                    detfecha + " Elija excluirla, corregir la fecha o importarla tal cual.",
                    g: GravedadIncidencia.Error, accion: AccionIncidencia.SinDecidir,
                    corregible: true, queCorrige: "Poner esta fecha",
                    valor: Iso(PropuestaFecha(malfecha, malaFac ? fechaCon : fechaFac, anteriorBuena, hoy)));
            }
            else anteriorBuena = fechaFac ?? fechaCon;

            // Taking the absolute value catches large credit lines too: quantity -3 at price 2000
            // gives 6000, which is above the limit.
            if (Math.Abs(cantidad * precio) > ImporteLineaMaximo)
            {
                yield return ap("FACTURA_IMPORTE_ALTO",
                    $"Importe de {Math.Abs(cantidad * precio).ToString("N2", es)} € " +
                    $"(más de {ImporteLineaMaximo.ToString("N0", es)} €).",
                    g: GravedadIncidencia.Aviso);
            }

            if (Math.Abs(cantidad) > CantidadMaxima)
            {
                yield return ap("FACTURA_CANTIDAD",
                    "Cantidad " + cantidad.ToString("N0", es) + ".",
                    g: GravedadIncidencia.Aviso);
            }

            // Decimal comparison ignores scale, so a stored 21.00 matches the 21 in the list.
            if (!TiposIvaConocidos.Contains(Math.Round(tax, 2)))
            {
                yield return ap("FACTURA_IVA_RARO",
                    "Tipo de IVA " + tax.ToString("0.##", es) + " % no habitual.",
                    g: GravedadIncidencia.Aviso);
            }

            // --- duplicados (solo entre socios) ---
            if (!V.B(l, "eliminada") && V.I(l, "idsocio") != 0)
            {
                // The key combines client, invoice date, upper-cased concept, quantity and price;
                // deleted lines are skipped, so they never register or match.
                var clave = string.Join("|",
                    V.I(l, "idsocio"), Iso(fechaFac), concepto.ToUpperInvariant(), cantidad, precio);
                if (encontradas.TryGetValue(clave, out int otra))
                {
                    yield return ap("FACTURA_DUPLICADA",
                        $"Igual que la línea {otra} (cliente, fecha, concepto e importe).",
                        g: GravedadIncidencia.Aviso);
                }
                else encontradas[clave] = id;
            }

            // --- cobros --------------------------------------------------
            DateTime? cobro = V.D(l, "fecha_cobro");
            // Only paid lines with a payment date more than 31 days ahead are reported; the
            // proposal falls back from a possible invoice date to a possible concept date to today.
            if (V.B(l, "pagado") && cobro is { } cb && cb > hoy.AddDays(DiasMargenFuturo))
            {
                var incCobro = ap("COBRO_FECHA_FUTURA",
                    "Cobro con fecha en el futuro: " + F(cobro) + ".",
                    g: GravedadIncidencia.Aviso, accion: AccionIncidencia.Corregir,
                    corregible: true, queCorrige: "Poner esta fecha de cobro",
                    valor: Iso((malaFac ? null : fechaFac) ?? (malaCon ? null : fechaCon) ?? hoy));
                // Overrides the choices so a payment problem can be corrected or imported, but
                // cannot be used to exclude the invoice line.
                incCobro.Admite = [AccionIncidencia.Importar, AccionIncidencia.Corregir];
                yield return incCobro;
            }
        }
    }

    // ------------------------------------------------------------------
    //  Accesos
    // ------------------------------------------------------------------

    public static IEnumerable<Incidencia> Accesos(
        IEnumerable<Dictionary<string, object?>> accesos, DateTime hoy)
    {
        // The tolerance here is one day: since today is midnight, an access at exactly midnight
        // tomorrow passes and one a minute later is flagged.
        foreach (var a in accesos)
        {
            DateTime? f = V.D(a, "fecha");
            if (f is null || f <= hoy.AddDays(1)) continue;
            // Identified by ClaveAcceso rather than an id, and proposed for exclusion by default.
            yield return new Incidencia
            {
                Regla = "ACCESO_FECHA_FUTURA", Ambito = "Acceso", Registro = ClaveAcceso(a),
                Descripcion = $"Cliente {V.I(a, "idsocio")} · {f:dd/MM/yyyy HH:mm}",
                Detalle = "Acceso con fecha en el futuro.",
                Gravedad = GravedadIncidencia.Aviso, Accion = AccionIncidencia.Excluir,
            };
        }
    }

    /// <summary>Clave que identifica un acceso.</summary>
    public static string ClaveAcceso(Dictionary<string, object?> a)
    {
        // Client id and the timestamp to the second, joined by a bar; a missing date leaves only
        // the client id followed by the bar.
        DateTime? f = V.D(a, "fecha");
        return $"{V.I(a, "idsocio")}|{f?.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}";
    }

    // ------------------------------------------------------------------
    //  Cambios de nombre, población y provincia
    // ------------------------------------------------------------------

    public static bool FechaImposible(DateTime? f, DateTime hoy) =>
        f is not null && (f.Value > hoy.AddDays(DiasMargenFuturo) || f.Value < FechaMinima);

    /// <summary>
    /// Qué fecha válida va con una fecha corregida: la otra fecha de la línea
    /// si la trae buena, o una del año de la anterior fecha buena con el mes y
    /// el día de la mala si cabe. Si no hay nada más que conservar, la
    /// anterior fecha buena o «hoy».
    /// </summary>
    public static DateTime PropuestaFecha(DateTime? mala, DateTime? otra,
        DateTime? anteriorBuena, DateTime hoy)
    {
        // A usable other date from the same line wins, without its time; a missing or impossible
        // one falls through.
        if (otra is { } o && !FechaImposible(o, hoy)) return o.Date;
        if (mala is { } m && anteriorBuena is { } ant)
        {
            // Keeps the month and day of the bad date but moves it into the previous good year,
            // clamping the day: 29 February moved into a non-leap year becomes 28 February.
            var dia = Math.Min(m.Day, DateTime.DaysInMonth(ant.Year, m.Month));
            var propuesta = new DateTime(ant.Year, m.Month, dia);
            // A result that is still impossible is discarded; for instance a December bad date
            // moved into the current year while today is in spring lies more than 31 days ahead.
            if (!FechaImposible(propuesta, hoy)) return propuesta;
        }
        // The last fallback is the previous good date, or today if there is none, in both cases
        // without time.
        return (anteriorBuena ?? hoy).Date;
    }

    /// <summary>
    /// Proposals come only from the selected blocks; client names use the proper-name style, while
    /// activity names use the free-field style.
    /// </summary>
    public static List<CambioNombre> CambiosNombre(DatosVb6 d, BloquesVb6 bloques,
        bool poblaciones, IEnumerable<string> siglas,
        bool direcciones = false, bool datosAdicionales = false)
    {
        var r = new List<CambioNombre>();
        void Prop(string ambito, int id, string campo, string? valor, TipoTextoNombre tipo)
        {
            // Blank values yield nothing; the value is trimmed before normalising and recorded
            // trimmed, so a difference in surrounding spaces alone produces no proposal.
            if (string.IsNullOrWhiteSpace(valor)) return;
            string v = valor.Trim();
            string n = NormalizadorNombres.Normalizar(v, tipo, siglas);
            if (n != v) r.Add(new CambioNombre { Ambito = ambito, Id = id, Campo = campo, Antes = v, Despues = n });
        }

        if (bloques.HasFlag(BloquesVb6.Clientes))
        {
            foreach (var s in d.Clientes)
            {
                Prop("Cliente", V.I(s, "id"), "nombre", V.S(s, "nombre"), TipoTextoNombre.Persona);
                Prop("Cliente", V.I(s, "id"), "apellidos", V.S(s, "apellidos"), TipoTextoNombre.Persona);
                // Las poblaciones solo se proponen si se piden: corregir el nombre
                // no tiene por qué llevarse por delante una corrección que no se ha pedido.
                if (poblaciones)
                {
                    Prop("Cliente", V.I(s, "id"), "poblacion", V.S(s, "poblacion"), TipoTextoNombre.Persona);
                    Prop("Cliente", V.I(s, "id"), "provincia", V.S(s, "provincia"), TipoTextoNombre.Persona);
                }
                // Addresses and the four extra fields are proposed only when their flags are set.
                if (direcciones) Prop("Cliente", V.I(s, "id"), "direccion", V.S(s, "direccion"), TipoTextoNombre.Direccion);
                if (datosAdicionales)
                    foreach (var campo in new[] { "dato1", "dato2", "dato3", "dato4" })
                        Prop("Cliente", V.I(s, "id"), campo, V.S(s, campo), TipoTextoNombre.Actividad);
            }
        }
        // Activity names are checked only when the activities block is selected.
        if (bloques.HasFlag(BloquesVb6.Actividades))
        {
            foreach (var a in d.Actividades)
                Prop("Actividad", V.I(a, "id"), "nombre", V.S(a, "nombre"), TipoTextoNombre.Actividad);
        }
        return r;
    }
}
