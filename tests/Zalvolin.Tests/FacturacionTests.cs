/*
 * Drives invoicing through the same service objects the screens use. Covered are drafts, emission
 * with series numbering, rectifying and cancelling invoices, payments and their reversal,
 * cash-desk sales, automatic monthly fees, expenses, the economic summary and the VAT report. Each
 * test starts with Entorno.Nuevo, so numbering begins at 00001 in every series. Helpers build a
 * client, a one-line draft, an enrolment with this month's fee in a draft, and a fixed 2024 year
 * that the two summary tests share. The first group checks normal work; the second checks that
 * forbidden steps throw and leave no number, invoice or link behind.
 */
using System.Collections.Generic;
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin.Tests;

/// <summary>
/// Facturas, cobros, caja, cuotas, gastos, resumen económico e informes fiscales, por los
/// servicios que usan las pantallas (ServiciosApp.Facturacion, como frmEditarFactura y MenuFacturas).
/// </summary>
public class FacturacionTests
{
    /// <summary>
    /// Read through ServiciosApp on every access, so tests use whatever instance the application
    /// holds.
    /// </summary>
    static FacturacionService Svc => ServiciosApp.Facturacion;
    /// <summary>
    /// Read once; expected numbers such as FA{Anio}-00001 are built from it.
    /// </summary>
    static readonly int Anio = DateTime.Today.Year;

    /// <summary>
    /// nif may be passed as null to build a client without a tax id.
    /// </summary>
    static int NuevoCliente(string? nif = "12345678Z") => new ClientesService().Crear(new Cliente
    {
        Nombre = "Ana", Apellidos = "López", Nif = nif, Direccion = "C/ Mayor 1", Cp = "29001",
        Poblacion = "Málaga", Provincia = "Málaga", Pais = "España", FechaAlta = DateTime.Today,
    });

    /// <summary>Borrador con una línea libre, como lo deja frmEditarFactura.</summary>
    static Factura Borrador(int? clienteId, decimal precio = 100m, decimal iva = 21m, string serie = "FA")
    {
        // Series "FA" by default; one line at 100 and 21 % gives a total of 121.
        var f = Svc.NuevoBorrador(clienteId, serie);
        f.Lineas.Add(new FacturaLinea { Concepto = "Clase particular", Cantidad = 1, PrecioUnitario = precio, TipoIva = iva });
        return f;
    }

    /// <summary>Matrícula mensual desde el día 1 de este mes con sus cuotas en el borrador del cliente.</summary>
    static (int ClienteId, ResultadoGeneracion Res) MatriculaConCuotaDelMes()
    {
        int cli = NuevoCliente();
        var act = new Actividad { Nombre = "Pilates", Precio = 40, Tax = 21, Activo = true };
        // Activity at 40 plus 21 %, so this month's fee draft totals 40 × 1.21 = 48.40.
        ActividadesRepository.Insert(act);
        var alta = new MatriculasService().Matricular(new AltaMatricula
        {
            ClienteId = cli, ActividadId = act.Id, Precio = 40m, Desde = new DateTime(Anio, DateTime.Today.Month, 1),
        }, permitirDuplicada: false);
        // Starting on the first of the month, the enrolment produces this month's fee, and the
        // result carries the ids of the drafts it filled.
        var res = new CuotasAutomaticasService().AlDarDeAltaMatricula(alta.MatriculaId, cli, DateTime.Today, new OpcionesCuotasAuto());
        return (cli, res);
    }

