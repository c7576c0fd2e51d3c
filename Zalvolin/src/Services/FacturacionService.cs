/*
 * Carries an invoice from draft through issue to cancellation, or to a negative corrective draft.
 * It also records payments and refunds and can undo them, turns active enrolments into fee
 * periods, and turns fees into invoice lines. Every draft save validates the lines and
 * recalculates totals with CalculadoraFactura. Emitir recalculates, validates, stores the draft,
 * asks the repository to issue it and then fires AlEmitir. Payment operations reload the invoice,
 * so their limits use stored figures. Permission checks are skipped while a VentaDelegada scope is
 * open on the calling thread; licence checks still run.
 */
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Ciclo de vida completo de la factura: borrador → emisión → anulación/rectificación,
/// cobros y generación de cuotas.
/// </summary>
public class FacturacionService
{
    /// <summary>
    /// Invoked with the issued invoice returned by the repository, after it is stored; an exception
    /// thrown here leaves Emitir after the invoice is already issued.
    /// </summary>
    public Action<Factura>? AlEmitir { get; set; }
/// <summary>
/// Invoked after the cancellation is stored, with the invoice reloaded by id.
/// </summary>
public Action<Factura>? AlAnular { get; set; }
/// <summary>
/// Ámbito en el que emitir y cobrar no exigen permiso del usuario (procesos internos):
/// <code>using (FacturacionService.VentaDelegada()) { ... }</code>
/// </summary>
[ThreadStatic] private static int _ventaDelegada;
/// <summary>
/// Each scope decrements the thread's counter once. The _liberado flag turns a second Dispose into
/// a no-op, so with two scopes open, disposing one twice still leaves a count of 1.
/// </summary>
private sealed class Ambito : IDisposable
{
    private bool _liberado;
    public void Dispose() { if (_liberado) return; _liberado = true; _ventaDelegada--; }
}
/// <summary>
/// The counter is ThreadStatic, so only the calling thread is covered. Work moved to another thread
/// inside the using block sees a count of 0 and is checked normally. Scopes may nest, and checks
/// resume only once every scope is disposed.
/// </summary>
public static IDisposable VentaDelegada() { _ventaDelegada++; return new Ambito(); }
/// <summary>
/// Any count above 0 waives the permission check; licence checks are not affected.
/// </summary>
private static void ExigirSalvoVenta(string permiso)
{
    if (_ventaDelegada == 0) PermisosService.Exigir(permiso);
}
private readonly FacturasRepository _facturas;
    private readonly CuotasRepository _cuotas;

    /// <summary>
    /// Builds its own repositories; the other constructor lets callers share instances.
    /// </summary>
    public FacturacionService() : this(new FacturasRepository(), new CuotasRepository()) { }

    public FacturacionService(FacturasRepository facturas, CuotasRepository cuotas)
    {
        _facturas = facturas;
        _cuotas = cuotas;
    }

    public FacturasRepository Repositorio => _facturas;

    // ------------------------------------------------------------------
    // Borradores
    // ------------------------------------------------------------------

    /// <summary>Crea un borrador vacío sobre la serie indicada.</summary>
    public Factura NuevoBorrador(int? clienteId = null, string serie = "FA")
    {
        // An unknown series code fails before anything is built. The series type picks the invoice
        // type: simplificada gives F2, rectificativa gives R1, anything else gives F1.
        var s = _facturas.ObtenerSerie(serie) ?? throw new InvalidOperationException($"No existe la serie {serie}.");
        var f = new Factura
        {
            SerieId = s.Id,
            SerieCodigo = s.Codigo,
            Tipo = s.Tipo == "simplificada" ? "F2"
                 : s.Tipo == "rectificativa" ? "R1" : "F1",
            ClienteId = clienteId,
            CreadoPor = Session.UserId > 0 ? Session.UserId : null,
        };
        // When the client is found, its name and payment method are copied in. An unknown id keeps
        // ClienteId with neither filled, and ValidarEmision reports it later for non-F2 types.
        if (clienteId != null)
        {
            var c = ClienteRepository.GetById(clienteId.Value);
            if (c != null)
            {
                // Trim drops the trailing gap when the surname is empty, e.g. Nombre "Ana" and
                // empty Apellidos give "Ana".
                f.ClienteNombre = $"{c.Nombre} {c.Apellidos}".Trim();
                f.FormaPago = FormaPagoDeCliente(c.FormaPago);
            }
        }
        return f;
    }

