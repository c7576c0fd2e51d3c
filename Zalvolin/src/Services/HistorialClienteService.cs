/*
 * Builds a client's read-only history by running one SQL query per source (client record,
 * enrolments, invoices, payments, passes, bookings, accesses, messages) on a single connection.
 * Each row becomes an EventoHistorial through Agregar. Agregar drops rows without a valid date, so
 * the date filter never sees them. Obtener then filters the whole list by period and sorts it in
 * memory. Attachment bytes are never loaded here. They are fetched one at a time through
 * ArchivoDocumento.
 */
using System.Globalization;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Línea de tiempo del cliente: un listado ORDENADO y de solo lectura que junta en un único punto la
/// alta en el centro, las matrículas (y bajas), las facturas con su rectificación y anulación, los
/// cobros y devoluciones, los bonos vendidos y las sesiones de bono, las reservas, los accesos y los
/// mensajes enviados. NO recalcula nada: aquí solo se lista qué ha pasado, leído de las mismas tablas
/// de siempre.
///
/// Cada evento lleva su categoría, una oración corta por tipo, su fecha y el enlace con su registro
/// de origen. El adjunto de los documentos se descarga aparte bajo demanda.
/// </summary>
public class HistorialClienteService
{
    /// <summary>Categoría de un tipo de evento (la misma agrupación de la rueda de filtros).</summary>
    public static CategoriaHistorial CategoriaDe(TipoEventoHistorial t) => t switch
    {
        TipoEventoHistorial.MatriculaAlta or TipoEventoHistorial.MatriculaBaja => CategoriaHistorial.Matriculas,
        TipoEventoHistorial.FacturaEmitida or TipoEventoHistorial.FacturaAnulada or TipoEventoHistorial.FacturaRectificativa
            => CategoriaHistorial.Facturas,
        TipoEventoHistorial.Cobro or TipoEventoHistorial.Devolucion => CategoriaHistorial.Cobros,
        TipoEventoHistorial.BonoVendido or TipoEventoHistorial.BonoConsumido => CategoriaHistorial.Bonos,
        TipoEventoHistorial.Cita => CategoriaHistorial.Citas,
        TipoEventoHistorial.Acceso => CategoriaHistorial.Accesos,
        TipoEventoHistorial.Comunicacion => CategoriaHistorial.Comunicaciones,
        _ => CategoriaHistorial.Ficha,
    };

    /// <summary>Oración corta por tipo de evento.</summary>
    public static string Texto(TipoEventoHistorial t) => t switch
    {
        TipoEventoHistorial.ClienteAlta => "Alta de cliente",
        TipoEventoHistorial.ClienteBaja => "Baja de cliente",
        TipoEventoHistorial.Documento => "Nota o documento",
        TipoEventoHistorial.MatriculaAlta => "Alta de matrícula",
        TipoEventoHistorial.MatriculaBaja => "Baja de matrícula",
        TipoEventoHistorial.FacturaEmitida => "Factura emitida",
        TipoEventoHistorial.FacturaAnulada => "Factura anulada",
        TipoEventoHistorial.FacturaRectificativa => "Factura rectificativa",
        TipoEventoHistorial.Cobro => "Cobro",
        TipoEventoHistorial.Devolucion => "Devolución",
        TipoEventoHistorial.BonoVendido => "Bono",
        TipoEventoHistorial.BonoConsumido => "Sesión de bono",
        TipoEventoHistorial.Cita => "Cita",
        TipoEventoHistorial.Acceso => "Acceso",
        _ => "Comunicación",
    };

    /// <summary>Nombre de cada rueda en el desplegable de filtros.</summary>
    public static string Texto(CategoriaHistorial c) => c switch
    {
        CategoriaHistorial.Ficha => "Ficha",
        CategoriaHistorial.Matriculas => "Matrículas",
        CategoriaHistorial.Facturas => "Facturas",
        CategoriaHistorial.Cobros => "Cobros",
        CategoriaHistorial.Bonos => "Bonos",
        CategoriaHistorial.Citas => "Citas",
        CategoriaHistorial.Accesos => "Accesos",
        _ => "Comunicaciones",
    };

