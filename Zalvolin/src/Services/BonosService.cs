/*
 * Manages prepaid session passes ("bonos"): a catalogue of pass types, sale with an invoice and
 * optional payment, free courtesy passes, session discounts tied to reservations, cancellation,
 * deletion and expiry and low-balance warnings. A pass copies its type's data when created; each
 * session used becomes a consumption row that can later be voided. Sales go through
 * FacturacionService in two steps: the pass is inserted first and then a draft invoice carrying
 * its line, which is emitted and paid only when asked. Every successful change raises the static
 * Cambiado event after it is saved. The warning, filter and ordering helpers are static and pure,
 * so screens and tests apply the same criteria.
 */
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>
/// Reglas de negocio de los bonos de sesiones: catálogo de tipos, venta,
/// regalo de cortesía, consumo desde la reserva, caducidad y facturación.
///
/// Un bono se valida y se crea aquí y cada descuento de sesiones se registra como un
/// <see cref="BonoConsumo"/>, que se anula en lugar de borrarse.
/// </summary>
public class BonosService
{
    /// <summary>
    /// Data access for passes, types and consumptions; also exposed through Repositorio so screens
    /// share the same instance.
    /// </summary>
    private readonly BonosRepository _repo;
    /// <summary>
    /// Invoice service used to create, save, emit, pay and delete the invoices linked to sold
    /// passes.
    /// </summary>
    private readonly FacturacionService _fact;

    /// <summary>Bonos próximos a caducar: días por defecto del aviso en el inicio.</summary>
    public const int DiasAvisoPorDefecto = 7;

    /// <summary>Bonos con saldo bajo: sesiones restantes por defecto del aviso.</summary>
    public const int SaldoAvisoPorDefecto = 1;

    /// <summary>Se dispara cuando cambian los bonos — venta, regalo, consumo, anulación —
    /// para que la ficha del cliente se refresque sin reabrirla.</summary>
    public static event System.Action? Cambiado;

    /// <summary>
    /// Both dependencies are optional so tests can inject their own; otherwise a new repository and
    /// the application's ServiciosApp.Facturacion are used.
    /// </summary>
    public BonosService(BonosRepository? repo = null, FacturacionService? facturacion = null)
    {
        _repo = repo ?? new BonosRepository();
        _fact = facturacion ?? ServiciosApp.Facturacion;
    }

    public BonosRepository Repositorio => _repo;

    // ---------------------------------------------------------------------
    //  Catálogo de tipos
    // ---------------------------------------------------------------------

    public List<TipoBono> Tipos(bool soloActivos = true) => _repo.ListarTipos(soloActivos);

    /// <summary>Alta o modificación de un tipo del catálogo (las compras anteriores
    /// conservan su nombre, sesiones y precio: se copian al crear el bono).</summary>
    public int GuardarTipo(TipoBono t)
    {
        // The licence check runs before any validation, so a read-only licence fails here even
        // when the data is valid.
        LicenciaService.ExigirEscritura("modificar el catálogo de bonos");
        if (string.IsNullOrWhiteSpace(t.Nombre)) throw new ReglaNegocioException("El tipo de bono necesita un nombre.");
        if (t.Sesiones <= 0) throw new ReglaNegocioException("El número de sesiones debe ser mayor que 0.");
        if (t.Precio < 0) throw new ReglaNegocioException("El precio no puede ser negativo.");
        if (t.TipoIva < 0 || t.TipoIva > 100) throw new ReglaNegocioException("El tipo de IVA no es válido.");
        // A null CaducidadDias passes the pattern and means the pass never expires; 0 or a
        // negative number is rejected.
        if (t.CaducidadDias is <= 0) throw new ReglaNegocioException("La caducidad debe ser de 1 o más días (o vacía si no caduca).");

        // The price is stored in rounded form, so passes created from this type copy an already
        // rounded amount.
        t.Precio = CalculadoraFactura.Redondear(t.Precio);
        var id = _repo.GuardarTipo(t);
        // Raised only after the repository save succeeds, so listeners never refresh on a rejected
        // type.
        Cambiado?.Invoke();
        return id;
    }

    // ---------------------------------------------------------------------
    //  Venta y regalo
    // ---------------------------------------------------------------------

    /// <summary>Resultado de <see cref="Vender"/>: el bono creado y la factura generada
    /// para cobrarlo.</summary>
    public sealed class ResultadoVenta
    {
        /// <summary>Bono ya facturado (con su <see cref="Bono.FacturaId"/>).</summary>
        public Bono Bono { get; set; } = null!;
        /// <summary>Factura generada, en borrador o ya emitida según <c>emitir</c>.</summary>
        public Zalvolin.Models.Factura Factura { get; set; } = null!;
        /// <summary>Aviso no fatal (p. ej. «se guardó pero no caía en un día de emisión
        /// continua»): el bono ya existe y el llamador debe contárselo al usuario.</summary>
        public string? Aviso { get; set; }
    }

