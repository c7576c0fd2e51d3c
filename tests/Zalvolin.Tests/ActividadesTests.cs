/*
 * Tests the activity features end to end: timetable slots with clash warnings, teacher payroll
 * recorded as expenses, class bookings that use up a bono session, and bono sales with their
 * invoices. Each test calls Entorno.Nuevo before creating any data. It then builds its records
 * through the services, or through the two helpers that insert an activity or a client and return
 * its id. Finally it checks the stored results or the exceptions raised.
 */
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin.Tests;

/// <summary>Actividades: horario con avisos de choque, liquidación de profesores, reservas con bono y venta de bonos.</summary>
public class ActividadesTests
{
    /// <summary>
    /// The payroll test counts its two-week range from here, so 2024-01-08 is the second Monday
    /// inside it.
    /// </summary>
    static readonly DateTime Lunes = new(2024, 1, 1);   // lunes (día 0 de Semana)

    /// <summary>
    /// Inserts straight through the repository as an active activity priced 30 with tax 21. It
    /// reads back the Id that Insert assigns. The plazas argument becomes ReservasPorHora, which
    /// the booking test sets to 1 to fill the slot with a single booking.
    /// </summary>
    static int Actividad(string nombre, bool reservable = false, int plazas = 10)
    {
        var a = new Actividad { Nombre = nombre, Precio = 30, Tax = 21, Activo = true, Reservable = reservable, ReservasPorHora = plazas };
        ActividadesRepository.Insert(a);
        return a.Id;
    }

    /// <summary>
    /// Every client gets the same NIF, and several tests create two clients this way, so these
    /// tests depend on Crear accepting that.
    /// </summary>
    static int Cliente(string nombre) => new ClientesService().Crear(
        new Cliente { Nombre = nombre, Apellidos = "Prueba", Nif = "12345678Z", Activo = true, FechaAlta = DateTime.Today });

