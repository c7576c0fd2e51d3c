/*
 * Keeps the program's licence state in static properties that the rest of the program reads.
 * Refrescar loads the configuration, fixes a "today" that never goes backwards, fills in the
 * centre's NIF from the licence when it is missing, counts clients in the database, runs Evaluar,
 * and then updates the grace period. Instalar and Quitar change the stored token and always end
 * with Refrescar, so the properties stay in step with the configuration. The Exigir, Puede and
 * Permite members read only these cached values, except that ExigirAltaPermitida recounts clients
 * when a batch is being added. Evaluar, ResolverInicioLimite, CalcularSituacion and the
 * MotivoBloqueo methods take everything as parameters and touch no state.
 */
namespace Zalvolin.Licencias
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using Zalvolin.Infrastructure;
    using Zalvolin.Services;

    /// <summary>
    /// Estado y control de uso del programa según la licencia firmada.
    /// Límites del nivel de demostración (sin licencia): hasta 10 clientes; no se puede dar
    /// de alta más. Con licencia caducada, de otra versión, de otro NIF o no válida el programa
    /// queda en solo lectura: no se puede crear ni modificar.
    /// </summary>
    public static class LicenciaService
    {
        /// <summary>Límite de clientes del nivel de demostración (sin licencia).</summary>
        public const int ClientesDemo = 10;

        /// <summary>Estado de la licencia del programa, calculado por Refrescar().</summary>
        public static EstadoLicencia Estado { get; private set; } = EstadoLicencia.Demo;

        /// <summary>Licencia leída de la configuración; null sin licencia o si su firma no es válida.</summary>
        public static Licencia Actual { get; private set; }

        /// <summary>Días que quedan para caducar según la licencia (negativos si ya caducó).</summary>
        public static int DiasRestantes { get; private set; }

        /// <summary>Nº de clientes existentes al calcular el estado.</summary>
        public static int TotalClientes { get; private set; }

        /// <summary>NIF del centro al calcular el estado (para avisar en las pantallas).</summary>
        public static string NifCentro { get; private set; } = "";

        /// <summary>Día en que se superó el límite de clientes (inicio del periodo de gracia).</summary>
        public static DateTime? LimiteSuperadoDesde { get; private set; }

        /// <summary>Situación respecto al límite de clientes y su periodo de gracia.</summary>
        public static SituacionLimite Situacion { get; private set; } = SituacionLimite.Normal;

        /// <summary>Días de gracia que siguen disponibles para volver al límite (0 si no está en gracia).</summary>
        public static int DiasGraciaRestantes { get; private set; }

        /// <summary>NIF que se rellenó solo en la configuración al calcular el estado, o null si no se hizo.</summary>
        public static string NifRellenadoDeLicencia { get; private set; }

        /// <summary>Máximo de clientes que permite el programa ahora mismo.</summary>
        public static int MaximoClientes => Actual?.MaxClientes ?? ClientesDemo;

        /// <summary>Usa una clave pública de prueba para verificar licencias.</summary>
        public static void UsarClavePublicaDePruebas(string pem)
        {
            // While this is set, Leer verifies against this key instead of ClavePublicaPem. The
            // value stays in force for the whole process until it is set again, and null restores
            // the vendor key.
            _clavePublicaPruebas = pem;
        }
        private static string _clavePublicaPruebas;

        /// <summary>
        /// Decodifica una licencia de la línea .NET y verifica su firma.
        /// Devuelve null si no es válida.
        /// </summary>
        public static Licencia Leer(string texto)
        {
            // A new key object is created and disposed on every call, so no key is kept between
            // verifications.
            using (System.Security.Cryptography.ECDsa clave =
                LicenciaFormato.CargarClavePublica(_clavePublicaPruebas ?? ClavePublicaPem))
            {
                return LicenciaFormato.Verificar(texto, clave);
            }
        }

        /// <summary>Clave pública del vendedor (en PEM). Tiene pareja la clave privada que firma las licencias.</summary>
        public const string ClavePublicaPem =
            "-----BEGIN PUBLIC KEY-----\r\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESb+QhbhlYoGHGBmIR22rJw9Oe+A5\r\n" +
            "TbWqAarysFRDsFmrXuotjvu0b002Ybv2M/GpswcX5BFwcC4wjHk3/A5s8A==\r\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>Días de gracia tras superar el límite de clientes.</summary>
        public const int DiasGraciaLimite = 30;

        /// <summary>Calcula el estado de una licencia para la fecha, clientes, versión y NIF dados.</summary>
        public static EstadoLicencia Evaluar(string texto, DateTime hoyFiable, int totalClientes, int versionApp,
            string nifCentro, out Licencia licencia)
        {
            licencia = null;
            // No token means demo mode. Up to 10 clients the state is Demo, from 11 it is
            // LimiteClientes, and in both cases licencia stays null.
            if (string.IsNullOrWhiteSpace(texto))
            {
                return totalClientes <= ClientesDemo ? EstadoLicencia.Demo : EstadoLicencia.LimiteClientes;
            }
            licencia = Leer(texto);
            if (licencia == null)
            {
                return EstadoLicencia.Invalida;
            }
            // Checks run in a fixed order and the first failure wins: signature, NIF, dates,
            // version, then client count. An expired licence with too many clients therefore
            // reports Caducada, which is read-only, rather than LimiteClientes.
            if (!LicenciaFormato.NifCoincide(licencia.Nif, nifCentro))
            {
                return EstadoLicencia.NifNoCoincide;
            }
            // Only the dates are compared, so both ends are inclusive: with Hasta on the 31st, the
            // 31st is still valid and the 1st of the next month is Caducada.
            if (hoyFiable.Date > licencia.Hasta.Date || hoyFiable.Date < licencia.Desde.Date)
            {
                return EstadoLicencia.Caducada;
            }
            // versionApp is a major version number: a licence with VersionMaxima 3 covers 3.x and
            // rejects 4.0.
            if (versionApp > licencia.VersionMaxima)
            {
                return EstadoLicencia.VersionNoCubierta;
            }
            // Having exactly MaxClientes clients is still Valida; only going over that number
            // changes the state.
            if (totalClientes > licencia.MaxClientes)
            {
                return EstadoLicencia.LimiteClientes;
            }
            return EstadoLicencia.Valida;
        }

        /// <summary>Vuelve a calcular el estado de la licencia con la configuración guardada.</summary>
        public static EstadoLicencia Refrescar()
        {
            ConfiguracionApp config = ConfigManager.Cargar();
            DateTime hoy = HoyFiable(config);
            // The entry assembly's major version is used first. When there is no entry assembly,
            // or it has no version, this library's own major version is used instead.
            int? mayor = Assembly.GetEntryAssembly()?.GetName().Version?.Major;
            int versionApp = mayor ?? typeof(LicenciaService).Assembly.GetName().Version.Major;
            string texto = config?.config?.licencia;
            // The NIF fill-in runs before the centre NIF is read, so a NIF just copied from the
            // licence is the one that Evaluar compares.
            NifRellenadoDeLicencia = RellenarNifDelCentro(config, texto);
            NifCentro = LicenciaFormato.NormalizarNif(config?.datosCentro?.nif);
            TotalClientes = ContarClientes();
            Estado = Evaluar(texto, hoy, TotalClientes, versionApp, NifCentro, out Licencia licencia);
            Actual = licencia;
            // The value is positive while valid, 0 on the last day, negative after expiry, and 0
            // when no licence was verified. Both dates carry no time of day, so TotalDays is
            // always a whole number.
            DiasRestantes = licencia != null ? (int)(licencia.Hasta.Date - hoy).TotalDays : 0;
            // This must run after Estado is set, because the grace period is derived from it.
            ActualizarGracia(config, hoy);
            return Estado;
        }

        /// <summary>Si el centro no tiene NIF, le pone el de la licencia y lo guarda; devuelve el NIF puesto o null.</summary>
        private static string RellenarNifDelCentro(ConfiguracionApp config, string textoLicencia)
        {
            if (config == null || string.IsNullOrWhiteSpace(textoLicencia))
            {
                return null;
            }
            // A NIF the centre already has is never overwritten.
            if (!string.IsNullOrWhiteSpace(config.datosCentro?.nif))
            {
                return null;
            }
            // The token is verified again here, so an invalid token or a licence without a NIF
            // leaves the centre unchanged.
            string nif = NifParaRellenar(Leer(textoLicencia)?.Nif, config.datosCentro?.nif);
            if (nif == null)
            {
                return null;
            }
            try
            {
                if (config.datosCentro == null)
                {
                    config.datosCentro = new DatosCentro();
                }
                config.datosCentro.nif = nif;
                ConfigManager.Guardar(config);
                return nif;
            }
            catch
            {
                // A save failure is swallowed and reported as no fill-in. The in-memory config
                // still holds the new NIF, and Refrescar uses it for the comparison in the same
                // run.
                return null;
            }
        }

        /// <summary>NIF de la licencia que se pondría al centro, o null si el centro ya tiene uno o la licencia no lo trae.</summary>
        public static string NifParaRellenar(string nifLicencia, string nifCentro)
        {
            // Example: a centre NIF of "" with a licence NIF of "b-12345678" returns "B12345678";
            // any non-empty centre NIF returns null.
            if (LicenciaFormato.NormalizarNif(nifCentro).Length > 0)
            {
                return null;
            }
            string nif = LicenciaFormato.NormalizarNif(nifLicencia);
            return nif.Length != 0 ? nif : null;
        }

        /// <summary>Inicio del periodo de gracia que corresponde al estado, partiendo del guardado.</summary>
        public static DateTime? ResolverInicioLimite(EstadoLicencia estado, DateTime? guardada, DateTime hoy)
        {
            // A valid or demo state clears the stored start, so a later overrun begins a new
            // 30-day grace period.
            if (estado == EstadoLicencia.Valida || estado == EstadoLicencia.Demo)
            {
                return null;
            }
            if (estado == EstadoLicencia.LimiteClientes)
            {
                // The first day over the limit is kept. Later refreshes return the saved date
                // instead of today, so the period does not restart each day.
                return (guardada ?? hoy).Date;
            }
            // For the read-only states the saved date is returned unchanged: neither cleared nor
            // started.
            return guardada;
        }

        /// <summary>Fin del periodo de gracia tras superar el límite de clientes.</summary>
        public static DateTime FinGracia(DateTime superadoDesde)
        {
            // Example: a limit exceeded on 1 March gives an end of 31 March.
            return superadoDesde.Date.AddDays(DiasGraciaLimite);
        }

        /// <summary>
        /// Días del periodo de gracia que quedan a <paramref name="hoy"/>, entre 0 y <see cref="DiasGraciaLimite"/>.
        /// </summary>
        public static int DiasGraciaQueQuedan(DateTime superadoDesde, DateTime hoy)
        {
            // Examples: exceeded 10 days ago leaves 20 days; 30 or more days ago leaves 0; a start
            // in the future counts as 0 days elapsed and leaves 30.
            int transcurridos = (int)(hoy.Date - superadoDesde.Date).TotalDays;
            return Math.Min(DiasGraciaLimite, Math.Max(0, DiasGraciaLimite - Math.Max(0, transcurridos)));
        }

        /// <summary>Situación respecto al límite de clientes según el estado y el inicio de la gracia.</summary>
        public static SituacionLimite CalcularSituacion(EstadoLicencia estado, DateTime? superadoDesde, DateTime hoy)
        {
            if (estado != EstadoLicencia.LimiteClientes)
            {
                return SituacionLimite.Normal;
            }
            // With no start date the state counts as in grace, and ActualizarGracia shows the full
            // period.
            if (!superadoDesde.HasValue)
            {
                return SituacionLimite.EnGracia;
            }
            return DiasGraciaQueQuedan(superadoDesde.Value, hoy) <= 0
                ? SituacionLimite.GraciaAgotada
                : SituacionLimite.EnGracia;
        }

        private static DateTime? LeerLimiteSuperado(ConfiguracionApp config)
        {
            // The stored date is protected text. Anything that does not come back as an exact
            // yyyy-MM-dd date counts as never exceeded.
            string texto = SecretoProtegido.Desproteger(config?.config?.limite_superado_desde);
            if (!string.IsNullOrEmpty(texto) &&
                DateTime.TryParseExact(texto, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
            {
                return fecha;
            }
            return null;
        }

        private static void ActualizarGracia(ConfiguracionApp config, DateTime hoy)
        {
            DateTime? guardada = LeerLimiteSuperado(config);
            DateTime? inicio = ResolverInicioLimite(Estado, guardada, hoy);
            // The configuration is written only when the value changes, so a normal refresh does
            // not rewrite the file. A failed save is ignored, and the computed start still applies
            // for this run.
            if (inicio != guardada && config?.config != null)
            {
                try
                {
                    config.config.limite_superado_desde = inicio.HasValue
                        ? SecretoProtegido.Proteger(inicio.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        : null;
                    ConfigManager.Guardar(config);
                }
                catch
                {
                }
            }
            LimiteSuperadoDesde = inicio;
            Situacion = CalcularSituacion(Estado, inicio, hoy);
            // EnGracia with no start date shows the full 30 days; every other situation shows 0.
            DiasGraciaRestantes = Situacion != SituacionLimite.EnGracia
                ? 0
                : inicio.HasValue ? DiasGraciaQueQuedan(inicio.Value, hoy) : DiasGraciaLimite;
        }

        /// <summary>Fija el estado directamente, para las pruebas.</summary>
        public static void FijarEstadoParaPruebas(EstadoLicencia estado, SituacionLimite situacion, int totalClientes = 0,
            Licencia licencia = null, DateTime? superadoDesde = null)
        {
            // Only the cached properties change; the configuration and the database are not
            // touched, and the next Refrescar replaces these values.
            Estado = estado;
            Situacion = situacion;
            TotalClientes = totalClientes;
            Actual = licencia;
            LimiteSuperadoDesde = superadoDesde;
            DiasGraciaRestantes = situacion == SituacionLimite.EnGracia ? DiasGraciaLimite : 0;
        }

        /// <summary>Guarda una licencia válida en la configuración y recalcula el estado.</summary>
        public static EstadoLicencia Instalar(string texto)
        {
            // The token is checked before anything is saved, so an invalid paste never replaces an
            // installed licence.
            if (Leer(texto) == null)
            {
                return EstadoLicencia.Invalida;
            }
            ConfiguracionApp config = ConfigManager.Cargar();
            // Only the outer whitespace is trimmed. Inner line breaks and spaces are saved as
            // pasted, and Verificar strips them on every read.
            config.config.licencia = texto.Trim();
            ConfigManager.Guardar(config);
            return Refrescar();
        }

        /// <summary>Quita la licencia de la configuración (sin guardar); true si había una.</summary>
        public static bool QuitarDeConfiguracion(ConfiguracionApp config)
        {
            if (config?.config == null || string.IsNullOrWhiteSpace(config.config.licencia))
            {
                return false;
            }
            // Only the in-memory object changes; the caller decides when to save, as Quitar does.
            config.config.licencia = null;
            return true;
        }

        /// <summary>Quita la licencia instalada y recalcula el estado.</summary>
        public static EstadoLicencia Quitar()
        {
            ConfiguracionApp config = ConfigManager.Cargar();
            if (QuitarDeConfiguracion(config))
            {
                // The configuration is saved only when there was a licence to remove, but
                // Refrescar runs either way.
                ConfigManager.Guardar(config);
            }
            return Refrescar();
        }

        /// <summary>
        /// Fecha de hoy que no retrocede aunque se atrase el reloj del equipo: se guarda la mayor
        /// vista y se devuelve esa si el reloj marca una anterior.
        /// </summary>
        public static DateTime HoyFiable(ConfiguracionApp config)
        {
            DateTime hoy = DateTime.Today;
            // MinValue remains when nothing is stored or the text does not parse, so in that case
            // the system date wins.
            DateTime ultima = DateTime.MinValue;
            string texto = SecretoProtegido.Desproteger(config?.config?.ultexe);
            if (!string.IsNullOrEmpty(texto))
            {
                // On a failed parse TryParseExact sets ultima back to MinValue.
                DateTime.TryParseExact(texto, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ultima);
            }
            // When the clock moves forward the new day is stored. Example: with 10 May stored and
            // the clock at 12 May, 12 May is saved and returned; the day is returned even if
            // saving fails.
            if (hoy > ultima && config?.config != null)
            {
                try
                {
                    config.config.ultexe = SecretoProtegido.Proteger(hoy.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    ConfigManager.Guardar(config);
                }
                catch
                {
                }
                return hoy;
            }
            // If the clock is behind the stored day, the stored day is returned. Example: with 12
            // May stored and the clock at 9 May, the result is 12 May, so setting the clock back
            // does not move Evaluar's date back.
            return ultima > hoy ? ultima : hoy;
        }

        /// <summary>Si el programa solo permite consultar (licencia caducada, de otra versión, no válida o de otro NIF).</summary>
        public static bool SoloLectura =>
            Estado == EstadoLicencia.Caducada || Estado == EstadoLicencia.VersionNoCubierta ||
            Estado == EstadoLicencia.Invalida || Estado == EstadoLicencia.NifNoCoincide;

        /// <summary>Si el módulo está disponible (en demostración o sin licencia lo están todos).</summary>
        public static bool Permite(string modulo)
        {
            // In the Demo state, or with no verified licence, every module counts as allowed; only
            // a licence that was read limits modules.
            return Estado == EstadoLicencia.Demo || Actual == null || Actual.Incluye(modulo);
        }

        /// <summary>Si la licencia actual incluye el servicio indicado.</summary>
        public static bool PermiteServicio(string modulo)
        {
            return IncluyeServicio(Actual, Estado, modulo);
        }

        /// <summary>Un servicio solo lo da una licencia válida o con el límite de clientes superado que lo incluya.</summary>
        public static bool IncluyeServicio(Licencia licencia, EstadoLicencia estado, string modulo)
        {
            // Unlike Permite, demo mode grants no services. Caducada, VersionNoCubierta and
            // NifNoCoincide block services even when the licence lists the module.
            if (licencia != null && (estado == EstadoLicencia.Valida || estado == EstadoLicencia.LimiteClientes))
            {
                return licencia.Incluye(modulo);
            }
            return false;
        }

        /// <summary>Si se puede dar de alta un cliente más.</summary>
        public static bool PuedeCrearCliente(int totalClientes)
        {
            if (SoloLectura)
            {
                return false;
            }
            // Example: with no licence the limit is 10, so 9 existing clients can add one more and
            // 10 cannot.
            int maximo = Actual?.MaxClientes ?? ClientesDemo;
            return totalClientes < maximo;
        }

        /// <summary>Lanza una excepción si el programa está en solo lectura.</summary>
        public static void ExigirEscritura(string operacion)
        {
            if (SoloLectura)
            {
                throw new ReglaNegocioException($"No se puede {operacion}: {Descripcion()}. Renueve la licencia.");
            }
        }

        /// <summary>Lanza una excepción si no se pueden dar de alta los clientes indicados.</summary>
        public static void ExigirAltaPermitida(string operacion, int nuevosClientes = 0)
        {
            ExigirEscritura(operacion);
            // When clients are being added, the count is read fresh from the database instead of
            // using the value cached at the last refresh.
            int total = nuevosClientes > 0 ? ContarClientes() : TotalClientes;
            string motivo = MotivoBloqueoAlta(Estado, total, MaximoClientes, nuevosClientes);
            if (motivo != null)
            {
                throw new ReglaNegocioException("No se puede " + operacion + ": " + motivo);
            }
        }

        /// <summary>Lanza una excepción si no se permiten ventas ni cuotas nuevas.</summary>
        public static void ExigirVentaPermitida(string operacion)
        {
            ExigirEscritura(operacion);
            string motivo = MotivoBloqueoVenta(Situacion, TotalClientes, MaximoClientes, LimiteSuperadoDesde);
            if (motivo != null)
            {
                throw new ReglaNegocioException("No se puede " + operacion + ": " + motivo);
            }
        }

        /// <summary>Si se permiten ventas y cuotas nuevas.</summary>
        public static bool VentasPermitidas => !SoloLectura && Situacion != SituacionLimite.GraciaAgotada;

        /// <summary>Motivo por el que no se puede dar de alta, o null si se puede.</summary>
        public static string MotivoBloqueoAlta(EstadoLicencia estado, int totalClientes, int maxClientes, int nuevosClientes)
        {
            // A single alta with no count given looks only at the cached state; a batch is checked
            // by arithmetic instead.
            if (nuevosClientes <= 0)
            {
                if (estado != EstadoLicencia.LimiteClientes)
                {
                    return null;
                }
                return $"se ha superado el límite de clientes de la licencia ({totalClientes} de {maxClientes} permitidos)." +
                    " Amplíe la licencia para seguir dando altas.";
            }
            // Example: with a maximum of 10 and 8 existing clients, adding 2 fits, while adding 3
            // gives "solo caben 2".
            if (totalClientes + nuevosClientes <= maxClientes)
            {
                return null;
            }
            // Max(0, …) keeps the room from going negative when the total is already over the
            // limit, which shows "no cabe ninguno más".
            int caben = Math.Max(0, maxClientes - totalClientes);
            string hueco = caben == 0 ? "no cabe ninguno más" : caben == 1 ? "solo cabe 1" : $"solo caben {caben}";
            return $"la licencia permite {maxClientes} clientes, ya hay {totalClientes} y se quieren añadir {nuevosClientes}: {hueco}." +
                " Amplíe la licencia para seguir dando altas.";
        }

        /// <summary>Motivo por el que no se puede vender, o null si se puede.</summary>
        public static string MotivoBloqueoVenta(SituacionLimite situacion, int totalClientes, int maxClientes, DateTime? superadoDesde)
        {
            // Only an exhausted grace period blocks sales; while in grace or within the limit,
            // sales continue.
            if (situacion != SituacionLimite.GraciaAgotada)
            {
                return null;
            }
            // Example: a limit exceeded on 1 March prints 31 March, as the end of grace, in the
            // current culture's short date format.
            string cuando = superadoDesde.HasValue ? $" el {FinGracia(superadoDesde.Value):d}" : "";
            return $"la licencia permite {maxClientes} clientes y hay {totalClientes}; el periodo de gracia de {DiasGraciaLimite} días terminó{cuando}. " +
                "Amplíe la licencia para volver a vender y generar cuotas; mientras tanto puede cobrar y emitir lo ya creado, anular, rectificar, consultar, exportar y hacer copias de seguridad.";
        }

        /// <summary>Texto del aviso de NIF distinto entre la licencia y el centro.</summary>
        public static string DescripcionNifNoCoincide(string nifLicencia, string nifCentro)
        {
            return "La licencia es para el NIF " + LicenciaFormato.NormalizarNif(nifLicencia) +
                " y el centro tiene el NIF " + LicenciaFormato.NormalizarNif(nifCentro);
        }

        /// <summary>Descripción del estado de la licencia para mostrar.</summary>
        public static string Descripcion()
        {
            // Every text reads the cached properties, so it reflects the last Refrescar or
            // FijarEstadoParaPruebas.
            switch (Estado)
            {
                case EstadoLicencia.Valida:
                    return $"Licencia válida hasta {Actual.Hasta:d} ({DiasRestantes} días) · {Actual.Cliente}";
                case EstadoLicencia.Demo:
                    return $"Versión de demostración (hasta {ClientesDemo} clientes)";
                case EstadoLicencia.Caducada:
                    return $"Licencia caducada el {Actual?.Hasta:d}";
                case EstadoLicencia.VersionNoCubierta:
                    return $"La licencia cubre hasta la versión {Actual?.VersionMaxima}";
                case EstadoLicencia.LimiteClientes:
                    // Example: 12 clients against a maximum of 10, with 5 days left, reads "(12 de
                    // 10) · quedan 5 días de gracia".
                    return $"Límite de clientes de la licencia superado ({TotalClientes} de {MaximoClientes})" +
                        (Situacion == SituacionLimite.GraciaAgotada
                            ? " · gracia agotada: sin ventas ni cuotas nuevas"
                            : Situacion == SituacionLimite.EnGracia
                                ? $" · quedan {DiasGraciaRestantes} días de gracia"
                                : "");
                case EstadoLicencia.NifNoCoincide:
                    return DescripcionNifNoCoincide(Actual?.Nif, NifCentro);
                default:
                    return "Licencia no válida";
            }
        }

        private static int ContarClientes()
        {
            try
            {
                // A failure reported as InvalidOperationException counts as zero clients; any
                // other exception type reaches the caller.
                using (System.Data.SQLite.SQLiteConnection conn = Db.Abrir())
                {
                    return Convert.ToInt32(Sql.Escalar(conn, null, "SELECT COUNT(*) FROM Clientes",
                        Array.Empty<(string, object)>()));
                }
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
        }
    }
}