    /// <summary>Vende un bono: crea el bono y genera la factura de cobro con su línea de
    /// bono ya pegada.
    /// <param name="emitir">Si <c>true</c>, la factura se emite enseguida (con número de
    /// la serie, ya no editable); si no, queda en borrador y se emite más tarde desde
    /// Facturación.</param>
    /// <param name="cobro">Cómo se ha cobrado ya: la factura se emite y se registra el
    /// cobro por su total.</param>
    /// </summary>
    public ResultadoVenta Vender(int clienteId, int tipoId, DateTime? fecha = null,
                                 decimal? precio = null, bool emitir = false,
                                 FormaPago? cobro = null)
    {
        // The time of day is dropped: purchase date, invoice operation date and emission all use
        // the same calendar day.
        var hoy = (fecha ?? DateTime.Today).Date;
        // Validates licence, type, client and price and inserts the pass; if it throws, no invoice
        // is attempted and nothing needs undoing.
        var b = CrearBonoDeVenta(clienteId, tipoId, hoy, precio);
        Factura f;
        try
        {
            // The draft is created for the "FA" series; it has no number until it is emitted.
            f = _fact.NuevoBorrador(clienteId, "FA");
            f.Origen = "bono";
            f.FechaOperacion = hoy;
            f.FechaVencimiento = hoy.AddDays(15); // plazo de cobro orientativo
            if (cobro.HasValue) f.FormaPago = cobro.Value;
            // The line takes the price and VAT from the pass just created, which may differ from
            // the type's price when one was passed in.
            f.Lineas.Add(LineaDeBono(b));
            _fact.Guardar(f);
        }
        catch
        {
            // Venta en dos pasos (bono primero, factura después): si el segundo no llega,
            // se retira el bono y no queda ninguno «huérfano» en la ficha.
            _repo.Eliminar(b.Id);
            // A bare throw keeps the original exception and stack trace after the pass row has
            // been removed.
            throw;
        }

        var r = new ResultadoVenta { Bono = b, Factura = f };
        // Passing a payment method implies emission even when emitir is false, because the payment
        // is recorded on the emitted invoice.
        if (emitir || cobro is not null)
        {
            try
            {
                // Emission and payment both run inside the scope returned by
                // FacturacionService.VentaDelegada, which is disposed before the invoice is
                // reloaded.
                using (FacturacionService.VentaDelegada())
                {
                    // The draft is reloaded from the repository before emission rather than
                    // reusing f, so Emitir works on the stored version.
                    r.Factura = _fact.Emitir(_fact.Repositorio.Obtener(f.Id)!, hoy);
                    // Payment is recorded for the full invoice total, and only when that total is
                    // above zero.
                    if (cobro is FormaPago forma && r.Factura.Total > 0)
                        _fact.RegistrarCobro(r.Factura.Id, r.Factura.Total, forma, hoy, null);
                }
                // Reloaded after the scope closes so the result reflects the state after emission
                // and payment.
                r.Factura = _fact.Repositorio.Obtener(f.Id)!;
            }
            catch (ReglaNegocioException ex)
            {
                // Bono y borrador guardados; falló la emisión o el cobro. El aviso lo
                // recoge el llamador.
                r.Aviso = ex.Message;
            }
        }

        // The pass is reloaded at the end so the returned object shows the invoice link and state
        // the repository reports after the sale, not the in-memory copy built before it.
        r.Bono = _repo.Obtener(b.Id)!;
        // Raised once for the whole sale, including when emission failed and only Aviso was
        // filled; exceptions of other types leave the saved pass and draft in place and propagate.
        Cambiado?.Invoke();
        return r;
    }

    /// <summary>Crea (solo el bono, sin factura) la parte de la venta que se hace antes
    /// de existir factura: el <b>bono</b> de la factura exprés. La factura
    /// la genera esa misma operación con la línea ya armada y el <c>Origen</c> a
    /// <c>bono</c>, de modo que se cobra, emite y envía por email como cualquier otra.
    ///
    /// Valida igual que <see cref="Vender"/>: cliente y tipo activos, precio positivo
    /// (los bonos gratis van por <see cref="Regalar"/>), caducidad calculada desde la
    /// fecha de venta.</summary>
    public Bono CrearBonoDeVenta(int clienteId, int tipoId, DateTime dia, decimal? precio = null)
    {
        // This uses the sale permission check, unlike the other operations here, which check write
        // permission.
        LicenciaService.ExigirVentaPermitida("vender bonos");
        var tipo = _repo.ObtenerTipo(tipoId) ?? throw new ReglaNegocioException("El tipo de bono no existe.");
        if (!tipo.Activo) throw new ReglaNegocioException($"El tipo de bono «{tipo.Nombre}» está desactivado.");

        // An explicit price overrides the type's price; both go through the same rounding.
        var precioBono = CalculadoraFactura.Redondear(precio ?? tipo.Precio);
        // A zero or negative price after rounding is rejected, so a sold pass always has a
        // positive price.
        if (precioBono <= 0)
            throw new ReglaNegocioException("Un bono vendido debe tener un precio mayor que 0 (para regalar uno use «cortesía»).");

        // ClienteActivo rejects a missing or inactive client before anything is built; the id
        // comes from the loaded client record.
        var b = NuevoBono(ClienteActivo(clienteId).Id, tipo, dia.Date, origen: "venta");
        b.Precio = precioBono;
        // Inserted without an invoice and without raising Cambiado; the caller is responsible for
        // the invoice and for discarding the pass if that fails.
        _repo.Insertar(b);
        return b;
    }

    /// <summary>Borra un bono de venta pensado para facturar en el acto: si luego no se
    /// llega a emitir la factura, se retira y nadie se queda con un bono «sin factura»
    /// que tendría que anular a mano. Mejor esfuerzo.</summary>
    public void DescartarBonoSinFactura(int bonoId)
    {
        // Failures are logged and swallowed, so this can run inside an error path without hiding
        // the error that caused it.
        try { _repo.Eliminar(bonoId); }
        catch (Exception ex) { Helpers.Logger.Escribir($"No se pudo descartar el bono {bonoId}: {ex.Message}"); }
    }