    /// <summary>Guarda el borrador con sus totales recalculados. Devuelve el id.</summary>
    public int Guardar(Factura f)
    {
        // Order matters: the editability check runs first, then the licence check, then every line
        // error is collected into one message. Totals are computed only after the lines are valid,
        // so stored totals always match the stored lines.
        if (!f.EsEditable) throw new InvalidOperationException("Solo se pueden modificar facturas en borrador.");
        ExigirNuevaFacturaPermitida(f);
        var errores = f.Lineas.SelectMany(CalculadoraFactura.Validar).ToList();
        if (errores.Count > 0) throw new ReglaNegocioException(string.Join(Environment.NewLine, errores));
        CalculadoraFactura.Calcular(f);
        return _facturas.GuardarBorrador(f);
    }

    public void EliminarBorrador(int id) => _facturas.EliminarBorrador(id);

    // ------------------------------------------------------------------
    // Emisión
    // ------------------------------------------------------------------

    /// <summary>
    /// Exige que la licencia permita ventas para las facturas nuevas que no proceden por completo
    /// de cuotas. Las facturas ya guardadas y las rectificativas no se comprueban.
    /// </summary>
    private static void ExigirNuevaFacturaPermitida(Factura f)
    {
        // Saved invoices and corrective ones pass, and so does a non-empty invoice whose every
        // line comes from a fee. One fee line plus one free line still needs the licence, and so
        // does an empty new invoice.
        if (f.Id > 0 || f.EsRectificativa) return;
        if (f.Lineas.Count > 0 && f.Lineas.All(l => l.CuotaId != null)) return;
        Licencias.LicenciaService.ExigirVentaPermitida("crear facturas nuevas");
    }

    /// <summary>Errores por los que la factura no se puede emitir.</summary>
    public List<string> ValidarEmision(Factura f)
    {
        // Gathers all problems instead of stopping at the first; an empty list means the invoice
        // can be issued.
        var errores = new List<string>();
        if (f.Estado != EstadoFactura.Borrador) errores.Add("La factura ya está emitida o anulada.");
        if (f.Lineas.Count == 0) errores.Add("La factura no tiene líneas.");
        errores.AddRange(f.Lineas.SelectMany(CalculadoraFactura.Validar));

        // Only non-F2 types need an existing client with a NIF, so a simplified invoice may have
        // no client.
        if (f.Tipo != "F2" && f.Tipo != "R5")
        {
            if (f.ClienteId == null) errores.Add("Una factura completa necesita un cliente.");
            else
            {
                var c = ClienteRepository.GetById(f.ClienteId.Value);
                if (c == null) errores.Add("El cliente no existe.");
                else if (string.IsNullOrWhiteSpace(c.Nif))
                    errores.Add("El cliente no tiene NIF: necesario en una factura completa.");
            }
        }

        // A corrective invoice needs its link and a reason, and may total zero or less. An
        // ordinary invoice must total above zero, so one for 0.00 is rejected.
        if (f.EsRectificativa)
        {
            if (f.FacturaRectificadaId == null) errores.Add("Una rectificativa debe indicar la factura que rectifica.");
            if (string.IsNullOrWhiteSpace(f.MotivoRectificacion)) errores.Add("Indique el motivo de la rectificación.");
        }
        else if (f.Total <= 0)
        {
            errores.Add("El total de una factura ordinaria debe ser mayor que 0 (use una rectificativa para abonos).");
        }
        return errores;
    }