    /// <summary>
    /// 2024: FA 10/02 de 100 + 21 % cobrada el 15/02, FA 20/05 de 200 + 10 % sin cobrar, una
    /// anulada y un borrador que no cuentan, y un gasto del 05/03 de 500 + 21 %.
    /// </summary>
    static void Ejercicio2024()
    {
        int cli = NuevoCliente();
        // Issued on 10 February 2024 and paid in full, 121, five days later.
        var a = Svc.Emitir(Borrador(cli, 100m, 21m), new DateTime(2024, 2, 10));
        Svc.RegistrarCobro(a.Id, 121m, FormaPago.Tarjeta, new DateTime(2024, 2, 15));
        // 200 at 10 % gives 220, left unpaid.
        Svc.Emitir(Borrador(cli, 200m, 10m), new DateTime(2024, 5, 20));
        var anulada = Svc.Emitir(Borrador(cli, 50m, 21m), new DateTime(2024, 5, 21));
        // Cancelled, like the 70 draft below that is never emitted: neither should count in any
        // summary.
        Svc.Anular(anulada.Id, "Duplicada");
        Svc.Guardar(Borrador(cli, 70m, 21m));
        // Expense of 500 base plus 105 VAT, 605 in total, in the first quarter.
        GastosService.Guardar(new Gasto { Fecha = new DateTime(2024, 3, 5), Proveedor = "Inmuebles Sur", Concepto = "Alquiler marzo", Categoria = "Alquiler", Base = 500m, TipoIva = 21m });
    }

    // ------------------------------------------------------------------ trabajos

    [Fact]
    public void Emitir_numera_seguido_en_la_serie_y_copia_los_datos_fiscales_del_cliente()
    {
        Entorno.Nuevo();
        int cli = NuevoCliente();

        var a = Svc.Emitir(Borrador(cli));
        // Same series, so the second emission takes the next number.
        var b = Svc.Emitir(Borrador(cli, 50m));

        Assert.Equal($"FA{Anio}-00001", a.NumeroCompleto);
        Assert.Equal($"FA{Anio}-00002", b.NumeroCompleto);
        Assert.Equal(EstadoFactura.Emitida, a.Estado);
        // 100 + 21 % = 121.
        Assert.Equal(121m, a.Total);
        // La ficha cambia después: la factura emitida conserva lo copiado al emitir.
        var c = ClienteRepository.GetById(cli);
        // The client's record changes after emission.
        c.Nombre = "Otra"; c.Nif = "87654321X"; c.Direccion = "C/ Nueva 2";
        ClienteRepository.Update(c);
        // Read back after the change: the invoice keeps the name, NIF and address copied when it
        // was emitted.
        var leida = Svc.Repositorio.Obtener(a.Id)!;
        Assert.Equal("Ana López", leida.ClienteNombre);
        Assert.Equal("12345678Z", leida.ClienteNif);
        Assert.Equal("C/ Mayor 1", leida.ClienteDireccion);
        Assert.Equal("29001", leida.ClienteCp);
    }

    [Fact]
    public void Rectificar_crea_un_borrador_en_negativo_que_se_emite_en_la_serie_R()
    {
        Entorno.Nuevo();
        var original = Svc.Emitir(Borrador(NuevoCliente()));

        // The rectifying draft reverses the whole invoice, so its total is −121.
        var r = Svc.CrearRectificativa(original.Id, "Precio equivocado");

        Assert.Equal(EstadoFactura.Borrador, r.Estado);
        Assert.Equal("R1", r.Tipo);
        Assert.Equal(original.Id, r.FacturaRectificadaId);
        Assert.Equal(-121m, r.Total);
        var emitida = Svc.Emitir(r);
        // The R series has its own counter, so the first rectification is number 00001.
        Assert.Equal($"R{Anio}-00001", emitida.NumeroCompleto);
        Assert.Equal("Precio equivocado", emitida.MotivoRectificacion);
    }

