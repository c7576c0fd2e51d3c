/*
 * Builds a client's yearly payment and attendance certificates, gathers the data for a
 * direct-debit mandate, clones a client record with its active bank accounts, and exports
 * everything stored about a client. The certificate methods fill a CertificadoCliente with
 * columns, rows, a running total, and a body text chosen after the rows are known. The mandate
 * reads one account row and mixes it with the creditor and centre data passed in. Exportar calls
 * DatosCompletos, which runs every query in Secciones on one connection. It then writes the result
 * once as a single JSON file and again as one CSV per non-empty section, using EsBinaria to blank
 * out binary columns in the CSVs.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;
using static Zalvolin.Infrastructure.Sql;

namespace Zalvolin.Services;

/// <summary>
/// Documentación y datos del cliente (v26.2):
/// <list type="bullet">
/// <item>Certificados de pagos y de asistencia.</item>
/// <item>Mandato SEPA: datos del cliente, de su cuenta y del acreedor.</item>
/// <item>Duplicar ficha (escritorio).</item>
/// <item>Exportación RGPD: paquete con todo lo relativo a un cliente (derechos de acceso).</item>
/// </list>
/// </summary>
public class UtilidadesClienteService
{
    // ===================== Certificados ======================

    private static Cliente Cliente(int id)
        => ClienteRepository.GetById(id) ?? throw new ReglaNegocioException("El cliente no existe.");

    /// <summary>
    /// Trim removes the joining space when either part is empty, so a client with Nombre "Ana" and
    /// no Apellidos gives "Ana" rather than "Ana ".
    /// </summary>
    private static string NombreCompleto(Cliente c)
        => (c.Nombre + " " + c.Apellidos).Trim();

    private static string Moneda() => "€";  // PDFs: € explícito

    /// <summary>Certificado de pagos del cliente: cada cobro del año sobre sus facturas no
    /// en borrador, con su forma de pago y el total.</summary>
    public CertificadoCliente CertificadoPagos(int clienteId, int anio)
    {
        var c = Cliente(clienteId);
        var cert = new CertificadoCliente
        {
            Titulo = "CERTIFICADO DE PAGOS",
            Anio = anio,
            ClienteId = clienteId,
            ClienteNombre = NombreCompleto(c),
            ClienteNif = c.Nif,
        };
        cert.Columnas.Add(new InformeColumna("Fecha", false, 1));
        cert.Columnas.Add(new InformeColumna("Factura", false, 1.3f));
        cert.Columnas.Add(new InformeColumna("Concepto", false, 3));
        cert.Columnas.Add(new InformeColumna("Forma de pago", false, 1.3f));
        cert.Columnas.Add(new InformeColumna("Importe", true, 1.2f));

        // Todo lo cobrado en el año (pagos de facturas que no están en borrador), anejas o no a una cuota:
        // el cliente puede pagar facturas manuales distintas de sus cuotas y tendría que verlas.
        using var con = Db.Abrir();
        // Each row is one Pagos entry on a non-draft invoice of the client. The first subquery
        // takes the concept of the invoice's first line by orden and then id, and the second
        // counts that invoice's lines. The year filter matches when the stored fecha text begins
        // with the four-digit year.
        using var cmd = Cmd(con, """
            SELECT p.fecha, p.tipo, p.importe_cent, p.metodo, f.numero_completo,
                                                    (SELECT concepto FROM Factura_Lineas fl WHERE fl.factura_id = f.id ORDER BY fl.orden, fl.id LIMIT 1) AS concepto,
                                                    (SELECT COUNT(*) FROM Factura_Lineas fl WHERE fl.factura_id = f.id) AS lineas
                                             FROM Pagos p JOIN Facturas f ON f.id = p.factura_id
                                             WHERE f.cliente_id = @c AND f.estado <> 'borrador' AND substr(p.fecha,1,4) = @a
                                             ORDER BY p.fecha, p.id
            """);
        cmd.Parameters.AddWithValue("@c", clienteId);
        // The year is padded to four digits so it compares with substr(p.fecha,1,4); for example,
        // anio 5 becomes "0005".
        cmd.Parameters.AddWithValue("@a", anio.ToString("0000", CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Las devoluciones RESTAN del cobrado: se certifica el neto, marcando la línea
            // y contando su importe en negativo.
            bool devolucion = Str(r, "tipo") == "devolucion";
            // A refund has its sign flipped, so the rows and the total are net: a payment of 40
            // and a refund of 10 add up to 30.
            decimal importe = DeCent(r, "importe_cent") * (devolucion ? -1 : 1);
            int lineas = Int(r, "lineas");
            // Invoices with several lines show the first concept plus a count of the rest; with 3
            // lines and first concept "Cuota" the cell reads "Cuota y 2 más".
            string concepto = Str(r, "concepto") + (lineas > 1 ? $" y {lineas - 1} más" : "");
            // The stored method text is mapped to FormaPago, with Efectivo passed as the default,
            // and TextoForma then turns it into the printed label.
            var forma = Codigo.A(Str(r, "metodo"), FormaPago.Efectivo);
            cert.Filas.Add([
                Fecha(r, "fecha").ToString("dd/MM/yyyy", Es),
                Str(r, "numero_completo"),
                (devolucion ? "Devolución · " : "") + concepto,
                TextoForma(forma),
                OpcionesService.Formatear(importe, Moneda()),
            ]);
            // The total is built from the same signed amounts shown in the rows, so it always
            // equals their sum.
            cert.Total += importe;
        }

        cert.TotalTexto = OpcionesService.Formatear(cert.Total, Moneda());
        // The NIF clause, with its surrounding commas, is added only when the client has a
        // non-blank NIF.
        cert.Texto = $"Que {cert.ClienteNombre}" +
                     (string.IsNullOrWhiteSpace(c.Nif) ? "" : $", con NIF {c.Nif.Trim()},") +
                     $" ha abonado a este centro durante el año {anio} las cantidades que se detallan a continuación, por un total de {cert.TotalTexto} (impuestos incluidos).";
        // The standard text is built first and then replaced when no payment rows were found, so
        // an empty certificate states that no payment is recorded.
        if (cert.Filas.Count == 0)
            cert.Texto = $"Que no consta ningún pago de {cert.ClienteNombre} durante el año {anio}.";
        cert.Nota = "Importes cobrados según la fecha de cobro. No incluye importes pendientes de pago.";
        return cert;
    }

    /// <summary>Certificado de asistencia del cliente: días de asistencia al centro el año indicado,
    /// con el detalle por meses y las actividades en las que estuvo inscrito.</summary>
    public CertificadoCliente CertificadoAsistencia(int clienteId, int anio)
    {
        var c = Cliente(clienteId);
        var cert = new CertificadoCliente
        {
            Titulo = "CERTIFICADO DE ASISTENCIA",
            Anio = anio,
            ClienteId = clienteId,
            ClienteNombre = NombreCompleto(c),
            ClienteNif = c.Nif,
        };
        cert.Columnas.Add(new InformeColumna("Mes", false, 2));
        cert.Columnas.Add(new InformeColumna("Días de asistencia", true, 1));
        cert.Columnas.Add(new InformeColumna("Entradas registradas", true, 1));

        // Months with zero entries are dropped, so only months with recorded accesses become rows.
        // Dias can be lower than Entradas, because a day with several entries counts once.
        var meses = new AccesosRepository().PorMes(anio, clienteId).Where(m => m.Entradas > 0).ToList();
        foreach (var m in meses)
        {
            // GetMonthName for es-ES returns lower-case names such as "enero", so Mayuscula turns
            // them into "Enero" for the row label.
            cert.Filas.Add([Mayuscula(Es.DateTimeFormat.GetMonthName(m.Mes)), m.Dias.ToString(Es), m.Entradas.ToString(Es)]);
            cert.Total += m.Dias;
        }
        // The total counts days, so it is printed with no decimals followed by "día(s)".
        cert.TotalTexto = $"{cert.Total:0} día(s)";

        // Las actividades en las que estuvo inscrito durante el año (aparecen en el texto).
        var desde = new DateTime(anio, 1, 1);
        var hasta = new DateTime(anio, 12, 31);
        // An enrolment is kept when it overlaps the year: it starts on or before 31 December and
        // either has no end date or ends on or after 1 January. Blank activity names are dropped,
        // and Distinct lists a repeated activity once.
        var actividades = new MatriculasRepository().GetByCliente(clienteId)
            .Where(m => m.FechaDesde.Date <= hasta && (m.FechaHasta == null || m.FechaHasta.Value.Date >= desde))
            .Select(m => m.NombreActividad)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .ToList();
        // The activity clause ends in ", y" so that it joins with the attendance clause that
        // follows; it is left out entirely when no enrolment overlaps the year.
        cert.Texto = $"Que {cert.ClienteNombre}" +
                     (string.IsNullOrWhiteSpace(c.Nif) ? "" : $", con NIF {c.Nif.Trim()},") +
                     (actividades.Count > 0 ? $" ha estado inscrito/a durante el año {anio} en: {string.Join(", ", actividades)}, y" : "") +
                     $" ha asistido al centro {cert.TotalTexto} durante el año {anio}, según el registro de accesos, con el detalle mensual siguiente.";
        // With no attendance rows, the text is replaced. Any enrolments found are still listed
        // after "aunque".
        if (cert.Filas.Count == 0)
            cert.Texto = $"Que no consta ninguna asistencia de {cert.ClienteNombre} durante el año {anio} en el registro de accesos" +
                         (actividades.Count > 0 ? ", aunque estuvo inscrito/a en: " + string.Join(", ", actividades) + "." : ".");
        cert.Nota = "Un día con varias entradas cuenta como un solo día de asistencia.";
        return cert;
    }

    /// <summary>
    /// Null or empty strings are returned unchanged. Otherwise only the first character is
    /// upper-cased using Spanish culture rules.
    /// </summary>
    private static string Mayuscula(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Es) + s[1..];

    /// <summary>
    /// Any value not listed, Efectivo included, prints as "Efectivo".
    /// </summary>
    private static string TextoForma(FormaPago fp) => fp switch
    {
        FormaPago.Domiciliacion => "Domiciliación",
        FormaPago.Transferencia => "Transferencia",
        FormaPago.Tarjeta => "Tarjeta",
        FormaPago.Cheque => "Cheque",
        FormaPago.Financiado => "Financiado",
        FormaPago.Paypal => "PayPal",
        FormaPago.Otro => "Otro",
        _ => "Efectivo",
    };
    // ===================== Mandato SEPA ======================

    /// <summary>
    /// Datos para el mandato SEPA del cliente: su cuenta bancaria de referencia, los datos
    /// del acreedor (<paramref name="acreedor"/> si trae identificador; si no, el derivado del
    /// NIF del centro) y los del cliente. Lanza <see cref="ReglaNegocioException"/> si el cliente
    /// no tiene cuenta o el acreedor está sin identificador.
    /// </summary>
    public DatosMandato Mandato(int clienteId, Acreedor? acreedor, Infrastructure.DatosCentro centro)
    {
        var c = Cliente(clienteId);
        // Cuenta de referencia: primero las activas, luego la principal y, a igualdad, la más antigua.
        using var con = Db.Abrir();
        // Sorting by activa and then es_principal, both descending, means an inactive account is
        // chosen only when the client has no active one. LIMIT 1 keeps that single account.
        using var cmd = Cmd(con, """
            SELECT id, iban, bic, titular, nif_titular, mandato_referencia, mandato_fecha, fecha_alta
                                             FROM Cliente_Cuenta_Bancaria WHERE cliente_id=@c
                                             ORDER BY activa DESC, es_principal DESC, id LIMIT 1
            """);
        cmd.Parameters.AddWithValue("@c", clienteId);
        using var r = cmd.ExecuteReader();
        // The reader stays open until the return, because every account field is read from it in
        // the object initializer below.
        if (!r.Read()) throw new ReglaNegocioException("El cliente no tiene ninguna cuenta bancaria. Añádala en «Datos bancarios» de la ficha.");
        int cuentaId = Int(r, "id");

        // The identifier passed in the creditor wins. Only when it is blank is one derived from
        // the centre's NIF, and if both are missing the call fails.
        string? identificador = acreedor?.Identificador;
        if (string.IsNullOrWhiteSpace(identificador) && !string.IsNullOrWhiteSpace(centro?.nif))
            identificador = SepaService.IdentificadorAcreedor(centro.nif);
        if (string.IsNullOrWhiteSpace(identificador))
            throw new ReglaNegocioException("Falta el identificador de acreedor SEPA: indique el NIF del centro o los datos bancarios del centro en Opciones.");

        // Fecha del mandato: la guardada en la cuenta o la de alta de la cuenta, no la del día.
        DateTime? alta = null;
        // mandato_fecha takes priority and fecha_alta is used only when it is null. If reading
        // either one throws FormatException, alta stays null and today's date is used instead.
        try
        {
            alta = FechaN(r, "mandato_fecha") ?? FechaN(r, "fecha_alta");
        }
        catch (FormatException) { }   // fecha ilegible: se usa la del día

        // A blank account holder falls back to the client's full name, and a blank holder NIF
        // falls back to the client's NIF.
        string titularReferencia = Str(r, "titular");
        // When the stored mandate reference comes back null, one is built from the client and
        // account ids; client 12 with account 5 gives "CG-12-5".
        return new DatosMandato
        {
            Referencia = Str(r, "mandato_referencia") ?? $"CG-{clienteId}-{cuentaId}",
            Fecha = (alta ?? DateTime.Today).Date,
            IdentificadorAcreedor = identificador,
            AcreedorNombre = string.IsNullOrWhiteSpace(acreedor?.Nombre) ? centro?.nombre_fiscal : acreedor!.Nombre,
            AcreedorDireccion = Direccion(centro?.direccion, centro?.cp, centro?.poblacion, centro?.provincia),
            DeudorNombre = string.IsNullOrWhiteSpace(titularReferencia) ? NombreCompleto(c) : titularReferencia.Trim(),
            DeudorNif = string.IsNullOrWhiteSpace(Str(r, "nif_titular")) ? c.Nif : Str(r, "nif_titular"),
            DeudorDireccion = Direccion(c.Direccion, c.Cp, c.Poblacion, c.Provincia, c.Pais),
            Iban = Infrastructure.Iban.Limpiar(Str(r, "iban")),
            Bic = Str(r, "bic"),
        };
    }

    /// <summary>
    /// Blank or null parts are skipped and the rest are trimmed, so the parts ("A", null, " B ")
    /// join to "A, B" with no empty separators.
    /// </summary>
    private static string Direccion(params string?[] partes)
        => string.Join(", ", partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
    // ===================== Duplicar ficha (escritorio) ======================

    /// <summary>
    /// Da de alta una ficha nueva con los datos del cliente y devuelve su id. Se fijan:
    /// Activo, FechaAlta = hoy y Memo (con la referencia a la ficha original). NO copia:
    /// Codigo, Nif, Sexo ni MoodleUsername, ni matrículas, cobros, cuotas, accesos o bonos.
    /// Sí copia las cuentas bancarias activas.
    /// </summary>
    public int Duplicar(int clienteId)
    {
        // The permission and the licence limit are both checked before anything is read or
        // written. The licence check asks for room for exactly one new client.
        PermisosService.Exigir("clientes.editar");
        // La ficha duplicada es un alta nueva: respeta el límite de clientes del plan.
        LicenciaService.ExigirAltaPermitida("dar de alta clientes", 1);

        var c = Cliente(clienteId)!;        // lectura de la original; Cliente() lanza si no existe

        // Appending "(copia)" and trimming means a client with an empty Nombre gets "(copia)" as
        // the name.
        var d = new Models.Cliente
        {
            // ------- copiar (texto libre) -------
            Codigo = null,                                  // NO copiar (UNIQUE parcial)
            Nif = "",                                        // NO copiar
            Nombre = (c.Nombre + " (copia)").Trim(),        // marca visible para no confundir con la original
            Apellidos = c.Apellidos ?? "",
            Direccion = c.Direccion,
            Cp = c.Cp,
            Poblacion = c.Poblacion,
            Provincia = c.Provincia,
            Pais = c.Pais,
            Sexo = "N",                                      // default neutro, no se copia
            Telefono1 = c.Telefono1,
            Telefono2 = c.Telefono2,
            Email = c.Email,
            Dato1 = c.Dato1,
            Dato2 = c.Dato2,
            Dato3 = c.Dato3,
            Dato4 = c.Dato4,

            // ------- forzosos (vuelven a su estado canónico) -------
            Activo = true,
            FechaAlta = DateTime.Today,
            Memo = $"Ficha creada duplicando la del cliente nº {c.Id} ({NombreCompleto(c)}) el " +
                   $"{DateTime.Today.ToString("dd/MM/yyyy", Es)}.",
            MoodleUsername = string.Empty,
            FormaPago = c.FormaPago,
            DeudaMaxima = c.DeudaMaxima,
            Descuento = c.Descuento,
        };
        // The new id is needed before the bank accounts can be inserted. Each active account of
        // the original is inserted under this id with its IBAN, holder, holder NIF, description
        // and principal flag, and is always marked active.
        int nuevoId = Repositories.ClienteRepository.Insert(d);

        // Cuentas bancarias: se copian solo las activas del original, como activas y con
        // la misma marca de principal.
        foreach (var cb in ClienteCuentaBancariaRepository.GetByCliente(clienteId).Where(x => x.Activa))
            Repositories.ClienteCuentaBancariaRepository.Insert(nuevoId, cb.Iban, cb.Titular,
                cb.NifTitular, cb.Descripcion, true, cb.EsPrincipal);

        return nuevoId;
    }
    // ===================== Exportación RGPD =====================

    /// <summary>
    /// Todo lo relativo a un cliente, por apartados: la fila de <c>Clientes</c>, sus cuentas
    /// bancarias, matrículas, cuotas, facturas, líneas, cobros, envíos, bonos y consumos, citas,
    /// accesos, comunicaciones y documentos anexados. Los valores binarios (foto, documentos)
    /// se devuelven como texto BASE64 para embeberlos en un JSON «todo-en-uno».
    /// </summary>
    public Dictionary<string, List<Dictionary<string, object?>>> DatosCompletos(int clienteId)
    {
        // The returned client is not used; the call is made only so a missing client throws before
        // any query runs.
        Cliente(clienteId); // verifica que existe
        // Each key from Secciones gets an entry, with an empty list when the query returns no
        // rows.
        var r = new Dictionary<string, List<Dictionary<string, object?>>>();
        using var con = Db.Abrir();
        // All sections run in array order on the same open connection, each with the client id
        // bound to @c.
        foreach (var (clave, sql) in Secciones)
        {
            var filas = new List<Dictionary<string, object?>>();
            using var cmd = Cmd(con, sql);
            cmd.Parameters.AddWithValue("@c", clienteId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var fila = new Dictionary<string, object?>();
                for (int i = 0; i < rd.FieldCount; i++)
                {
                    // DBNull becomes null, byte arrays become Base64 text, and any other value is
                    // stored as the reader returns it, keyed by column name.
                    var val = rd.GetValue(i);
                    fila[rd.GetName(i)] = val == DBNull.Value ? null
                                : val is byte[] b ? Convert.ToBase64String(b) : val;
                }
                filas.Add(fila);
            }
            r[clave] = filas;
        }
        return r;
    }

    /// <summary>
    /// Exportación RGPD a carpeta propia: crea una subcarpeta con nombre
    /// «Datos_{Apellidos}_{Nombre}_{cliente_id}_{yyyyMMdd_HHmmss}» y escribe (sin comprimir) el JSON
    /// «todo-en-uno» (<c>datos_cliente.json</c>) y un CSV por cada apartado con datos.
    /// Pensado para el derecho de acceso a los datos personales (art. 15 RGPD). Los valores
    /// binarios solo van en el JSON. Devuelve la ruta de la subcarpeta creada.
    /// Instante inyectable para prueba.
    /// </summary>
    public string Exportar(int clienteId, string carpetaDestino, DateTime? ahora = null)
    {
        // The export permission is checked first, then the client's existence, then the
        // destination. No files are touched until all three pass.
        PermisosService.Exigir("clientes.exportar");
        var c = Cliente(clienteId);
        if (string.IsNullOrWhiteSpace(carpetaDestino))
            throw new ReglaNegocioException("Elija la carpeta donde guardar los datos.");
        // Data is gathered before the folder is created, so a failing query leaves no empty folder
        // behind.
        var datos = DatosCompletos(clienteId);

        var ahoraT = ahora ?? DateTime.Now;
        // The timestamp uses invariant digits, so repeated exports of the same client get
        // different folders as long as they happen at different seconds.
        string carpeta = $"Datos_{c.Apellidos}_{c.Nombre}_{clienteId}_{ahoraT.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}";
        // Characters that are invalid in file names are replaced with '_', and spaces are replaced
        // next. Apellidos "A B", Nombre "C" and id 7 give a name starting "Datos_A_B_C_7_".
        foreach (var bad in Path.GetInvalidFileNameChars()) carpeta = carpeta.Replace(bad, '_');
        string rutaSub = Path.Combine(carpetaDestino, carpeta.Replace(' ', '_'));
        Directory.CreateDirectory(rutaSub);

        var json = new Dictionary<string, object?>
        {
            ["exportado"] = ahoraT.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["cliente_id"] = clienteId,
            ["descripcion"] = "Datos personales del cliente guardados en Zalvolin (derecho de acceso, art. 15 RGPD).",
            ["datos"] = datos,
        };
        var opciones = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        File.WriteAllText(Path.Combine(rutaSub, "datos_cliente.json"),
            JsonSerializer.Serialize(json, opciones), new UTF8Encoding(false));

        // Un CSV por apartado; las columnas binarias solo indican que el dato está en el JSON.
        foreach (var kv in datos)
        {
            // The columns are the union of keys across all rows, in first-seen order. A section
            // with no rows has no columns and therefore gets no CSV file.
            var columnas = kv.Value.SelectMany(f => f.Keys).Distinct().ToList();
            if (columnas.Count == 0) continue;
            var informe = new Informe { Titulo = kv.Key };
            foreach (var col in columnas)
                informe.Columnas.Add(new InformeColumna(col, false, 1));
            // EsBinaria is called with the section key, so a "foto" or "archivo" column is treated
            // as binary only inside its own section.
            var binarias = new HashSet<string>(columnas.Where(col => EsBinaria(kv.Key, col)));
            foreach (var f in kv.Value)
            {
                // A binary cell shows a pointer to the JSON when a value exists and stays empty
                // when it is null. Other cells are converted with invariant culture, so decimals
                // use a dot.
                informe.Filas.Add(columnas.Select<string, object?>(col =>
                {
                    if (binarias.Contains(col))
                        return f.TryGetValue(col, out var b) && b is not null ? "(binario: ver JSON)" : null;
                    return f.TryGetValue(col, out var o) ? Convert.ToString(o, CultureInfo.InvariantCulture) : null;
                }).ToArray());
            }
            // Each CSV is named after its section key, for example cobros.csv.
            informe.GuardarCsv(Path.Combine(rutaSub, kv.Key + ".csv"));
        }

        return rutaSub;
    }

    /// <summary>
    /// This culture is used for dates, numbers and month names in the certificates and in the
    /// duplicate's memo.
    /// </summary>
    static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    // Apartados y su SELECT, parametrizado por cliente_id. Las matrículas, las facturas, las
    // sesiones de bono consumidas, las reservas y los accesos con sus relaciones; cada fila lleva
    // el identificador que las enlaza.
    static readonly (string Clave, string Sql)[] Secciones =
    {
        ("cliente",          "SELECT * FROM Clientes WHERE id=@c"),
        ("cuentas_bancarias","SELECT * FROM Cliente_Cuenta_Bancaria WHERE cliente_id=@c ORDER BY id"),
        ("matriculas",       "SELECT m.*, a.nombre AS actividad FROM Matriculas m LEFT JOIN Actividades a ON a.id = m.actividad_id WHERE m.cliente_id=@c ORDER BY m.id"),
        ("cuotas",           "SELECT * FROM Cuotas WHERE cliente_id=@c ORDER BY periodo_desde, id"),
        ("facturas",         "SELECT * FROM v_facturas_estado WHERE cliente_id=@c ORDER BY fecha_expedicion, id"),
        ("lineas_factura",   "SELECT l.* FROM Factura_Lineas l JOIN Facturas f ON f.id = l.factura_id WHERE f.cliente_id=@c ORDER BY l.factura_id, l.orden, l.id"),
        ("cobros",           "SELECT p.* FROM Pagos p JOIN Facturas f ON f.id = p.factura_id WHERE f.cliente_id=@c ORDER BY p.fecha, p.id"),
        ("envios_factura",   "SELECT e.* FROM Facturas_Envios e JOIN Facturas f ON f.id = e.factura_id WHERE f.cliente_id=@c ORDER BY e.id"),
        ("bonos",            "SELECT * FROM v_bonos WHERE cliente_id=@c ORDER BY id"),
        ("sesiones_bono",    "SELECT k.* FROM Bono_Consumos k JOIN Bonos b ON b.id = k.bono_id WHERE b.cliente_id=@c ORDER BY k.fecha_hora, k.id"),
        // Reservas de sesiones, con la fecha, el horario y la actividad de la sesión
        ("citas",            "SELECT r.*, s.fecha, s.hora_inicio, s.hora_fin, a.nombre AS actividad FROM Reservas r\r\n                        JOIN Sesiones s ON s.id = r.sesion_id JOIN Horarios h ON h.id = s.horario_id LEFT JOIN Actividades a ON a.id = h.actividad_id\r\n                        WHERE r.cliente_id=@c ORDER BY s.fecha, r.id"),
        ("accesos",          "SELECT * FROM Accesos WHERE cliente_id=@c ORDER BY fecha_hora, id"),
        ("comunicaciones",   "SELECT * FROM Comunicaciones WHERE cliente_id=@c ORDER BY fecha_hora, id"),
        ("documentos",       "SELECT * FROM Documentos_Cliente WHERE cliente_id=@c ORDER BY fecha, id"),
    };

    /// <summary>
    /// Only these two section and column pairs are treated as binary. A column renamed here or in
    /// Secciones would appear in its CSV as Base64 text instead of the placeholder.
    /// </summary>
    private static bool EsBinaria(string seccion, string columna)
        => (seccion == "cliente" && columna == "foto") || (seccion == "documentos" && columna == "archivo");
}