    /// <summary>
    /// Emite la factura: la guarda y la pasa a emitida con la fecha indicada.
    /// </summary>
    public Factura Emitir(Factura f, DateTime? fecha = null)
    {
        // The permission check is waived inside a delegated scope, but both licence checks always
        // run.
        ExigirSalvoVenta("facturas.emitir");
        Licencias.LicenciaService.ExigirEscritura("emitir facturas");
        ExigirNuevaFacturaPermitida(f);
        // Totals are recalculated first because ValidarEmision reads Total.
        CalculadoraFactura.Calcular(f);
        var errores = ValidarEmision(f);
        if (errores.Count > 0) throw new ReglaNegocioException(string.Join(Environment.NewLine, errores));

        // The draft is stored before the repository issues it by id, so the current lines and
        // totals are what get issued. The date defaults to today.
        _facturas.GuardarBorrador(f);
        var emitida = _facturas.Emitir(f.Id, fecha ?? DateTime.Today);
        AlEmitir?.Invoke(emitida);
        return emitida;
    }

    /// <summary>Anula una factura (no se borra: la ley prohíbe eliminar facturas emitidas).</summary>
    public void Anular(int id, string motivo)
    {
        // Requires permission even inside a delegated scope; the reason is trimmed before it is
        // stored.
        PermisosService.Exigir("facturas.anular");
        if (string.IsNullOrWhiteSpace(motivo)) throw new ReglaNegocioException("Indique el motivo de la anulación.");
        _facturas.Anular(id, motivo.Trim());
        AlAnular?.Invoke(_facturas.Obtener(id)!);
    }

    /// <summary>
    /// Crea el borrador que rectifica una factura emitida (importes en negativo).
    /// El resultado hay que <see cref="Emitir"/>lo tras revisarlo.
    /// </summary>
    public Factura CrearRectificativa(int facturaId, string motivo)
    {
        // Uses the cancellation permission. Only issued, non-corrective invoices can be corrected,
        // so a correction always points at an original.
        PermisosService.Exigir("facturas.anular");
        var original = _facturas.Obtener(facturaId) ?? throw new InvalidOperationException("La factura no existe.");
        if (original.Estado != EstadoFactura.Emitida)
            throw new ReglaNegocioException("Solo se rectifican facturas emitidas.");
        if (original.EsRectificativa)
            throw new ReglaNegocioException("No se puede rectificar una rectificativa; rectifique la original.");

        // Uses series R, then overrides the series-derived type: an F2 original gives R5, any
        // other gives R1.
        var r = NuevoBorrador(original.ClienteId, serie: "R");
        r.Tipo = original.Tipo == "F2" ? "R5" : "R1";
        r.FacturaRectificadaId = original.Id;
        // An empty reason falls back to a text naming the original's number.
        r.MotivoRectificacion = string.IsNullOrWhiteSpace(motivo)
            ? $"Rectifica la factura {original.NumeroCompleto}" : motivo.Trim();
        r.FormaPago = original.FormaPago;
        r.Origen = original.Origen;
        r.Notas = $"Rectifica la factura {original.NumeroCompleto} de {original.FechaExpedicion:d}.";

        // Each line is copied with its ids cleared so it is stored as new, and its quantity is
        // negated. For example, 2 units at 40 become -2 at 40, giving a negative total.
        foreach (var l in original.Lineas)
        {
            var c = l.Clonar();
            c.Id = 0;
            c.FacturaId = 0;
            c.CuotaId = null; // los abonos no deben reclamar cobro de la cuota original
            c.Cantidad = -l.Cantidad;
            r.Lineas.Add(c);
        }
        // Stored through Guardar, so lines are validated and totals recalculated. It is then
        // reloaded and returned still as a draft, to be issued separately.
        Guardar(r);
        return _facturas.Obtener(r.Id)!;
    }