    /// <summary>
    /// Todos los eventos del cliente, más reciente primero.
    /// <list type="bullet">
    /// <item>El PERÍODO (<paramref name="desde"/> / <paramref name="hasta"/>) se compara con la FECHA del
    /// evento, sin la hora. Un extremo vacío es «sin tope».</item>
    /// <item>Las CATEGORÍAS (<paramref name="categorias"/>) indican qué fuentes se leen; sin ninguna
    /// indicada se leen todas.</item>
    /// </list>
    /// El orden sigue por FECHA Y HORA y, en caso de empate, por el tipo de evento.
    /// </summary>
    public List<EventoHistorial> Obtener(int clienteId, DateTime? desde = null, DateTime? hasta = null,
        IEnumerable<CategoriaHistorial>? categorias = null)
    {
        // With categorias null every category is marked; an empty collection marks none, so no
        // source is read and an empty list is returned.
        var marcadas = new HashSet<CategoriaHistorial>(categorias ?? Enum.GetValues<CategoriaHistorial>());
        var eventos = new List<EventoHistorial>();

        // One connection serves every source query and is disposed before the in-memory filtering
        // and sorting below.
        using (var conn = Db.Abrir())
        {
            // Each source reads all of the client's rows regardless of the period; the date filter
            // applies only after everything is gathered.
            if (marcadas.Contains(CategoriaHistorial.Ficha)) Ficha(conn, clienteId, eventos);
            if (marcadas.Contains(CategoriaHistorial.Matriculas)) Matriculas(conn, clienteId, eventos);
            if (marcadas.Contains(CategoriaHistorial.Facturas)) Facturas(conn, clienteId, eventos);
            if (marcadas.Contains(CategoriaHistorial.Cobros)) Cobros(conn, clienteId, eventos);
            if (marcadas.Contains(CategoriaHistorial.Bonos)) Bonos(conn, clienteId, eventos);
            if (marcadas.Contains(CategoriaHistorial.Citas)) Citas(conn, clienteId, eventos);
            if (marcadas.Contains(CategoriaHistorial.Accesos)) Accesos(conn, clienteId, eventos);
            if (marcadas.Contains(CategoriaHistorial.Comunicaciones)) Comunicaciones(conn, clienteId, eventos);
        }

        // El período mira la FECHA del evento, que es lo que se lee en pantalla.
        return eventos
            .Where(e => (!desde.HasValue || e.Fecha.Date >= desde.Value.Date)
                     && (!hasta.HasValue || e.Fecha.Date <= hasta.Value.Date))
            .OrderByDescending(e => e.Fecha)
            .ThenByDescending(e => (int)e.Tipo)
            .ToList();
    }

