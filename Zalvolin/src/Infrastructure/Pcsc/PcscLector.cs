/*
 * Watches PC/SC readers on a background thread and raises events when a card is placed or removed.
 * It also offers static helpers that each open their own context to list readers, read a UID, send
 * one APDU or make the reader signal. Iniciar starts Bucle, which keeps establishing a context and
 * hands it to Vigilar. Vigilar blocks in SCardGetStatusChange and returns whenever the reader set
 * changes or a call fails, so Bucle rebuilds everything. Detener sets _fin and cancels the shared
 * _contexto to wake that wait. SesionPcsc keeps one connection open so MarcaLlavero can send
 * several commands in a row.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Zalvolin.Infrastructure.Pcsc;

/// <summary>
/// Lector de tarjetas a pelo: habla PC/SC con la <c>winscard.dll</c> del sistema, sin drivers ni
/// paquetes. Hace tres cosas:
/// <list type="bullet">
/// <item>vigilar: avisa cuando se pone o se retira una tarjeta (<see cref="TarjetaPuesta"/> /
/// <see cref="TarjetaRetirada"/>), con un hilo en bucle;</item>
/// <item>leer el UID (comando Get Data de PC/SC, FF CA);</item>
/// <item>transmitir la APDU entera (MIFARE Classic, comandos propios del lector).</item>
/// </list>
/// </summary>
public sealed class PcscLector : IDisposable
{
    // ─────── API nativa ───────
    [DllImport("winscard.dll")]
    private static extern int SCardEstablishContext(uint scope, nint r1, nint r2, out nint ctx);
    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(nint ctx);
    [DllImport("winscard.dll")]
    private static extern int SCardCancel(nint ctx);
    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(nint ctx, string grupos, [Out] char[] lectores, ref int largo);
    [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
    private static extern int SCardGetStatusChange(nint ctx, uint espera, [In, Out] SCARD_READERSTATE[] estados, int n);
    [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(nint ctx, string lector, uint compartir, uint protocolos,
        out nint tarjeta, out uint activo);
    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(nint tarjeta, uint disposicion);
    [DllImport("winscard.dll", EntryPoint = "SCardStatusW", CharSet = CharSet.Unicode)]
    private static extern int SCardStatus(nint tarjeta, StringBuilder lector, ref int largoLector,
        out int estado, out int protocolo, [Out] byte[] atr, ref int largoAtr);
    [DllImport("winscard.dll")]
    private static extern int SCardTransmit(nint tarjeta, nint pciEnvio, byte[] envio, int largoEnvio,
        nint pciRecepcion, [Out] byte[] respuesta, ref int largoRespuesta);
    [DllImport("winscard.dll")]
    private static extern int SCardControl(nint tarjeta, uint codigo, byte[] entrada, int largoEntrada,
        [Out] byte[] salida, int largoSalida, out int devuelto);

    /// <summary>
    /// Field order and types must match the native reader-state record, because the array is
    /// marshalled in and out of SCardGetStatusChange. dwCurrentState is what the caller last saw,
    /// and dwEventState is what the call reports.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SCARD_READERSTATE
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string szReader;
        public nint pvUserData;
        public uint dwCurrentState;
        public uint dwEventState;
        public uint cbAtr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] rgbAtr;
    }

    private const uint SCOPE_USER = 0;
    private const uint SHARE_SHARED = 2;
    private const uint SHARE_DIRECT = 3;            // sin tarjeta: las órdenes de control a pelo (la señal)
    private const uint PROTOCOL_T0 = 0x1;
    private const uint PROTOCOL_T1 = 0x2;
    private const uint INFINITO = 0xFFFFFFFF;

    // SCARD_CTL_CODE(3500): orden de escape al lector por SCardControl.
    private const uint CODIGO_ESCAPE = (0x31 << 16) | (3500 << 2);
    /// <summary>
    /// Bit flags read from dwEventState. CHANGED means something differs from dwCurrentState,
    /// PRESENT means a card is on the reader and MUTE means the card does not answer. IGNORE,
    /// UNKNOWN and UNAVAILABLE mean the reader itself is gone or unusable.
    /// </summary>
    private const uint STATE_IGNORE = 0x0001, STATE_CHANGED = 0x0002, STATE_UNKNOWN = 0x0004,
        STATE_UNAVAILABLE = 0x0008, STATE_PRESENT = 0x0020, STATE_MUTE = 0x0200;

    // Estructuras PCI de T=0 y T=1 que exporta winscard.dll.
    private static nint _pciT0, _pciT1;

    // ─────── Eventos ───────
    /// <summary>Se pone una tarjeta: lector y UID en HEX.</summary>
    public event Action<string, string>? TarjetaPuesta;
    /// <summary>Se retira la tarjeta del lector.</summary>
    public event Action<string>? TarjetaRetirada;
    /// <summary>Incidencia o cambio de estado para mostrar en pantalla ("Lector listo", etc.).</summary>
    public event Action<string>? EstadoCambiado;

    /// <summary>
    /// Holds the last text passed to Poner. It is written from the watch thread and from Detener.
    /// </summary>
    public string Estado { get; private set; } = "Detenido";

    /// <summary>
    /// Non-null while the watch thread exists; Iniciar and Detener use it as the started flag.
    /// </summary>
    private Thread? _hilo;
    /// <summary>
    /// Signalled by Detener. Every wait in Bucle and Vigilar polls or waits on it, so the thread
    /// can exit between steps.
    /// </summary>
    private readonly ManualResetEvent _fin = new(false);
    /// <summary>
    /// The context Bucle currently holds, published so that Detener on another thread can cancel
    /// its blocking wait; zero while none is open.
    /// </summary>
    private nint _contexto = nint.Zero;
    private const int EsperaReintentoMs = 4000;

    // ─────── Ciclo de vida ───────
    public void Iniciar()
    {
        // A second call is a no-op while the thread exists. Reset clears a stop signal left by an
        // earlier Detener; otherwise the new thread would leave Bucle at once.
        if (_hilo != null) return;
        _fin.Reset();
        // Without winscard the first call in Bucle throws; that ends the thread, not the program.
        _hilo = new Thread(() => { try { Bucle(); } catch (DllNotFoundException) { Poner("Servicio de tarjetas no disponible"); } })
            { IsBackground = true, Name = "PcscLector" };
        _hilo.Start();
    }

    public void Detener()
    {
        if (_hilo == null) return;
        // Set before cancelling so that, once the cancelled wait returns, both loops see the stop
        // signal and exit instead of reconnecting.
        _fin.Set();
        // Copied to a local because Bucle zeroes _contexto in its finally. SCardCancel makes the
        // INFINITO wait return a nonzero code, so Vigilar returns.
        var ctx = _contexto;
        if (ctx != nint.Zero) SCardCancel(ctx);   // despierta a SCardGetStatusChange
        // Waits at most two seconds; _hilo is cleared afterwards either way.
        _hilo.Join(2000);
        _hilo = null;
        Poner("Detenido");
    }

    public void Dispose() { var h = _hilo; Detener(); if (h == null || !h.IsAlive) _fin.Dispose(); }

    private void Poner(string estado)
    {
        // Repeated identical states are dropped, so a retry loop reporting the same problem every
        // four seconds raises EstadoCambiado only once. Handler exceptions are swallowed so they
        // cannot end the watch thread, which is also the thread the handlers run on.
        if (estado == Estado) return;
        Estado = estado;
        try { EstadoCambiado?.Invoke(estado); } catch { }
    }

    // ─────── Bucle de vigilancia ───────
    private void Bucle()
    {
        // Each pass owns one context, released in finally whatever Vigilar did. The loop then
        // pauses one second before establishing a fresh context, so a lost reader or service is
        // retried without restarting the program.
        while (!_fin.WaitOne(0))
        {
            if (SCardEstablishContext(SCOPE_USER, nint.Zero, nint.Zero, out var ctx) != 0)
            {
                // When no context can be had, it retries every EsperaReintentoMs and breaks if a
                // stop arrives during the wait.
                Poner("Servicio de tarjetas no disponible");
                if (_fin.WaitOne(EsperaReintentoMs)) break;
                continue;
            }
            _contexto = ctx;
            try { Vigilar(ctx); }
            catch (Exception ex) { Poner("Error del lector: " + ex.Message); }
            finally
            {
                _contexto = nint.Zero;
                SCardReleaseContext(ctx);
            }
            if (_fin.WaitOne(1000)) break;
        }
    }

    private void Vigilar(nint ctx)
    {
        // Returning after the wait hands control back to Bucle, which releases this context and
        // tries again; a reader plugged in later is found that way.
        var lectores = ListarLectores(ctx);
        if (lectores.Count == 0)
        {
            Poner("Sin lector conectado");
            _fin.WaitOne(EsperaReintentoMs);
            return;
        }
        Poner("Lector listo: " + string.Join(", ", lectores));

        // Entries start with dwCurrentState zero, so the first SCardGetStatusChange returns at
        // once with the current state. A card already on a reader at start-up therefore raises
        // TarjetaPuesta.
        var estados = lectores.Select(n => new SCARD_READERSTATE { szReader = n }).ToList();
        // Lector virtual que avisa de conectar/desconectar lectores; sin eso, un lector enchufado
        // después no aparecía hasta reiniciar el programa.
        estados.Add(new SCARD_READERSTATE { szReader = @"\\?PnP?\Notification" });
        // presente[i] remembers whether a card was reported on lectores[i], so only transitions
        // raise events. The notification entry at the end has no slot here.
        var presente = new bool[lectores.Count];
        var arr = estados.ToArray();
        // Marks the first pass. The notification entry's change on that pass only reflects its
        // initial state and must not trigger a rebuild.
        bool primera = true;
        // Raises TarjetaRetirada for every card still reported, before the list is rebuilt.
        void RetirarTodas()
        {
            for (int j = 0; j < presente.Length; j++)
                if (presente[j]) { presente[j] = false; try { TarjetaRetirada?.Invoke(lectores[j]); } catch { } }
        }

        while (!_fin.WaitOne(0))
        {
            // A nonzero result, including the cancel from Detener, leaves Vigilar. On success the
            // array is updated in place with each reader's new state.
            if (SCardGetStatusChange(ctx, INFINITO, arr, arr.Length) != 0) return;   // recrea el contexto

            for (int i = 0; i < arr.Length; i++)
            {
                var ev = arr[i].dwEventState;
                bool cambio = (ev & STATE_CHANGED) != 0;
                // Storing the event state minus CHANGED as the current state makes the next call
                // block until something differs from what was just handled. Without it the call
                // would keep returning at once.
                arr[i].dwCurrentState = ev & ~STATE_CHANGED;
                if (!cambio) continue;

                // lector enchufado o retirado: repasar la lista
                if (i == arr.Length - 1) { if (!primera) { RetirarTodas(); return; } continue; }
                if ((ev & (STATE_IGNORE | STATE_UNKNOWN | STATE_UNAVAILABLE)) != 0) { RetirarTodas(); return; }        // se ha quedado sin lector

                // A card that is present but MUTE counts as absent: it raises no TarjetaPuesta,
                // and if it turns mute after being reported, TarjetaRetirada is raised.
                bool ahora = (ev & STATE_PRESENT) != 0 && (ev & STATE_MUTE) == 0;
                if (ahora && !presente[i])
                {
                    presente[i] = true;
                    // Reading opens a separate shared connection on the same context. A null UID
                    // still leaves presente[i] true, so the same card is not retried until it is
                    // removed.
                    var uid = LeerUid(ctx, lectores[i]);
                    if (uid != null) { try { TarjetaPuesta?.Invoke(lectores[i], uid); } catch { } }
                    else Poner("No se pudo leer la tarjeta (¿tarjeta no compatible?)");
                }
                else if (!ahora && presente[i])
                {
                    presente[i] = false;
                    try { TarjetaRetirada?.Invoke(lectores[i]); } catch { }
                }
            }
            primera = false;
        }
    }

    /// <summary>
    /// Public variant that opens and releases its own context for each call; it returns an empty
    /// list when no context can be had.
    /// </summary>
    public static List<string> ListarLectores()
    {
        if (SCardEstablishContext(SCOPE_USER, nint.Zero, nint.Zero, out var ctx) != 0) return new();
        try { return ListarLectores(ctx); }
        finally { SCardReleaseContext(ctx); }
    }

    private static List<string> ListarLectores(nint ctx)
    {
        int largo = 0;
        // The first call passes no buffer and only asks for the length in characters. A length of
        // 0 or 1 holds at most the final terminator, meaning no names. Any error also yields an
        // empty list.
        if (SCardListReaders(ctx, null!, null!, ref largo) != 0 || largo <= 1) return new List<string>();
        var buf = new char[largo];
        // Example: a buffer "A\0B\0\0" splits into "A", "B" and empty pieces. The empty pieces and
        // any name EsVirtual flags are dropped.
        if (SCardListReaders(ctx, null!, buf, ref largo) != 0) return new List<string>();

        // varios nombres seguidos separados por '\0' y terminados en otro '\0'
        return new string(buf).Split('\0').Where(s => s.Length > 0 && !EsVirtual(s)).ToList();
    }

    // Lectores virtuales (Windows Hello, remotos) que no son un lector físico de tarjetas.
    private static bool EsVirtual(string n) =>
        n.IndexOf("Windows Hello", StringComparison.OrdinalIgnoreCase) >= 0
        || n.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0
        || n.IndexOf("Remote", StringComparison.OrdinalIgnoreCase) >= 0;

    // ─────── Lectura del UID ───────

    /// <summary>UID de la tarjeta puesta en el lector dado.</summary>
    public static string? LeerUid(string lector)
    {
        // Uses its own context per call, released in finally; returns null if no context can be
        // established.
        if (SCardEstablishContext(SCOPE_USER, nint.Zero, nint.Zero, out var ctx) != 0) return null;
        try { return LeerUid(ctx, lector); }
        finally { SCardReleaseContext(ctx); }
    }

    private static string? LeerUid(nint ctx, string lector)
    {
        // Get Data (FF CA 00 00 00): el UID seguido de 90 00.
        var resp = Transmitir(ctx, lector, new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 },
            out _, out _);
        // Requires at least one UID byte before the 90 00 status. Example: a response 04 A1 B2 C3
        // 90 00 gives "04A1B2C3". A connect or transmit failure arrives as null and also yields
        // null.
        if (resp == null || resp.Length < 3 || resp[^2] != 0x90 || resp[^1] != 0x00) return null;
        return Hex(resp, 0, resp.Length - 2);
    }

    // ─────── Transmisión de APDUs (MIFARE Classic) ───────
    /// <summary>Conecta, envía una APDU y vuelve a soltar. Devuelve también el ATR.</summary>
    public static byte[]? Transmitir(string lector, byte[] apdu, out byte[]? atr, out string? error)
    {
        // Both outs are cleared first so every return path leaves them defined; error carries the
        // Texto message of the failing step.
        atr = null; error = null;
        if (SCardEstablishContext(SCOPE_USER, nint.Zero, nint.Zero, out var ctx) != 0)
        { error = "Servicio de tarjetas no disponible"; return null; }
        try { return Transmitir(ctx, lector, apdu, out atr, out error); }
        finally { SCardReleaseContext(ctx); }
    }

    private static byte[]? Transmitir(nint ctx, string lector, byte[] apdu, out byte[]? atr, out string? error)
    {
        atr = null; error = null;
        // Each call connects shared, accepting T=0 or T=1, and disconnects in finally, so nothing
        // carries over between calls. activo is the protocol actually chosen, and it selects the
        // PCI block.
        int rc = SCardConnect(ctx, lector, SHARE_SHARED, PROTOCOL_T0 | PROTOCOL_T1, out var tarjeta, out var activo);
        if (rc != 0) { error = Texto(rc); return null; }
        try
        {
            // ATR de la tarjeta
            var atrBuf = new byte[32]; int largoAtr = atrBuf.Length;
            var lb = new StringBuilder(256); int largo = lb.Capacity;
            int estado, protocolo;
            // A failing status call only leaves atr null; the APDU is still sent.
            if (SCardStatus(tarjeta, lb, ref largo, out estado, out protocolo, atrBuf, ref largoAtr) == 0)
                atr = atrBuf.Take(largoAtr).ToArray();

            var pci = Pci(activo);
            // largoResp goes in as the buffer size and comes back as the real length; the copy is
            // trimmed to it.
            var resp = new byte[512]; int largoResp = resp.Length;
            rc = SCardTransmit(tarjeta, pci, apdu, apdu.Length, nint.Zero, resp, ref largoResp);
            if (rc != 0) { error = Texto(rc); return null; }
            return resp.Take(largoResp).ToArray();
        }
        finally { SCardDisconnect(tarjeta, 0); }
    }

    // ─────── Sesión abierta varias órdenes seguidas (un tocado, escritura entera) ───────

    /// <summary>Un tocado: abrir la sesión y mandar una orden tras otra sin soltar la tarjeta.</summary>
    public sealed class SesionPcsc : Llaveros.ISesionTarjeta, IDisposable
    {
        /// <summary>
        /// These handles live from Abrir until Dispose. MarcaLlavero relies on loading a key,
        /// authenticating and reading or writing as consecutive commands on this one connection.
        /// </summary>
        private nint _ctx, _tarjeta;
        private uint _protocolo;

        /// <summary>
        /// Private, so the only way to get an instance is Abrir, which returns null rather than a
        /// half-open session.
        /// </summary>
        private SesionPcsc() { }

        public static SesionPcsc? Abrir(string lector, out string? error)
        {
            error = null;
            var s = new SesionPcsc();
            if (SCardEstablishContext(SCOPE_USER, nint.Zero, nint.Zero, out s._ctx) != 0)
            { error = "Servicio de tarjetas no disponible"; return null; }
            int rc = SCardConnect(s._ctx, lector, SHARE_SHARED, PROTOCOL_T0 | PROTOCOL_T1,
                out s._tarjeta, out s._protocolo);
            // On connect failure the context just created is released before returning null, so a
            // failed Abrir leaves nothing to dispose.
            if (rc != 0) { error = Texto(rc); SCardReleaseContext(s._ctx); return null; }
            return s;
        }

        /// <summary>
        /// Returns the raw response including its status bytes, or null if the transmit itself
        /// failed; the caller judges the status words.
        /// </summary>
        public byte[]? Enviar(byte[] apdu)
        {
            var resp = new byte[512]; int largo = resp.Length;
            int rc = SCardTransmit(_tarjeta, Pci(_protocolo), apdu, apdu.Length, nint.Zero, resp, ref largo);
            return rc == 0 ? resp.Take(largo).ToArray() : null;
        }

        /// <summary>
        /// Each handle is zeroed after release, so a second Dispose does nothing. The card is
        /// disconnected before its context is released.
        /// </summary>
        public void Dispose()
        {
            if (_tarjeta != nint.Zero) { SCardDisconnect(_tarjeta, 0); _tarjeta = nint.Zero; }
            if (_ctx != nint.Zero) { SCardReleaseContext(_ctx); _ctx = nint.Zero; }
        }
    }

    // Señal luminosa y acústica del lector.
    public enum SenalLector { Permitido, Aviso, Denegado }

    /// <summary>
    /// Hace sonar (y encender) el lector con una orden de escape.
    /// </summary>
    public static bool Senalar(string lector, bool permitido)
        => Senalar(lector, permitido ? SenalLector.Permitido : SenalLector.Denegado, out _);

    public static bool Senalar(string lector, bool permitido, out string detalle)
        => Senalar(lector, permitido ? SenalLector.Permitido : SenalLector.Denegado, out detalle);

    public static bool Senalar(string lector, SenalLector senal, out string detalle)
    {
        detalle = "";
        // Each signal uses a fixed escape frame picked by this switch; any value other than Aviso
        // or Permitido gets the last frame. The bool overloads map true to Permitido and false to
        // Denegado.
        byte[] ext = senal switch
        {
            SenalLector.Aviso => new byte[] { 0xFF, 0x00, 0x40, 0x0F, 0x04, 0x01, 0x01, 0x02, 0x01 },
            SenalLector.Permitido => new byte[] { 0xFF, 0x00, 0x40, 0x0E, 0x04, 0x01, 0x00, 0x01, 0x01 },
            _ => new byte[] { 0xFF, 0x00, 0x40, 0x0D, 0x04, 0x02, 0x02, 0x03, 0x01 },
        };
        int rcContexto = SCardEstablishContext(SCOPE_USER, nint.Zero, nint.Zero, out var ctx);
        if (rcContexto != 0)
        {
            detalle = "contexto: " + Texto(rcContexto);
            return false;
        }
        try
        {
            // Primero en modo directo (no necesita tarjeta) y luego compartido; siempre por escape CCID.
            foreach (var share in new[] { SHARE_DIRECT, SHARE_SHARED })
            {
                var modo = share == SHARE_DIRECT ? "directa" : "compartida";
                // Direct mode connects with protocol 0, which the reader accepts without a card;
                // shared mode needs a card and T=0 or T=1. The first mode whose escape command
                // succeeds ends the method with true.
                int rc = SCardConnect(ctx, lector, share, share == SHARE_DIRECT ? 0u : (PROTOCOL_T0 | PROTOCOL_T1),
                    out var tarjeta, out _);
                // Failures are appended per mode, so detalle can read like "[directa] conectar:
                // ...; [compartida] OK".
                if (rc != 0) { detalle += $"[{modo}] conectar: {Texto(rc)}; "; continue; }
                try
                {
                    var resp = new byte[64];
                    // CODIGO_ESCAPE works out to (0x31 << 16) | (3500 << 2) = 0x310000 | 0x36B0 =
                    // 0x3136B0. The reply in resp is not examined; only the return code counts.
                    rc = SCardControl(tarjeta, CODIGO_ESCAPE, ext, ext.Length, resp, resp.Length, out _);
                    if (rc == 0) { detalle += $"[{modo}] OK"; return true; }
                    detalle += $"[{modo}] orden: {Texto(rc)}; ";
                }
                finally { SCardDisconnect(tarjeta, 0); }
            }
            // Reached only when both modes failed, either to connect or to accept the command.
            return false;
        }
        catch (Exception ex) { detalle += ex.Message; return false; }
        finally { SCardReleaseContext(ctx); }
    }

    // ─────── Utilidades ───────
    private static nint Pci(uint protocolo)
    {
        // The two PCI exports are looked up on first use and cached; a zero _pciT1 is the
        // not-yet-loaded test.
        if (_pciT1 == nint.Zero)
        {
            var dll = NativeLibrary.Load("winscard.dll");
            _pciT0 = NativeLibrary.GetExport(dll, "g_rgSCardT0Pci");
            _pciT1 = NativeLibrary.GetExport(dll, "g_rgSCardT1Pci");
        }
        // Any protocol other than T=0 gets the T=1 block.
        return protocolo == PROTOCOL_T0 ? _pciT0 : _pciT1;
    }

    /// <summary>
    /// Gives two uppercase hex digits per byte for cuantos bytes starting at desde. Example: bytes
    /// 0x04, 0xA1 give "04A1".
    /// </summary>
    public static string Hex(byte[] b, int desde, int cuantos)
    {
        var sb = new StringBuilder(cuantos * 2);
        for (int i = desde; i < desde + cuantos; i++) sb.Append(b[i].ToString("X2"));
        return sb.ToString();
    }

    /// <summary>
    /// The unchecked cast reads the negative int the API returns as its unsigned code: -2146435060
    /// becomes 0x8010000C and maps to the no-card text. Unmapped codes print as eight hex digits.
    /// </summary>
    public static string Texto(int codigo) => unchecked((uint)codigo) switch
    {
        0x8010000C => "No hay tarjeta en el lector",          // NO_SMARTCARD
        0x8010000B => "El lector está en uso por otro programa", // SHARING_VIOLATION
        0x80100002 => "Operación cancelada",
        0x8010002E => "No hay lectores conectados",
        0x8010001D => "El servicio de tarjetas no está en marcha",
        0x80100069 => "Tarjeta retirada",
        _ => "Error PC/SC 0x" + unchecked((uint)codigo).ToString("X8"),
    };
}