    // ------------------------------------------------------------------
    // Cobros
    // ------------------------------------------------------------------

    /// <summary>Registra un cobro. No puede superar lo pendiente.</summary>
    public Pago RegistrarCobro(int facturaId, decimal importe, FormaPago metodo, DateTime? fecha = null, string? referencia = null)
    {
        // The permission check is waived inside a delegated scope, but the write licence always
        // applies.
        ExigirSalvoVenta("facturas.cobrar");
        Licencias.LicenciaService.ExigirEscritura("registrar cobros");
        var f = _facturas.Obtener(facturaId) ?? throw new InvalidOperationException("La factura no existe.");
        if (f.Estado != EstadoFactura.Emitida) throw new ReglaNegocioException("Solo se cobran facturas emitidas.");
        // Rounding happens before the checks, so an amount that rounds to zero is rejected. The
        // cap on the pending amount applies only when Total is above zero; other totals accept any
        // positive amount.
        importe = CalculadoraFactura.Redondear(importe);
        if (importe <= 0) throw new ReglaNegocioException("El importe debe ser mayor que 0.");
        if (f.Total > 0 && importe > f.Pendiente)
            throw new ReglaNegocioException($"El importe ({importe:C2}) supera lo pendiente ({f.Pendiente:C2}).");

        // Only the date part is kept, and the user is recorded only when the session id is
        // positive.
        var pago = new Pago
        {
            FacturaId = facturaId,
            Tipo = TipoPago.Cobro,
            Importe = importe,
            Metodo = metodo,
            Fecha = (fecha ?? DateTime.Today).Date,
            Referencia = referencia,
            UsuarioId = Session.UserId > 0 ? Session.UserId : null,
        };
        _facturas.InsertarPago(pago);
        return pago;
    }

    /// <summary>Registra una devolución (reduce lo cobrado).</summary>
    public Pago RegistrarDevolucion(int facturaId, decimal importe, string? motivo)
    {
        // A refund is capped at what has been collected: with 50 collected, 60 fails and 50
        // passes. The method is taken from the invoice's payment method, not from a parameter.
        var f = _facturas.Obtener(facturaId) ?? throw new InvalidOperationException("La factura no existe.");
        importe = CalculadoraFactura.Redondear(importe);
        if (importe <= 0 || importe > f.Cobrado)
            throw new ReglaNegocioException($"La devolución debe estar entre 0 y lo cobrado ({f.Cobrado:C2}).");
        var pago = new Pago
        {
            FacturaId = facturaId,
            Tipo = TipoPago.Devolucion,
            Importe = importe,
            Metodo = f.FormaPago,
            Notas = motivo,
        };
        _facturas.InsertarPago(pago);
        return pago;
    }

    /// <summary>
    /// Los pagos de la factura que admiten deshacerse, en el orden en que hay que hacerlo
    /// (los últimos antes), con el motivo por el que no se admite el resto.
    /// </summary>
    public List<PagoDeshacible> PagosDeshacibles(int facturaId)
    {
        var f = _facturas.Obtener(facturaId) ?? throw new ReglaNegocioException("La factura no existe.");
        // Newest first by date, then by id for payments on the same day; this is the order in
        // which they must be undone.
        return f.Pagos
            .OrderByDescending(p => p.Fecha).ThenByDescending(p => p.Id)
            .Select(p => new PagoDeshacible { Pago = p, Motivo = MotivoNoDeshacible(f, p) })
            .ToList();
    }

