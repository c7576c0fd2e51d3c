/*
 * Sends receipts, cash-drawer pulses and test pages to a Windows print queue as raw bytes through
 * the winspool API, bypassing any page layout. Each public print action first checks the ticket
 * options with ExigirConfigurada, builds its byte stream through TicketEscPos, and then hands it
 * to EnviarRaw. EnviarRaw opens the printer, wraps the bytes in a one-page RAW job and always
 * releases the handle. Every failure surfaces as a ReglaNegocioException whose text comes from
 * Error. Error also serves ComprobarRaw, which reports whether a queue accepts RAW jobs without
 * printing anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using DrawingPrinting = System.Drawing.Printing;

namespace Zalvolin.Services;

/// <summary>
/// Manda bytes RAW a una impresora del sistema sin pasar por el controlador de Windows ni por un documento
/// gráfico: enviar un <c>PrintDocument</c> con márgenes y «ajustar a la página» es lo que deja un papel de 80 mm
/// medio en blanco.
/// </summary>
public static class ImpresoraTickets
{
    /// <summary>
    /// These Win32 error codes get their own explanatory text in Error; any other code falls back
    /// to the system message.
    /// </summary>
    public const int ErrorTipoDatosNoValido = 1804;
    public const int ErrorNombreImpresora = 1801;

    /// <summary>
    /// SetLastError = true on these imports is what lets Marshal.GetLastWin32Error read the failure
    /// code right after a call returns false or zero.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool AbortPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// Passed to StartDocPrinter at level 1 as an [In] class, so the three strings are marshalled
    /// as wide-character pointers; pOutputFile is left null so the job is not redirected to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
    }

    /// <summary>Impresoras que ve este equipo, ordenadas, para elegir la de tickets sin teclear el nombre.</summary>
    public static List<string> Instaladas()
    {
        // Any failure while reading the installed list is logged and turned into an empty list, so
        // callers never need to catch here.
        try
        {
            return DrawingPrinting.PrinterSettings.InstalledPrinters
                .Cast<string>().OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            Logger.Escribir("No se pudo leer la lista de impresoras: " + ex.Message);
            return new List<string>();
        }
    }

    /// <summary>
    /// Falls back to default OpcionesTicket when the configuration, or its ticket section, is
    /// missing.
    /// </summary>
    public static OpcionesTicket Opciones() => ConfigManager.Cargar()?.ticket ?? new OpcionesTicket();

    /// <summary>Imprime la factura en su papel. Lanza <see cref="ReglaNegocioException"/> con lo que ha pasado.</summary>
    public static void ImprimirTicket(Factura f, OpcionesTicket op, decimal? entregado = null, bool abrirCajon = false)
    {
        ExigirConfigurada(op);
        // The centre data is null when no configuration loads, and it is passed on as is to
        // TicketEscPos.Generar.
        var datos = ConfigManager.Cargar()?.datosCentro;
        byte[] bytes = TicketEscPos.Generar(f, datos, op, ServiciosApp.UrlQrVerifactu(f), entregado, abrirCajon,
                                            logotipo: LogotipoCentroService.ParaTicket(op));
        // The job name shown in the queue uses the full invoice number, or the Id when that number
        // is null.
        EnviarRaw(op.impresora, bytes, "Zalvolin - ticket " + (f.NumeroCompleto ?? f.Id.ToString()));
    }

    /// <summary>Abre el portamonedas sin imprimir nada.</summary>
    public static void AbrirCajon(OpcionesTicket op)
    {
        ExigirConfigurada(op);
        var cmd = TicketEscPos.NuevosComandos(op);
        // Checked before anything is sent, so a profile without a drawer raises an error that
        // names the profile instead of sending a job.
        if (!cmd.AdmiteCajon)
            throw new ReglaNegocioException("El perfil «" + PerfilesImpresora.Nombre(cmd.Perfil) + "» no tiene cajón portamonedas (las impresoras portátiles no lo llevan).");
        // The stream is the initialise command followed by the drawer command, so nothing is
        // printed.
        EnviarRaw(op.impresora, cmd.Inicializar().AbrirCajon().Bytes(), "Zalvolin - cajón");
    }

    /// <summary>Página de prueba para comprobar la impresora desde Opciones.</summary>
    public static void ImprimirPrueba(OpcionesTicket op)
    {
        ExigirConfigurada(op);
        byte[] logotipo = LogotipoCentroService.ParaTicket(op);
        EnviarRaw(op.impresora, TicketEscPos.PaginaPrueba(op, ConfigManager.Cargar()?.datosCentro, logotipo: logotipo),
                  "Zalvolin - página de prueba");
    }

    private static void ExigirConfigurada(OpcionesTicket op)
    {
        if (!TicketEscPos.Configurada(op))
            throw new ReglaNegocioException("No hay impresora de tickets configurada (Opciones › Impresora de tickets).");
    }

    /// <summary>
    /// Envía los bytes a la cola de impresión en modo RAW («Generic / Text Only» en la jerga de Windows).
    /// No sirve para una impresora virtual de PDF: con ella no hay ESC/POS ni raster nativo.
    /// </summary>
    public static void EnviarRaw(string impresora, byte[] datos, string documento = "Zalvolin - ticket")
    {
        // A blank printer name is an error, but null or empty data returns silently without
        // opening the printer.
        if (string.IsNullOrWhiteSpace(impresora))
            throw new ReglaNegocioException("No se ha indicado la impresora.");
        if (datos == null || datos.Length == 0) return;

        // When opening fails there is no handle to close, so the error is thrown before the try
        // blocks.
        if (!OpenPrinter(impresora, out var hPrinter, IntPtr.Zero))
            throw Error(impresora, "abrir", Marshal.GetLastWin32Error());
        try
        {
            // With the RAW datatype the spooler passes the bytes to the device unchanged; a driver
            // that cannot take RAW fails StartDocPrinter, and Error explains that case.
            var doc = new DOC_INFO_1 { pDocName = documento, pDatatype = "RAW" };
            if (StartDocPrinter(hPrinter, 1, doc) == 0)
                throw Error(impresora, "iniciar el trabajo en", Marshal.GetLastWin32Error());
            // Set to true only once EndDocPrinter succeeds, so any throw between starting and
            // ending the document lets the finally abort the partial job.
            var terminado = false;
            try
            {
                if (!StartPagePrinter(hPrinter))
                    throw Error(impresora, "iniciar la página en", Marshal.GetLastWin32Error());
                if (!WritePrinter(hPrinter, datos, datos.Length, out int escritos))
                    throw Error(impresora, "enviar los datos a", Marshal.GetLastWin32Error());
                // A short write counts as a failure, because part of a byte stream would leave a
                // cut-off ticket; the exception then triggers the abort below.
                if (escritos != datos.Length)
                    throw new ReglaNegocioException($"La impresora «{impresora}» solo ha aceptado {escritos} de {datos.Length} bytes.");
                EndPagePrinter(hPrinter);
                terminado = EndDocPrinter(hPrinter);
                if (!terminado)
                    throw Error(impresora, "terminar el trabajo en", Marshal.GetLastWin32Error());
            }
            finally
            {
                if (!terminado) AbortPrinter(hPrinter);   // cancela el trabajo a medias en vez de dejar un ticket cortado
            }
        }
        finally
        {
            // Runs whether the job finished, was aborted or threw, so the handle opened above is
            // always released.
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Comprueba que la impresora admita un trabajo RAW abriendo y cancelando un trabajo vacío.
    /// Devuelve null si lo admite o el mensaje de error si no.
    /// </summary>
    public static string ComprobarRaw(string impresora)
    {
        // Returns the error text instead of throwing, so the caller can show it; a null return
        // means the queue accepted a RAW job.
        if (!OpenPrinter(impresora, out var h, IntPtr.Zero))
            return Error(impresora, "abrir", Marshal.GetLastWin32Error()).Message;
        try
        {
            if (StartDocPrinter(h, 1, new DOC_INFO_1 { pDocName = "Zalvolin - comprobación", pDatatype = "RAW" }) == 0)
                return Error(impresora, "iniciar el trabajo en", Marshal.GetLastWin32Error()).Message;
            // The empty job is cancelled at once, so the check leaves nothing queued or printed.
            AbortPrinter(h);
            return null;
        }
        finally
        {
            ClosePrinter(h);
        }
    }

    /// <summary>Construye un mensaje en una frase y, si el código es de Windows, con su traducción.</summary>
    public static ReglaNegocioException Error(string impresora, string accion, int codigo)
    {
        // Known codes get a practical explanation; any other code is turned into the system's
        // message by Win32Exception, followed by the code in brackets.
        string detalle = codigo switch
        {
            ErrorTipoDatosNoValido =>
                "Su controlador no admite impresión directa (RAW). Las impresoras virtuales de PDF no sirven; instale la impresora de tickets con el controlador del fabricante o con «Generic / Text Only».",
            ErrorNombreImpresora =>
                "No existe en este equipo. Compruebe que aparece en Configuración de Windows › Impresoras y escáneres y vuelva a elegirla en Opciones.",
            _ => $"{new Win32Exception(codigo).Message} (código {codigo}).",
        };
        // accion is a verb phrase set into the sentence, so callers pass fragments such as «abrir»
        // or «iniciar el trabajo en» that read naturally before «la impresora».
        return new ReglaNegocioException($"No se ha podido {accion} la impresora «{impresora}». {detalle}");
    }
}
