/*
 * Turns client enrollments into recurring fees and invoices by combining FacturacionService, which
 * creates fees and issues invoices, with CuotasRepository, which reads and voids fees. The
 * generation entry points work out a billing window and ask the billing service to create any
 * missing fees. FacturarEnBorrador then attaches every pending fee up to the limit to one reusable
 * draft per client, adding its counts to a shared ResultadoGeneracion. Cancellation and single-fee
 * voiding first pull fees out of drafts through QuitarDeBorradores and only then void them.
 * Advance billing runs three steps in order: a preview, creation of the missing fees, and a fresh
 * preview-and-issue of the resulting ids.
 */
namespace Zalvolin.Services;

using Zalvolin.Models;
using Zalvolin.Repositories;

/// <summary>
/// Keeps no state beyond the two collaborators. Every method reads current data from them, so
/// results depend only on the arguments and what is stored.
/// </summary>
public class CuotasAutomaticasService {
    /// <summary>
    /// Used to generate fees, create, save, delete and issue invoices. Its Repositorio handles
    /// invoice lookups.
    /// </summary>
    private readonly FacturacionService _svc;
    private readonly CuotasRepository _cuotas;

    /// <summary>Origen de los borradores generados desde las cuotas.</summary>
    public const string OrigenCuotas = "cuotas";

    /// <summary>Máximo de cuotas que se pueden cobrar por adelantado de una vez.</summary>
    public const int MaxCuotasAdelanto = 36;

    /// <summary>
    /// The parameterless form uses the application-wide billing service from ServiciosApp and a new
    /// repository.
    /// </summary>
    public CuotasAutomaticasService() : this(ServiciosApp.Facturacion, new CuotasRepository()) { }

    public CuotasAutomaticasService(FacturacionService svc, CuotasRepository cuotas) {
        _svc = svc;
        _cuotas = cuotas;
    }

    /// <summary>
    /// Última fecha facturable: <paramref name="diasAntelacion"/> días después del fin del mes en curso.
    /// Ej.: <c>FechaLimite(2026-06-12, 3)</c> devuelve <c>2026-07-03</c>.
    /// </summary>
    public static DateTime FechaLimite(DateTime hoy, int diasAntelacion)
        => new DateTime(hoy.Year, hoy.Month, 1).AddMonths(1).AddDays(-1).AddDays(Math.Max(0, diasAntelacion));

