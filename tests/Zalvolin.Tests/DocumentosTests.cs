/*
 * Generates eight printed documents as real PDFs from data created through the program's own
 * services and repositories, then checks the words each one contains. Preparar resets the database
 * and configuration through Entorno.Nuevo, then saves the centre's details and one client and
 * returns both. Most tests start from it; the declaration test calls Entorno.Nuevo alone. Texto
 * reads every file: it checks the file is a PDF, extracts the text with pdftotext and collapses
 * the whitespace. Assertions can then match phrases that the layout wraps across lines.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;

namespace Zalvolin.Tests;

/// <summary>
/// Cada documento que imprimen los trabajos sale como un PDF de verdad con sus datos: se hace
/// con datos dados de alta por los servicios del programa y se lee su texto con pdftotext.
/// </summary>
public class DocumentosTests
{
    /// <summary>
    /// Captured once when the class is initialised, so the dates a test stores and the dates it
    /// expects in the printout come from the same day.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;

    /// <summary>Base nueva, datos del centro guardados en la configuración y un cliente.</summary>
    private static (DatosCentro centro, int cliente) Preparar()
    {
        // Must come first: configuration and database are static in the program, and Entorno.Nuevo
        // points both at a fresh temporary folder, so no earlier test's rows or settings reach
        // this one.
        Entorno.Nuevo();
        var cfg = ConfigManager.Cargar();
        cfg.datosCentro = new DatosCentro
        {
            nombre_comercial = "Gimnasio Olimpo", nombre_fiscal = "Olimpo Deportes SL", nif = "B12345678",
            direccion = "Calle Mayor 1", cp = "28001", poblacion = "Madrid", provincia = "Madrid",
            telefono = "910000000", email = "info@olimpo.es"
        };
        // Persisted, so printing code that is handed ConfigManager.Cargar()?.datosCentro instead
        // of the returned value sees the same centre.
        ConfigManager.Guardar(cfg);
        int cli = new ClientesService().Crear(new Cliente
        {
            Codigo = "S0042", Nif = "12345678Z", Nombre = "Lucía", Apellidos = "Fernández Ruiz",
            Direccion = "Calle Sol 3", Cp = "28002", Poblacion = "Madrid", Email = "lucia@example.com",
            FechaNacimiento = new DateTime(1990, 5, 4), FechaAlta = Hoy, FormaPago = "efectivo"
        });
        // Reloaded after saving, so the returned centre is what the configuration actually holds
        // rather than the object built above.
        return (ConfigManager.Cargar().datosCentro, cli);
    }

    /// <summary>Texto del PDF (pdftotext, de poppler-utils), con los espacios y saltos juntados.</summary>
    private static string Texto(string ruta)
    {
        // The path is the assertion message, so a missing file names itself in the failure.
        Assert.True(File.Exists(ruta), ruta);
        // The first five bytes must be the PDF header, which fails fast on an empty file or a file
        // of another format before pdftotext runs.
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(ruta), 0, 5));
        // The trailing "-" makes pdftotext write to standard output; -enc UTF-8 together with
        // StandardOutputEncoding keeps accented letters such as those in "Lucía" intact.
        var psi = new ProcessStartInfo("pdftotext", "-enc UTF-8 \"" + ruta + "\" -")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        using var p = Process.Start(psi)!;
        string texto = p.StandardOutput.ReadToEnd();
        string error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit fails the test with pdftotext's own error output as the message.
        Assert.True(p.ExitCode == 0, error);
        // Every run of spaces, tabs and line breaks becomes one space, so "Lucía\nFernández Ruiz"
        // reads as "Lucía Fernández Ruiz".
        return Regex.Replace(texto, @"\s+", " ");
    }

    private static int ActividadPilates(bool reservable = false)
    {
        // A plain activity at 30 with 21 % tax; it is reservable only when a test needs a bookable
        // time slot.
        var a = new Actividad { Nombre = "Pilates", Precio = 30, Tax = 21, Reservable = reservable, ReservasPorHora = 8, Activo = true };
        ActividadesRepository.Insert(a);
        // Insert leaves the new Id on the object, and callers use it as the activity reference.
        return a.Id;
    }

    [Fact]
    public void Factura_emitida_con_su_numero_cliente_totales_y_qr()
    {
        var (centro, cli) = Preparar();
        var svc = new FacturacionService();
        var f = svc.NuevoBorrador(cli);
        f.Lineas.Add(new FacturaLinea { Concepto = "Cuota mensual", PrecioUnitario = 30m, TipoIva = 21m });
        // Emitted with today's date; one line of 30 at 21 % gives 30 × 1.21 = 36.30, which the
        // printout shows as "36,30".
        var emitida = svc.Emitir(f, Hoy);
        // The VERI*FACTU registration is made before the invoice is read back and printed, and the
        // text is then expected to carry the VERI*FACTU mark.
        VerifactuService.RegistrarAlta(emitida);

        // Read back from the repository, so the printed object carries the stored number and lines
        // instead of the in-memory draft.
        var completa = new FacturasRepository().Obtener(emitida.Id)!;
        string t = Texto(ImpresionFacturas.GenerarPdf(completa, centro, null, ServiciosApp.UrlQrVerifactu(completa)));

        Assert.Contains("Nº " + completa.NumeroCompleto, t);
        Assert.Contains("Lucía Fernández Ruiz", t);
        Assert.Contains("NIF: 12345678Z", t);
        Assert.Contains("Gimnasio Olimpo", t);
        Assert.Contains("Cuota mensual", t);
        Assert.Contains("36,30", t);
        Assert.Contains("VERI*FACTU", t);
    }

    [Fact]
    public void Informe_de_clientes_con_titulo_filtro_y_filas()
    {
        var (centro, _) = Preparar();
        // Only the client created by Preparar exists, so the active-clients list has exactly that
        // row.
        var inf = InformesService.Clientes(FiltroClientes.Activos);

        string t = Texto(ImpresionInformes.GenerarInforme(inf, centro));

        Assert.Contains("Listado de clientes", t);
        Assert.Contains("Clientes activos", t);
        Assert.Contains("Fernández Ruiz", t);
        Assert.Contains("Gimnasio Olimpo", t);
    }

    [Fact]
    public void Carne_de_socio_con_nombre_codigo_y_centro()
    {
        var (centro, cli) = Preparar();
        // The enrolment in Pilates is what puts the activity name on the card.
        new MatriculasService().Matricular(new AltaMatricula { ClienteId = cli, ActividadId = ActividadPilates(), Precio = 30m, Desde = Hoy }, false);
        // Card data restricted to this one client id, so carnes[0] is that client.
        var carnes = InformesService.DatosCarnes(null, false, new[] { cli });
        InformesService.CargarFotos(carnes);
        string ruta = ImpresionInformes.RutaPorDefecto("Carne_" + carnes[0].Codigo, ".pdf");

        // QR, barcode and photo are all switched on, so every optional element is drawn while the
        // text check covers name, code, activity and centre.
        string t = Texto(ImpresionInformes.GenerarCarnes(carnes, centro, ruta, new OpcionesCarne { Qr = true, CodigoBarras = true, Foto = true }));

        Assert.Contains("Lucía", t);
        Assert.Contains("S0042", t);
        Assert.Contains("Pilates", t);
        Assert.Contains("Gimnasio Olimpo", t);
    }

    [Fact]
    public void Tarjeta_de_bono_con_titular_sesiones_y_codigo()
    {
        var (centro, cli) = Preparar();
        var svc = new BonosService();
        int tipo = svc.GuardarTipo(new TipoBono { Nombre = "Bono 10 sesiones", Sesiones = 10, Precio = 90m });
        var venta = svc.Vender(cli, tipo, Hoy, emitir: true);
        // One session used out of ten, so the card must read "10 (usadas 1, quedan 9)".
        svc.Consumir(venta.Bono.Id);
        var b = svc.Obtener(venta.Bono.Id)!;

        string t = Texto(ImpresionBonos.GenerarTarjeta(b, svc.Consumos(b.Id), ConfigManager.Cargar()?.datosCentro));

        Assert.Contains("BONO DE SESIONES", t);
        Assert.Contains("Bono 10 sesiones", t);
        Assert.Contains("Lucía Fernández Ruiz", t);
        Assert.Contains("10 (usadas 1, quedan 9)", t);
        Assert.Contains(b.Codigo, t);
        Assert.Contains(Hoy.ToString("dd/MM/yyyy"), t);
    }

    [Fact]
    public void Justificante_de_cita_con_actividad_cliente_y_reserva()
    {
        var (centro, cli) = Preparar();
        int act = ActividadPilates(reservable: true);
        var manana = Hoy.AddDays(1);
        // DiaDe(manana) puts the weekly slot on tomorrow's weekday, so Reservar can book it for
        // tomorrow.
        int hor = new HorariosRepository().Guardar(new Horario { ActividadId = act, DiaSemana = Domain.Semana.DiaDe(manana), HoraInicio = "18:00", HoraFin = "19:00", Capacidad = 5 });
        var reservas = new ReservasService();
        int id = reservas.Reservar(hor, manana, cli);
        // The client has only this booking, so Single picks it.
        var cita = reservas.CitasDeCliente(cli).Single();

        string t = Texto(ImpresionCitas.GenerarJustificante(cita, centro));

        Assert.Contains("JUSTIFICANTE DE CITA", t);
        Assert.Contains("Reserva nº " + id, t);
        Assert.Contains("Pilates", t);
        Assert.Contains("Fernández", t);
        Assert.Contains("18:00", t);
        // Compared with FechaLarga's own output, so the check follows whatever long date format
        // the receipt uses.
        Assert.Contains(ImpresionCitas.FechaLarga(manana), t);
    }

    [Fact]
    public void Ficha_del_cliente_con_datos_matricula_y_cuenta_oculta()
    {
        var (centro, cli) = Preparar();
        new MatriculasService().Matricular(new AltaMatricula { ClienteId = cli, ActividadId = ActividadPilates(), Precio = 30m, Desde = Hoy }, false);
        // Stored account whose masked form must appear on the sheet.
        ClienteCuentaBancariaRepository.Insert(cli, "ES9121000418450200051332", "Lucía Fernández", "12345678Z", "Principal", true, true);
        var c = ClienteRepository.GetById(cli);

        string t = Texto(ImpresionCliente.GenerarFicha(c, new MatriculasRepository().GetByCliente(c.Id), ClienteCuentaBancariaRepository.GetByCliente(c.Id), centro));

        Assert.Contains("FICHA DEL CLIENTE", t);
        Assert.Contains("Lucía Fernández Ruiz", t);
        Assert.Contains("12345678Z", t);
        Assert.Contains("Pilates", t);
        Assert.Contains(ImpresionCliente.OcultarIban("ES9121000418450200051332"), t);
        // Spaces are removed before the check, so the hidden digits cannot pass unnoticed even
        // when the account is printed in groups.
        Assert.DoesNotContain("0418450200051332", t.Replace(" ", ""));
    }

    [Fact]
    public void Formulario_rgpd_con_socio_clausula_y_consentimientos()
    {
        var (centro, cli) = Preparar();
        var f = new RgpdService().Formulario(cli, centro);

        string t = Texto(ImpresionRgpd.GenerarFormulario(f, centro));

        Assert.Contains("DATOS DEL SOCIO", t);
        Assert.Contains("Lucía", t);
        Assert.Contains("INFORMACIÓN SOBRE PROTECCIÓN DE DATOS", t);
        Assert.Contains("CONSENTIMIENTOS", t);
        // The title of the first section, whatever the service returns, must be printed.
        Assert.Contains(f.Apartados[0].Titulo, t);
    }

    [Fact]
    public void Declaracion_responsable_con_titulo_apartados_y_paginas()
    {
        Entorno.Nuevo();
        // A unique file name under the shared temporary test folder, so runs never overwrite each
        // other's output.
        string ruta = Path.Combine(Path.GetTempPath(), "zalvolin-pruebas", Guid.NewGuid().ToString("N") + ".pdf");

        // Built with a null second argument; the checks cover the title, a lettered section, the
        // signature line and page numbering.
        string t = Texto(ImpresionDeclaracion.Generar(ruta, null));

        Assert.Contains(DeclaracionResponsable.Titulo, t);
        Assert.Contains("a) Nombre del sistema informático", t);
        Assert.Contains("Fdo.: Productor Ejemplo, NIF 00000000T", t);
        Assert.Contains("Página 1 de", t);
    }
}