    /// <summary>Regala un bono (cortesía): precio 0 y origen «cortesía».</summary>
    public Bono Regalar(int clienteId, int tipoId, DateTime? fecha = null, string? notas = null)
    {
        LicenciaService.ExigirEscritura("dar bonos");
        var tipo = _repo.ObtenerTipo(tipoId) ?? throw new ReglaNegocioException("El tipo de bono no existe.");
        // Called only to reject missing or inactive clients; its return value is not used.
        ClienteActivo(clienteId);

        // Courtesy passes get the same expiry rule as sales, counted from the gift date.
        var b = NuevoBono(clienteId, tipo, (fecha ?? DateTime.Today).Date, origen: "cortesia");
        b.Precio = 0;
        // Blank notes are stored as null and the rest are trimmed.
        b.Notas = string.IsNullOrWhiteSpace(notas) ? null : notas.Trim();
        _repo.Insertar(b);
        Cambiado?.Invoke();
        // Returns the pass as the repository reloads it, not the object that was built here.
        return _repo.Obtener(b.Id)!;
    }

    /// <summary>Línea de factura para una venta/regalo de bono, con el IVA del bono;
    /// con IVA 0 sale exenta (E1).</summary>
    public static FacturaLinea LineaDeBono(Bono b) => new()
    {
        Tipo = TipoLinea.Bono,
        BonoId = b.Id,
        ActividadId = b.ActividadId,
        Concepto = $"{b.Nombre} ({b.SesionesTotales} sesiones)",
        Cantidad = 1m,
        PrecioUnitario = b.Precio,
        TipoIva = b.TipoIva,
        CausaExencion = b.TipoIva == 0 ? "E1" : "",
    };

    /// <summary>
    /// Copies name, sessions, price, VAT and activity from the type, so later catalogue edits do
    /// not change passes already issued. Expiry is purchase day plus CaducidadDias, for example 30
    /// days after purchase, or null when the type has no expiry.
    /// </summary>
    private static Bono NuevoBono(int clienteId, TipoBono t, DateTime dia, string origen) => new()
    {
        ClienteId = clienteId,
        TipoId = t.Id,
        Nombre = t.Nombre.Trim(),
        ActividadId = t.ActividadId,
        SesionesTotales = t.Sesiones,
        Precio = t.Precio,
        TipoIva = t.TipoIva,
        FechaCompra = dia,
        FechaCaducidad = t.CaducidadDias is int d ? dia.AddDays(d) : null,
        Origen = origen,
    };

    /// <summary>
    /// Shared client check: a missing id and a client marked inactive both become business-rule
    /// errors.
    /// </summary>
    private static Cliente ClienteActivo(int clienteId)
    {
        var c = ClienteRepository.GetById(clienteId)
            ?? throw new ReglaNegocioException("El cliente no existe.");
        if (!c.Activo) throw new ReglaNegocioException("El cliente está de baja.");
        return c;
    }

    // ---------------------------------------------------------------------
    //  Consumo
    // ---------------------------------------------------------------------

    /// <summary>
    /// Descuenta una sesión de un bono y devuelve el id del consumo.
    ///
    /// Validaciones: bono no anulado, activo a la fecha, con saldo y cuya actividad —si la
    /// tiene— coincide con la actividad de la que se consume. Si <paramref name="reservaId"/>
    /// viene informado, la reserva no debe tener ya un consumo no anulado de un bono.
    /// </summary>
    public int Consumir(int bonoId, DateTime? cuando = null, int? reservaId = null,
                        string? notas = null, int? actividadId = null)
    {
        // When cuando is not given, the current date and time are used, so validity and the
        // purchase-date check apply to today.
        LicenciaService.ExigirEscritura("descontar sesiones de un bono");
        var ahora = cuando ?? DateTime.Now;
        int consumoId;

        // Reading the pass, checking for duplicates and inserting the consumption share one
        // serializable transaction. Any throw before Commit leaves the transaction undone when it
        // is disposed, so no partial consumption is stored.
        using (var cn = Db.Abrir())
        using (var tx = cn.BeginTransaction(System.Data.IsolationLevel.Serializable))
        {
            var b = _repo.Obtener(bonoId, cn, tx) ?? throw new ReglaNegocioException("El bono no existe.");

            // The state is evaluated on the day of use, not on today's date, so a back-dated
            // reservation is judged as of that day.
            ValidarUso(b, ahora.Date);
            // The purchase date is checked separately because EstadoA may report Activo for a day
            // before the purchase.
            if (ahora.Date < b.FechaCompra.Date)
                throw new ReglaNegocioException($"La fecha de uso ({ahora:d}) es anterior a la compra del bono ({b.FechaCompra:d}).");
            // The check applies only when both the pass and the caller name an activity; a pass
            // without an activity, or a call without actividadId, skips it.
            if (b.ActividadId is int bonoAct && actividadId is int actConsumida && bonoAct != actConsumida)
                throw new ReglaNegocioException($"El bono «{b.Nombre}» solo vale para {b.Actividad}.");

            // One reservation may have at most one non-voided consumption; voided ones do not
            // count, so after voiding, the reservation can be discounted again.
            if (reservaId is int res)
            {
                var yaConsumida = Convert.ToInt64(Sql.Escalar(cn, tx,
                    "SELECT COUNT(*) FROM Bono_Consumos WHERE reserva_id=@r AND anulado=0",
                    ("@r", res))) > 0;
                if (yaConsumida) throw new ReglaNegocioException("Esa reserva ya tiene una sesión descontada de un bono.");
            }

            // A missing or non-positive session user is stored as null rather than as 0.
            consumoId = _repo.InsertarConsumo(new BonoConsumo
            {
                BonoId = bonoId,
                FechaHora = ahora,
                ReservaId = reservaId,
                UsuarioId = Session.UserId > 0 ? Session.UserId : null,
                Notas = string.IsNullOrWhiteSpace(notas) ? null : notas.Trim(),
            }, cn, tx);

            // The commit happens only after every check has passed; if the commit fails, no event
            // is raised.
            tx.Commit();
        }

        // Raised outside the transaction, so listeners that reload data see the committed
        // consumption.
        Cambiado?.Invoke();
        return consumoId;
    }

