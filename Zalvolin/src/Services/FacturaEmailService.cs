/*
 * Emails issued invoices as PDF attachments and logs every attempt. Single and batch sends both
 * check the SMTP settings first, then load the invoice, work out the recipients and go through
 * Intentar. Intentar builds the message, generates the PDF, sends it and always writes a history
 * record with the outcome. A single send turns a failed record into a ReglaNegocioException. A
 * batch instead stores each outcome in its summary and moves on to the next invoice.
 * Configuration, clock, user and PDF generation are delegates read on every call, so one service
 * instance always sees current values.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Helpers;

namespace Zalvolin.Services;

/// <summary>
/// Envía una factura por email: elige destinatario(s), genera el PDF con <see cref="ImpresionFacturas"/>,
/// manda el correo por <see cref="IEnvioCorreo"/> y lo deja registrado en
/// <see cref="EnviosFacturaRepository"/>. Tanto el envío de una factura como el de un lote pueden
/// ejecutarse fuera de la interfaz gráfica (hilo de fondo): aquí no se toca ningún control.
///
/// Las dependencias (repositorio, correo, generador de PDF, reloj, usuario, configuración) se inyectan
/// en el constructor —con valores por defecto de producción— para poder probar el servicio.
/// </summary>
public class FacturaEmailService
{
    private readonly FacturasRepository _facturas;
    private readonly EnviosFacturaRepository _envios;
    private readonly IEnvioCorreo _correo;
    /// <summary>
    /// Called at the start of each send, so a configuration change between sends is picked up
    /// without rebuilding the service.
    /// </summary>
    private readonly Func<ConfiguracionApp> _config;
    /// <summary>
    /// Defaults to PdfDeFactura; Intentar calls it inside its try, so a PDF failure is logged as a
    /// failed send.
    /// </summary>
    private readonly Func<Factura, ConfiguracionApp, byte[]> _generarPdf;
    private readonly Func<DateTime> _ahora;
    /// <summary>
    /// Read when the record is built, not here, so the default constructor takes the session user
    /// at send time.
    /// </summary>
    private readonly Func<int> _usuarioId;

    public FacturaEmailService()
        : this(ServiciosApp.Facturacion.Repositorio, new EnviosFacturaRepository(),
               new EnvioCorreoMailKit(), ConfigManager.Cargar,
               PdfDeFactura, () => DateTime.Now, () => Session.UserId)
    {
    }

    public FacturaEmailService(FacturasRepository facturas, EnviosFacturaRepository envios,
        IEnvioCorreo correo, Func<ConfiguracionApp> config,
        Func<Factura, ConfiguracionApp, byte[]> generarPdf, Func<DateTime> ahora, Func<int> usuarioId)
    {
        _facturas = facturas;
        _envios = envios;
        _correo = correo;
        _config = config;
        _generarPdf = generarPdf;
        _ahora = ahora;
        _usuarioId = usuarioId;
    }

    // ------------------------------------------------------------------ PDF

    /// <summary>
    /// Bytes del PDF de una factura. Se genera en un fichero temporal, se lee entero y se borra.
    /// </summary>
    public static byte[] PdfDeFactura(Factura f, ConfiguracionApp cfg)
    {
        // The Guid in "N" format makes every temporary name unique, so background batches
        // generating PDFs at once never share a file.
        var ruta = Path.Combine(Path.GetTempPath(), "cg_" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            // A null configuration passes null centre data instead of throwing here.
            ImpresionFacturas.GenerarPdf(f, cfg?.datosCentro, ruta,
                ServiciosApp.UrlQrVerifactu(f));
            // The whole file is read into memory before the finally block deletes it, so the
            // returned bytes do not depend on the file.
            return File.ReadAllBytes(ruta);
        }
        finally
        {
            // Only IOException is ignored, so a leftover temp file neither hides the generated
            // bytes nor replaces an exception thrown by GenerarPdf.
            try { File.Delete(ruta); } catch (IOException) { }
        }
    }

    // ------------------------------------------------------------------ Destinatario

    /// <summary>Email del cliente de la factura, o <c>null</c> si no es un cliente o no tiene email.</summary>
    public string? DestinatarioPorDefecto(Factura f)
    {
        // A null invoice or one without a client gives null, which ResolverDestinatarios turns
        // into the "no email" error.
        if (f?.ClienteId == null) return null;
        var cliente = ClienteRepository.GetById(f.ClienteId.Value);
        // A whitespace-only email counts as none; a real one is returned trimmed.
        return string.IsNullOrWhiteSpace(cliente?.Email) ? null : cliente!.Email!.Trim();
    }

    // ------------------------------------------------------------------ Historial

    public List<EnvioFactura> Historial(int facturaId) => _envios.Listar(facturaId);

    /// <summary>Identificadores de las facturas con algún envío correcto.</summary>
    public HashSet<int> FacturasYaEnviadas() => _envios.FacturasEnviadas();

    // ------------------------------------------------------------------ Individual

    /// <summary>
    /// Envía <paramref name="facturaId"/> a <paramref name="destinatario"/> (o al del cliente si no
    /// se indica). Si falla, lo deja registrado como fallido y lanza
    /// <see cref="ReglaNegocioException"/> con el motivo. Si lo consigue lo registra como
    /// correcto y devuelve ese registro.
    /// </summary>
    public EnvioFactura Enviar(int facturaId, string? destinatario = null)
    {
        // SMTP is checked before the invoice is loaded, so a configuration problem fails fast and
        // writes nothing to the history.
        var cfg = _config();
        var smtp = ConfigSmtp.Desde(cfg);
        var problemaSmtp = smtp.Validar();
        if (problemaSmtp != null) throw new ReglaNegocioException(problemaSmtp);

        // A missing or non-issued invoice also throws before Intentar, so no history record exists
        // for these cases.
        var f = _facturas.Obtener(facturaId)
            ?? throw new ReglaNegocioException("La factura no existe.");
        ExigirEmitida(f);

        // An explicit recipient wins over the client's email; invalid or missing addresses throw
        // here, before any network work.
        var dest = ResolverDestinatarios(f, destinatario);
        var registro = Intentar(f, dest, smtp, cfg);
        // By this point Intentar has already logged the failure, and the exception carries the
        // same text that was stored in the record.
        if (!registro.Correcto) throw new ReglaNegocioException(registro.Error);
        return registro;
    }

    // ------------------------------------------------------------------ Lote

    /// <summary>
    /// Envía cada factura de la selección a su cliente y devuelve el resumen. Las facturas ya
    /// enviadas correctamente con anterioridad se omiten salvo que
    /// <paramref name="reenviar"/> sea <c>true</c>. Las que no tengan email del cliente, o fallen al
    /// mandar, quedan anotadas en el resumen y NO abortan el lote.
    /// <paramref name="progreso"/> recibe (hechas, total, ultimo) tras cada factura; a partir del
    /// momento en que se pide <paramref name="cancelar"/> se deja de enviar, lo ya hecho se queda
    /// hecho y las que faltan quedan anotadas como canceladas. Pensado para llamarse
    /// desde una tarea de fondo (<c>Task.Run</c>).
    /// </summary>
    public ResultadoLote EnviarLote(IEnumerable<int> facturaIds, bool reenviar = false,
        Action<int, int, ResultadoEnvioFactura>? progreso = null, CancellationToken cancelar = default)
    {
        // Checked once for the whole batch; a bad configuration aborts it before any invoice is
        // processed or reported.
        var cfg = _config();
        var smtp = ConfigSmtp.Desde(cfg);
        var problemaSmtp = smtp.Validar();
        if (problemaSmtp != null) throw new ReglaNegocioException(problemaSmtp);

        // Distinct keeps first-seen order, so a selection of [5, 7, 5] sends two invoices and
        // reports a total of 2 to progress.
        var ids = facturaIds.Distinct().ToList();
        // A snapshot taken once at the start; with reenviar an empty set means nothing is skipped
        // and the history is not queried.
        var yaEnviadas = reenviar ? new HashSet<int>() : _envios.FacturasEnviadas();
        var resultado = new ResultadoLote();

        for (var i = 0; i < ids.Count; i++)
        {
            var item = new ResultadoEnvioFactura { FacturaId = ids[i] };
            // Checked before each invoice, so an email already being sent finishes; every
            // remaining id is still added as Cancelada, so the summary always has ids.Count items.
            if (cancelar.IsCancellationRequested)
            {
                item.Estado = EstadoEnvioLote.Cancelada;
                item.Detalle = "Cancelado por el usuario.";
            }
            else
            {
                // Procesar handles its expected outcomes itself; this catch turns anything else,
                // such as a repository error, into an Error item so the loop continues.
                try { Procesar(item, smtp, cfg, yaEnviadas); }
                catch (Exception ex)
                {
                    item.Estado = EstadoEnvioLote.Error;
                    item.Detalle = ex.Message;
                }
            }
            resultado.Items.Add(item);
            // Runs on the thread executing the batch, after the item is in the summary; hechas
            // counts from 1.
            progreso?.Invoke(i + 1, ids.Count, item);
        }

        return resultado;
    }

    /// <summary>Procesa una factura del lote rellenando <paramref name="item"/>; no aborta el resto.</summary>
    private void Procesar(ResultadoEnvioFactura item, ConfigSmtp smtp, ConfiguracionApp cfg,
        HashSet<int> yaEnviadas)
    {
        // The checks run in order (existence, state, already sent, recipient), and the first one
        // that fails sets the item and returns.
        var f = _facturas.Obtener(item.FacturaId);
        if (f == null)
        {
            item.Estado = EstadoEnvioLote.Error;
            item.Detalle = "La factura no existe.";
            return;
        }
        // Set right after the existence check, so every later outcome shows the invoice number.
        item.Numero = f.NumeroCompleto;
        if (f.Estado != EstadoFactura.Emitida)
        {
            item.Estado = EstadoEnvioLote.NoEmitida;
            item.Detalle = "Solo se envían facturas emitidas (no borradores ni anuladas).";
            return;
        }
        // Comes after the state check, so an invoice that was sent and then annulled reports
        // NoEmitida rather than YaEnviada.
        if (yaEnviadas.Contains(f.Id))
        {
            item.Estado = EstadoEnvioLote.YaEnviada;
            item.Detalle = "Ya se envió correctamente antes.";
            return;
        }

        List<string> dest;
        try
        {
            // Passing null means a batch always uses the client's own address.
            dest = ResolverDestinatarios(f, null);
        }
        catch (ReglaNegocioException ex)
        {
            item.Estado = EstadoEnvioLote.SinEmail;
            item.Detalle = ex.Message; // «El cliente no tiene email...» o «Dirección de email no válida...»
            return;
        }
        // Joined with "; ", the same format Intentar stores in the history record.
        item.Destinatario = string.Join("; ", dest);

        // Failures here are already in the history; the item only mirrors the record's result and
        // message.
        var registro = Intentar(f, dest, smtp, cfg);
        item.Estado = registro.Correcto ? EstadoEnvioLote.Enviada : EstadoEnvioLote.Error;
        item.Detalle = registro.Correcto ? "Enviada." : registro.Error;
    }

    // ------------------------------------------------------------------ Núcleo

    private static void ExigirEmitida(Factura f)
    {
        if (f.Estado != EstadoFactura.Emitida)
            throw new ReglaNegocioException("Solo se pueden enviar facturas emitidas (no borradores ni anuladas).");
    }

    /// <summary>
    /// Destinatario indicado, o el del cliente si no se indica uno. Devuelve la lista de direcciones
    /// válidas a las que mandar la factura; si alguna no es válida, o no hay ninguna, lanza
    /// <see cref="ReglaNegocioException"/> diciéndolo, sin tratar de mandar nada por red.
    /// </summary>
    private List<string> ResolverDestinatarios(Factura f, string? indicado)
    {
        // A blank address is treated as not given, so the client's email is used instead.
        var texto = string.IsNullOrWhiteSpace(indicado) ? DestinatarioPorDefecto(f) : indicado;
        if (string.IsNullOrWhiteSpace(texto))
            throw new ReglaNegocioException(
                "El cliente no tiene email. Indique la dirección de destino o complete la ficha del cliente.");

        var (validas, invalidas) = ConfigSmtp.ParsearDestinatarios(texto);
        // One bad address rejects the whole list; nothing is sent even to the valid addresses.
        if (invalidas.Count > 0)
            throw new ReglaNegocioException("Dirección de email no válida: " + string.Join(", ", invalidas));
        // Covers text that is not blank but yields no address at all.
        if (validas.Count == 0)
            throw new ReglaNegocioException("No hay ninguna dirección de email válida.");

        return validas;
    }

    /// <summary>
    /// Hace el envío real de la factura, sea el envío individual o el de cada factura de un lote, y
    /// lo deja registrado en el historial con el resultado y, si falla, el motivo. No propaga la
    /// excepción: el llamador decide qué hacer con el registro devuelto.
    /// </summary>
    private EnvioFactura Intentar(Factura f, List<string> dest, ConfigSmtp smtp, ConfiguracionApp cfg)
    {
        // The record is built before the attempt, so success and failure are stored with the same
        // time, recipients and subject. A user id of zero or less is stored as null.
        var registro = new EnvioFactura
        {
            FacturaId = f.Id,
            FechaHora = _ahora(),
            Destinatario = string.Join("; ", dest),
            Asunto = Asunto(f, cfg),
            UsuarioId = _usuarioId() > 0 ? _usuarioId() : null
        };
        try
        {
            var mensaje = new MensajeCorreo
            {
                Asunto = registro.Asunto,
                // Pie de protección de datos al final del correo.
                Cuerpo = RgpdService.AnadirPieEmail(Cuerpo(f, cfg), cfg?.datosCentro)
            };
            mensaje.Para.AddRange(dest);
            // The attachment name comes from the invoice number, so the customer receives e.g.
            // "F_15.pdf" for invoice "F/15".
            mensaje.Adjuntos.Add(new AdjuntoCorreo
            {
                Nombre = NombreAdjunto(f),
                Contenido = _generarPdf(f, cfg),
                TipoMime = "application/pdf"
            });

            // Correcto becomes true only if the mail client returns without throwing.
            _correo.Enviar(smtp, mensaje);
            registro.Correcto = true;
        }
        catch (Exception ex)
        {
            registro.Correcto = false;
            // Business errors keep their own message; any other exception gets a generic prefix so
            // the history shows it was unexpected.
            registro.Error = ex is ReglaNegocioException rn
                ? rn.Message
                : "Error inesperado al enviar: " + ex.Message;
        }

        // A failure to save the history is only written to the log, so the caller still gets the
        // record with the real send result.
        try { _envios.Registrar(registro); }
        catch (Exception ex) { Logger.Escribir("No se pudo registrar el envío de " + f.NumeroCompleto + ": " + ex.Message); }

        return registro;
    }

    // ------------------------------------------------------------------ Contenido del email

    /// <summary>Nombre del PDF adjunto: el número de la factura (los caracteres no válidos se sustituyen por '_').</summary>
    public static string NombreAdjunto(Factura f)
    {
        // Without a number it falls back to "factura_" plus the id. Every invalid filename
        // character becomes '_', e.g. "F/15" becomes "F_15.pdf".
        var nombre = f.NumeroCompleto ?? $"factura_{f.Id}";
        foreach (var c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
        return nombre + ".pdf";
    }

    private static string NombreCentro(ConfiguracionApp? cfg)
    {
        var c = cfg?.datosCentro;
        // Uses the trade name, then the fiscal name, then the fixed text "Zalvolin", each trimmed.
        return string.IsNullOrWhiteSpace(c?.nombre_comercial)
            ? (string.IsNullOrWhiteSpace(c?.nombre_fiscal) ? "Zalvolin" : c!.nombre_fiscal!.Trim())
            : c!.nombre_comercial!.Trim();
    }

    public static string Asunto(Factura f, ConfiguracionApp? cfg)
    {
        // A corrective invoice R/3 produces the subject "Factura rectificativa R/3 · " followed by
        // the centre name.
        var tipo = f.EsRectificativa ? "Factura rectificativa" : "Factura";
        return $"{tipo} {f.NumeroCompleto} · {NombreCentro(cfg)}";
    }

    public static string Cuerpo(Factura f, ConfiguracionApp? cfg)
    {
        var tipo = f.EsRectificativa ? "la factura rectificativa" : "la factura";
        // With no client name the greeting falls back to a generic salutation.
        var saludo = string.IsNullOrWhiteSpace(f.ClienteNombre) ? "Estimado/a cliente:" : "Estimado/a " + f.ClienteNombre + ":";
        // The total is formatted with the currency from the configuration.
        var monto = OpcionesService.Formatear(f.Total, OpcionesService.Moneda(cfg));
        // Without an issue date today's date is used, in the Spanish short date pattern "d"
        // (day/month/year).
        var fecha = (f.FechaExpedicion ?? DateTime.Today).ToString("d", new System.Globalization.CultureInfo("es-ES"));
        var c = cfg?.datosCentro;
        // Blank phone, email or web entries are dropped, so the signature has no empty lines.
        var firma = string.Join(Environment.NewLine, new[]
            {
                NombreCentro(cfg),
                c?.telefono, c?.email, c?.web
            }.Where(s => !string.IsNullOrWhiteSpace(s)));

        return $"{saludo}{Environment.NewLine}{Environment.NewLine}" +
               $"Adjuntamos {tipo} {f.NumeroCompleto} de fecha {fecha}, por un importe total de {monto}." +
               Environment.NewLine + Environment.NewLine +
               $"Gracias por su confianza.{Environment.NewLine}{Environment.NewLine}Un saludo,{Environment.NewLine}{firma}{Environment.NewLine}";
    }
}