    private static string? MotivoNoDeshacible(Factura f, Pago p)
    {
        // SEPA batch and reconciled payments are blocked whatever their type. A refund has no
        // further condition.
        if (p.RemesaId != null) return "Procede de una remesa SEPA: gestione la devolución desde Remesas.";
        if (p.Conciliado) return "Ya está conciliado con el banco.";
        if (p.Tipo == TipoPago.Cobro)
        {
            // Un cobro no se borra si dejaría el saldo negativo con una devolución vigente detrás.
            var resto = f.Pagos.Where(x => x.Id != p.Id).Sum(x => x.Tipo == TipoPago.Cobro ? x.Importe : -x.Importe);
            if (resto < 0) return "Hay devoluciones que dependen de este cobro: deshágalas antes.";
        }
        return null;
    }

    /// <summary>Deshace un cobro/devolución por id. La operación queda en la pista de auditoría.</summary>
    public Pago DeshacerCobro(int pagoId, string? motivo = null)
    {
        Licencias.LicenciaService.ExigirEscritura("deshacer cobros");
        // The block reason is recomputed from the stored invoice, so a stale list on screen cannot
        // bypass the rules.
        var p = _facturas.ObtenerPago(pagoId) ?? throw new ReglaNegocioException("El pago ya no existe.");
        var motivoBloqueo = MotivoNoDeshacible(_facturas.Obtener(p.FacturaId)!, p);
        if (motivoBloqueo != null) throw new ReglaNegocioException(motivoBloqueo);
        string tipo = p.Tipo == TipoPago.Cobro ? "Cobro" : "Devolución";
        string quien = string.IsNullOrWhiteSpace(Session.Username) ? "sistema" : Session.Username;
        // The audit text records local time, the user name ("sistema" when blank), the type,
        // amount, method code and payment date, plus the reason when one is given. It is passed to
        // the repository together with the deletion.
        string detalle = $"{DateTime.Now:yyyy-MM-dd HH:mm} · {quien}: {tipo} deshecho de {p.Importe:N2} "
            + $"({Codigo.De(p.Metodo)}, del {p.Fecha:yyyy-MM-dd})"
            + (string.IsNullOrWhiteSpace(motivo) ? "." : $". Motivo: {motivo.Trim()}");
        _facturas.EliminarPago(pagoId, detalle);
        return p;
    }

    /// <summary>
    /// Deshace el último cobro de la factura.
    /// Devuelve null si no hay ningún cobro directamente deshacible.
    /// </summary>
    public Pago? DeshacerUltimoCobro(int facturaId, string? motivo = null)
    {
        // Takes the first allowed collection in newest-first order. Refunds are never picked, and
        // blocked newer collections are passed over for an older allowed one.
        var ultimo = PagosDeshacibles(facturaId)
            .FirstOrDefault(x => x.Permitido && x.Pago.Tipo == TipoPago.Cobro);
        return ultimo == null ? null : DeshacerCobro(ultimo.Pago.Id, motivo);
    }

    /// <summary>Cobra de una vez lo pendiente de varias facturas (caja rápida).</summary>
    public int CobrarPendiente(IEnumerable<int> facturaIds, FormaPago metodo, DateTime? fecha = null)
    {
        // Missing, non-issued and fully paid invoices are skipped silently. Each remaining invoice
        // gets one payment of its whole pending amount, and n counts those payments. A failure
        // stops the loop, and earlier payments stay stored.
        int n = 0;
        foreach (var id in facturaIds)
        {
            var f = _facturas.Obtener(id);
            if (f == null || f.Estado != EstadoFactura.Emitida || f.Pendiente <= 0) continue;
            RegistrarCobro(id, f.Pendiente, metodo, fecha);
            n++;
        }
        return n;
    }

    // ------------------------------------------------------------------
    // Cuotas
    // ------------------------------------------------------------------

