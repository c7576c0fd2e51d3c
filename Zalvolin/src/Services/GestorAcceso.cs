/*
 * Starts one card reader from the saved settings and routes each reading by the access point it
 * resolves to. Reception points light the reader's signal by whether the card is known and raise
 * TarjetaRecepcion. Access points get a device built on first use, with its own door control,
 * connected to the accesses service, which reports results through ResultadoLeido. All state is
 * static and guarded by one lock: Iniciar does nothing while a reader exists, and Detener
 * disconnects devices before disposing the reader, so Reiniciar reloads changed settings. Manual
 * openings keep their own relay cache, apart from the reader.
 */
using System.Text.Json;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Infrastructure.Pcsc;

namespace Zalvolin.Services;

/// <summary>
/// Cableado único del control de acceso (ADR 0124): crea el lector y las aperturas reales
/// de cada punto, las conecta a los intérpretes y expone el estado para el panel de control.
/// </summary>
public static class GestorAcceso
{
    public const string FuncionAcceso = "acceso";
    public const string FuncionRecepcion = "recepcion";

    private static readonly object _cerrojo = new object();
    private static LectorTarjetasAcceso _lector;
    private static AccesosService _accesos;
    /// <summary>
    /// Settings signature captured at start; ConfiguracionCambiada compares it with the current one
    /// to detect edits.
    /// </summary>
    private static string _firma;
    private static List<PuntoAcceso> _puntos = new List<PuntoAcceso>();
    /// <summary>
    /// Default function that PuntosAcceso.Resolver receives for readings, refreshed from settings
    /// on every start.
    /// </summary>
    private static string _funcionGeneral = "acceso";
    /// <summary>
    /// Devices keyed by point name, ignoring case; cleared on start and stop, so a device never
    /// outlives the reader it was built with.
    /// </summary>
    private static readonly Dictionary<string, PuntoAccesoDispositivo> _dispositivos =
        new Dictionary<string, PuntoAccesoDispositivo>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Relays for manual openings; Detener never clears them, so they persist across restarts.
    /// </summary>
    private static readonly Dictionary<string, ReleUsbApertura> _manuales =
        new Dictionary<string, ReleUsbApertura>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fallback opening for points without a relay channel; devices read it through a delegate at
    /// each opening, so replacing it also affects devices already built.
    /// </summary>
    public static IApertura Apertura { get; set; } = AperturaNula.Instancia;

    public static bool Activo => _lector != null;

    public static string Estado => _lector?.Estado ?? "Lector desactivado";

    public static event Action<ResultadoAcceso> ResultadoLeido;
    public static event Action<string> TarjetaRecepcion;
    public static event Action<string> EstadoCambiado;

    public static string FuncionConfigurada()
    {
        return PuntosAcceso.NormalizarFuncion(ConfigManager.Cargar().config?.acceso_funcion_lector);
    }

    public static string FirmaConfigurada()
    {
        Config config = ConfigManager.Cargar().config;
        // The signature joins the function and the JSON of the point list, so editing any
        // serialized field of any point changes it.
        return FuncionConfigurada() + "|" + JsonSerializer.Serialize(config?.acceso_puntos ?? new List<PuntoAcceso>());
    }

    public static bool ConfiguracionCambiada()
    {
        // Always false while no reader is running, even if the settings changed.
        return _lector != null && _firma != FirmaConfigurada();
    }

    public static void Iniciar()
    {
        lock (_cerrojo)
        {
            if (_lector != null)
                return;

            Config config = ConfigManager.Cargar().config;
            _funcionGeneral = FuncionConfigurada();
            _puntos = (config?.acceso_puntos ?? new List<PuntoAcceso>()).ToList();
            _firma = FirmaConfigurada();
            _accesos = new AccesosService(null, null, null, null);
            _dispositivos.Clear();
            _lector = new LectorTarjetasAcceso();
            _lector.EstadoCambiado += e => EstadoCambiado?.Invoke(e);
            _lector.TarjetaLeida += AlLeer;
            _lector.Iniciar();
        }
    }

