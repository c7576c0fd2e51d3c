/*
 * Writes and checks an authenticity mark on MIFARE Classic fobs through any ISesionTarjeta. The
 * mark is a 16-byte payload in block 4 and a 64-byte ECDSA signature spread over blocks 5, 6, 8
 * and 9. The signature covers the card's UID followed by the payload, so Comprobar reads the UID,
 * reads the blocks, checks the payload header and verifies with the embedded public key. Every
 * block access needs a prior Autenticar for its sector, done with the six-0xFF key, and these
 * steps must run in order within one open session.
 */
using System.Security.Cryptography;

namespace Zalvolin.Infrastructure.Llaveros;

/// <summary>
/// La marca original del programa en los llaveros MIFARE Classic: el UID de la tarjeta viene
/// grabado de fábrica, así que la marca se guarda en el sector de datos y se firma con el UID
/// delante: copiar la marca a una tarjeta con otro UID no pasa la comprobación.
/// <para>Contenido de la marca (16 bytes): "CGT1", versión, id de la clave de firma y un serie
/// aleatorio de 10 bytes.</para>
/// <para>Firma (64 bytes): ECDSA P-256 con SHA-256 sobre la concatenación de UID + datos.</para>
/// </summary>
public static class MarcaLlavero
{
    /// <summary>
    /// A public key in SubjectPublicKeyInfo form, Base64-encoded; ClavePublica imports it.
    /// </summary>
    public const string ClavePublicaBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEm+kNA0mmC+L1ubzT52IYnhw8tij/JHrNkqaeGC0P/RA6VLYbptDEnmBB4Bjc6vedd0mB92hcsPG43ci8p2Xt2A==";
    /// <summary>
    /// Also the block size: LeerBloque and EscribirBloque move exactly this many bytes per block,
    /// and the signature is split into 64 / 16 = 4 blocks.
    /// </summary>
    public const int LongitudDatos = 16;
    public const int LongitudFirma = 64; // P-1363: r y s de 32 bytes

    private static readonly byte[] Cabecera = System.Text.Encoding.ASCII.GetBytes("CGT1");
    /// <summary>
    /// DatosValidos checks Version. IdClave is written into byte 5 but is not compared on reading.
    /// </summary>
    public const byte Version = 1, IdClave = 1;
    private const int BloqueDatos = 4;

    // Los datos van en el bloque 4 y la firma en los bloques 5, 6, 8 y 9; el bloque 7 guarda las
    // claves del sector 1 y no se toca.
    private static readonly int[] BloquesFirma = { 5, 6, 8, 9 };

    /// <summary>
    /// The outputs may be partly set when it returns false, for example datos filled but the
    /// signature unreadable, so callers must check the bool. Block 4 is in sector 1, so the same
    /// authentication covers blocks 5 and 6; block 8 triggers a new one for sector 2, which then
    /// covers block 9.
    /// </summary>
    public static bool Leer(ISesionTarjeta s, out byte[]? datos, out byte[]? firma)
    {
        datos = null;
        firma = null;
        if (!Autenticar(s, BloqueDatos)) return false;

        datos = LeerBloque(s, BloqueDatos);
        if (datos == null) return false;

        var f = Array.Empty<byte>();
        int sectorAuth = Sector(BloqueDatos);
        foreach (int bloque in BloquesFirma)
        {
            // Se autentica al cambiar de sector.
            if (Sector(bloque) != sectorAuth)
            {
                if (!Autenticar(s, bloque)) return false;
                sectorAuth = Sector(bloque);
            }
            var trozo = LeerBloque(s, bloque);
            if (trozo == null) return false;
            // Blocks are appended in BloquesFirma order, giving 4 × 16 = 64 bytes.
            f = f.Concat(trozo).ToArray();
        }
        firma = f;
        return true;
    }