    [Fact]
    public void Duplicar_una_factura_copia_sus_lineas_con_su_signo_en_un_borrador()
    {
        Entorno.Nuevo();
        var conDescuento = Borrador(NuevoCliente());
        // Cantidad −1 turns this line into a discount of 10.
        conDescuento.Lineas.Add(new FacturaLinea { Concepto = "Descuento", Cantidad = -1, PrecioUnitario = 10m, TipoIva = 21m });
        var original = Svc.Emitir(conDescuento);
        using var ventana = new Form();

        // Duplicar runs as the invoice menu runs it, with a window as owner and a list holding
        // only the original, and it opens editor windows.
        new MenuFacturas(ventana, () => new List<Factura> { original }, () => { }).Duplicar();

        // The editors opened by Duplicar are disposed so no window stays open for later tests.
        foreach (var editor in Application.OpenForms.OfType<frmEditarFactura>().ToList()) editor.Dispose();
        // The only invoice other than the original is the copy.
        var copia = Svc.Repositorio.Buscar().Single(f => f.Id != original.Id);
        Assert.Equal(EstadoFactura.Borrador, copia.Estado);
        Assert.Equal(108.90m, copia.Total);   // 100 − 10 + 21 % IVA, como la original
    }

    [Fact]
    public void Anular_deja_la_factura_anulada_con_su_numero_y_el_motivo()
    {
        Entorno.Nuevo();
        var f = Svc.Emitir(Borrador(NuevoCliente()));

        // The motive is padded with spaces; it is stored trimmed after "ANULADA: ".
        Svc.Anular(f.Id, "  Cliente equivocado ");

        var a = Svc.Repositorio.Obtener(f.Id)!;
        Assert.Equal(EstadoFactura.Anulada, a.Estado);
        Assert.Equal(EstadoCobro.Anulada, a.EstadoCobro);
        Assert.Equal(f.NumeroCompleto, a.NumeroCompleto);
        // A cancelled invoice keeps its number and has nothing left to collect.
        Assert.Equal(0m, a.Pendiente);
        Assert.EndsWith("ANULADA: Cliente equivocado", a.Notas);
    }

    [Fact]
    public void Cobro_parcial_luego_total_y_deshacer_el_ultimo_vuelve_a_parcial()
    {
        Entorno.Nuevo();
        var f = Svc.Emitir(Borrador(NuevoCliente()));   // 121,00

        // 40 paid out of 121 leaves the invoice partly paid with 81 pending.
        Svc.RegistrarCobro(f.Id, 40m, FormaPago.Efectivo);
        Assert.Equal(EstadoCobro.Parcial, Svc.Repositorio.Obtener(f.Id)!.EstadoCobro);
        var pendiente = Assert.Single(Svc.Repositorio.Buscar(new FiltroFacturas { SoloPendientesDeCobro = true }));
        Assert.Equal(81m, pendiente.Pendiente);

        // CobrarPendiente returns how many invoices it charged, here by paying the remaining 81 by
        // card.
        Assert.Equal(1, Svc.CobrarPendiente(new[] { f.Id }, FormaPago.Tarjeta));
        var cobrada = Svc.Repositorio.Obtener(f.Id)!;
        Assert.Equal(EstadoCobro.Cobrada, cobrada.EstadoCobro);
        Assert.Equal(121m, cobrada.Cobrado);

        // DialogoDeshacerCobro ofrece primero el último pago.
        var ultimo = Svc.PagosDeshacibles(f.Id).First();
        Assert.True(ultimo.Permitido);
        // The last payment is the 81 card payment.
        Assert.Equal(81m, ultimo.Pago.Importe);
        // Undoing it leaves only the 40 cash payment: partly paid again, 81 pending, and the
        // motive written into the notes.
        Svc.DeshacerCobro(ultimo.Pago.Id, "Tarjeta rechazada");

        var tras = Svc.Repositorio.Obtener(f.Id)!;
        Assert.Equal(EstadoCobro.Parcial, tras.EstadoCobro);
        Assert.Equal(81m, tras.Pendiente);
        Assert.Single(tras.Pagos);
        Assert.Contains("Motivo: Tarjeta rechazada", tras.Notas);
    }

