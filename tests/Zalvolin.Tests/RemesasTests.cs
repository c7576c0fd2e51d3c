/*
 * Integration tests for SEPA direct-debit remittances. Each test resets the environment with
 * Entorno.Nuevo and sets up the centre and its creditor with Centro. Cliente then creates clients
 * with a bank account and an issued direct-debit invoice, and the tests drive SepaService from
 * there. The first test parses the generated pain.008 file and checks element order, sums,
 * identifiers and mandates. The second marks a remittance as collected and counts the payments.
 * The third registers a return and checks that the invoice comes back pending, again as a first
 * debit.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;

namespace Zalvolin.Tests;

/// <summary>Remesas SEPA: recibos de las facturas domiciliadas, fichero pain.008, cobro y devolución.</summary>
public class RemesasTests
{
    /// <summary>
    /// Every lookup in the generated XML must qualify element names with this namespace, or it
    /// finds nothing.
    /// </summary>
    static readonly XNamespace Ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";
    /// <summary>
    /// This is the account as it must appear in the file: the lowercase, spaced IBAN that Centro
    /// saves comes out in uppercase with no spaces.
    /// </summary>
    const string IbanCentro = "ES9121000418450200051332";

    /// <summary>El centro con su NIF y su cuenta, como en Datos del centro y la pestaña del acreedor de frmRemesas.</summary>
    static SepaService Centro()
    {
        // The fiscal data is saved before SepaService is created. The creditor is saved with an
        // empty name, and the test below expects ObtenerAcreedor to return nombre_fiscal as its
        // name.
        var cfg = ConfigManager.Cargar();
        cfg.datosCentro ??= new DatosCentro();
        cfg.datosCentro.nif = "B85626240";
        cfg.datosCentro.nombre_fiscal = "Academia Ñandú, S.L.";
        ConfigManager.Guardar(cfg);
        var sepa = new SepaService();
        sepa.GuardarAcreedor(new Acreedor { Nombre = "", Iban = "es91 2100 0418 4502 0005 1332", Bic = "CAIXESBBXXX" });
        return sepa;
    }

    /// <summary>Un cliente domiciliado con su cuenta y, si se pide, una factura emitida por ese importe.</summary>
    static int Cliente(string nombre, string? iban, decimal importe)
    {
        int id = new ClientesService().Crear(new Cliente { Nombre = nombre, Apellidos = "Pérez", Nif = "12345678Z", Activo = true, FormaPago = "Domiciliación bancaria" });
        // A null IBAN leaves the client with no account, so its receipt carries a problem.
        if (iban != null) ClienteCuentaBancariaRepository.Insert(id, iban, null!, null!, "Cuenta", true, true);
        Facturar(id, importe);
        return id;
    }

    static int Facturar(int clienteId, decimal importe)
    {
        var fact = new FacturacionService();
        var f = fact.NuevoBorrador(clienteId);
        // The draft takes direct debit from the client's FormaPago.
        Assert.Equal(FormaPago.Domiciliacion, f.FormaPago);
        // A 0 % line with exemption cause E1 makes the invoice total equal to the amount passed
        // in.
        f.Lineas.Add(new FacturaLinea { Concepto = "Cuota mensual", Cantidad = 1, PrecioUnitario = importe, TipoIva = 0m, CausaExencion = "E1" });
        fact.Guardar(f);
        return fact.Emitir(f).Id;
    }

    /// <summary>
    /// The null-forgiving operator assumes the invoice exists.
    /// </summary>
    static decimal Pendiente(int facturaId) => new FacturasRepository().Obtener(facturaId)!.Pendiente;

    [Fact]
    public void Remesa_de_dos_clientes_escribe_el_pain008_con_acreedor_mandatos_y_sumas()
    {
        Entorno.Nuevo();
        var sepa = Centro();
        // The expected identifier joins ES, the two check digits 77, the business code 000 and the
        // NIF.
        Assert.Equal("ES77000B85626240", SepaService.IdentificadorAcreedor("B85626240"));
        Assert.Equal("Academia Ñandú, S.L.", sepa.ObtenerAcreedor()!.Nombre);
        int ana = Cliente("Ana", "ES6000491500051234567892", 45.50m);
        Cliente("Luis", "ES1720852066623456789011", 30m);
        // "Sin" has no account, and "Mal" has an IBAN with check digits 00. These are the two
        // receipts with problems that the assertions below expect.
        Cliente("Sin", null, 20m);
        Cliente("Mal", "ES0000491500051234567892", 20m);

        var recibos = sepa.RecibosPendientes();
        Assert.Equal(4, recibos.Count);
        Assert.Equal(2, recibos.Count(r => r.Problema != null));
        // No mandate has been collected yet, so every receipt without a problem is a first debit.
        Assert.All(recibos.Where(r => r.Problema == null), r => Assert.True(r.PrimerAdeudo));
        var deAna = recibos.Single(r => r.ClienteId == ana);
        Assert.Equal($"CG-{ana}-{deAna.CuentaId}", deAna.MandatoReferencia);

        // A collection date in the past is rejected. Today is accepted in the other tests.
        Assert.Throws<ReglaNegocioException>(() => sepa.CrearRemesa(recibos, DateTime.Today.AddDays(-1)));
        var cargo = DateTime.Today.AddDays(5);
        var remesa = sepa.CrearRemesa(recibos, cargo);
        // Only the two receipts without problems go in: 45.50 + 30 = 75.50.
        Assert.Equal(2, remesa.Recibos);
        Assert.Equal(75.50m, remesa.Importe);
        Assert.Equal(2, sepa.RecibosPendientes().Count);   // los remesados ya no salen; los que tienen problema, sí

        var doc = XDocument.Load(remesa.XmlPath);
        Assert.Equal(Ns + "Document", doc.Root!.Name);
        var grp = doc.Root.Element(Ns + "CstmrDrctDbtInitn")!.Element(Ns + "GrpHdr")!;
        Assert.Equal(remesa.Codigo, (string?)grp.Element(Ns + "MsgId"));
        Assert.Equal("2", (string?)grp.Element(Ns + "NbOfTxs"));
        Assert.Equal("75.50", (string?)grp.Element(Ns + "CtrlSum"));
        Assert.Equal("ES77000B85626240", grp.Descendants(Ns + "Othr").Single().Element(Ns + "Id")!.Value);
        // The initiating party name is expected with Ñ and ú written as N and u.
        Assert.Equal("Academia Nandu, S.L.", (string?)grp.Element(Ns + "InitgPty")!.Element(Ns + "Nm"));

        // Los elementos en el orden del esquema pain.008.001.02.
        string[] Hijos(XElement e) => e.Elements().Select(x => x.Name.LocalName).ToArray();
        // These checks follow the element sequence of the schema, so reordering the output breaks
        // them.
        Assert.Equal(new[] { "MsgId", "CreDtTm", "NbOfTxs", "CtrlSum", "InitgPty" }, Hijos(grp));
        var pago = doc.Descendants(Ns + "PmtInf").Single();
        Assert.Equal(new[] { "PmtInfId", "PmtMtd", "BtchBookg", "NbOfTxs", "CtrlSum", "PmtTpInf", "ReqdColltnDt", "Cdtr", "CdtrAcct",
                             "CdtrAgt", "ChrgBr", "CdtrSchmeId", "DrctDbtTxInf", "DrctDbtTxInf" }, Hijos(pago));
        Assert.Equal(new[] { "SvcLvl", "LclInstrm", "SeqTp" }, Hijos(pago.Element(Ns + "PmtTpInf")!));
        // A single SeqTp means both transactions share one payment block as first debits.
        Assert.Equal("FRST", pago.Descendants(Ns + "SeqTp").Single().Value);
        Assert.Equal(cargo.ToString("yyyy-MM-dd"), (string?)pago.Element(Ns + "ReqdColltnDt"));
        Assert.Equal("75.50", (string?)pago.Element(Ns + "CtrlSum"));
        Assert.Equal(IbanCentro, pago.Element(Ns + "CdtrAcct")!.Descendants(Ns + "IBAN").Single().Value);
        Assert.Equal("CAIXESBBXXX", pago.Element(Ns + "CdtrAgt")!.Descendants(Ns + "BIC").Single().Value);
        Assert.Equal("ES77000B85626240", pago.Element(Ns + "CdtrSchmeId")!.Descendants(Ns + "Id").Last().Value);
        var tx = pago.Elements(Ns + "DrctDbtTxInf").ToList();
        Assert.Equal(2, tx.Count);
        var txAna = tx.Single(t => t.Descendants(Ns + "IBAN").Single().Value == "ES6000491500051234567892");
        Assert.Equal(new[] { "PmtId", "InstdAmt", "DrctDbtTx", "DbtrAgt", "Dbtr", "DbtrAcct", "RmtInf" }, Hijos(txAna));
        Assert.Equal("45.50", txAna.Element(Ns + "InstdAmt")!.Value);
        Assert.Equal("EUR", (string?)txAna.Element(Ns + "InstdAmt")!.Attribute("Ccy"));
        Assert.Equal(deAna.MandatoReferencia, txAna.Descendants(Ns + "MndtId").Single().Value);
        // The mandate signature date is expected to be today's date.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), txAna.Descendants(Ns + "DtOfSgntr").Single().Value);
        // The clients have no BIC, so the debtor agent is NOTPROVIDED.
        Assert.Equal("NOTPROVIDED", txAna.Element(Ns + "DbtrAgt")!.Descendants(Ns + "Id").Single().Value);
        // Each transaction must carry its own EndToEndId.
        Assert.Equal(2, tx.Select(t => t.Descendants(Ns + "EndToEndId").Single().Value).Distinct().Count());
    }

    [Fact]
    public void Marcar_cobrada_registra_un_cobro_por_recibo_con_la_remesa()
    {
        Entorno.Nuevo();
        var sepa = Centro();
        Cliente("Ana", "ES6000491500051234567892", 45.50m);
        Cliente("Luis", "ES1720852066623456789011", 30m);
        var remesa = sepa.CrearRemesa(sepa.RecibosPendientes(), DateTime.Today);
        Assert.All(sepa.RecibosDeRemesa(remesa.Id), r => Assert.Equal("pendiente", r.estado));

        // MarcarCobrada returns the number of receipts it marked.
        Assert.Equal(2, sepa.MarcarCobrada(remesa.Id));
        Assert.StartsWith("cobrada", sepa.ObtenerRemesas().Single().Estado);
        Assert.All(sepa.RecibosDeRemesa(remesa.Id), r => Assert.Equal("cobrada", r.estado));
        using (var con = Db.Abrir())
        {
            Assert.Equal(2L, Sql.Escalar(con, null, "SELECT COUNT(*) FROM Pagos WHERE remesa_id=@r AND tipo='cobro'", ("@r", remesa.Id)));
            // One collection per receipt leaves no invoice with a pending amount.
            Assert.Equal(0L, Sql.Escalar(con, null, "SELECT COUNT(*) FROM v_facturas_estado WHERE pendiente_cent > 0"));
        }
        // A remittance that is already collected cannot be marked again.
        Assert.Throws<ReglaNegocioException>(() => sepa.MarcarCobrada(remesa.Id));
        Assert.Empty(sepa.RecibosPendientes());
    }

    [Fact]
    public void Devolucion_deja_la_factura_pendiente_y_vuelve_como_primer_adeudo()
    {
        Entorno.Nuevo();
        var sepa = Centro();
        int ana = Cliente("Ana", "ES6000491500051234567892", 45.50m);
        int luis = Cliente("Luis", "ES1720852066623456789011", 30m);
        var remesa = sepa.CrearRemesa(sepa.RecibosPendientes(), DateTime.Today);
        var reciboAna = sepa.RecibosDeRemesa(remesa.Id).Single(r => r.importe == 45.50m);
        // A return is rejected while the remittance is still pending.
        Assert.Throws<ReglaNegocioException>(() => sepa.RegistrarDevolucion(remesa.Id, reciboAna.reciboId, "MS02"));   // aún no cobrada
        sepa.MarcarCobrada(remesa.Id);

        sepa.RegistrarDevolucion(remesa.Id, reciboAna.reciboId, "MS02 Rechazado por el cliente");
        Assert.Equal("devuelta", sepa.RecibosDeRemesa(remesa.Id).Single(r => r.reciboId == reciboAna.reciboId).estado);
        Assert.Contains("1 devuelto", sepa.ObtenerRemesas().Single().Estado);
        // The same receipt cannot be returned twice.
        Assert.Throws<ReglaNegocioException>(() => sepa.RegistrarDevolucion(remesa.Id, reciboAna.reciboId, "otra vez"));

        // La factura devuelta vuelve a estar pendiente y sale para la próxima remesa, otra vez como
        // primer adeudo; la nueva factura de Luis, cuyo mandato ya se cobró, va como recurrente.
        var pendientes = sepa.RecibosPendientes();
        // Luis's invoice was paid, so only Ana's returned invoice is pending.
        var otraVez = pendientes.Single();
        Assert.Equal(ana, otraVez.ClienteId);
        Assert.Equal(45.50m, otraVez.Importe);
        Assert.Equal(45.50m, Pendiente(otraVez.FacturaId));
        // A returned debit does not count as a collected mandate, so this receipt is FRST again.
        Assert.True(otraVez.PrimerAdeudo);
        // Luis's mandate was collected in the first remittance, so his new invoice goes as a
        // recurring debit.
        Facturar(luis, 30m);
        var segunda = sepa.CrearRemesa(sepa.RecibosPendientes(), DateTime.Today.AddDays(3));
        var seq = XDocument.Load(segunda.XmlPath).Descendants(Ns + "SeqTp").Select(e => e.Value).OrderBy(s => s).ToList();
        // Sorting the values makes the check independent of the transaction order in the file.
        Assert.Equal(new[] { "FRST", "RCUR" }, seq);
    }
}