    /// <summary>
    /// Primera fecha facturable por retroactividad: el día 1 del mes que está
    /// <paramref name="mesesRetroactivos"/> meses antes del actual (0 = a partir de este mes).
    /// </summary>
    public static DateTime FechaMinima(DateTime hoy, int mesesRetroactivos)
        => new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-Math.Max(0, mesesRetroactivos));

    // ---------------------------------------------------------------- generación

    /// <summary>
    /// Generación automática periódica: crea las cuotas de todas las matrículas
    /// activas hasta <c>hoy + días</c> y las agrupa en borrador por cliente.
    /// Con la automatización apagada no hace nada. No emite: el operador las revisa.
    /// </summary>
    public ResultadoGeneracion GenerarAutomatico(DateTime hoy, OpcionesCuotasAuto opciones) {
        // A missing or switched-off options object returns a fresh empty result and touches no
        // data.
        if (opciones == null || !opciones.Activa) return new ResultadoGeneracion();

        // FechaLimite clamps negative lead days to zero. With DiasAntelacion 0 the window ends on
        // the last day of the current month; with 10 it ends on the 10th of the next month.
        var hasta = FechaLimite(hoy, opciones.DiasAntelacion);
        // Only this path passes a lower bound. With MesesRetroactivos 2, FechaMinima gives the
        // first day of the month two months back. The count becomes 0 when the licence forbids
        // sales.
        var res = new ResultadoGeneracion {
            CuotasCreadas = GenerarSiPermitido(() => _svc.GenerarCuotas(hasta, desdeMinimo: FechaMinima(hoy, opciones.MesesRetroactivos)))
        };
        // Grouping runs even when generation was skipped, so fees already pending up to the limit
        // still reach drafts. The null client filter asks Pendientes for all clients.
        FacturarEnBorrador(hasta, null, res);
        return res;
    }

    /// <summary>
    /// Al alta de una matrícula: crea sus cuotas y, si la automatización está activa,
    /// las agrupa de inmediato en el borrador del cliente. Así una
    /// matrícula nueva no obliga a pulsar «Generar cuotas» ni a acordarse después.
    /// </summary>
    public ResultadoGeneracion AlDarDeAltaMatricula(int matriculaId, int clienteId, DateTime hoy, OpcionesCuotasAuto opciones) {
        // Same guard as the periodic run, so enrollments added while automation is off get no fees
        // here.
        if (opciones == null || !opciones.Activa) return new ResultadoGeneracion();

        // Uses the same end of window as the periodic run, but generation has no lower bound here.
        var hasta = FechaLimite(hoy, opciones.DiasAntelacion);
        var res = new ResultadoGeneracion {
            CuotasCreadas = GenerarSiPermitido(() => _svc.GenerarCuotas(hasta, clienteId, matriculaId: matriculaId))
        };
        // Grouping is by client, not by enrollment, so this client's other pending fees up to the
        // limit also join the draft.
        FacturarEnBorrador(hasta, clienteId, res);
        return res;
    }

    /// <summary>
    /// Genera las cuotas que falten del cliente hasta <paramref name="hasta"/> y las guarda
    /// todas de una vez en UN borrador, que deja abierto para añadirle o quitarle conceptos
    /// antes de emitir.
    /// </summary>
    public ResultadoGeneracion PrepararBorrador(int clienteId, DateTime hasta) {
        // Ignores the automation options and checks the write licence before anything is
        // generated.
        Licencias.LicenciaService.ExigirEscritura("generar facturas");
        // Uses the given limit as is, without passing it through FechaLimite, and sets no lower
        // bound.
        var res = new ResultadoGeneracion {
            CuotasCreadas = GenerarSiPermitido(() => _svc.GenerarCuotas(hasta, clienteId: clienteId))
        };
        FacturarEnBorrador(hasta, clienteId, res);
        return res;
    }

    /// <summary>
    /// Si la licencia no permite ventas no se generan cuotas.
    /// </summary>
    private static int GenerarSiPermitido(Func<int> generar)
        => Licencias.LicenciaService.VentasPermitidas ? generar() : 0;

    /// <summary>Solo de un cliente.</summary>
    public int GenerarCuotas(int clienteId, DateTime hasta)
        => _svc.GenerarCuotas(hasta, clienteId: clienteId);

    /// <summary>
    /// Agrupa en borradores las cuotas pendientes hasta <paramref name="hasta"/>, un borrador
    /// por cliente; si el cliente ya tiene un borrador de cuotas, se amplía.
    /// </summary>
    public ResultadoGeneracion FacturarEnBorrador(DateTime hasta, int? clienteId = null) {
        // Public wrapper that starts a fresh result for the shared grouping routine.
        var res = new ResultadoGeneracion();
        FacturarEnBorrador(hasta, clienteId, res);
        return res;
    }

    /// <summary>
    /// La agrupación y los recuentos se acumulan en un <paramref name="res"/> ya existente:
    /// así la generación automática devuelve un único resultado en vez de copiar campo a campo
    /// el de esta agrupación.
    /// </summary>
    private void FacturarEnBorrador(DateTime hasta, int? clienteId, ResultadoGeneracion res) {
        // hasta.Date drops the time of day, so a fee starting on the limit day is included. ToList
        // runs the query once, before any draft is written.
        var porCliente = _cuotas.Pendientes(clienteId, hasta.Date, false)
                                .GroupBy(q => q.ClienteId)
                                .ToList();

        foreach (var grupo in porCliente) {
            // Materialised because the fees are enumerated three times: for the earliest period,
            // for the lines and for the count.
            var delCliente = grupo.ToList();
            // Un único borrador de cuotas por cliente: reutilizarlo evita que cada pasada
            // de la automatización acabe con un borrador nuevo por cada cliente.
            var f = BorradorDeCuotas(grupo.Key);
            // No reusable draft: create one and stamp it so later passes can find it.
            if (f == null) {
                f = _svc.NuevoBorrador(grupo.Key, "FA");
                // The origin marker is what BorradorDeCuotas and ContarBorradoresDeCuotas filter
                // on. Without it the next pass would open another draft.
                f.Origen = OrigenCuotas;
                // Rige desde el período más antiguo agrupado.
                f.FechaOperacion = delCliente.Min(q => q.PeriodoDesde);
                // The due date counts fifteen days from the machine's current day, not from hoy or
                // hasta.
                f.FechaVencimiento = DateTime.Today.AddDays(15);
                res.BorradoresCreados++;
            } else {
                // An existing draft only ever moves its operation date earlier. If it starts in
                // March and new fees start in February, it moves to February; later fees leave it
                // alone.
                var inicio = delCliente.Min(q => q.PeriodoDesde);
                // A draft with no operation date yet takes the new minimum.
                if (f.FechaOperacion is null || inicio < f.FechaOperacion.Value)
                    f.FechaOperacion = inicio;
                res.BorradoresAmpliados++;
            }
            // Each fee becomes one invoice line through LineaDeCuota.
            f.Lineas.AddRange(delCliente.Select(FacturacionService.LineaDeCuota));
            // Saved once per client after all its lines are added. f.Id is read only afterwards.
            _svc.Guardar(f);
            // Each client appears once per pass, so FacturaIds holds one id per client processed.
            res.CuotasEnBorrador += delCliente.Count;
            res.FacturaIds.Add(f.Id);
        }
    }

    /// <summary>El borrador de cuotas de un cliente, si lo tiene. Si hubiera más de uno, el más reciente.</summary>
    public Factura? BorradorDeCuotas(int clienteId) => _svc.Repositorio.Buscar(new FiltroFacturas {
            Estado = EstadoFactura.Borrador, ClienteId = clienteId
        })
        .Where(f => f.Origen == OrigenCuotas && f.Tipo == "F1").OrderByDescending(f => f.Id)
        .FirstOrDefault() is { } fb ? _svc.Repositorio.Obtener(fb.Id) : null;

    /// <summary>Borradores generados por la automatización, a la espera de revisión.</summary>
    public int ContarBorradoresDeCuotas() => _svc.Repositorio.ContarBorradores(OrigenCuotas);

    // ------------------------------------------------------------------- baja

    /// <summary>
    /// Al dar de baja una matrícula en la fecha de hoy:
    /// <list type="bullet">
    /// <item><description>las cuotas de períodos anteriores a la baja se quedan pendientes de cobro</description></item>
    /// <item><description>las cuotas pendientes desde la fecha de baja se anulan, y se quitan de los borradores que las contengan</description></item>
    /// </list>
    /// Las cuotas ya facturadas no se tocan: anularlas exige una rectificativa y es un acto
    /// documentado, no una consecuencia silenciosa de darle fin al servicio.
    /// </summary>
    public ResultadoBaja AlDarDeBajaMatricula(int matriculaId, DateTime fechaBaja, bool tambienBorradores = false) {
        // Counted before anything changes and only reported. Fees invoiced from the cancellation
        // date on stay as they are.
        var res = new ResultadoBaja { CuotasYaFacturadas = _cuotas.ContarFacturadasDesde(matriculaId, fechaBaja.Date) };

        // Con tambienBorradores se anulan además las cuotas anteriores a la baja que ya están en un borrador.
        var libres = _cuotas.PendientesDeMatriculaDesde(matriculaId, fechaBaja.Date);
        // The first query already holds every pending fee from the cancellation date. The
        // PeriodoDesde filter keeps the extra set to earlier periods on an invoice line, so no fee
        // is added twice.
        if (tambienBorradores)
            libres.AddRange(_cuotas.PendientesDeMatriculaDesde(matriculaId, DateTime.MinValue).Where(q => q.PeriodoDesde < fechaBaja.Date && q.FacturaLineaId != null));

        // Removing lines before voiding stops a draft from keeping a line for a voided fee. Issued
        // invoices are skipped inside QuitarDeBorradores, so their lines stay.
        QuitarDeBorradores(libres.Select(q => q.Id), res);
        // The reported count is the repository's own result, not the size of the list.
        res.CuotasAnuladas = _cuotas.AnularLibres(libres.Select(q => q.Id));
        return res;
    }

    /// <summary>Cuotas pendientes de la matrícula que ya están en una línea de factura.</summary>
    public int CuotasEnBorradores(int matriculaId) => _cuotas.PendientesDeMatriculaDesde(matriculaId, DateTime.MinValue)
                      .Count(q => q.FacturaLineaId != null);

    // ------------------------------------------------- anulación desde la ficha

    /// <summary>
    /// Anula una cuota desde su ficha. Si está en un borrador, se quita de él; si ya está
    /// en una factura emitida, no se anula.
    /// </summary>
    public ResultadoBaja AnularCuota(int cuotaId) {
        // Uses the same order as cancellation: leave the draft first, then void.
        var res = new ResultadoBaja();
        QuitarDeBorradores(new[] { cuotaId }, res);
        // A fee on an issued invoice keeps its line, and if AnularLibres voids nothing the count
        // stays at zero.
        res.CuotasAnuladas = _cuotas.AnularLibres(new[] { cuotaId });

        // A zero count is treated as a rejection, whatever the cause, and surfaces as a
        // business-rule error.
        if (res.CuotasAnuladas == 0)
            throw new ReglaNegocioException("Solo se pueden anular cuotas pendientes que no estén en una factura emitida.");
        return res;
    }

    /// <summary>
    /// Quita esas cuotas de sus borradores y retira de la factura la línea que las cobraba.
    /// Un borrador que se queda sin líneas se elimina.
    /// </summary>
    private void QuitarDeBorradores(IEnumerable<int> cuotaIds, ResultadoBaja res) {
        // Agrupadas por factura: varias cuotas suelen caer en el mismo borrador.
        var porFactura = new Dictionary<int, HashSet<int>>();
        // Each fee's draft is looked up one by one. Ids for which BorradorDeCuota gives no invoice
        // id are dropped.
        foreach (var cid in cuotaIds) {
            var fid = _cuotas.BorradorDeCuota(cid);
            if (fid is int borrador) {
                // Creates the set the first time an invoice id appears. The HashSet also absorbs a
                // repeated fee id.
                if (!porFactura.TryGetValue(borrador, out var ids)) porFactura[borrador] = ids = new();
                ids.Add(cid);
            }
        }

        // One load, edit and save per invoice, however many of its fees are being removed.
        foreach (var kv in porFactura) {
            var f = _svc.Repositorio.Obtener(kv.Key);
            // The loaded invoice is checked again. Anything missing or not in draft state, such as
            // an issued invoice, is left untouched.
            if (f is null || f.Estado != EstadoFactura.Borrador) continue;

            var antes = f.Lineas.Count;
            // Only lines whose CuotaId is in this invoice's set go. Lines with no fee, such as
            // hand-added concepts, stay and keep the draft alive.
            f.Lineas.RemoveAll(l => l.CuotaId is int c && kv.Value.Contains(c));
            // Counts from the line totals: a draft going from 5 lines to 3 adds 2.
            res.LineasQuitadasDeBorradores += antes - f.Lineas.Count;

            // A draft left empty is deleted rather than saved with a zero total.
            if (f.Lineas.Count == 0) {
                _svc.EliminarBorrador(f.Id);
                res.BorradoresEliminados++;
            } else {
                _svc.Guardar(f);     // recalcula los totales sin las líneas retiradas
            }
        }
    }

    /// <summary>
    /// Emite en lote los borradores de cuotas que haya. Excepción aislada por factura, para que
    /// un error en una cuenta no deje sin emitir el resto; devuelve cuántas se emitieron y los
    /// errores, para informarlo.
    /// </summary>
    public (int Emitidas, List<string> Errores) EmitirBorradores(IEnumerable<int> facturaIds, DateTime fecha) {
        var emitidas = 0;
        var errores = new List<string>();
        foreach (var id in facturaIds) {
            var f = _svc.Repositorio.Obtener(id);
            // A null invoice also fails the state test, so unknown ids are skipped silently and do
            // not count as errors.
            if (f?.Estado != EstadoFactura.Borrador) continue;   // ya emitida o eliminada entre medias
            try {
                // The invoice returned by Emitir is not used; only the tally matters here.
                _svc.Emitir(f, fecha);
                emitidas++;
            } catch (Exception ex) {
                // Line breaks inside the message are flattened so each failure stays on one line
                // of the report.
                errores.Add($"Borrador {f.Id}: {ex.Message.Replace(Environment.NewLine, " ")}");
            }
        }
        return (emitidas, errores);
    }

    // ----------------------------------------------- adelantado por cuotas

    /// <summary>
    /// Situación de cobro de un cliente, para las tarjetas de Clientes: lo facturado
    /// pendiente de cobro (repartido entre «no vencido» y «vencido», que conviene distinguir)
    /// y las cuotas todavía sin facturar. Los borradores no tienen fecha de vencimiento y se
    /// cuentan aparte.
    /// </summary>
    public ResumenDeuda DeudaDeCliente(int clienteId) {
        var facturas = _svc.Repositorio.Buscar(new FiltroFacturas { ClienteId = clienteId });
        var cuotas = _cuotas.Pendientes(clienteId, null, true);

        // PendienteCobro already includes the overdue part, so Vencido is a subset, not an extra
        // amount. A client owing 100, 30 of it overdue, shows 100 and 30.
        return new ResumenDeuda {
            PendienteCobro = facturas.Where(f => f.Estado == EstadoFactura.Emitida).Sum(f => f.Pendiente),
            Vencido = facturas.Where(f => f.Estado == EstadoFactura.Emitida && f.EstadoCobro == EstadoCobro.Vencida)
                              .Sum(f => f.Pendiente),
            Borradores = facturas.Count(f => f.Estado == EstadoFactura.Borrador),
            CuotasSinEmitir = cuotas.Count,
            ImporteCuotasSinEmitir = cuotas.Sum(Domain.CalculadoraFactura.TotalCuota)
        };
    }

    /// <summary>
    /// Situación de las cuotas de un cliente: lo pendiente de las facturas emitidas, las
    /// cuotas pendientes ya vencidas con su importe y el próximo pago de cada matrícula.
    /// </summary>
    public ResumenCuotaCliente ResumenCuota(int clienteId, DateTime hoy) {
        // Time of day is dropped so every comparison with period starts is by date only.
        hoy = hoy.Date;
        var r = new ResumenCuotaCliente();

        var cuotas = _cuotas.DeClienteConFactura(clienteId);
        var facturas = _svc.Repositorio.Buscar(new FiltroFacturas { ClienteId = clienteId });

        // Importe pendiente de las facturas y de qué factura viene cada cuota.
        var emitidas = facturas.Where(f => f.Estado == EstadoFactura.Emitida).ToList();
        // Maps each issued invoice to its outstanding balance. Used below to decide whether an
        // invoiced fee is still owed.
        var pendientePorFactura = emitidas.ToDictionary(f => f.Id, f => f.Pendiente);

        r.PendienteFacturas = emitidas.Sum(f => f.Pendiente);
        // Counts only issued invoices with a positive balance; fully paid ones add nothing.
        r.FacturasPendientes = emitidas.Count(f => f.Pendiente > 0);

        // A pending fee is due once its period has started. A monthly fee starting today counts;
        // one starting tomorrow does not.
        var vencidas = cuotas
            .Where(q => q.Estado == EstadoCuota.Pendiente && q.PeriodoDesde.Date <= hoy)
            .ToList();
        r.CuotasVencidas = vencidas.Count;
        r.PendienteCuotas = vencidas.Sum(q => q.Total);

        // Keyed by enrollment and start day. If two stored fees share both, the first wins, so
        // ToDictionary never meets a duplicate key.
        var porPeriodo = cuotas.GroupBy(q => (q.MatriculaId, Desde: q.PeriodoDesde.Date))
                               .ToDictionary(g => g.Key, g => g.First());

        // La siguiente cuota de cada matrícula es el primer período futuro que no esté
        // pagado ni anulado.
        foreach (var m in _cuotas.MatriculasActivas(clienteId)) {
            // An enrollment ending today or earlier is left out of the list entirely, not listed
            // without a payment.
            if (m.FechaHasta is { } hastaM && hastaM <= hoy) continue;    // ciclo ya cumplido
            // Mensual spreads the period's price over its months: a fee of 90 every 3 months shows
            // 30.
            var tarifa = FacturacionService.ImporteCuota(m);
            var item = new CuotaDeMatricula {
                MatriculaId = m.Id, Actividad = m.Actividad, Frecuencia = m.Frecuencia,
                ImporteCuota = tarifa,
                Mensual = Domain.CalculadoraFactura.Redondear(tarifa / m.Frecuencia)
            };
            // The fifty-year horizon is only an outer bound. The loop stops at the first period
            // that still needs paying.
            foreach (var sim in FacturacionService.CalcularPeriodos(m, hoy.AddYears(50))) {
                // Only periods starting strictly after today count as next payments; today's
                // period is already in the due count.
                if (sim.PeriodoDesde <= hoy) continue;
                if (porPeriodo.TryGetValue((m.Id, sim.PeriodoDesde), out var q)) {
                    // A voided period is passed over and the search continues with the next one.
                    if (q.Estado == EstadoCuota.Anulada) continue;    // baja: ese período ha acabado
                    // Counts as paid when invoiced and not on an issued invoice with a positive
                    // balance. An invoiced fee with no invoice id, or on an invoice that is not
                    // issued, also counts as paid.
                    var pagada = q.Estado == EstadoCuota.Facturada
                        && !(q.FacturaId is { } fid && pendientePorFactura.TryGetValue(fid, out var rp) && rp > 0);
                    if (pagada) continue;    // pagada: pasar a la siguiente
                    // A stored period still pending, or invoiced with a balance, becomes the next
                    // payment at its stored amount.
                    item.ProximoPago = sim.PeriodoDesde;
                    item.ImporteProximoPago = q.Total;
                } else {
                    // Sin período guardado: importe calculado con la tarifa de la matrícula.
                    item.ProximoPago = sim.PeriodoDesde;
                    // A period not stored yet is priced from the simulation, so the summary shows
                    // a figure before the fee exists.
                    item.ImporteProximoPago = Domain.CalculadoraFactura.TotalCuota(sim);
                }
                // Reached only once a next payment is set. The skip branches above continue the
                // loop instead.
                break;
            }
            // Added even when no future period was found, leaving ProximoPago null.
            r.Matriculas.Add(item);
        }

        // La más próxima; si coinciden varias, se suman.
        var conPago = r.Matriculas.Where(x => x.ProximoPago != null).ToList();
        if (conPago.Count > 0) {
            r.ProximoPago = conPago.Min(x => x.ProximoPago!.Value);
            // Enrollments due on the same day are added together. A on the 1st at 40, B on the 1st
            // at 25 and C on the 15th at 60 give the 1st and 65.
            r.ImporteProximoPago = conPago.Where(x => x.ProximoPago == r.ProximoPago).Sum(x => x.ImporteProximoPago);
        }

        return r;
    }

    /// <summary>
    /// Previsualiza la factura de un conjunto de cuotas sin facturar, para revisarla con el
    /// desglose antes de emitirla. No guarda nada. Si ya hay un borrador que solo contiene
    /// cuotas de la selección, se parte de él.
    /// </summary>
    public PrevisionCobroCuotas PrevisualizarCobroDeCuotas(IEnumerable<int> cuotaIds, DateTime fecha) {
        var prev = new PrevisionCobroCuotas();
        // A null selection counts as empty. Duplicates are removed so later counts compare
        // distinct ids.
        var ids = (cuotaIds ?? Enumerable.Empty<int>()).Distinct().ToList();
        if (ids.Count == 0) {
            prev.Errores.Add("Seleccione al menos una cuota sin facturar.");
            return prev;
        }

        var cuotas = _cuotas.PorIds(ids);
        // Comparing with the distinct count means a repeated id in the request is not taken for a
        // missing fee.
        if (cuotas.Count != ids.Count)
            prev.Errores.Add("Alguna de las cuotas ya no existe.");
        // All checks run before returning, so the user sees every reason at once.
        if (cuotas.Any(q => q.Estado != EstadoCuota.Pendiente))
            prev.Errores.Add("Solo se pueden facturar cuotas sin facturar: alguna ya está facturada o anulada.");
        if (cuotas.Select(q => q.ClienteId).Distinct().Count() > 1)
            prev.Errores.Add("Las cuotas deben ser del mismo cliente.");
        // On any error Factura stays null and nothing is built.
        if (prev.Errores.Count > 0) return prev;

        prev.Cuotas.AddRange(cuotas);

        // ¿Hay ya un borrador que contenga solo cuotas de la selección?
        // Si hay varios, gana el que más contiene.
        var seleccion = new HashSet<int>(ids);
        // Only drafts reached from the selected fees are considered. A draft qualifies only when
        // every line is a selected fee, so one that also bills another fee or a hand-added line is
        // not reused. Ties in line count go to the lowest id.
        Factura? candidato = cuotas.Where(q => q.FacturaLineaId != null)
            .Select(q => _cuotas.BorradorDeCuota(q.Id)).Where(b => b != null).Select(b => b!.Value).Distinct()
            .Select(id => _svc.Repositorio.Obtener(id))
            .Where(f => f != null && f.Estado == EstadoFactura.Borrador).Cast<Factura>().ToList()
            .Where(f => f.Lineas.Count > 0
                     && f.Lineas.All(l => l.CuotaId is int c && seleccion.Contains(c)))
            .OrderByDescending(f => f.Lineas.Count)
            .ThenBy(f => f.Id)
            .FirstOrDefault();

        Factura f;
        if (candidato != null) {     // se reutiliza: no es un borrador nuevo
            f = candidato;
            prev.BorradorReutilizado = candidato.Id;
        } else {
            // cuotas[0] exists: an empty result would have failed the count check, and every fee
            // shares the client.
            f = _svc.NuevoBorrador(cuotas[0].ClienteId, "FA");
            f.Origen = OrigenCuotas;
        }

        // Solo las cuotas que el borrador no tiene ya.
        var enFactura = new HashSet<int>(f.Lineas.Where(l => l.CuotaId != null).Select(l => l.CuotaId!.Value));

        // The fees still to add, whether they are on no draft or on some other draft.
        var resto = cuotas.Where(q => !enFactura.Contains(q.Id)).ToList();
        // Counts fees to be taken from other drafts. Picking 3 fees where the reused draft holds 2
        // and the third sits elsewhere gives 1. The actual removal waits until the invoice is
        // issued.
        prev.CuotasSacadasDeBorradores = resto.Count(q => q.FacturaLineaId != null);
        f.Lineas.AddRange(resto.Select(FacturacionService.LineaDeCuota));

        // The operation date takes the earliest selected period, even one already on the reused
        // draft.
        PrepararFechasDeCobro(f, cuotas.Min(q => q.PeriodoDesde), fecha);
        // Totals are computed in memory because the preview saves nothing, not even changes to a
        // reused draft.
        Domain.CalculadoraFactura.Calcular(f);

        prev.Factura = f;
        // Issue validation is added to the errors, so the preview also reports why issuing would
        // fail.
        prev.Errores.AddRange(_svc.ValidarEmision(f));
        return prev;
    }

    /// <summary>
    /// Emite la factura de las cuotas seleccionadas. Al emitir, esas cuotas pasan a facturadas.
    /// </summary>
    public Factura FacturarYEmitirCuotas(IEnumerable<int> cuotaIds, DateTime fecha) {
        // Checked before the preview, so an unlicensed call builds nothing.
        Licencias.LicenciaService.ExigirEscritura("emitir facturas");
        var prev = PrevisualizarCobroDeCuotas(cuotaIds, fecha);
        // Every preview message is joined, one per line, into the exception.
        if (!prev.SePuedeEmitir)
            throw new ReglaNegocioException(string.Join(Environment.NewLine, prev.Errores));

        // Al emitir, esas cuotas dejan de pertenecer a su borrador: si no, el cobro
        // de ese borrador las facturaría de nuevo.
        var sacar = prev.Cuotas.Where(q => q.FacturaLineaId != null && _cuotas.BorradorDeCuota(q.Id) is int b && b != prev.BorradorReutilizado).Select(q => q.Id).ToList();
        // Fees on the reused draft stay, since that draft is what gets issued. Fees on other
        // drafts are removed, possibly deleting a draft left empty, and that tally is discarded.
        if (sacar.Count > 0) QuitarDeBorradores(sacar, new ResultadoBaja());

        // Issues the invoice built by the preview, either the reused draft with its added lines or
        // a new one.
        return _svc.Emitir(prev.Factura!, fecha);
    }

    /// <summary>
    /// La fecha de operación es la más antigua entre el primer período cobrado y la fecha de
    /// cobro; el vencimiento es la fecha de cobro.
    /// </summary>
    private static void PrepararFechasDeCobro(Factura f, DateTime primerPeriodo, DateTime fecha) {
        // When the first period is earlier than the payment date, it is used; paying today for a
        // period starting next month gives today.
        f.FechaOperacion = primerPeriodo.Date < fecha.Date ? primerPeriodo.Date : fecha.Date;
        f.FechaVencimiento = fecha.Date;
    }

    /// <summary>Matrículas activas del cliente, para cuotas automáticas.</summary>
    public List<CuotasRepository.MatriculaParaCuotas> MatriculasActivas(int clienteId)
        => _cuotas.MatriculasActivas(clienteId: clienteId);

    /// <summary>
    /// Prevé las próximas <paramref name="numCuotas"/> cuotas de una matrícula, y si se piden
    /// también las atrasadas, y la factura que saldría. No guarda nada.
    /// </summary>
    public PrevisionAdelanto PrevisualizarAdelanto(int matriculaId, int numCuotas, DateTime hoy,
                                                   bool incluirAtrasadas = true) {
        hoy = hoy.Date;
        // Allows 1 to 36 upcoming fees; overdue fees do not count toward this number.
        if (numCuotas < 1 || numCuotas > MaxCuotasAdelanto)
            throw new ReglaNegocioException($"Indique entre 1 y {MaxCuotasAdelanto} cuotas.");

        // Fails the same way whether the enrollment is missing or inactive.
        var m = _cuotas.MatriculasActivas(matriculaId: matriculaId).FirstOrDefault()
            ?? throw new ReglaNegocioException("La matrícula no existe o ya no está activa.");

        var prev = new PrevisionAdelanto {
            MatriculaId = m.Id, ClienteId = m.ClienteId, Actividad = m.Actividad, Frecuencia = m.Frecuencia
        };

        // Las ya guardadas, por su inicio. Incluye las pendientes y las ya facturadas: así una
        // cuota que ya existe no vuelve a entrar en el adelanto como si faltara por generar.
        var guardadas = _cuotas.DeClienteConFactura(m.ClienteId).Where(q => q.MatriculaId == m.Id)
                               .GroupBy(q => q.PeriodoDesde.Date).Select(g => g.First())
                               .ToDictionary(q => q.PeriodoDesde.Date);

        // Las atrasadas: pendientes con el período ya acabado. Se ofrecen aparte para no
        // mezclarlas con las próximas.
        var atrasadas = guardadas.Values
            .Where(q => q.Estado == EstadoCuota.Pendiente && q.PeriodoHasta.Date < hoy)
            .OrderBy(q => q.PeriodoDesde).ToList();
        // Always worked out, even when overdue fees are left out, so their count and amount can
        // still be offered.
        prev.AtrasadasDisponibles = atrasadas.Count;
        prev.ImporteAtrasadas = atrasadas.Sum(q => q.Total);
        // Overdue fees come first in the list, before the upcoming ones. Their period ended before
        // today; one ending today is not overdue.
        if (incluirAtrasadas) prev.Periodos.AddRange(atrasadas.Select(q => Periodo(q, atrasada: true)));

        // Counts only upcoming periods that will actually be billed.
        var total = 0;
        foreach (var sim in FacturacionService.CalcularPeriodos(m, hoy.AddYears(50))) {
            if (total >= numCuotas) break;
            // A period still running today counts as upcoming.
            if (sim.PeriodoHasta < hoy) continue;   // ya pasadas: no se adelantan, se llevan atrasadas

            if (guardadas.TryGetValue(sim.PeriodoDesde, out var existente)) {
                // Con cuota ya facturada o anulada no hay nada que generar.
                if (existente.Estado != EstadoCuota.Pendiente) continue;
                prev.Periodos.Add(Periodo(existente, atrasada: false));
            } else {
                prev.Periodos.Add(new PeriodoAdelanto {
                    PeriodoDesde = sim.PeriodoDesde,
                    PeriodoHasta = sim.PeriodoHasta,
                    Concepto     = sim.Concepto,
                    Importe      = Domain.CalculadoraFactura.TotalCuota(sim)
                });
            }
            total++;
        }
        // Set when the simulated periods ran out before the requested number was reached.
        prev.Incompleta = total < numCuotas;

        // No periods means no invoice: Factura stays null and no validation runs.
        if (prev.Periodos.Count > 0) {
            var f = _svc.NuevoBorrador(m.ClienteId, "FA");
            f.Origen = OrigenCuotas;
            foreach (var p in prev.Periodos) {
                // Periods not stored yet get a temporary fee built from the enrollment's price,
                // discount and VAT, so LineaDeCuota prices them like stored ones. Stored periods,
                // overdue ones included, reuse their record.
                var fuente = p.CuotaId is null ? new Cuota {
                    MatriculaId = m.Id, ActividadId = m.ActividadId,
                    PeriodoDesde = p.PeriodoDesde, PeriodoHasta = p.PeriodoHasta, Concepto = p.Concepto,
                    Precio = m.Precio, DescuentoPct = m.DescuentoPct, TipoIva = m.TipoIva
                } : guardadas[p.PeriodoDesde.Date];
                var linea = FacturacionService.LineaDeCuota(fuente);
                // CuotaId is set from the period, so lines for temporary fees carry no fee id.
                linea.CuotaId = p.CuotaId;
                f.Lineas.Add(linea);
            }
            // The earliest period, overdue ones included, sets the operation date; the due date is
            // hoy.
            PrepararFechasDeCobro(f, prev.Periodos.Min(x => x.PeriodoDesde), hoy);
            Domain.CalculadoraFactura.Calcular(f);
            prev.Factura = f;
            prev.Errores.AddRange(_svc.ValidarEmision(f));
        }
        return prev;
    }

    /// <summary>
    /// A pending fee with an invoice id is shown as sitting on a draft.
    /// </summary>
    private static PeriodoAdelanto Periodo(CuotasRepository.CuotaConFactura q, bool atrasada) => new() {
        CuotaId = q.Id, PeriodoDesde = q.PeriodoDesde.Date, PeriodoHasta = q.PeriodoHasta.Date,
        Concepto = q.Concepto, Importe = q.Total, EnBorrador = q.FacturaId is not null,
        Atrasada = atrasada
    };

    /// <summary>
    /// Crea en la base de datos las cuotas que faltan de una previsión. Si entretanto se ha
    /// generado otra cosa, falla de forma explícita: no debe facturarse a ciegas.
    /// </summary>
    public List<int> GenerarCuotasDeAdelanto(PrevisionAdelanto prev) {
        var nuevas = prev.Periodos.Where(x => x.Nueva).ToList();
        // One generation call covers every new period, from the earliest start to the latest.
        if (nuevas.Count > 0)
            _svc.GenerarCuotas(nuevas.Max(x => x.PeriodoDesde), prev.ClienteId,
                               desdeMinimo: nuevas.Min(x => x.PeriodoDesde), matriculaId: prev.MatriculaId);

        // Includes overdue and already stored periods, not just new ones, because all of them are
        // billed together.
        var fechas = new HashSet<DateTime>(prev.Periodos.Select(x => x.PeriodoDesde.Date));
        // Stored data is read again, so the ids reflect what generation actually created.
        var ids = _cuotas.DeCliente(prev.ClienteId)
                         .Where(q => q.MatriculaId == prev.MatriculaId
                                  && q.Estado == EstadoCuota.Pendiente
                                  && fechas.Contains(q.PeriodoDesde.Date))
                         .OrderBy(q => q.PeriodoDesde).Select(q => q.Id).ToList();

        // Any difference from the preview, such as a fee invoiced or voided meanwhile, or one not
        // generated, aborts before invoicing. The ids are returned in period order.
        if (ids.Count != prev.Periodos.Count)
            throw new ReglaNegocioException(
                "Las cuotas de la matrícula han cambiado mientras tanto: vuelva a calcular el adelanto.");
        return ids;
    }

    /// <summary>
    /// Factura, sin intervención, las próximas cuotas de una matrícula: las genera y emite
    /// su factura.
    /// </summary>
    public Factura FacturarPorAdelantado(int matriculaId, int numCuotas, DateTime hoy,
                                         bool incluirAtrasadas, DateTime fecha) {
        Licencias.LicenciaService.ExigirEscritura("emitir facturas");
        var prev = PrevisualizarAdelanto(matriculaId, numCuotas, hoy, incluirAtrasadas);
        // Checked before errors so an enrollment with nothing left gets its own message.
        if (prev.Periodos.Count == 0)
            throw new ReglaNegocioException("No quedan cuotas de esta matrícula por cobrar.");
        if (prev.Errores.Count > 0)
            throw new ReglaNegocioException(string.Join(Environment.NewLine, prev.Errores));

        // The ids go through FacturarYEmitirCuotas, which previews again from stored fees, so the
        // issued invoice rests on saved data rather than on the temporary preview.
        return FacturarYEmitirCuotas(GenerarCuotasDeAdelanto(prev), fecha);
    }
}