    [Fact]
    public void Horario_guarda_la_franja_y_avisa_de_choques_de_profesor_y_aula()
    {
        Entorno.Nuevo();
        var profesores = new ProfesoresService();
        var ana = new Profesor { Nombre = "Ana", Apellidos = "Ruiz", TipoTarifa = TipoTarifa.Hora, Tarifa = 18m };
        int anaId = profesores.Guardar(ana);
        int aulaId = profesores.GuardarAula(new Aula { Nombre = "Sala 1", Aforo = 12 });
        int yoga = Actividad("Yoga"), pilates = Actividad("Pilates");
        // Pilates lleva profesora y aula en la actividad: sus franjas las heredan.
        ActividadesRepository.AsignarProfesorYAula(pilates, anaId, aulaId);

        var svc = new HorariosService();
        // The start time is given as 9:30 and the next assertion expects it stored as 09:30.
        int id = svc.Guardar(new Horario { ActividadId = pilates, DiaSemana = 0, HoraInicio = "9:30", HoraFin = "11:00" });
        Assert.Equal("09:30", svc.Repositorio.Obtener(id).HoraInicio);

        // Overlaps the Pilates slot from 10:30 to 11:00 on the same day. Pilates inherits Ana and
        // Sala 1 from its activity, so two warnings are expected: one for the teacher and one for
        // the room.
        var choca = new Horario { ActividadId = yoga, DiaSemana = 0, HoraInicio = "10:30", HoraFin = "11:30", ProfesorId = anaId, AulaId = aulaId };
        var avisos = svc.Avisos(choca);
        Assert.Equal(2, avisos.Count);
        Assert.Contains(avisos, a => a.Contains("Ana Ruiz") && a.Contains("Pilates"));
        Assert.Contains(avisos, a => a.Contains("Sala 1"));
        // Es un aviso, no un error: la franja se guarda igualmente.
        int id2 = svc.Guardar(choca);
        // Yoga has no other slots yet, so its list holds exactly the clashing slot, which shows
        // the warnings did not stop the save.
        Assert.Equal(new[] { id2 }, svc.Repositorio.Listar(yoga).Select(h => h.Id));
        // Al editarla no choca consigo misma, pero sí con la de Pilates.
        Assert.Equal(2, svc.Avisos(svc.Repositorio.Obtener(id2)).Count);

        // Sin choque: extremos que se tocan, otro día, o vigencias que no se cruzan.
        Assert.Empty(svc.Avisos(new Horario { ActividadId = yoga, DiaSemana = 0, HoraInicio = "11:30", HoraFin = "12:30", ProfesorId = anaId }));
        // Same hours and teacher as the Pilates slot, but on day 1 instead of day 0.
        Assert.Empty(svc.Avisos(new Horario { ActividadId = yoga, DiaSemana = 1, HoraInicio = "10:00", HoraFin = "11:00", ProfesorId = anaId }));
        // Saved only to be compared with the next two slots: a Thursday slot in Sala 1 that is
        // valid until 30 June 2024.
        svc.Guardar(new Horario { ActividadId = yoga, DiaSemana = 3, HoraInicio = "18:00", HoraFin = "19:00", AulaId = aulaId, FechaFin = new DateTime(2024, 6, 30) });
        // This slot starts on 1 September, after the saved one ends, so the two never meet even
        // though their times match.
        Assert.Empty(svc.Avisos(new Horario { ActividadId = pilates, DiaSemana = 3, HoraInicio = "18:00", HoraFin = "19:00", FechaInicio = new DateTime(2024, 9, 1) }));
        // With no dates, this slot overlaps the Thursday slot from 18:30 to 19:00. Pilates brings
        // Sala 1 with it, but the Yoga slot has no teacher, so only the room warning appears.
        Assert.Single(svc.Avisos(new Horario { ActividadId = pilates, DiaSemana = 3, HoraInicio = "18:30", HoraFin = "19:30" }));

        // End time before start time is rejected.
        Assert.Throws<ReglaNegocioException>(() => svc.Guardar(new Horario { ActividadId = yoga, DiaSemana = 2, HoraInicio = "12:00", HoraFin = "11:00" }));
        // Day 7 is outside the week, whose days run 0 to 6 with Monday as 0.
        Assert.Throws<ReglaNegocioException>(() => svc.Guardar(new Horario { ActividadId = yoga, DiaSemana = 7, HoraInicio = "10:00", HoraFin = "11:00" }));
        // An hour of 25 is not a valid time.
        Assert.Throws<ReglaNegocioException>(() => svc.Guardar(new Horario { ActividadId = yoga, DiaSemana = 2, HoraInicio = "25:00", HoraFin = "26:00" }));
        // Sin sesiones la franja se borra.
        Assert.True(svc.Eliminar(id2));
        // soloActivos: false also lists inactive slots, so an empty result shows the row was
        // deleted, not just deactivated.
        Assert.Empty(svc.Repositorio.Listar(yoga, soloActivos: false).Where(h => h.Id == id2));
    }

