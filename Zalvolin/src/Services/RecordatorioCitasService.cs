/*
 * Reminds clients of their appointments by SMS or email. The texts come from the options
 * (config.citas: email subject and body, SMS body), or from the built-in defaults when blank. The
 * appointment markers ({actividad}, {dia}, {hora}…) are filled here for each appointment; the
 * client markers ({socio}, {centro}…) and every exclusion rule (anonymised, inactive, no mobile
 * or email, already sent today) are left to EnvioLoteService, one preview per appointment. The
 * batch send turns those previews into one LoteEnvio and sends it through EnvioLoteService at
 * its usual pace, as a system send (ComunicacionesService.EnvioDelSistema).
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Services;

/// <summary>Recordatorios de citas: las de mañana en lote, o una sola.</summary>
public sealed class RecordatorioCitasService
{
    /// <summary>Los marcadores propios de la cita; los del cliente son los de <see cref="EnvioLoteService.Marcadores"/>.</summary>
    public static readonly (string Marcador, string Texto)[] Marcadores =
    {
        ("{actividad}", "Actividad de la cita"),
        ("{dia}", "Día de la cita (lunes 3 de marzo)"),
        ("{hora}", "Hora de inicio"),
        ("{hora_fin}", "Hora de fin"),
        ("{aula}", "Aula"),
        ("{profesor}", "Profesor"),
    };

    /// <summary>Textos de partida, cuando Opciones › Recordatorios de citas los deja en blanco.</summary>
    public const string AsuntoEmailPorDefecto = "Recordatorio de su cita: {actividad}, {dia}";
    public const string TextoEmailPorDefecto =
        "Hola {socio}:\n\nLe recordamos su cita de {actividad} el {dia} a las {hora}.\n\n" +
        "Si no puede venir, por favor, avísenos para dejar la plaza libre.\n\nUn saludo,\n{centro}";
    public const string TextoSmsPorDefecto =
        "Hola {socio}: le recordamos su cita de {actividad} el {dia} a las {hora}. Si no puede venir, avísenos. {centro}";

    /// <summary>Asunto con el que queda en el historial un recordatorio por SMS o WhatsApp.</summary>
    public const string AsuntoRegistro = "Recordatorio de cita";

    private static readonly System.Globalization.CultureInfo Es = System.Globalization.CultureInfo.GetCultureInfo("es-ES");

    private readonly ReservasService _reservas;
    private readonly ComunicacionesService _com;
    private readonly EnvioLoteService _lote;
    private readonly Func<ConfiguracionApp> _config;

    /// <summary>Sin argumentos, lee la configuración y usa los servicios de siempre.</summary>
    public RecordatorioCitasService(ReservasService? reservas = null, ComunicacionesService? comunicaciones = null,
        Func<ConfiguracionApp>? config = null)
    {
        _config = config ?? ConfigManager.Cargar;
        _reservas = reservas ?? new ReservasService();
        _com = comunicaciones ?? new ComunicacionesService(new ClienteEmailService(), _config);
        _lote = new EnvioLoteService(_com, _config);
    }

    /// <summary>Las citas de mañana todavía por atender (pendientes o confirmadas).</summary>
    public List<ReservaDetalle> CitasDeManana(DateTime? hoy = null)
    {
        var manana = (hoy ?? DateTime.Today).Date.AddDays(1);
        return _reservas.Reservas(manana, manana, incluirCanceladas: false)
            .Where(r => r.Estado is EstadoReserva.Pendiente or EstadoReserva.Confirmada)
            .ToList();
    }

    /// <summary>
    /// Un recordatorio por cita con su destino y su texto ya rellenos, o el motivo por el que
    /// no se le enviará por ese canal. No envía nada.
    /// </summary>
    public List<RecordatorioCita> Preparar(IEnumerable<ReservaDetalle> citas, CanalLote canal)
        => Vistas(citas, canal).Select(x =>
        {
            var d = x.Vista.Validos.Concat(x.Vista.Excluidos).First();
            return new RecordatorioCita
            {
                Cita = x.Cita, Canal = canal, Destino = d.Destino,
                Asunto = canal == CanalLote.Email ? d.Asunto : null, Texto = d.Texto, Motivo = d.Motivo
            };
        }).ToList();

    /// <summary>El texto de ese canal para esa cita, sin mirar exclusiones (para abrirlo en WhatsApp).</summary>
    public (string? Asunto, string Texto) Componer(ReservaDetalle cita, CanalLote canal)
    {
        var p = Plantilla(cita, canal);
        var c = Candidatos(new[] { cita }).TryGetValue(cita.ClienteId, out var cand) ? cand : SinFicha(cita);
        var valores = _lote.ValoresMarcadores(c, canal);
        return (canal == CanalLote.Email ? EnvioLoteService.SustituirMarcadores(p.Asunto, valores).Trim() : null,
                EnvioLoteService.SustituirMarcadores(p.Texto, valores).Trim());
    }

    /// <summary>Null si el canal se puede usar; si no, lo que falta configurar.</summary>
    public string? ComprobarConfiguracion(CanalLote canal) => _lote.ComprobarConfiguracion(canal);

    /// <summary>Si el proveedor de SMS no entrega de verdad (simulado o en modo de prueba).</summary>
    public bool SmsSimulado() => _com.SmsSimulado();

    /// <summary>
    /// Envía los recordatorios de esas citas por el canal; las excluidas quedan como omitidas.
    /// Devuelve el lote (con el estado de cada mensaje) y su resumen.
    /// </summary>
    public async Task<(LoteEnvio Lote, ResumenEnvioLote Resumen)> EnviarLoteAsync(IEnumerable<ReservaDetalle> citas,
        CanalLote canal, IProgress<ProgresoLote>? progreso = null, CancellationToken ct = default)
    {
        var lote = new LoteEnvio { Canal = canal, Plantilla = new PlantillaLote { Tipo = PlantillaMensaje.RecordatorioCita } };
        foreach (var x in Vistas(citas, canal))
            foreach (var e in EnvioLoteService.CrearLote(x.Vista).Elementos)
            {
                // An SMS has no subject of its own; this one is only what the history shows.
                if (canal == CanalLote.Sms) e.Asunto = AsuntoRegistro;
                lote.Elementos.Add(e);
            }
        // The reminder is the system's own message: the user's batch permission is not asked for,
        // the licence write check still is (inside EnviarAsync).
        using (ComunicacionesService.EnvioDelSistema())
        {
            var resumen = await _lote.EnviarAsync(lote, progreso, ct).ConfigureAwait(false);
            return (lote, resumen);
        }
    }

    // ---------------------------------------------------------------- interno

    /// <summary>Una vista previa de una sola persona por cita, con la plantilla ya rellena con esa cita.</summary>
    private List<(ReservaDetalle Cita, VistaPreviaLote Vista)> Vistas(IEnumerable<ReservaDetalle> citas, CanalLote canal)
    {
        var lista = (citas ?? Enumerable.Empty<ReservaDetalle>()).Where(c => c != null).ToList();
        var candidatos = Candidatos(lista);
        return lista.Select(c => (c, _lote.VistaPrevia(
            new[] { candidatos.TryGetValue(c.ClienteId, out var cand) ? cand : SinFicha(c) },
            canal, Plantilla(c, canal)))).ToList();
    }

    /// <summary>Los datos de contacto de los clientes de esas citas, por id.</summary>
    private Dictionary<int, CandidatoLote> Candidatos(IList<ReservaDetalle> citas)
    {
        if (citas.Count == 0) return new Dictionary<int, CandidatoLote>();
        return _lote.Candidatos(new CriteriosLote
        {
            Filtro = FiltroLote.Manual,
            ClienteIds = citas.Select(c => c.ClienteId).Distinct().ToList()
        }).ToDictionary(c => c.ClienteId);
    }

    /// <summary>Un cliente que ya no está en la base: solo el nombre, sin contacto (queda excluido).</summary>
    private static CandidatoLote SinFicha(ReservaDetalle c) => new() { ClienteId = c.ClienteId, Nombre = c.Cliente };

    /// <summary>La plantilla del canal con los marcadores de la cita ya puestos.</summary>
    private PlantillaLote Plantilla(ReservaDetalle cita, CanalLote canal)
    {
        var op = _config()?.citas;
        var valores = new Dictionary<string, string>
        {
            ["actividad"] = cita.Actividad?.Trim() ?? "",
            ["dia"] = cita.Fecha.ToString("dddd d 'de' MMMM", Es),
            ["hora"] = cita.HoraInicio ?? "",
            ["hora_fin"] = cita.HoraFin ?? "",
            ["aula"] = cita.Aula?.Trim() ?? "",
            ["profesor"] = cita.Profesor?.Trim() ?? "",
        };
        string texto = canal == CanalLote.Sms
            ? Elegir(op?.texto_sms, TextoSmsPorDefecto)
            : Elegir(op?.texto_email, TextoEmailPorDefecto);
        return new PlantillaLote
        {
            Tipo = PlantillaMensaje.RecordatorioCita,
            Comercial = false,
            Asunto = canal == CanalLote.Email ? EnvioLoteService.SustituirMarcadores(Elegir(op?.asunto_email, AsuntoEmailPorDefecto), valores) : null,
            Texto = EnvioLoteService.SustituirMarcadores(texto, valores),
        };
    }

    private static string Elegir(string? configurado, string defecto)
        => string.IsNullOrWhiteSpace(configurado) ? defecto : configurado;
}