    public static void Detener()
    {
        lock (_cerrojo)
        {
            if (_lector == null)
                return;

            // Devices must be disconnected while _accesos still exists, before it is set to null
            // below.
            foreach (PuntoAccesoDispositivo dispositivo in _dispositivos.Values)
                _accesos.Desconectar(dispositivo);
            _dispositivos.Clear();
            _lector.TarjetaLeida -= AlLeer;
            _lector.Dispose();
            _lector = null;
            _accesos = null;
        }
    }

    public static void Reiniciar()
    {
        Detener();
        Iniciar();
    }

    public static List<PuntoAcceso> PuntosConRele()
    {
        return (ConfigManager.Cargar().config?.acceso_puntos ?? new List<PuntoAcceso>())
            .Where(p => p.rele_canal > 0 && PuntosAcceso.NormalizarFuncion(p.funcion) == FuncionAcceso)
            .ToList();
    }

    public static void Abrir(PuntoAcceso punto)
    {
        if (punto == null || punto.rele_canal <= 0)
            return;

        ReleUsbApertura apertura;
        lock (_cerrojo)
        {
            // Name, serial and channel all form the key, so editing any of them creates a new
            // relay instead of reusing the old one.
            string clave = punto.nombre + "|" + punto.rele_serie + "|" + punto.rele_canal;
            if (!_manuales.TryGetValue(clave, out apertura))
                _manuales[clave] = apertura = new ReleUsbApertura(punto.nombre, punto.rele_serie, punto.rele_canal, null);
        }

        Logger.Escribir("Apertura manual de «" + punto.nombre + "» por " + Session.Username);
        // Runs outside the lock so a relay pulse does not block readings; a rele_ms of zero or
        // less falls back to 3000 ms.
        apertura.Abrir(TimeSpan.FromMilliseconds(punto.rele_ms > 0 ? punto.rele_ms : 3000));
    }

    public static void SolicitarTarjeta(Action<string> alLeer)
    {
        // Only a non-null callback starts the reader; a null one is passed on only if a reader is
        // already running.
        if (alLeer != null)
            Iniciar();
        _lector?.SolicitarTarjeta(alLeer);
    }

    private static void AlLeer(string lector, string uid)
    {
        try
        {
            PuntoAcceso punto = PuntosAcceso.Resolver(_puntos, lector, _funcionGeneral);
            if (PuntosAcceso.NormalizarFuncion(punto.funcion) == FuncionRecepcion)
            {
                // The reader signals correct or error depending on whether the card is registered,
                // but the event is raised with the UID in both cases.
                bool conocida = new TarjetasAccesoService(null, null).Buscar(uid) != null;
                _lector?.Senalar(lector, conocida ? PcscLector.SenalLector.Permitido : PcscLector.SenalLector.Denegado);
                TarjetaRecepcion?.Invoke(uid);
                return;
            }

            DispositivoDe(punto, lector).Recibir(lector, uid);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so they never propagate into the reader's event
            // handler.
            Logger.Escribir("Lectura de tarjeta: " + ex.Message);
        }
    }

    private static PuntoAccesoDispositivo DispositivoDe(PuntoAcceso punto, string lector)
    {
        string nombre = PuntosAcceso.NombreDe(punto, lector);
        lock (_cerrojo)
        {
            if (_dispositivos.TryGetValue(nombre, out PuntoAccesoDispositivo dispositivo))
                return dispositivo;

            IApertura rele = punto.rele_canal > 0
                ? new ReleUsbApertura(nombre, punto.rele_serie, punto.rele_canal, null)
                : null;
            // With a relay the opening is fixed; without one the delegate reads the Apertura
            // property each time the door opens.
            Func<IApertura> apertura = rele != null ? () => rele : () => Apertura;
            var control = new ControlPuerta(apertura,
                TimeSpan.FromMilliseconds(punto.rele_ms > 0 ? punto.rele_ms : 3000));

            dispositivo = new PuntoAccesoDispositivo(_lector, nombre, control);
            dispositivo.ResultadoLeido += r => ResultadoLeido?.Invoke(r);
            _dispositivos[nombre] = dispositivo;
            _accesos.Conectar(dispositivo);
            return dispositivo;
        }
    }
}