    /// <summary>Nombre y contenido del adjunto de un documento, para descargarlo desde la fila. Ninguno
    /// si el documento ya no existe o no llevaba archivo.</summary>
    public (string Nombre, byte[] Bytes)? ArchivoDocumento(int documentoId)
    {
        // Returns null when the row is gone, the blob is NULL or not a byte array, or it has zero
        // length.
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, "SELECT nombre_archivo, archivo FROM Documentos_Cliente WHERE id=@i");
        cmd.Parameters.AddWithValue("@i", documentoId);
        using var r = cmd.ExecuteReader();
        // The order matters: a false Read() stops the check before the row's columns are touched.
        if (!r.Read() || r["archivo"] is not byte[] bytes || bytes.Length == 0) return null;
        var nombre = Sql.Str(r, "nombre_archivo");
        // A blank stored name falls back to a generated one, e.g. documentoId 42 gives
        // "documento_42".
        return (string.IsNullOrWhiteSpace(nombre) ? "documento_" + documentoId : nombre, bytes);
    }

    // ---- fuentes ----

    /// Lee todas las filas de una consulta filtrada por el cliente.
    private static void Leer(System.Data.SQLite.SQLiteConnection conn, string sql, int clienteId,
        Action<System.Data.SQLite.SQLiteDataReader> fila)
    {
        // Every source query must bind the client through the @c parameter, since only that name
        // is set here.
        using var cmd = Sql.Cmd(conn, sql);
        cmd.Parameters.AddWithValue("@c", clienteId);
        // The reader is disposed on return, so the next source query on the same connection starts
        // with no open reader.
        using var r = cmd.ExecuteReader();
        while (r.Read()) fila(r);
    }

    /// Fecha opcional: un valor mal formado se cuenta como «sin fecha».
    /// `FormatException` si el texto no es fecha, `InvalidCastException` si es de otro tipo;
    /// se atrapan las dos.
    private static DateTime? Fecha(System.Data.SQLite.SQLiteDataReader r, string col)
    {
        // Any other exception from reading the column is not caught and reaches the caller of
        // Obtener.
        try { return Sql.FechaN(r, col); } catch (FormatException) { return null; } catch (InvalidCastException) { return null; }
    }

    /// Un evento se ordena por su fecha y hora; cuando la hora no aporta nada (todo el día) se deja a
    /// las 00:00 y la pantalla no la escribe.
    private static bool TieneHora(DateTime f) => f.TimeOfDay != TimeSpan.Zero;

    /// <summary>
    /// Single entry point for building events; callers pass conHora: false for day-level events so
    /// they never show a time.
    /// </summary>
    private static void Agregar(List<EventoHistorial> lista, DateTime? fecha, TipoEventoHistorial tipo,
        string titulo, string? detalle, ReferenciaHistorial referencia, int? id, decimal? importe = null,
        bool? conHora = null)
    {
        // A missing or unreadable date silently drops the event rather than listing it undated.
        if (!fecha.HasValue) return;
        lista.Add(new EventoHistorial
        {
            Fecha = fecha.Value, ConHora = conHora ?? TieneHora(fecha.Value),
            Tipo = tipo, Titulo = titulo, Detalle = detalle,
            Referencia = referencia, ReferenciaId = id, Importe = importe,
        });
    }

    /// Junta las partes no vacías de un resumen con su separador habitual.
    private static string Unir(params string?[] partes) => string.Join(" · ", partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

    /// Fecha de ALTA del cliente —y, si está inactivo, la de baja— y sus notas y documentos.
    private static void Ficha(System.Data.SQLite.SQLiteConnection conn, int c, List<EventoHistorial> l)
    {
        // The WHERE on the primary key yields at most one row, so at most one sign-up and one
        // leaving event.
        Leer(conn, "SELECT id, fecha_alta, fecha_baja, activo FROM Clientes WHERE id=@c", c, r =>
        {
            Agregar(l, Fecha(r, "fecha_alta")?.Date, TipoEventoHistorial.ClienteAlta, "Alta en el centro",
                null, ReferenciaHistorial.Cliente, c, conHora: false);
            // The leaving date is listed only for an inactive client, and if fecha_baja is empty,
            // Agregar drops it.
            if (Sql.Int(r, "activo") == 0)
                Agregar(l, Fecha(r, "fecha_baja")?.Date, TipoEventoHistorial.ClienteBaja, "Baja en el centro",
                    null, ReferenciaHistorial.Cliente, c, conHora: false);
        });

        // con_archivo is computed in SQL so the blob itself is not loaded for the list;
        // ArchivoDocumento loads it on demand.
        Leer(conn, "SELECT id, fecha, descripcion, nombre_archivo, archivo IS NOT NULL AS con_archivo FROM Documentos_Cliente WHERE cliente_id=@c", c, r =>
        {
            var conArchivo = Sql.Int(r, "con_archivo") != 0;
            // A blank description becomes the title "Nota"; without a file the detail is the bare
            // stored name, which may be null.
            Agregar(l, Fecha(r, "fecha"), TipoEventoHistorial.Documento,
                string.IsNullOrWhiteSpace(Sql.Str(r, "descripcion")) ? "Nota" : Sql.Str(r, "descripcion")!,
                conArchivo ? "Archivo: " + Sql.Str(r, "nombre_archivo") : Sql.Str(r, "nombre_archivo"),
                ReferenciaHistorial.Documento, Sql.Int(r, "id"));
        });
    }

    /// Alta y, si la hay, la baja de cada matrícula. La alta lleva el importe y su frecuencia.
    private static void Matriculas(System.Data.SQLite.SQLiteConnection conn, int c, List<EventoHistorial> l)
    {
        // LEFT JOIN keeps enrolments whose activity no longer exists, titled with "(actividad
        // borrada)".
        Leer(conn, @"SELECT m.id, m.fecha_desde, m.fecha_hasta, m.estado, m.total, m.frecuencia, a.nombre
                         FROM Matriculas m LEFT JOIN Actividades a ON a.id = m.actividad_id WHERE m.cliente_id=@c", c, r =>
        {
            var matId = Sql.Int(r, "id");
            var actividad = Sql.Str(r, "nombre") ?? "(actividad borrada)";
            // Values below 1 are lifted to 1, so 0 or an empty column reads as "mensual", while 3
            // gives "cada 3 meses".
            var frec = Math.Max(1, Sql.Int(r, "frecuencia"));
            var total = CalculadoraFactura.Redondear(Sql.Dec(r, "total"));
            var frecTxt = frec == 1 ? "mensual" : $"cada {frec} meses";
            Agregar(l, Fecha(r, "fecha_desde")?.Date, TipoEventoHistorial.MatriculaAlta,
                "Matrícula en " + actividad, OpcionesService.Formatear(total, "€") + " " + frecTxt,
                ReferenciaHistorial.Matricula, matId, conHora: false);
            // A leaving event is added only when estado is exactly "baja", dated by fecha_hasta;
            // other states list the start only.
            if (Sql.Str(r, "estado") == "baja")
                Agregar(l, Fecha(r, "fecha_hasta")?.Date, TipoEventoHistorial.MatriculaBaja,
                    "Baja de " + actividad, null, ReferenciaHistorial.Matricula, matId, conHora: false);
        });
    }

    /// Facturas que no son borrador —las anuladas salen dos veces: la emisión y la anulación—. Las
    /// rectificativas llevan la factura que rectifican y el motivo.
    private static void Facturas(System.Data.SQLite.SQLiteConnection conn, int c, List<EventoHistorial> l)
    {
        // The cancellation date is the newest 'anulacion' record (highest id), and the summary
        // uses the first line by orden then id plus a line count.
        Leer(conn, @"SELECT f.id, f.numero_completo, f.tipo, f.estado, f.fecha_expedicion, f.total_cent, f.motivo_rectificacion,
                                o.numero_completo AS rectificada,
                                (SELECT rf.fecha_hora_huso FROM Registros_Facturacion rf WHERE rf.factura_id = f.id AND rf.tipo = 'anulacion' ORDER BY rf.id DESC LIMIT 1) AS fecha_anulacion,
                                (SELECT concepto FROM Factura_Lineas fl WHERE fl.factura_id = f.id ORDER BY fl.orden, fl.id LIMIT 1) AS concepto,
                                (SELECT COUNT(*) FROM Factura_Lineas fl WHERE fl.factura_id = f.id) AS lineas
                         FROM Facturas f LEFT JOIN Facturas o ON o.id = f.factura_rectificada_id
                         WHERE f.cliente_id=@c AND f.estado <> 'borrador'", c, r =>
        {
            var id = Sql.Int(r, "id");
            var numero = Sql.Str(r, "numero_completo");
            var total = Sql.DeCent(r, "total_cent");
            var fechaEmision = Fecha(r, "fecha_expedicion")?.Date;
            var lineas = Sql.Int(r, "lineas");
            // With concepto "Cuota enero" and 3 lines this gives "Cuota enero y 2 más"; a null
            // concepto concatenates as empty text.
            var resumen = Sql.Str(r, "concepto") + (lineas > 1 ? $" y {lineas - 1} más" : "");

            // A tipo starting with "R" lists as a corrective invoice whose detail is the rectified
            // number and the reason, not the line summary.
            if ((Sql.Str(r, "tipo") ?? "").StartsWith("R", StringComparison.Ordinal))
                Agregar(l, fechaEmision, TipoEventoHistorial.FacturaRectificativa, "Rectificativa " + numero,
                    Unir(string.IsNullOrEmpty(Sql.Str(r, "rectificada")) ? null : "Rectifica " + Sql.Str(r, "rectificada"),
                         Sql.Str(r, "motivo_rectificacion")), ReferenciaHistorial.Factura, id, total, conHora: false);
            else
                Agregar(l, fechaEmision, TipoEventoHistorial.FacturaEmitida, "Factura " + numero, resumen,
                    ReferenciaHistorial.Factura, id, total, conHora: false);

            // A cancelled invoice adds a second event with the same factura id, so it appears both
            // as issued and as cancelled.
            if (Sql.Str(r, "estado") == "anulada")
            {
                var fechaAnulacion = Fecha(r, "fecha_anulacion");
                // The cancellation keeps its time, so ConHora is derived from it; without a record
                // it borrows the issue date at 00:00 and notes that in the detail.
                Agregar(l, fechaAnulacion ?? fechaEmision, TipoEventoHistorial.FacturaAnulada,
                    "Anulada la factura " + numero,
                    fechaAnulacion == null ? "Fecha de anulación no registrada: se muestra la de emisión" : null,
                    ReferenciaHistorial.Factura, id, total);
            }
        });
    }

    /// Una fila por cada PAGO: un cobro, o una devolución cuando el tipo del pago lo indica; la
    /// devolución lleva el importe en negativo.
    private static void Cobros(System.Data.SQLite.SQLiteConnection conn, int c, List<EventoHistorial> l)
    {
        // The inner JOIN selects payments by the invoice's client, so a payment whose invoice row
        // is missing is not listed.
        Leer(conn, @"SELECT p.id, p.factura_id, p.tipo, p.fecha, p.importe_cent, p.metodo, p.referencia, f.numero_completo
                         FROM Pagos p JOIN Facturas f ON f.id = p.factura_id WHERE f.cliente_id=@c", c, r =>
        {
            var esDevolucion = Sql.Str(r, "tipo") == "devolucion";
            var importe = Sql.DeCent(r, "importe_cent");
            // TextoForma shows "Efectivo" for any method value outside its listed cases.
            var metodo = Codigo.A(Sql.Str(r, "metodo"), FormaPago.Efectivo);
            // The event references the invoice id, not the payment id, so the row opens the
            // invoice; a refund of 25 is listed as -25.
            Agregar(l, Fecha(r, "fecha"), esDevolucion ? TipoEventoHistorial.Devolucion : TipoEventoHistorial.Cobro,
                (esDevolucion ? "Devolución de la factura " : "Cobro de la factura ") + Sql.Str(r, "numero_completo"),
                Unir(TextoForma(metodo), Sql.Str(r, "referencia")), ReferenciaHistorial.Factura, Sql.Int(r, "factura_id"),
                esDevolucion ? -importe : importe);
        });
    }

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

    /// Venta del bono y cada sesión descontada —o devuelta, que queda apuntado aparte—.
    private static void Bonos(System.Data.SQLite.SQLiteConnection conn, int c, List<EventoHistorial> l)
    {
        // Solo un bono vendido lleva importe (precio con IVA); uno regalado o importado del programa
        // anterior sale sin importe.
        Leer(conn, @"SELECT b.id, b.nombre, b.sesiones_totales, b.fecha_compra, b.origen, b.anulado, b.precio_cent, b.tipo_iva, b.factura_numero, b.fecha_caducidad
                         FROM v_bonos b WHERE b.cliente_id=@c", c, r =>
        {
            // Passes come from the v_bonos view, while the sessions below join the Bonos table
            // directly.
            var origen = Sql.Str(r, "origen");
            // Only "cortesia" and "importacion" get their own wording; every other origin reads
            // "Vendido".
            var sujeto = origen == "cortesia" ? "Regalado" : origen == "importacion" ? "Importado del programa anterior" : "Vendido";
            // The VAT rate is a percentage, so tipo_iva 21 gives the factor 1.21; a base of 40
            // becomes 48.40 before Redondear.
            var precio = CalculadoraFactura.Redondear(Sql.DeCent(r, "precio_cent") * (1M + Sql.Dec(r, "tipo_iva") / 100M));
            var caducidad = Fecha(r, "fecha_caducidad");
            // A cancelled pass is still listed, with "ANULADO" in its detail, and only origen
            // "venta" carries the price.
            Agregar(l, Fecha(r, "fecha_compra")?.Date, TipoEventoHistorial.BonoVendido,
                $"Bono «{Sql.Str(r, "nombre")}» de {Sql.Int(r, "sesiones_totales")} sesiones",
                Unir(sujeto,
                     string.IsNullOrEmpty(Sql.Str(r, "factura_numero")) ? null : "factura " + Sql.Str(r, "factura_numero"),
                     caducidad.HasValue ? "caduca el " + caducidad.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : null,
                     Sql.Int(r, "anulado") != 0 ? "ANULADO" : null),
                ReferenciaHistorial.Bono, Sql.Int(r, "id"), origen == "venta" ? precio : null, conHora: false);
        });

        // Each session keeps its full timestamp and references bono_id, so the row opens the pass;
        // a returned session is still listed, marked "Devuelta al bono".
        Leer(conn, @"SELECT k.id, k.bono_id, k.fecha_hora, k.anulado, k.notas, b.nombre
                         FROM Bono_Consumos k JOIN Bonos b ON b.id = k.bono_id WHERE b.cliente_id=@c", c, r =>
            Agregar(l, Fecha(r, "fecha_hora"), TipoEventoHistorial.BonoConsumido,
                "Sesión del bono «" + Sql.Str(r, "nombre") + "»",
                Unir(Sql.Int(r, "anulado") != 0 ? "Devuelta al bono" : null, Sql.Str(r, "notas")),
                ReferenciaHistorial.Bono, Sql.Int(r, "bono_id")));
    }

    /// Las reservas salen por el día de la sesión y su hora de inicio.
    private static void Citas(System.Data.SQLite.SQLiteConnection conn, int c, List<EventoHistorial> l)
    {
        // LEFT JOIN on Actividades keeps bookings whose activity is gone; the title then falls
        // back to "Cita de actividad".
        Leer(conn, @"SELECT r.id, r.estado, s.fecha, s.hora_inicio, s.hora_fin, a.nombre
                         FROM Reservas r JOIN Sesiones s ON s.id = r.sesion_id
                         JOIN Horarios h ON h.id = s.horario_id LEFT JOIN Actividades a ON a.id = h.actividad_id
                         WHERE r.cliente_id=@c", c, r =>
        {
            var dia = Fecha(r, "fecha")?.Date;
            // A booking without a readable session date is skipped before any time is added.
            if (dia == null) return;
            // An hora_inicio like "18:30" moves the event to 18:30. An unparsable or empty hour
            // leaves it at 00:00, where TieneHora treats it as a whole-day event.
            if (TimeSpan.TryParse(HorariosRepository.Hora(r, "hora_inicio") ?? "", CultureInfo.InvariantCulture, out var hora))
                dia = dia.Value.Add(hora);
            var estado = Sql.Str(r, "estado");
            // Any estado outside the four known ones is shown as "Pendiente".
            var txt = estado == "asistio" ? "Asistió" : estado == "falto" ? "Faltó" : estado == "cancelada" ? "Cancelada" : estado == "confirmada" ? "Confirmada" : "Pendiente";
            Agregar(l, dia, TipoEventoHistorial.Cita, "Cita de " + (Sql.Str(r, "nombre") ?? "actividad"),
                txt, ReferenciaHistorial.Cita, Sql.Int(r, "id"));
        });
    }

    /// Pasos por el control de acceso: entradas, salidas, denegados y apuntes manuales.
    private static void Accesos(System.Data.SQLite.SQLiteConnection conn, int c, List<EventoHistorial> l)
    {
        // LEFT JOIN lets accesses without an activity appear with just the type in the title, e.g.
        // "Entrada" instead of "Entrada · Pilates".
        Leer(conn, @"SELECT x.id, x.fecha_hora, x.tipo, x.concepto, x.descripcion, a.nombre
                         FROM Accesos x LEFT JOIN Actividades a ON a.id = x.actividad_id WHERE x.cliente_id=@c", c, r =>
        {
            var t = Sql.Str(r, "tipo");
            // Any tipo other than entrada, salida or denegado is shown as a manual entry.
            var txt = t == "entrada" ? "Entrada" : t == "salida" ? "Salida" : t == "denegado" ? "Acceso denegado" : "Apunte manual";
            var concepto = Sql.Str(r, "concepto");
            // The concepto is dropped from the detail when it equals the activity name, which the
            // title already shows.
            Agregar(l, Fecha(r, "fecha_hora"), TipoEventoHistorial.Acceso,
                txt + (string.IsNullOrEmpty(Sql.Str(r, "nombre")) ? "" : " · " + Sql.Str(r, "nombre")),
                Unir(concepto == Sql.Str(r, "nombre") ? null : concepto, Sql.Str(r, "descripcion")),
                ReferenciaHistorial.Acceso, Sql.Int(r, "id"));
        });
    }

    /// Un registro de envío por destinatario y canal, como la pestaña de comunicaciones.
    private static void Comunicaciones(System.Data.SQLite.SQLiteConnection conn, int c, List<EventoHistorial> l)
    {
        // The stored error text is shown only when resultado is exactly "error".
        Leer(conn, "SELECT id, fecha_hora, canal, destino, asunto, resultado, error FROM Comunicaciones WHERE cliente_id=@c", c, r =>
        {
            var canal = ComunicacionesService.TextoCanal(Sql.Str(r, "canal"));
            var resultado = Sql.Str(r, "resultado");
            // A null subject is shown as "(sin asunto)" after the channel name.
            Agregar(l, Fecha(r, "fecha_hora"), TipoEventoHistorial.Comunicacion,
                canal + ": " + (Sql.Str(r, "asunto") ?? "(sin asunto)"),
                Unir(Sql.Str(r, "destino"), ComunicacionesService.TextoResultado(resultado),
                     resultado == "error" ? Sql.Str(r, "error") : null),
                ReferenciaHistorial.Comunicacion, Sql.Int(r, "id"));
        });
    }
}