    [Fact]
    public void Venta_de_caja_en_efectivo_da_el_cambio_emite_cobra_y_baja_el_stock()
    {
        Entorno.Nuevo();
        var productos = new ProductosRepository();
        var agua = new Producto { Nombre = "Botella de agua", Precio = 1.50m, TipoIva = 10m, Stock = 20 };
        productos.Guardar(agua);
        // La línea tal como la añade frmVentaDirecta.AnadirProducto.
        var lineas = new List<FacturaLinea> { new() { Tipo = TipoLinea.Producto, ProductoId = agua.Id, Concepto = agua.Nombre, Cantidad = 3, PrecioUnitario = agua.Precio, TipoIva = agua.TipoIva } };
        var previa = new Factura();
        previa.Lineas.AddRange(lineas);
        // Totals are calculated on a throwaway invoice, to know what is due before charging.
        CalculadoraFactura.Calcular(previa);
        // "10" is parsed as the cash handed over.
        Assert.True(CalculoCambio.TryLeerImporte("10", out var entregado));
        // 10 − 4.95 = 5.05, so the cash is enough.
        var cambio = CalculoCambio.Calcular(previa.Total, entregado);
        Assert.True(cambio.Suficiente);

        // Charged with a copy of the lines.
        var venta = new VentaDirectaService().Cobrar(lineas.ToList(), FormaPago.Efectivo);

        Assert.Equal(4.95m, venta.Total);                  // 4,50 + 10 %
        Assert.Equal(5.05m, cambio.Cambio);
        // A sale without a client goes to the FS series as type F2.
        Assert.Equal($"FS{Anio}-00001", venta.NumeroCompleto);
        Assert.Equal("F2", venta.Tipo);
        Assert.Equal(EstadoCobro.Cobrada, venta.EstadoCobro);
        // 20 − 3 bottles sold = 17.
        Assert.Equal(17, productos.Obtener(agua.Id).Stock);
        // The day's summary counts this one sale, grouped by payment method.
        var (porMetodo, ventas, total) = new VentaDirectaService().ResumenDia(DateTime.Today);
        Assert.Equal(1, ventas);
        Assert.Equal(4.95m, total);
        Assert.Equal(4.95m, porMetodo[FormaPago.Efectivo]);
    }

    [Fact]
    public void Matricula_genera_la_cuota_del_mes_en_borrador_y_al_emitirlo_queda_facturada()
    {
        Entorno.Nuevo();
        var (cli, res) = MatriculaConCuotaDelMes();

        Assert.Equal(1, res.CuotasCreadas);
        Assert.Equal(1, res.CuotasEnBorrador);
        var auto = new CuotasAutomaticasService();
        var borrador = auto.BorradorDeCuotas(cli)!;
        var linea = Assert.Single(borrador.Lineas);
        // The fee line covers the period starting on the first of this month.
        Assert.Equal(new DateTime(Anio, DateTime.Today.Month, 1), linea.PeriodoDesde);
        Assert.Equal(48.40m, borrador.Total);

        // Emits the drafts by id and returns how many were emitted and a list of errors.
        var (emitidas, errores) = auto.EmitirBorradores(res.FacturaIds, DateTime.Today);

        Assert.Equal(1, emitidas);
        Assert.Empty(errores);
        Assert.Equal(EstadoFactura.Emitida, Svc.Repositorio.Obtener(borrador.Id)!.Estado);
        Assert.Equal(EstadoCuota.Facturada, Assert.Single(new CuotasRepository().DeCliente(cli)).Estado);
        Assert.Empty(Svc.CuotasPendientes(cli));
    }