    [Fact]
    public void Liquidacion_de_profesores_valora_lo_impartido_y_lo_apunta_como_gasto_una_vez()
    {
        Entorno.Nuevo();
        var svc = new ProfesoresService();
        // The NIF is given with a hyphen and a lowercase letter; the expense later expects
        // 11111111H.
        int ana = svc.Guardar(new Profesor { Nombre = "Ana", Apellidos = "Ruiz", Nif = "11111111-h", TipoTarifa = TipoTarifa.Hora, Tarifa = 18m });
        int luis = svc.Guardar(new Profesor { Nombre = "Luis", TipoTarifa = TipoTarifa.Sesion, Tarifa = 15m });
        // With TipoTarifa.Ninguna, the rate of 99 is not kept and the stored Tarifa is null.
        int eva = svc.Guardar(new Profesor { Nombre = "Eva", TipoTarifa = TipoTarifa.Ninguna, Tarifa = 99m });
        Assert.Null(svc.Obtener(eva).Tarifa);
        int yoga = Actividad("Yoga"), pilates = Actividad("Pilates"), baile = Actividad("Baile");
        var horarios = new HorariosService();
        horarios.Guardar(new Horario { ActividadId = yoga, DiaSemana = 0, HoraInicio = "09:30", HoraFin = "11:00", ProfesorId = ana });
        horarios.Guardar(new Horario { ActividadId = pilates, DiaSemana = 2, HoraInicio = "18:00", HoraFin = "19:00", ProfesorId = luis });
        horarios.Guardar(new Horario { ActividadId = baile, DiaSemana = 4, HoraInicio = "20:00", HoraFin = "21:00", ProfesorId = eva });
        // A Saturday class with no teacher, which ends up in the unassigned row of the summary.
        horarios.Guardar(new Horario { ActividadId = baile, DiaSemana = 5, HoraInicio = "10:00", HoraFin = "11:00" });

        // El centro cierra el lunes 8: esa clase de yoga no se imparte ni se paga.
        var cfg = ConfigManager.Cargar();
        // The holiday has to be applied to the config and saved before HorarioCentroService.Cargar
        // reads it below.
        var horario = HorarioCentro.PorDefecto();
        horario.Activo = true;
        horario.Festivos.Add(new FestivoCentro { Fecha = "2024-01-08", Motivo = "Cerrado" });
        HorarioCentroService.Aplicar(cfg, horario);
        ConfigManager.Guardar(cfg);

        // 1 to 14 January covers every weekday twice.
        DateTime desde = Lunes, hasta = Lunes.AddDays(13);
        var sesiones = svc.SesionesImpartidas(desde, hasta, null, HorarioCentroService.Cargar());
        // Worked count: Yoga on Mondays 1 and 8, minus the holiday, gives 1. Pilates on Wednesdays
        // 3 and 10 gives 2. Baile on Fridays 5 and 12 gives 2, and on Saturdays 6 and 13 another
        // 2. The total is 7.
        Assert.Equal(7, sesiones.Count);   // yoga 1 (+1 festivo), pilates 2, baile 2 + 2 sin profesor
        var resumen = svc.Resumen(sesiones, desde, hasta);
        var filaAna = resumen.Single(r => r.ProfesorId == ana);
        Assert.Equal(1, filaAna.Sesiones);
        Assert.Equal(27.00m, filaAna.Importe);                       // 18 €/h × 90 min
        Assert.Equal(30.00m, resumen.Single(r => r.ProfesorId == luis).Importe);   // 15 € × 2
        Assert.Null(resumen.Single(r => r.ProfesorId == eva).Importe);
        Assert.Null(resumen.Last().ProfesorId);                      // las sin profesor, al final

        // Keeps only the rows that can become an expense: they have a teacher, a positive amount
        // and no earlier payment. Here that is Ana and Luis, since Eva's amount is null and the
        // last row has no teacher.
        var apuntables = resumen.Where(r => r.ProfesorId.HasValue && r.Importe is > 0m && r.Liquidado == null).ToList();
        var res = svc.RegistrarLiquidacion(apuntables, desde, hasta);
        Assert.Equal(2, res.Gastos);
        // 27 for Ana plus 30 for Luis.
        Assert.Equal(57.00m, res.Total);
        var gasto = new GastosRepository().Listar(2024).Single(g => g.Proveedor == "Ana Ruiz");
        Assert.Equal("11111111H", gasto.ProveedorNif);
        Assert.Equal(ProfesoresService.CategoriaGasto, gasto.Categoria);
        Assert.Equal(27.00m, gasto.Base);
        Assert.False(gasto.Pagado);

        // Un periodo que se cruza con el ya liquidado queda marcado y no se vuelve a apuntar.
        var otra = svc.Resumen(svc.SesionesImpartidas(hasta, hasta.AddDays(7)), hasta, hasta.AddDays(7));
        // The new range starts on 14 January, the last day already paid, and includes Luis's
        // Wednesday the 17th, so his row is flagged.
        Assert.NotNull(otra.Single(r => r.ProfesorId == luis).Liquidado);
        // The whole summary is passed here, not just the filtered rows, so the service itself must
        // skip what was paid or has no rate.
        var segunda = svc.RegistrarLiquidacion(resumen, desde, hasta);
        Assert.Equal(0, segunda.Gastos);
        Assert.Equal(3, segunda.Omitidos.Count);   // Ana y Luis ya liquidados, Eva sin tarifa
        // Still the two expenses from the first payroll run, so nothing was recorded twice.
        Assert.Equal(2, new GastosRepository().Listar(2024).Count);
    }