    /// <summary>
    /// Genera en cuota los periodos que falten de las matrículas activas hasta <paramref name="hasta"/>.
    /// </summary>
    public int GenerarCuotas(DateTime hasta, int? clienteId = null, DateTime? desdeMinimo = null, int? matriculaId = null)
    {
        // Periods are built for each active enrolment, optionally for one client or one enrolment.
        // Those starting before desdeMinimo are dropped, and duplicates are left to
        // InsertarSiNoExisten, whose result is returned.
        Licencias.LicenciaService.ExigirVentaPermitida("generar cuotas nuevas");
        var nuevas = new List<Cuota>();
        foreach (var m in _cuotas.MatriculasActivas(clienteId, matriculaId))
        {
            foreach (var q in CalcularPeriodos(m, hasta.Date))
            {
                if (desdeMinimo != null && q.PeriodoDesde < desdeMinimo.Value.Date) continue;
                nuevas.Add(q);
            }
        }
        return _cuotas.InsertarSiNoExisten(nuevas);
    }

    /// <summary>
    /// Periodos de cuota de una matrícula desde su inicio hasta <paramref name="hasta"/> inclusive.
    /// </summary>
    public static IEnumerable<Cuota> CalcularPeriodos(CuotasRepository.MatriculaParaCuotas m, DateTime hasta)
    {
        // es-ES gives Spanish month names for the monthly labels.
        var cultura = new System.Globalization.CultureInfo("es-ES");
        for (int n = 0; n < 1200; n++) // tope de seguridad
        {
            // Every start is computed from FechaDesde rather than from the previous period, so
            // month-end days don't drift. For example, FechaDesde 15 Jan with Frecuencia 3 gives
            // starts of 15 Jan and 15 Apr, and the first period ends 14 Apr.
            var desde = m.FechaDesde.AddMonths(n * m.Frecuencia);
            if (desde > hasta) yield break;
            // FechaHasta is exclusive: a period that starts on it is not produced. Periods before
            // FacturarDesde are skipped but still advance n.
            if (m.FechaHasta != null && desde >= m.FechaHasta.Value) yield break;
            if (m.FacturarDesde != null && desde < m.FacturarDesde.Value) continue;

            var fin = m.FechaDesde.AddMonths((n + 1) * m.Frecuencia).AddDays(-1);
            // The last period is cut to the day before FechaHasta. For example, quarterly from 15
            // Jan with FechaHasta 1 Mar ends on the last day of February.
            if (m.FechaHasta != null && fin >= m.FechaHasta.Value)
                fin = m.FechaHasta.Value.AddDays(-1);

            // Monthly periods are labelled with the month and year in title case; other
            // frequencies show both dates.
            string etiqueta = m.Frecuencia == 1
                ? cultura.TextInfo.ToTitleCase(desde.ToString("MMMM yyyy", cultura))
                : $"{desde:dd/MM/yyyy}–{fin:dd/MM/yyyy}";

            var cuota = CuotaDe(m);
            cuota.PeriodoDesde = desde;
            cuota.PeriodoHasta = fin;
            cuota.Concepto = $"{m.Actividad} · {etiqueta}";
            yield return cuota;
        }
    }

    /// <summary>Cuota con las condiciones de su matrícula, sin periodo.</summary>
    private static Cuota CuotaDe(CuotasRepository.MatriculaParaCuotas m) => new()
    {
        MatriculaId = m.Id,
        ClienteId = m.ClienteId,
        ActividadId = m.ActividadId,
        Precio = m.Precio,
        DescuentoPct = m.DescuentoPct,
        TipoIva = m.TipoIva,
    };

    /// <summary>Importe de una cuota con las condiciones de su matrícula.</summary>
    public static decimal ImporteCuota(CuotasRepository.MatriculaParaCuotas m)
        => CalculadoraFactura.TotalCuota(CuotaDe(m));

    /// <summary>Cuotas pendientes.</summary>
    public List<Cuota> CuotasPendientes(int? clienteId = null, DateTime? hasta = null)
        => _cuotas.Pendientes(clienteId, hasta, incluirReservadas: false);

    // ------------------------------------------------------------------
    // Facturación masiva
    // ------------------------------------------------------------------