    [Fact]
    public void Gasto_se_guarda_con_su_iva_y_sin_concepto_ni_importe_no()
    {
        Entorno.Nuevo();
        // The supplier name is padded with spaces and is stored trimmed.
        var g = new Gasto { Fecha = new DateTime(2024, 3, 5), Proveedor = " Inmuebles Sur ", Concepto = "Alquiler", Base = 500m, TipoIva = 21m };

        GastosService.Guardar(g);

        var leido = Assert.Single(GastosService.Listar(2024));
        Assert.Equal("Inmuebles Sur", leido.Proveedor);
        // 500 × 21 % = 105 VAT, 605 in total.
        Assert.Equal(105m, leido.CuotaIva);
        Assert.Equal(605m, leido.Total);
        // A blank concept and a zero base break two rules; the message has one line for each, and
        // nothing is saved.
        var ex = Assert.Throws<ReglaNegocioException>(() => GastosService.Guardar(new Gasto { Concepto = " ", Base = 0m }));
        Assert.Equal(2, ex.Message.Split('\n').Length);
        Assert.Single(GastosService.Listar(2024));
    }

    [Fact]
    public void Resumen_economico_del_anio_suma_lo_emitido_lo_cobrado_y_los_gastos()
    {
        Entorno.Nuevo();
        Ejercicio2024();

        // Quarterly rows appear only for quarters with activity, here the first two, followed by
        // TOTAL.
        var filas = ResumenEconomicoService.Calcular(2024, trimestral: true);

        Assert.Equal(new[] { "2024-T1", "2024-T2", "TOTAL" }, filas.Select(x => x.Periodo));
        var total = filas.Last();
        // 341 = 121 + 220; the cancelled invoice and the draft are left out.
        Assert.Equal(341m, total.Facturado);
        Assert.Equal(300m, total.BaseImponible);
        // 21 + 20 = 41.
        Assert.Equal(41m, total.IvaRepercutido);
        Assert.Equal(121m, total.Cobrado);
        Assert.Equal(605m, total.Gastos);
        // 41 charged − 105 deductible = −64.
        Assert.Equal(-64m, total.IvaAIngresar);
        // 300 income base − 500 expense base = −200.
        Assert.Equal(-200m, total.Resultado);
        var ind = ResumenEconomicoService.Indicadores(2024);
        Assert.Equal(300m, ind.Ingresos);
        Assert.Equal(500m, ind.Gastos);
        // The 220 of the May invoice is still unpaid.
        Assert.Equal(220m, ind.PendienteCobroAnio);
    }

    [Fact]
    public void Resumen_de_iva_del_anio_da_devengado_deducible_y_resultado()
    {
        Entorno.Nuevo();
        Ejercicio2024();

        // Whole year 2024, with null as the second argument.
        var inf = InformesFiscalesService.ResumenIva(PeriodoFiscal.Anual(2024), null);

        // La anulada y el borrador no cuentan: un documento por tipo, del 21 % al 10 %.
        Assert.Equal(new object[] { "   21 %", 1, 100m, 21m }, inf.Filas[1]);
        // 200 at 10 % gives 20 of VAT.
        Assert.Equal(new object[] { "   10 %", 1, 200m, 20m }, inf.Filas[2]);
        // Concepts are trimmed because rate rows are indented.
        object[] Fila(string concepto) => inf.Filas.Single(f => (f[0] as string)?.Trim() == concepto);
        Assert.Equal(new object[] { "Total devengado", null!, 300m, 41m }, Fila("Total devengado"));
        Assert.Equal(new object[] { "Total deducible", null!, 500m, 105m }, Fila("Total deducible"));
        // A negative result gets the "a compensar o devolver" wording, with 41 − 105 = −64 as its
        // amount.
        Assert.Equal("RESULTADO: a compensar o devolver", inf.Totales![0]);
        Assert.Equal(-64m, inf.Totales[3]);
    }

    // ------------------------------------------------------------------ reglas