    [Fact]
    public void Reserva_y_asistencia_descuentan_una_sesion_del_bono()
    {
        Entorno.Nuevo();
        int yoga = Actividad("Yoga", reservable: true, plazas: 1);
        int cli = Cliente("Marta"), otro = Cliente("Pablo");
        var horarios = new HorariosService();
        // A week ahead keeps the session in the future, and Semana.DiaDe turns the date into the
        // slot's weekday.
        DateTime dia = DateTime.Today.AddDays(7);
        int franja = horarios.Guardar(new Horario { ActividadId = yoga, DiaSemana = Semana.DiaDe(dia), HoraInicio = "18:00", HoraFin = "19:00" });

        var bonos = new BonosService();
        int tipo = bonos.GuardarTipo(new TipoBono { Nombre = "Yoga 10", Sesiones = 10, Precio = 50m, CaducidadDias = 30, ActividadId = yoga });
        // The bono is tied to Yoga and paid in cash, which is what lets it cover this booking.
        var bono = bonos.Vender(cli, tipo, DateTime.Today, cobro: FormaPago.Efectivo).Bono;

        var reservas = new ReservasService();
        int reserva = reservas.Reservar(franja, dia, cli);
        var ex = Assert.Throws<ReglaNegocioException>(() => reservas.Reservar(franja, dia, otro));
        Assert.Contains("completa", ex.Message);
        // The same client cannot book the same session twice.
        Assert.Throws<ReglaNegocioException>(() => reservas.Reservar(franja, dia, cli));
        Assert.Throws<ReglaNegocioException>(() => reservas.Reservar(franja, dia.AddDays(1), cli));   // otro día: no hay franja

        // La asistencia de una sesión futura no se puede marcar antes de tiempo.
        Assert.Throws<ReglaNegocioException>(() => reservas.CambiarEstado(reserva, EstadoReserva.Asistio));
        Assert.Throws<ReglaNegocioException>(() => bonos.ConsumirPorReserva(reserva));
        // Passing ahora as 19:00 on that day, when the class ends, allows attendance to be marked.
        reservas.CambiarEstado(reserva, EstadoReserva.Asistio, ahora: dia.AddHours(19));
        Assert.Equal(bono.Id, bonos.BonoParaReserva(reserva)!.Id);
        // The sale left a balance of 10, so one consumed session leaves 9.
        var tras = bonos.ConsumirPorReserva(reserva, bono.Id)!;
        Assert.Equal(9, tras.Saldo);
        // The consumption is dated at the session's 18:00 start, not at the 19:00 given when
        // attendance was marked.
        Assert.Equal(dia.AddHours(18), bonos.ConsumoDeReserva(reserva)!.FechaHora);
        Assert.Throws<ReglaNegocioException>(() => bonos.ConsumirPorReserva(reserva, bono.Id));   // no dos veces

        // Si la reserva vuelve atrás, la sesión se devuelve al bono.
        reservas.CambiarEstado(reserva, EstadoReserva.Confirmada);
        // Undoing the consumption restores the balance and unlinks it from the booking.
        bonos.AnularConsumo(bonos.ConsumoDeReserva(reserva)!.Id);
        Assert.Equal(10, bonos.Obtener(bono.Id)!.Saldo);
        Assert.Null(bonos.ConsumoDeReserva(reserva));

        // Cancelada deja sitio a otro cliente.
        reservas.Cancelar(reserva);
        // With one place and the only booking cancelled, the second client now fits.
        Assert.True(reservas.Reservar(franja, dia, otro) > 0);
    }

    [Fact]
    public void Ventana_de_bonos_lista_los_de_todos_los_socios_y_los_tipos_se_editan_en_su_rejilla()
    {
        Entorno.Nuevo();
        var bonos = new BonosService();
        int tipo = bonos.GuardarTipo(new TipoBono { Nombre = "Bono 5", Sesiones = 5, Precio = 40m, CaducidadDias = 60, TipoIva = 21m });
        // Sold and invoiced for two different clients, so the window has to list bonos across
        // clients.
        bonos.Vender(Cliente("Marta"), tipo, emitir: true);
        bonos.Vender(Cliente("Luis"), tipo, emitir: true);
        using (var f = new frmBonos())
        {
            // The window is shown and its events processed before the grid is read, so the check
            // sees its loaded rows.
            f.Show();
            Application.DoEvents();
            Assert.Equal(2, Entorno.Controles<DataGridView>(f).First().Rows.Count);
        }
        // Un tipo de bono de una actividad ya desactivada sigue pudiendo mostrar su actividad;
        // otra actividad desactivada no se ofrece.
        int baja = Actividad("Aquagym"), otraBaja = Actividad("Zumba");
        bonos.GuardarTipo(new TipoBono { Nombre = "Bono agua", Sesiones = 5, Precio = 40m, CaducidadDias = 60, TipoIva = 21m, ActividadId = baja });
        // Aquagym is deactivated after a bono type already uses it. Zumba is deactivated with no
        // type using it.
        ActividadesRepository.SetActivo(baja, false);
        ActividadesRepository.SetActivo(otraBaja, false);
        using var tipos = new frmTiposBono();
        var rejilla = Entorno.Controles<DataGridView>(tipos).Single();
        Assert.False(rejilla.ReadOnly);
        // Reads the activity options from the combo column's DataSource; each item's Valor is an
        // activity id.
        var ofrecidas = ((IEnumerable<UiKit.Item<int?>>)rejilla.Columns.OfType<DataGridViewComboBoxColumn>().Single().DataSource).Select(i => i.Valor).ToList();
        Assert.Contains(baja, ofrecidas);
        Assert.DoesNotContain(otraBaja, ofrecidas);
    }