    /// <summary>Línea que factura una cuota (concepto con el periodo).</summary>
    public static FacturaLinea LineaDeCuota(Cuota q) => new()
    {
        Tipo = TipoLinea.Cuota,
        MatriculaId = q.MatriculaId,
        ActividadId = q.ActividadId,
        PeriodoDesde = q.PeriodoDesde,
        PeriodoHasta = q.PeriodoHasta,
        Concepto = q.Concepto,
        Cantidad = 1,
        PrecioUnitario = q.Precio,
        DescuentoPct = q.DescuentoPct,
        TipoIva = q.TipoIva,
        CausaExencion = q.TipoIva == 0 ? "E1" : "",
        CuotaId = q.Id,
    };

    /// <summary>
    /// Factura las cuotas pendientes hasta una fecha, agrupadas por alumno o una factura por cuota.
    /// Devuelve los ids de las facturas creadas.
    /// </summary>
    public List<int> FacturarCuotasPendientes(DateTime hasta, bool agruparPorCliente = true,
        bool emitir = false, DateTime? fechaEmision = null)
    {
        var creadas = new List<int>();
        // Takes fees up to hasta that are not yet invoiced. Grouping gives one invoice per client
        // holding all of that client's fees; otherwise each fee gets its own invoice.
        var pendientes = _cuotas.Pendientes(null, hasta.Date, incluirReservadas: false);
        var grupos = agruparPorCliente
            ? pendientes.GroupBy(q => q.ClienteId).Select(g => g.ToList()).ToList()
            : pendientes.Select(q => new List<Cuota> { q }).ToList();

        foreach (var grupo in grupos)
        {
            // Client and payment method come from the first fee, on the default series. The
            // operation date is the earliest period start, and the due date is 15 days after the
            // issue date, e.g. an issue on 1 Mar is due 16 Mar.
            var f = NuevoBorrador(grupo[0].ClienteId);
            f.Origen = "cuotas";
            f.FechaOperacion = grupo.Min(q => q.PeriodoDesde);
            f.FechaVencimiento = (fechaEmision ?? DateTime.Today).AddDays(15);
            foreach (var q in grupo) f.Lineas.Add(LineaDeCuota(q));
            // Each invoice is saved as a draft. With emitir it is issued only if it validates;
            // otherwise it stays a draft and its id is still returned.
            Guardar(f);
            if (emitir && ValidarEmision(f).Count == 0) Emitir(f, fechaEmision);
            creadas.Add(f.Id);
        }
        return creadas;
    }

    /// <summary>Forma de pago asumida a partir del texto libre de la ficha del alumno.</summary>
    public static FormaPago FormaPagoDeCliente(string? formaPago)
    {
        // Blank text means cash. Matching is case-insensitive on the trimmed text, by prefix, or
        // anywhere for sepa; for example, "Domiciliación bancaria" gives Domiciliacion. Other text
        // goes to Codigo.A, with cash as the fallback.
        if (string.IsNullOrWhiteSpace(formaPago)) return FormaPago.Efectivo;
        var t = formaPago.Trim().ToLowerInvariant();
        if (t.StartsWith("domic") || t.Contains("sepa")) return FormaPago.Domiciliacion;
        if (t.StartsWith("tarj") || t.StartsWith("card")) return FormaPago.Tarjeta;
        if (t.StartsWith("transf")) return FormaPago.Transferencia;
        return Codigo.A(t, FormaPago.Efectivo);
    }
}

/// <summary>Pago de una factura con el motivo por el que no se puede deshacer (null si se puede).</summary>
public sealed class PagoDeshacible
{
    public Pago Pago { get; set; } = null!;
    public string? Motivo { get; set; }
    /// <summary>
    /// True exactly when no blocking reason is set.
    /// </summary>
    public bool Permitido => Motivo == null;
}

/// <summary>Errores de negocio mostrables al usuario.</summary>
public class ReglaNegocioException : Exception
{
    public ReglaNegocioException(string mensaje) : base(mensaje) { }
}