    [Fact]
    public void Cobros_solo_de_emitidas_sin_pasar_de_lo_pendiente_y_deshaciendo_antes_la_devolucion()
    {
        Entorno.Nuevo();
        int cli = NuevoCliente();
        var borrador = Borrador(cli);
        Svc.Guardar(borrador);
        // A draft cannot be charged.
        Assert.Throws<ReglaNegocioException>(() => Svc.RegistrarCobro(borrador.Id, 10m, FormaPago.Efectivo));

        var f = Svc.Emitir(borrador);
        // One cent over the 121 pending is rejected.
        Assert.Throws<ReglaNegocioException>(() => Svc.RegistrarCobro(f.Id, 121.01m, FormaPago.Efectivo));
        // An amount below one cent is rejected.
        Assert.Throws<ReglaNegocioException>(() => Svc.RegistrarCobro(f.Id, 0.004m, FormaPago.Efectivo));
        var cobro = Svc.RegistrarCobro(f.Id, 50m, FormaPago.Efectivo);
        // A refund of 60 exceeds the 50 collected.
        Assert.Throws<ReglaNegocioException>(() => Svc.RegistrarDevolucion(f.Id, 60m, "Baja"));
        var devolucion = Svc.RegistrarDevolucion(f.Id, 50m, "Baja");

        // Con la devolución viva, el cobro no se deshace; DeshacerUltimoCobro lo salta.
        Assert.False(Svc.PagosDeshacibles(f.Id).Single(p => p.Pago.Id == cobro.Id).Permitido);
        Assert.Throws<ReglaNegocioException>(() => Svc.DeshacerCobro(cobro.Id));
        Assert.Null(Svc.DeshacerUltimoCobro(f.Id));
        // The refund is undone first; after that the payment becomes the last undoable one.
        Svc.DeshacerCobro(devolucion.Id);
        Assert.Equal(cobro.Id, Svc.DeshacerUltimoCobro(f.Id)!.Id);
        // With both undone the invoice is back to pending.
        Assert.Equal(EstadoCobro.Pendiente, Svc.Repositorio.Obtener(f.Id)!.EstadoCobro);
    }

    [Fact]
    public void Emitida_no_se_edita_y_anulada_o_rectificativa_no_se_rectifican_ni_se_anulan_otra_vez()
    {
        Entorno.Nuevo();
        int cli = NuevoCliente();
        var f = Svc.Emitir(Borrador(cli));
        // An emitted invoice cannot be saved, neither through the service nor directly as a draft.
        Assert.Throws<InvalidOperationException>(() => Svc.Guardar(f));
        Assert.Throws<InvalidOperationException>(() => Svc.Repositorio.GuardarBorrador(f));

        var r = Svc.Emitir(Svc.CrearRectificativa(f.Id, "Error"));
        // A rectifying invoice cannot itself be rectified.
        Assert.Throws<ReglaNegocioException>(() => Svc.CrearRectificativa(r.Id, "Otra vez"));

        // A blank motive is refused and the invoice stays emitted.
        Assert.Throws<ReglaNegocioException>(() => Svc.Anular(f.Id, " "));
        Svc.Anular(f.Id, "Error");
        // Once cancelled, the invoice cannot be rectified, cancelled again or charged.
        Assert.Throws<ReglaNegocioException>(() => Svc.CrearRectificativa(f.Id, "Tras anular"));
        Assert.Throws<InvalidOperationException>(() => Svc.Anular(f.Id, "Otra vez"));
        Assert.Throws<ReglaNegocioException>(() => Svc.RegistrarCobro(f.Id, 10m, FormaPago.Efectivo));
    }

    [Fact]
    public void Una_emision_fallida_no_gasta_numero_de_la_serie()
    {
        Entorno.Nuevo();
        int cli = NuevoCliente();
        // Takes FA number 00001 today.
        Svc.Emitir(Borrador(cli), DateTime.Today);

        // Cliente sin NIF en una completa, y fecha anterior a la última emitida en la serie.
        var sinNif = Borrador(NuevoCliente(nif: null));
        Assert.Throws<ReglaNegocioException>(() => Svc.Emitir(sinNif));
        var atrasada = Borrador(cli);
        // Dated the day before the last emission in the series, so it is refused.
        Assert.Throws<InvalidOperationException>(() => Svc.Emitir(atrasada, DateTime.Today.AddDays(-1)));
        // The failed emission leaves the draft as it was.
        Assert.Equal(EstadoFactura.Borrador, Svc.Repositorio.Obtener(atrasada.Id)!.Estado);

        // It gets 00002, not a later number, so neither failure consumed one.
        Assert.Equal($"FA{Anio}-00002", Svc.Emitir(atrasada, DateTime.Today).NumeroCompleto);
        Assert.Equal(2, new SeriesRepository().UltimoNumero(Svc.Repositorio.ObtenerSerie("FA")!.Id, Anio));
    }