    [Fact]
    public void Venta_de_bono_factura_y_cobra_y_sin_emitir_no_se_puede_usar()
    {
        Entorno.Nuevo();
        int cli = Cliente("Marta");
        var bonos = new BonosService();
        // The price has a third decimal, and the next line expects it stored rounded to 40.00.
        int tipo = bonos.GuardarTipo(new TipoBono { Nombre = "Bono 5", Sesiones = 5, Precio = 40.004m, CaducidadDias = 60, TipoIva = 21m });
        Assert.Equal(40.00m, bonos.Tipos().Single().Precio);

        // Como ucBonos: el precio editado, emitir y cobrar en efectivo.
        var venta = bonos.Vender(cli, tipo, DateTime.Today, 45m, emitir: true, cobro: FormaPago.Efectivo);
        Assert.Null(venta.Aviso);
        Assert.Equal(EstadoFactura.Emitida, venta.Factura.Estado);
        Assert.Equal(54.45m, venta.Factura.Total);
        Assert.Equal(0m, venta.Factura.Pendiente);
        Assert.Equal("bono", venta.Factura.Origen);
        Assert.Equal(venta.Factura.Id, venta.Bono.FacturaId);
        Assert.Equal(EstadoBono.Activo, venta.Bono.Estado);
        // Expires 60 days after the sale date, from the type's CaducidadDias.
        Assert.Equal(DateTime.Today.AddDays(60), venta.Bono.FechaCaducidad);
        Assert.Equal(TipoLinea.Bono, venta.Factura.Lineas.Single().Tipo);

        // Sin emitir: el bono queda a la espera de su factura y no se puede usar.
        var borrador = bonos.Vender(cli, tipo);
        Assert.Equal(EstadoFactura.Borrador, borrador.Factura.Estado);
        Assert.Equal(EstadoBono.PendienteFactura, borrador.Bono.Estado);
        Assert.Throws<ReglaNegocioException>(() => bonos.Consumir(borrador.Bono.Id));
        // Issuing the invoice later is what activates the bono. After that it can be used, and the
        // balance goes from 5 to 4.
        bonos.EmitirFacturaDeBono(borrador.Bono.Id);
        Assert.True(bonos.Consumir(borrador.Bono.Id) > 0);
        Assert.Equal(4, bonos.Obtener(borrador.Bono.Id)!.Saldo);
        var caduca = borrador.Bono.FechaCaducidad!.Value;
        Assert.True(bonos.Consumir(borrador.Bono.Id, caduca.AddHours(20)) > 0);                        // el último día vale
        Assert.Throws<ReglaNegocioException>(() => bonos.Consumir(borrador.Bono.Id, caduca.AddDays(1)));  // al día siguiente, caducado
        Assert.Throws<ReglaNegocioException>(() => bonos.Consumir(borrador.Bono.Id, DateTime.Today.AddDays(-1)));   // antes de comprarlo

        // Rechazos: precio cero y tipo desactivado, sin dejar bonos huérfanos.
        Assert.Throws<ReglaNegocioException>(() => bonos.Vender(cli, tipo, precio: 0m));
        // The type is deactivated by saving it back through GuardarTipo.
        var t = bonos.Tipos().Single(); t.Activo = false; bonos.GuardarTipo(t);
        Assert.Throws<ReglaNegocioException>(() => bonos.Vender(cli, tipo));
        // Only the two earlier sales exist, so the rejected sales created no bonos.
        Assert.Equal(2, bonos.Bonos(cli).Count);
    }
}