    /// <summary>
    /// Maps every non-usable state of the pass on the given day to its own message; only Activo
    /// returns normally.
    /// </summary>
    private static void ValidarUso(Bono b, DateTime dia)
    {
        switch (b.EstadoA(dia))
        {
            case EstadoBono.Activo:
                return;
            case EstadoBono.Agotado:
                throw new ReglaNegocioException($"El bono «{b.Nombre}» no tiene sesiones disponibles ({b.SesionesMostrar}).");
            case EstadoBono.Caducado:
                throw new ReglaNegocioException($"El bono «{b.Nombre}» caducó el {b.FechaCaducidad:d}.");
            case EstadoBono.PendienteFactura:
                throw new ReglaNegocioException("El bono aún no se puede usar: su factura está en borrador. Emítala primero.");
            case EstadoBono.SinFactura:
                throw new ReglaNegocioException("El bono no tiene factura (se eliminó el borrador). No se puede usar.");
            default:
                // Anulado and any state not listed above end here.
                throw new ReglaNegocioException($"El bono «{b.Nombre}» está anulado.");
        }
    }

    /// <summary>Anula (lógicamente) un consumo que se hizo por error: devuelve la sesión.
    /// Nunca se borra la fila: queda el rastro «anulado» con su fecha.</summary>
    public void AnularConsumo(int consumoId)
    {
        // No transaction is used: the consumption is read, checked and then marked in separate
        // repository calls.
        LicenciaService.ExigirEscritura("anular consumos de bonos");
        var c = _repo.ObtenerConsumo(consumoId) ?? throw new ReglaNegocioException("El consumo no existe.");
        if (c.Anulado) throw new ReglaNegocioException("El consumo ya estaba anulado.");
        // The row is kept and marked voided with the current time, so history shows both the use
        // and its voiding.
        _repo.MarcarConsumoAnulado(consumoId, DateTime.Now);
        Cambiado?.Invoke();
    }

    // ---------------------------------------------------------------------
    //  Atajos para las pantallas de sesiones/cobro
    // ---------------------------------------------------------------------

    /// <summary>Bono utilizable que tiene el cliente para la actividad de la reserva (el
    /// primero por caducidad próxima) o <c>null</c>. Valen los bonos de esa misma
    /// actividad y los que no tienen actividad (sesiones a elegir).</summary>
    public Bono? BonoParaReserva(int reservaId)
    {
        // Returns null both for a missing reservation and when the client has no usable pass.
        var r = InfoReserva(reservaId);
        if (r is null) return null;
        // The reservation's date is used as "today", so a pass is chosen by its validity on the
        // day of the session. The first pass in Utilizables order is taken, which is the one
        // expiring soonest.
        return Utilizables(r.ClienteId, r.ActividadId, r.Fecha).FirstOrDefault();
    }

    /// <summary>Descuenta del bono de la reserva indicada —o, si no se pasa, del primer
    /// bono utilizable— y devuelve ese bono (ya refrescado). Solo para reservas a las que
    /// el cliente asistió. No descuenta dos veces la misma reserva.</summary>
    public Bono? ConsumirPorReserva(int reservaId, int? bonoId = null)
    {
        // Unlike BonoParaReserva, a missing reservation throws here instead of returning null.
        var r = InfoReserva(reservaId) ?? throw new ReglaNegocioException("La reserva no existe.");
        // Only the literal state "asistio" is accepted; any other reservation state is rejected
        // before a pass is chosen.
        if (r.Estado != "asistio")
            throw new ReglaNegocioException("Solo se descuenta de reservas a las que el cliente asistió.");

        // An explicit bonoId is loaded as given; without one, the first usable pass for the
        // reservation's client, activity and date is chosen.
        var b = bonoId is int id
            ? _repo.Obtener(id)
            : Utilizables(r.ClienteId, r.ActividadId, r.Fecha).FirstOrDefault();
        // A null result means no pass was found and nothing was discounted; callers must tell this
        // apart from a successful discount.
        if (b is null) return null;
        // Prevents discounting an explicitly chosen pass that belongs to another client; the
        // automatic choice already filters by client.
        if (b.ClienteId != r.ClienteId)
            throw new ReglaNegocioException("El bono pertenece a otro cliente.");

        // The use is timestamped at the session's start, for example the reservation day at 18:30,
        // so the purchase and expiry checks use the session day. An unparseable start time falls
        // back to midnight.
        Consumir(b.Id, cuando: r.Fecha.Date + r.HoraInicio, reservaId: reservaId,
            notas: $"Reserva {r.Fecha:d} {r.HoraInicioTexto}", actividadId: r.ActividadId);
        // Reloaded after Consumir so the returned pass shows the balance after the discount.
        return _repo.Obtener(b.Id)!;
    }