    [Fact]
    public void Anular_una_factura_de_cuotas_las_devuelve_a_pendientes_para_facturarlas_otra_vez()
    {
        Entorno.Nuevo();
        var (cli, res) = MatriculaConCuotaDelMes();
        var auto = new CuotasAutomaticasService();
        // Emits the fee draft before it is cancelled.
        auto.EmitirBorradores(res.FacturaIds, DateTime.Today);

        Svc.Anular(res.FacturaIds[0], "Precio mal pactado");

        var cuota = Assert.Single(new CuotasRepository().DeCliente(cli));
        Assert.Equal(EstadoCuota.Pendiente, cuota.Estado);
        // The fee is unlinked from the cancelled invoice's line.
        Assert.Null(cuota.FacturaLineaId);
        // Invoicing again creates a new draft instead of reusing the cancelled invoice.
        var otra = auto.FacturarEnBorrador(DateTime.Today, cli);
        Assert.Equal(1, otra.BorradoresCreados);
        Assert.NotEqual(res.FacturaIds[0], otra.FacturaIds[0]);
    }

    [Fact]
    public void Caja_rechaza_carrito_vacio_bono_sin_cliente_y_linea_invalida_sin_dejar_factura()
    {
        Entorno.Nuevo();
        var caja = new VentaDirectaService();
        // A pass line needs a client, and Cobrar receives none.
        var bono = new FacturaLinea { Tipo = TipoLinea.Bono, BonoTipoId = 1, Concepto = "Bono 10", Cantidad = 1, PrecioUnitario = 50m, TipoIva = 21m };
        // A quantity of 0 makes the line invalid.
        var rota = new FacturaLinea { Tipo = TipoLinea.Libre, Concepto = "Toalla", Cantidad = 0, PrecioUnitario = 5m, TipoIva = 21m };

        Assert.Throws<ReglaNegocioException>(() => caja.Cobrar(new List<FacturaLinea>(), FormaPago.Efectivo));
        Assert.Throws<ReglaNegocioException>(() => caja.Cobrar(new List<FacturaLinea> { bono }, FormaPago.Efectivo));
        Assert.Throws<ReglaNegocioException>(() => caja.Cobrar(new List<FacturaLinea> { rota }, FormaPago.Efectivo));

        // Not even a draft remains after the three refusals.
        Assert.Empty(Svc.Repositorio.Buscar());
        Assert.Equal(0, caja.ResumenDia(DateTime.Today).Ventas);
    }

    [Fact]
    public void Una_venta_de_caja_sin_cliente_se_rectifica_con_una_R5_sin_cliente()
    {
        Entorno.Nuevo();
        // A sale of 10 + 21 % with no client.
        var venta = new VentaDirectaService().Cobrar(new List<FacturaLinea> { new() { Concepto = "Toalla", Cantidad = 1, PrecioUnitario = 10m, TipoIva = 21m } }, FormaPago.Tarjeta);

        var r = Svc.Emitir(Svc.CrearRectificativa(venta.Id, "Devolución de la toalla"));

        // Rectifying a sale without a client gives type R5, still without a client, for −12.10 as
        // the first number of the R series.
        Assert.Equal("R5", r.Tipo);
        Assert.Null(r.ClienteId);
        Assert.Equal(-12.10m, r.Total);
        Assert.Equal($"R{Anio}-00001", r.NumeroCompleto);
    }
}