    public static bool Escribir(ISesionTarjeta s, byte[] datos, byte[] firma, out string? error)
    {
        error = null;
        // Lengths are checked before touching the card, so a bad argument writes nothing.
        if (datos is not { Length: LongitudDatos } || firma is not { Length: LongitudFirma })
        { error = "Datos o firma con longitud incorrecta."; return false; }
        if (!Autenticar(s, BloqueDatos))
        { error = "La tarjeta no admite la clave de fábrica (¿no es MIFARE Classic o ya tiene otra clave?)." + (string.IsNullOrEmpty(UltimoDetalle) ? "" : " Detalle: " + UltimoDetalle); return false; }

        // The payload is written before the signature. A failure partway leaves the blocks already
        // written in place.
        if (!EscribirBloque(s, BloqueDatos, datos)) { error = "No se pudo escribir el bloque de datos."; return false; }
        int sector = Sector(BloqueDatos);
        for (int i = 0; i < BloquesFirma.Length; i++)
        {
            int bloque = BloquesFirma[i];
            if (Sector(bloque) != sector)
            {
                if (!Autenticar(s, bloque)) { error = "No se pudo autenticar el sector " + Sector(bloque) + "."; return false; }
                sector = Sector(bloque);
            }
            // Chunk i is signature bytes i*16 to i*16+15: block 5 gets 0–15, block 6 gets 16–31,
            // block 8 gets 32–47 and block 9 gets 48–63. This matches the order in which Leer
            // concatenates them.
            if (!EscribirBloque(s, bloque, firma.Skip(i * LongitudDatos).Take(LongitudDatos).ToArray()))
            { error = "No se pudo escribir el bloque " + bloque + "."; return false; }
        }
        return true;
    }

    /// <summary>Quitar la marca (la tarjeta vuelve a estar en blanco).</summary>
    public static bool Borrar(ISesionTarjeta s, out string? error)
        => Escribir(s, new byte[LongitudDatos], new byte[LongitudFirma], out error);

    /// <summary>
    /// Lee la marca y la verifica contra el UID real de la tarjeta.
    /// <see cref="EstadoMarca.Original"/> solo aparece con una marca que ha pasado las dos cosas.
    /// </summary>
    public static EstadoMarca Comprobar(ISesionTarjeta s, ECDsa? publica)
    {
        // Error means the check could not run (no key or no UID). SinMarca means the blocks could
        // not be read or the payload lacks the header and version; a card cleared by Borrar's
        // zeros gives SinMarca. FirmaInvalida means a well-formed payload whose signature does not
        // match this UID.
        if (publica == null) return EstadoMarca.Error;
        var uid = LeerUid(s);
        if (uid == null) return EstadoMarca.Error;
        if (!Leer(s, out var datos, out var firma) || datos == null || firma == null) return EstadoMarca.SinMarca;
        if (!DatosValidos(datos)) return EstadoMarca.SinMarca;
        return Verificar(publica, uid, datos, firma) ? EstadoMarca.Original : EstadoMarca.FirmaInvalida;
    }