    /// <summary>Consumo activo de una reserva (o <c>null</c>): permite devolver la sesión
    /// si la reserva vuelve a «Reservado».</summary>
    public BonoConsumo? ConsumoDeReserva(int reservaId) => _repo.ConsumoDeReserva(reservaId);

    /// <summary>
    /// The reservation fields needed to choose and discount a pass: client, activity (from the
    /// timetable), session date, state and start time.
    /// </summary>
    private sealed class ReservaInfo
    {
        public int ClienteId;
        public int ActividadId;
        public DateTime Fecha;
        public string Estado = "";
        public string HoraInicioTexto = "";
        /// <summary>
        /// Parsed on each read; text that TimeSpan cannot parse gives TimeSpan.Zero instead of an
        /// error.
        /// </summary>
        public TimeSpan HoraInicio => TimeSpan.TryParse(HoraInicioTexto, out var ts) ? ts : TimeSpan.Zero;
    }

    /// <summary>
    /// Opens its own connection, separate from the transaction in Consumir, and returns null when
    /// the reservation id does not exist.
    /// </summary>
    private static ReservaInfo? InfoReserva(int reservaId)
    {
        using var cn = Db.Abrir();
        // The activity comes from the timetable through the session, and the start time is cast to
        // text so it can be read as a string and parsed.
        using var cmd = Sql.Cmd(cn,
            @"SELECT r.cliente_id, r.estado, s.fecha, CAST(s.hora_inicio AS TEXT) AS hora_inicio, h.actividad_id
                                             FROM Reservas r JOIN Sesiones s ON s.id = r.sesion_id JOIN Horarios h ON h.id = s.horario_id
                                             WHERE r.id=@id");
        cmd.Parameters.AddWithValue("@id", reservaId);
        using var rd = cmd.ExecuteReader();
        // Only the first row is read; with a lookup by id there is at most one.
        if (!rd.Read()) return null;
        return new ReservaInfo
        {
            ClienteId = Sql.Int(rd, "cliente_id"),
            ActividadId = Sql.Int(rd, "actividad_id"),
            Estado = Sql.Str(rd, "estado"),
            Fecha = Sql.Fecha(rd, "fecha"),
            HoraInicioTexto = Sql.Str(rd, "hora_inicio"),
        };
    }

    // ---------------------------------------------------------------------
    //  Facturación
    // ---------------------------------------------------------------------

    /// <summary>
    /// Factura un bono vendido: carga su factura de borrador y la emite (número
    /// correlativo). Si el bono ya tiene su factura emitida, se limita a devolverla.
    /// Errores de negocio a través de <see cref="ReglaNegocioException"/>.
    /// </summary>
    public Factura EmitirFacturaDeBono(int bonoId, DateTime? fecha = null)
    {
        // Checks run in this order: licence, existence, origin, missing draft, voided.
        LicenciaService.ExigirEscritura("facturar bonos");
        var b = _repo.Obtener(bonoId) ?? throw new ReglaNegocioException("El bono no existe.");
        // Courtesy and imported passes are rejected because only origin "venta" creates an invoice
        // to emit.
        if (b.Origen != "venta")
            throw new ReglaNegocioException($"El bono «{b.Nombre}» no se vendió (cortesía o importado): no tiene factura que cobrar.");
        // SinFactura means the linked draft was deleted, so FacturaId cannot be used to load
        // anything.
        if (b.Estado == EstadoBono.SinFactura)
            throw new ReglaNegocioException($"Se eliminó el borrador de factura del bono «{b.Nombre}»: anúlelo o elimínelo y véndalo de nuevo.");
        if (b.Estado == EstadoBono.Anulado)
            throw new ReglaNegocioException($"El bono «{b.Nombre}» está anulado.");

        // After the checks above a sold pass is expected to carry FacturaId; the lookup result is
        // still checked for null.
        var f = _fact.Repositorio.Obtener(b.FacturaId!.Value)
            ?? throw new ReglaNegocioException("La factura del bono no existe.");
        // Only a still editable draft is emitted; an invoice that is already emitted is returned
        // as it stands, without raising Cambiado.
        if (f.EsEditable)
        {
            // Emission uses the same VentaDelegada scope as a sale; the date defaults to today
            // with the time removed.
            using (FacturacionService.VentaDelegada()) f = _fact.Emitir(f, (fecha ?? DateTime.Today).Date);
            Cambiado?.Invoke();
        }
        // Always returns a fresh copy from the repository, whether or not this call emitted it.
        return _fact.Repositorio.Obtener(f.Id)!;
    }

    // ---------------------------------------------------------------------
    //  Anulación
    // ---------------------------------------------------------------------

    /// <summary>
    /// Anula un bono con motivo obligatorio. Si el bono es de venta:
    /// <list type="bullet">
    /// <item>Factura emitida → no se anula aquí: hay que anular (o rectificar) esa
    /// factura y el bono queda anulado por ella.</item>
    /// <item>Factura en borrador → se quita la línea del bono; si era la única, se
    /// elimina el borrador.</item>
    /// </list>
    /// Cortesías y bonos sin factura (importados) se anulan directamente.
    /// </summary>
    public void Anular(int bonoId, string motivo)
    {
        // A blank or whitespace-only reason is rejected before the pass is even loaded.
        LicenciaService.ExigirEscritura("anular bonos");
        if (string.IsNullOrWhiteSpace(motivo))
            throw new ReglaNegocioException("Indique el motivo de la anulación.");
        var b = _repo.Obtener(bonoId) ?? throw new ReglaNegocioException("El bono no existe.");
        if (b.Estado == EstadoBono.Anulado) throw new ReglaNegocioException("El bono ya está anulado.");

        // Only sold passes with an emitted invoice are blocked; there the invoice must be voided
        // or corrected instead.
        if (b.Origen == "venta" && b.FacturaEstado == "emitida")
            throw new ReglaNegocioException(
                $"El bono está cobrado en la factura {b.FacturaNumero}: anule o rectifique esa factura y el bono quedará anulado.");

        // Applies to any pass whose invoice is still a draft, whatever its origin.
        if (b.FacturaEstado == "borrador" && b.FacturaId is int fid)
        {
            var f = _fact.Repositorio.Obtener(fid);
            // A missing or no longer editable draft is left alone and the pass is still voided.
            if (f is not null && f.EsEditable)
            {
                // Every line referencing this pass is removed, so a draft with several lines for
                // it loses all of them.
                f.Lineas.RemoveAll(l => l.BonoId == bonoId);
                // An emptied draft is deleted rather than saved with no lines; otherwise the
                // reduced draft is saved.
                if (f.Lineas.Count == 0) _fact.EliminarBorrador(f.Id);
                else _fact.Guardar(f);
            }
        }

        // The pass is marked voided only after the invoice has been adjusted, with the reason
        // stored trimmed.
        _repo.MarcarAnulado(bonoId, motivo.Trim());
        Cambiado?.Invoke();
    }

    /// <summary>Elimina físicamente un bono que no tenía factura ni consumos —el caso de un
    /// borrador de prueba: no se pueden borrar los que ya son fiscales.</summary>
    public void Eliminar(int bonoId)
    {
        LicenciaService.ExigirEscritura("eliminar bonos");
        var b = _repo.Obtener(bonoId) ?? throw new ReglaNegocioException("El bono no existe.");
        // Any linked invoice, whether draft or emitted, blocks physical deletion.
        if (b.FacturaEstado != null) throw new ReglaNegocioException("El bono tiene factura: anúlelo en lugar de borrarlo.");
        // Both the counted sessions and the stored consumption rows must be zero before the row
        // can be deleted.
        if (b.Consumidas > 0 || _repo.ListarConsumos(bonoId).Count > 0)
            throw new ReglaNegocioException("El bono tiene consumos registrados: anúlelo en lugar de borrarlo.");
        _repo.Eliminar(bonoId);
        Cambiado?.Invoke();
    }

    // ---------------------------------------------------------------------
    //  Consultas
    // ---------------------------------------------------------------------

    public Bono? Obtener(int id) => _repo.Obtener(id);

    /// <summary>Todos los bonos (o los de un cliente), con saldo calculado.</summary>
    public List<Bono> Bonos(int? clienteId = null) => _repo.Listar(clienteId);

    /// <summary>
    /// Returns the consumption rows the repository lists for one pass.
    /// </summary>
    public List<BonoConsumo> Consumos(int bonoId) => _repo.ListarConsumos(bonoId);

    /// <summary>
    /// Bonos utilizables de un cliente a hoy: activos, ya comprados y cuya actividad —si
    /// la tiene— coincide con <paramref name="actividadId"/> (o que no la tengan).
    /// Orden de consumo: los que caducan antes y, a igual caducidad, los de una actividad
    /// concreta antes que los de actividad libre; después, por antigüedad.
    /// </summary>
    public List<Bono> Utilizables(int clienteId, int? actividadId = null, DateTime? hoy = null)
    {
        // The reference day has no time part, so a pass that expires on that day is evaluated for
        // the whole day.
        var dia = (hoy ?? DateTime.Today).Date;
        // Example order: pass B expires on day 10 and is for one activity, pass A expires on day
        // 10 with no activity, pass C never expires. The result is B, A, C, because a null expiry
        // sorts as DateTime.MaxValue and, on equal expiry, a specific activity comes before a free
        // one.
        return _repo.Listar(clienteId)
            .Where(b => b.EstadoA(dia) == EstadoBono.Activo
                        && b.FechaCompra.Date <= dia
                        && (actividadId is null || b.ActividadId is null || b.ActividadId == actividadId))
            .OrderBy(b => b.FechaCaducidad ?? DateTime.MaxValue)
            .ThenBy(b => b.ActividadId is null ? 1 : 0)
            .ThenBy(b => b.Id)
            .ToList();
    }

    // --- Avisos de bonos ---------------------------------------

    /// <summary>Umbrales de aviso (días por caducar y sesiones de saldo bajo), leídos de
    /// la configuración con los valores por defecto de siempre.</summary>
    public static (int dias, int saldo) UmbralesAviso()
    {
        // Any exception while loading the configuration gives the default thresholds instead of
        // failing the caller.
        try
        {
            // A null result from Cargar, or a missing config section, falls back to the defaults
            // through the null checks below.
            var c = Infrastructure.ConfigManager.Cargar()?.config;
            // Negative configured values are raised to 0; for example, a configured -3 days
            // becomes 0, which warns only about passes expiring today.
            return (Math.Max(0, c?.bonos_dias_aviso ?? DiasAvisoPorDefecto),
                    Math.Max(0, c?.bonos_saldo_aviso ?? SaldoAvisoPorDefecto));
        }
        catch (Exception) { return (DiasAvisoPorDefecto, SaldoAvisoPorDefecto); }
    }

    /// <summary>
    /// Avisos de bonos a fecha <paramref name="hoy"/>: los bonos activos que
    /// conviene atender, agrupados en los mismos apartados de la pantalla Bonos.
    /// Reutiliza los umbrales y los criterios de ese filtro, de modo que el número del
    /// banner y los totales de los apartados no se pueden desacompasar.
    /// </summary>
    public AvisosBonos Avisos(DateTime? hoy = null, int? dias = null, int? saldoMax = null,
                              int? clienteId = null)
    {
        // Explicit arguments override each threshold separately, so a caller may fix the days and
        // still take the configured balance.
        var u = UmbralesAviso();
        return CalcularAvisos(_repo.Listar(clienteId), hoy ?? DateTime.Today,
                              dias ?? u.dias, saldoMax ?? u.saldo);
    }

    /// <summary>La parte pura de <see cref="Avisos"/>, separada para poder probarla sin
    /// base de datos.</summary>
    public static AvisosBonos CalcularAvisos(IEnumerable<Bono> bonos, DateTime hoy, int dias, int saldoMax)
    {
        // Only passes active on the given day are considered, sorted by nearest expiry
        // (never-expiring ones last) and then by id. Both lists keep that order.
        var av = new AvisosBonos();
        foreach (var b in bonos.Where(b => b.EstadoA(hoy) == EstadoBono.Activo)
                               .OrderBy(b => b.FechaCaducidad ?? DateTime.MaxValue).ThenBy(b => b.Id))
        {
            // A pass can fall into both groups; AvisosBonos.Total counts it once.
            if (PorCaducar(b, hoy, dias)) av.PorCaducar.Add(b);
            // Example: with saldoMax 1, a pass with one session left is added and a pass with two
            // sessions left is not.
            if (b.Saldo <= saldoMax) av.SaldoBajo.Add(b);
        }
        return av;
    }

    /// <summary>Si el bono vence dentro de <paramref name="dias"/> (incluido hoy).</summary>
    private static bool PorCaducar(Bono b, DateTime hoy, int dias)
    {
        // DiasParaCaducar returns null for a pass without an expiry date, which then fails the
        // pattern below.
        var d = b.DiasParaCaducar(hoy);
        // The window includes both ends: with dias 7, results 0 through 7 match, while -1 (already
        // expired) and null do not.
        return d is >= 0 and var dc && dc <= dias;
    }

    /// <summary>Qué bonos muestra un filtro de la pantalla Bonos. Puro (sin tocar la
    /// base de datos) para que la pantalla y las pruebas compartan la única definición.</summary>
    public static List<Bono> Filtrar(IEnumerable<Bono> bonos, FiltroBono filtro,
                                     DateTime hoy, int dias, int saldoMax) => filtro switch
    {
        FiltroBono.Todos => [.. bonos],
        FiltroBono.PorCaducar => [.. bonos.Where(b => b.EstadoA(hoy) == EstadoBono.Activo && PorCaducar(b, hoy, dias))],
        FiltroBono.SaldoBajo => [.. bonos.Where(b => b.EstadoA(hoy) == EstadoBono.Activo && b.Saldo <= saldoMax)],
        FiltroBono.Agotados => [.. bonos.Where(b => b.EstadoA(hoy) == EstadoBono.Agotado)],
        FiltroBono.Caducados => [.. bonos.Where(b => b.EstadoA(hoy) == EstadoBono.Caducado)],
        _ => [.. bonos.Where(b => b.EstadoA(hoy) is EstadoBono.Activo or EstadoBono.PendienteFactura)],
    };

    /// <summary>
    /// El aviso —si lo hay— que conviene dar tras consumir/descontar una sesión de este
    /// bono: se acaba el saldo, le quedan pocas sesiones o está a punto de
    /// caducar. Mensaje corto, con sus números, listo para mostrar tal cual;
    /// <c>null</c> si el bono está bien.
    /// </summary>
    public static string? AvisoDeUso(Bono? b, DateTime hoy, int dias, int saldoMax)
    {
        // A voided pass gives no warning; expired or used-up passes still go through the checks
        // below.
        if (b is null || b.EstadoA(hoy) == EstadoBono.Anulado) return null;

        var avisos = new List<string>();
        // A zero or negative balance gives the used-up message and blocks the expiry message,
        // since a pass with no sessions left is no longer useful.
        if (b.Saldo <= 0) avisos.Add("Era la última sesión: el bono queda agotado.");
        else if (b.Saldo <= saldoMax)
            avisos.Add(b.Saldo == 1 ? "Queda 1 sesión en el bono."
                                    : $"Quedan {b.Saldo} sesiones en el bono.");
        // Example: balance 1, saldoMax 1, expiring in 1 day with dias 7 gives "Queda 1 sesión en
        // el bono." followed by the message that it expires tomorrow.
        if (b.Saldo > 0 && PorCaducar(b, hoy, dias))
        {
            // Safe to unwrap because PorCaducar returned true only for a non-null day count.
            var d = b.DiasParaCaducar(hoy)!.Value;
            avisos.Add(d switch
            {
                0 => "El bono caduca hoy.",
                1 => $"El bono caduca mañana ({b.FechaCaducidad:d}).",
                _ => $"El bono caduca en {d} días ({b.FechaCaducidad:d}).",
            });
        }

        // The parts are joined with a space, and null is returned when neither condition applies.
        return avisos.Count > 0 ? string.Join(" ", avisos) : null;
    }

    /// <summary>Versión «en vivo»: el del bono recién tocado, con hoy y los umbrales del
    /// entorno.</summary>
    public string? AvisoTrasConsumo(int bonoId)
    {
        // Uses the configured thresholds and today's date, and reloads the pass so the balance
        // after the discount is judged.
        var u = UmbralesAviso();
        return AvisoDeUso(_repo.Obtener(bonoId), DateTime.Today, u.dias, u.saldo);
    }

    /// <summary>Resultado de los avisos de bonos: los apartados de la pantalla Bonos
    /// y el criterio compartido con ella.</summary>
    public sealed class AvisosBonos
    {
        /// <summary>Bonos a punto de caducar (los caducados ya quedan fuera solos).</summary>
        public List<Bono> PorCaducar { get; } = [];
        /// <summary>Bonos con el saldo en el umbral o por debajo.</summary>
        public List<Bono> SaldoBajo { get; } = [];
        /// <summary>Bonos a atender, sin contar dos veces los que caen en los dos grupos a la vez.</summary>
        public int Total => PorCaducar.Select(b => b.Id).Concat(SaldoBajo.Select(b => b.Id)).Distinct().Count();
        /// <summary>
        /// True when at least one distinct pass needs attention, for example 2 expiring plus 3
        /// low-balance with one in both gives Total 4.
        /// </summary>
        public bool Hay => Total > 0;
        /// <summary>Recuento por apartados para el banner: «N por caducar · N con saldo bajo».</summary>
        public string Resumen
        {
            get
            {
                // Empty groups are left out, so the summary may hold one part, both, or be an
                // empty string.
                var t = new List<string>();
                if (PorCaducar.Count > 0) t.Add($"{PorCaducar.Count} por caducar");
                if (SaldoBajo.Count > 0) t.Add($"{SaldoBajo.Count} con saldo bajo");
                // Example: "2 por caducar · 3 con saldo bajo".
                return string.Join(" · ", t);
            }
        }
    }

    /// <summary>Nivel de urgencia de la caducidad de un bono: sin caducidad,
    /// vigente, a punto de caducar (dentro del umbral de días) o ya caducado.</summary>
    public enum NivelCaducidad { SinCaducidad, Vigente, PorCaducar, Caducado }

    /// <summary>
    /// Clasifica la caducidad de un bono para pintarla en el cliente: compara
    /// los días que le quedan con el umbral de aviso.
    /// </summary>
    public static NivelCaducidad Caducidad(Bono? b, DateTime hoy, int dias)
    {
        // A null pass and a pass without an expiry date both give a null day count and therefore
        // SinCaducidad.
        var d = b?.DiasParaCaducar(hoy);
        if (d is null) return NivelCaducidad.SinCaducidad;
        // A negative count means the expiry day has passed, for example -1 was yesterday.
        if (d < 0) return NivelCaducidad.Caducado;
        // The threshold is inclusive: with dias 7, exactly 7 days left is already PorCaducar.
        return d <= dias ? NivelCaducidad.PorCaducar : NivelCaducidad.Vigente;
    }

    /// <summary>
    /// Orden de los bonos en la ficha del cliente: primero los pendientes de
    /// factura, luego los activos por caducidad próxima (los que no caducan al final) y,
    /// solo si se piden, los terminados detrás. Dentro de cada grupo, los más recientes
    /// primero.
    /// <para>Devuelve la lista nueva, sin tocar la que recibe.</para>
    /// </summary>
    public static List<Bono> OrdenarParaFicha(IEnumerable<Bono> bonos, DateTime hoy, bool incluirTerminados)
    {
        // Group 0 is pending invoice, group 1 is active and group 2 is every other state (used up,
        // expired, voided, without invoice).
        static int Grupo(Bono b, DateTime h) => b.EstadoA(h) switch
        {
            EstadoBono.Activo => 1,
            EstadoBono.PendienteFactura => 0,
            _ => 2,
        };

        // Only active passes sort by expiry; the others get an equal key and fall through to
        // newest purchase and then highest id. Without incluirTerminados, group 2 is dropped.
        return bonos
            .Where(b => incluirTerminados || Grupo(b, hoy) < 2)
            .OrderBy(b => Grupo(b, hoy))
            .ThenBy(b => Grupo(b, hoy) == 1 ? b.FechaCaducidad ?? DateTime.MaxValue : DateTime.MaxValue)
            .ThenByDescending(b => b.FechaCompra)
            .ThenByDescending(b => b.Id)
            .ToList();
    }

    /// <summary>Saldo total que tiene un cliente para una actividad (suma de bonos utilizables):
    /// para mostrarlo junto al cliente en una sesión. Devuelve (sesiones, bonos).</summary>
    public (int sesiones, int bonos) SaldoCliente(int clienteId, int? actividadId = null, DateTime? hoy = null)
    {
        // Built on Utilizables, so the same validity and activity rules apply; for example, usable
        // passes with 3 and 5 sessions give (8, 2).
        var u = Utilizables(clienteId, actividadId, hoy);
        return (u.Sum(b => b.Saldo), u.Count);
    }
}