    /// <summary>
    /// Each call returns a new ECDsa instance. A malformed string makes the import throw rather
    /// than return null.
    /// </summary>
    public static ECDsa? ClavePublica()
    {
        if (string.IsNullOrWhiteSpace(ClavePublicaBase64)) return null;
        var ecdsa = CompatNet48.NuevoEcdsa();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ClavePublicaBase64), out _);
        return ecdsa;
    }

    // ─────── Lógica ───────
    public static byte[] NuevosDatos(byte[]? serie = null)
    {
        // Layout is 4 header bytes, then Version, IdClave and the 10-byte serial: 4 + 1 + 1 + 10 =
        // 16 = LongitudDatos.
        serie ??= RandomNumberGenerator.GetBytes(10);
        if (serie.Length != 10) throw new ArgumentException("El serie debe tener 10 bytes.");
        return Cabecera.Concat(new[] { Version, IdClave }).Concat(serie).ToArray();
    }

    public static bool DatosValidos(byte[] datos)
        => datos != null && datos.Length == LongitudDatos && datos.Take(4).SequenceEqual(Cabecera) && datos[4] == Version;

    /// <summary>
    /// UID first, then payload. Copying the blocks to a card with another UID changes this message,
    /// so the signature fails.
    /// </summary>
    private static byte[] Mensaje(byte[] uid, byte[] datos) => uid.Concat(datos).ToArray();

    /// <summary>
    /// ECDsa.SignData in .NET uses the fixed-size r‖s format by default, which for P-256 gives the
    /// 64 bytes that Verificar and Escribir expect.
    /// </summary>
    public static byte[] Firmar(ECDsa privada, byte[] uid, byte[] datos)
        => privada.SignData(Mensaje(uid, datos), HashAlgorithmName.SHA256);

    public static bool Verificar(ECDsa publica, byte[] uid, byte[] datos, byte[] firma)
    {
        // A null or wrongly sized signature is rejected before verifying, and a
        // CryptographicException counts as a failed check.
        try { return firma != null && firma.Length == LongitudFirma && publica.VerifyData(Mensaje(uid, datos), firma, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { return false; }
    }

    // ─────── MIFARE Classic por PC/SC (comandos propios del lector) ───────
    // Estados de las APDUs: 9000 = bien; cualquier otro, fallo.

    // Respuestas del último intento de autenticación fallido, para los mensajes de error.
    [ThreadStatic] public static string? UltimoDetalle;       // por hilo

    /// <summary>Una APDU entera: datos en la respuesta o null.</summary>
    private static byte[]? Datos(byte[]? respuesta, int n)
    {
        // Strips the trailing 90 00 and checks the data length. n = -1 accepts any length, 0
        // requires a bare status (load key, authenticate, write), and 16 requires a full block.
        // Example: 16 data bytes plus 90 00 with n = 16 returns those 16 bytes.
        if (respuesta == null || respuesta.Length < 2) return null;
        if (respuesta[^2] != 0x90 || respuesta[^1] != 0x00) return null;
        var d = respuesta.Take(respuesta.Length - 2).ToArray();
        return n < 0 || d.Length == n ? d : null;
    }

    /// <summary>
    /// Sends the same Get Data command as PcscLector.LeerUid, but through the open session; any
    /// data length is accepted.
    /// </summary>
    public static byte[]? LeerUid(ISesionTarjeta s) => Datos(s.Enviar(new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 }), -1);

    /// <summary>
    /// Formats the status as four hex digits for error text; for example, bytes 0x69 0x82 give
    /// "6982".
    /// </summary>
    private static string Sw(byte[]? r) => r == null ? "sin respuesta" : r.Length < 2 ? "corta" : r[^2].ToString("X2") + r[^1].ToString("X2");

    // Autenticación con la clave de fábrica: se carga en la ranura 0 o 1 del lector y se prueba
    // como clave A (0x60) y como clave B (0x61). Si ninguna entra, las respuestas quedan en
    // UltimoDetalle.
    private static bool Autenticar(ISesionTarjeta s, int bloque)
    {
        var detalle = new System.Text.StringBuilder();
        // Tried in order: key A from slot 0, key A from slot 1, then key B from slot 0. The first
        // authentication answered with a bare 90 00 wins.
        foreach (var (tipo, ranura) in new (byte, byte)[] { (0x60, 0), (0x60, 1), (0x61, 0) })
        {
            // Loads the six 0xFF bytes into the reader slot given by ranura. If the load fails,
            // that attempt is skipped and its status is recorded.
            var carga = s.Enviar(new byte[] { 0xFF, 0x82, 0x00, ranura, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            if (Datos(carga, 0) == null)
            {
                detalle.Append($"[carga clave {ranura}: {Sw(carga)}] ");
                continue;
            }
            // Authenticates the block's sector using the key type (0x60 for A, 0x61 for B) and the
            // slot just loaded.
            var auth = s.Enviar(new byte[] { 0xFF, 0x86, 0x00, 0x00, 0x05, 0x01, 0x00, (byte)bloque, tipo, ranura });
            if (Datos(auth, 0) != null)
            {
                // Cleared on success. The field is ThreadStatic, so Escribir reads the text left
                // by Autenticar on its own thread.
                UltimoDetalle = null;
                return true;
            }
            detalle.Append($"[auth bloque {bloque} clave {(tipo == 0x60 ? "A" : "B")}/{ranura}: {Sw(auth)}] ");
        }
        // Reached only when all three attempts failed; the bracketed pieces are joined for
        // Escribir's message.
        UltimoDetalle = detalle.ToString().Trim();
        return false;
    }

    /// <summary>
    /// Reads one block; anything other than exactly 16 data bytes plus 90 00 gives null.
    /// </summary>
    private static byte[]? LeerBloque(ISesionTarjeta s, int bloque)
        => Datos(s.Enviar(new byte[] { 0xFF, 0xB0, 0x00, (byte)bloque, LongitudDatos }), LongitudDatos);

    /// <summary>
    /// The header carries length 16, followed by the data, so d must hold 16 bytes for the length
    /// byte to match.
    /// </summary>
    private static bool EscribirBloque(ISesionTarjeta s, int bloque, byte[] d)
        => Datos(s.Enviar(new byte[] { 0xFF, 0xD6, 0x00, (byte)bloque, LongitudDatos }.Concat(d).ToArray()), 0) != null;

    // bloque / 4: el sector en el control de acceso clásico (4 bloques por sector).
    private static int Sector(int bloque) => bloque / 4;
}
