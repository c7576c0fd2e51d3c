/*
 * Encrypts and decrypts backup streams with AES-GCM under a key derived from a passphrase by
 * PBKDF2. Callers check the phrase with ValidarFrase and derive a key with DerivarClave from a
 * fresh salt. They then hand key, salt and iteration count to Cifrar, which writes the header
 * followed by the chunks. Descifrar reads the header, asks a callback for the key using the stored
 * salt and iterations, and verifies every chunk against the same nonce and authenticated data that
 * PrepararNonceYAad builds for both directions.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zalvolin.Services.Copias;

/// <summary>
/// Cifrado simétrico de las copias: <b>frase de recuperación → PBKDF2-SHA256 → AES-256-GCM</b>.
///
/// Formato (<c>.cgnube</c>), en little-endian salvo el contador del nonce, en big-endian:
/// <code>
///   cabecera (38 bytes):
///     [0..3]   "CGNB"       — magia
///     [4]      version      — 1
///     [5]      kdf          — 1 = PBKDF2-SHA256
///     [6..9]   iteraciones  — int32
///     [10..25] sal          — 16 bytes aleatorios
///     [26..33] prefijo de nonce — 8 bytes aleatorios (los ocho primeros del nonce de 12)
///     [34..37] tamaño de trozo — int32, del cifrado
///   por cada trozo:
///     [byte]       1 si es el último trozo
///     [4 bytes LE] tamaño del trozo en claro (0 solo si entraba vacío)
///     [..]         texto cifrado del trozo (tamaño = el tamaño de trozo de la cabecera,
///                  salvo el último, que puede ser menor)
///     [16 bytes]   etiqueta GCM
/// </code>
///
/// Por qué así: (1) AES-GCM proporciona confidencialidad <b>y</b> autenticación, así que el
/// contenido viaja protegido y una frase equivocada (o un fichero modificado) se
/// detecta; (2) se cifra <b>por trozos</b> con la cabecera como dato
/// autenticado de cada trozo, de modo que (a) no hay que tener el fichero entero en memoria y
/// (b) no se puede recomponer una copia añadiendo o quitando trozos ni cambiando su tamaño: si
/// cambia algo, la etiqueta no cuadra; (3) el contador + el último trozo impiden recomponer
/// trozos sueltos de dos copias cuyo resto coincidiera.
///
/// La clave se deriva de la frase con una sal y
/// <b>600 000 iteraciones de PBKDF2</b> (recomendación de OWASP 2023): es el freno a que una
/// copia filtrada se adivine por fuerza bruta offline.
///
/// Los buffers con datos en claro se borran de memoria (<c>CryptographicOperations.ZeroMemory</c>)
/// en cuanto dejan de usarse.
/// </summary>
public static class CifradoCopias
{
    /// <summary>
    /// Raised for every format, integrity or key problem found while reading an encrypted backup.
    /// Callers therefore catch one business-rule error instead of CryptographicException.
    /// </summary>
    public sealed class CopiaCifradaException : ReglaNegocioException
    {
        public CopiaCifradaException(string mensaje) : base(mensaje) { }
    }

    /// <summary>Magia al principio de cada copia cifrada.</summary>
    private static readonly byte[] Magia = { (byte)'C', (byte)'G', (byte)'N', (byte)'B' };

    /// <summary>
    /// The count is stored in each header, so changing it affects only new files; old files still
    /// decrypt with their own count.
    /// </summary>
    public const int IteracionesPorDefecto = 600_000;
    public const int BytesSal       = 16;
    public const int BytesClave     = 32;              // AES-256
    /// <summary>
    /// 1,048,576 plaintext bytes per chunk. Each chunk on disk adds a 5-byte chunk header and a
    /// 16-byte tag, so there are 21 bytes of overhead per full chunk.
    /// </summary>
    public const int TamanoTrozoPorDefecto = 1 << 20;  // 1 MiB en claro
    public const int LongitudMinimaFrase = 12;

    private const byte Version = 1;
    private const byte KdfPbkdf2Sha256 = 1;
    /// <summary>
    /// Must agree with the offsets used in Cifrar, LeerCabecera and Descifrar: magic 0, version 4,
    /// kdf 5, iterations 6, salt 10, nonce prefix 26, chunk size 34.
    /// </summary>
    private const int BytesCabecera = 4 + 1 + 1 + 4 + BytesSal + 8 + 4;   // 38
    private const int BytesEtiqueta = 16;                                  // AesGcm.TagSizeInBytes
    /// <summary>
    /// 16,777,216 bytes. Cifrar refuses larger chunk sizes, and Descifrar rejects a header above
    /// this before allocating its two buffers of that size.
    /// </summary>
    private const int MaximoTrozo = 16 << 20;                              // 16 MiB en claro: tope y defensa

    /// <summary>
    /// Validación de la frase antes de usarla: mínimo de caracteres y nada de lo obvio
    /// («aaaaaaaaaaaa»). La frase es lo único que protege el fichero, así que un umbral
    /// suave aquí se paga después.
    /// </summary>
    public static string? ValidarFrase(string? frase)
    {
        if (string.IsNullOrWhiteSpace(frase))
            return "Escriba una frase de recuperación.";

        // Length is measured after trimming and in UTF-16 code units, so a short phrase padded
        // with spaces to reach 12 is still rejected.
        var corta = frase.Trim();
        if (corta.Length < LongitudMinimaFrase)
            return $"La frase debe tener al menos {LongitudMinimaFrase} caracteres (mejor varias palabras).";

        bool hayVariedad = false;
        // The loop stops at the first character that differs from the first one. «aaaaaaaaaaaa»
        // ends with no variety, while «aaaaaaaaaaab» passes on its last character.
        for (int i = 1; i < corta.Length && !hayVariedad; i++)
            hayVariedad = corta[i] != corta[0];
        if (!hayVariedad)
            return "La frase no puede ser un mismo carácter repetido.";

        return null;
    }

    /// <summary>
    /// Normaliza la frase antes de derivar la clave: recorta y Unicode NFC, para que la misma
    /// frase escrita en otro equipo dé la misma clave.
    /// </summary>
    public static string NormalizarFrase(string? frase)
        => (frase ?? "").Trim().Normalize(NormalizationForm.FormC);

    /// <summary>Sal aleatoria nueva.</summary>
    public static byte[] NuevaSal()
        => RandomNumberGenerator.GetBytes(BytesSal);

    /// <summary>
    /// Deriva la clave AES-256 de la frase con PBKDF2-SHA256. Cara a propósito.
    /// Devuelve un buffer nuevo: quien lo usa lo borra al acabar.
    /// </summary>
    public static byte[] DerivarClave(string frase, byte[] sal, int iteraciones = IteracionesPorDefecto)
    {
        // The salt must be exactly 16 bytes, the length Cifrar writes into the header and
        // LeerCabecera reads back.
        if (sal == null || sal.Length != BytesSal) throw new ArgumentException("Sal no válida.", nameof(sal));
        if (iteraciones < 1) throw new ArgumentOutOfRangeException(nameof(iteraciones));

        // The phrase is normalized here whatever the caller passed. A phrase with surrounding
        // spaces or decomposed accents therefore yields the same key as its trimmed NFC form.
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(NormalizarFrase(frase)),
            sal,
            iteraciones,
            HashAlgorithmName.SHA256,
            BytesClave);
    }

    // -------------------------------------------------------------------
    // Cifrado / descifrado de streams
    // -------------------------------------------------------------------

    /// <summary>
    /// Cifra <paramref name="entrada"/> por trozos en <paramref name="salida"/>. La sal y las
    /// iteraciones van en la cabecera para derivar la clave al descifrar; el prefijo del nonce
    /// es aleatorio en cada cifrado.
    /// </summary>
    public static void Cifrar(Stream entrada, Stream salida, byte[] clave, byte[] sal, int iteraciones, int tamanoTrozo = TamanoTrozoPorDefecto)
    {
        // Salt and iterations are only copied into the header and are not checked against the key.
        // They must be the values the key was derived with, or the phrase will never decrypt the
        // file.
        if (clave == null || clave.Length != BytesClave) throw new ArgumentException("Clave no válida.", nameof(clave));
        if (tamanoTrozo < 1 || tamanoTrozo > MaximoTrozo) throw new ArgumentOutOfRangeException(nameof(tamanoTrozo));

        var cabecera = new byte[BytesCabecera];
        Magia.CopyTo(cabecera, 0);
        cabecera[4] = Version;
        cabecera[5] = KdfPbkdf2Sha256;
        BinaryPrimitives.WriteInt32LittleEndian(cabecera.AsSpan(6), iteraciones);
        sal.CopyTo(cabecera, 10);
        // A fresh 8-byte nonce prefix is drawn per file. The chunk counter restarts at 0 in every
        // file, so this prefix keeps nonces from repeating across files encrypted with the same
        // key.
        RandomNumberGenerator.Fill(cabecera.AsSpan(26, 8));
        BinaryPrimitives.WriteInt32LittleEndian(cabecera.AsSpan(34), tamanoTrozo);
        salida.Write(cabecera, 0, cabecera.Length);

        // The two plaintext buffers swap roles after each chunk, so the next chunk can be read
        // ahead without copying.
        var actual    = new byte[tamanoTrozo];
        var siguiente = new byte[tamanoTrozo];
        var cifrado   = new byte[tamanoTrozo];
        var etiqueta  = new byte[BytesEtiqueta];
        var nonce     = new byte[12];
        var aad       = new byte[BytesCabecera + 4 + 1];
        var trozoCab  = new byte[1 + 4];

        // An empty input gives tamActual 0. The loop still writes one 0-byte chunk marked last, so
        // every file holds at least one chunk.
        int tamActual = LeerCompleto(entrada, actual);
        uint indice = 0;
        using (var gcm = new AesGcm(clave, BytesEtiqueta))
        {
            while (true)
            {
                // Se lee el trozo siguiente antes de escribir este, para saber si este es el último.
                int tamSiguiente = tamActual < tamanoTrozo ? 0 : LeerCompleto(entrada, siguiente);
                bool ultimo = tamSiguiente == 0;

                PrepararNonceYAad(cabecera, indice, ultimo, nonce, aad);
                // The tag covers the ciphertext and the AAD, so the chunk index and the last flag
                // are authenticated even though the index is never written to the file.
                gcm.Encrypt(nonce, actual.AsSpan(0, tamActual), cifrado.AsSpan(0, tamActual), etiqueta, aad);

                trozoCab[0] = (byte)(ultimo ? 1 : 0);
                BinaryPrimitives.WriteInt32LittleEndian(trozoCab.AsSpan(1), tamActual);
                salida.Write(trozoCab, 0, trozoCab.Length);
                salida.Write(cifrado, 0, tamActual);
                salida.Write(etiqueta, 0, etiqueta.Length);

                if (ultimo) break;
                (actual, siguiente) = (siguiente, actual);
                tamActual = tamSiguiente;
                // checked makes a counter that would pass 2^32 chunks throw OverflowException
                // instead of reusing a nonce.
                indice = checked(indice + 1);
            }
        }

        // Both plaintext buffers are wiped, because after the swaps either one may hold the final
        // chunk.
        CryptographicOperations.ZeroMemory(actual);
        CryptographicOperations.ZeroMemory(siguiente);
    }

    /// <summary>
    /// Lee y valida la cabecera de una copia cifrada SIN clave: la sal y las iteraciones,
    /// para derivar la clave después.
    /// </summary>
    public static (byte[] Sal, int Iteraciones) LeerCabecera(Stream entrada)
    {
        // Applies the same magic and version checks as Descifrar. The iteration count is returned
        // as stored, without the range check Descifrar adds.
        var cabecera = LeerCabeceraBytes(entrada);
        var sal = cabecera.AsSpan(10, BytesSal).ToArray();
        var iteraciones = BinaryPrimitives.ReadInt32LittleEndian(cabecera.AsSpan(6));
        return (sal, iteraciones);
    }

    /// <summary>Descifra con la frase de recuperación (la clave se deriva con la sal y las iteraciones de la cabecera).</summary>
    public static void Descifrar(Stream entrada, Stream salida, string frase)
        => Descifrar(entrada, salida, (sal, iteraciones) => DerivarClave(frase, sal, iteraciones));

    /// <summary>
    /// Descifra una copia cifrada a un stream. <paramref name="obtenerClave"/> recibe la sal y las
    /// iteraciones de la cabecera y devuelve la clave AES: así la clave no tiene por qué andar
    /// guardada —se pide cuando hace falta—.
    /// </summary>
    public static void Descifrar(Stream entrada, Stream salida, Func<byte[], int, byte[]> obtenerClave)
    {
        var cabecera = LeerCabeceraBytes(entrada);
        var iteraciones = BinaryPrimitives.ReadInt32LittleEndian(cabecera.AsSpan(6));
        var tamTrozo   = BinaryPrimitives.ReadInt32LittleEndian(cabecera.AsSpan(34));
        // The range is checked before the key callback runs. A damaged or crafted header therefore
        // cannot request a huge PBKDF2 cost or a buffer over 16 MiB.
        if (iteraciones < 1 || iteraciones > 50_000_000 || tamTrozo < 1 || tamTrozo > MaximoTrozo)
            throw new CopiaCifradaException("La cabecera de la copia cifrada no es válida.");

        // The callback receives a copy of the salt, so it cannot alter the header bytes that later
        // form the AAD.
        var clave = obtenerClave(cabecera.AsSpan(10, BytesSal).ToArray(), iteraciones);
        if (clave == null || clave.Length != BytesClave)
            throw new CopiaCifradaException("No hay clave para descifrar la copia.");

        var cifrado = new byte[tamTrozo];
        var claro   = new byte[tamTrozo];
        var etiqueta = new byte[BytesEtiqueta];
        var nonce    = new byte[12];
        var aad      = new byte[BytesCabecera + 4 + 1];
        // Marca de último trozo y tamaño en claro.
        var trozoCab = new byte[1 + 4];

        uint indice = 0;
        try
        {
            using var gcm = new AesGcm(clave, BytesEtiqueta);

            while (true)
            {
                if (LeerCompleto(entrada, trozoCab, trozoCab.Length) != trozoCab.Length)
                    throw new CopiaCifradaException("La copia cifrada está incompleta.");

                bool ultimo = trozoCab[0] == 1;
                var tamClaro = BinaryPrimitives.ReadInt32LittleEndian(trozoCab.AsSpan(1));

                // Defensa: un trozo (y sobre todo no-último) solo puede tener hasta tamTrozo en claro.
                if (trozoCab[0] > 1 || tamClaro < 0 || tamClaro > tamTrozo || (!ultimo && tamClaro != tamTrozo))
                    throw new CopiaCifradaException("La copia cifrada está dañada.");

                // Reads exactly tamClaro ciphertext bytes, since a GCM ciphertext has the same
                // length as its plaintext, and then the 16-byte tag.
                if (LeerCompleto(entrada, cifrado, tamClaro) != tamClaro || LeerCompleto(entrada, etiqueta, etiqueta.Length) != etiqueta.Length)
                    throw new CopiaCifradaException("La copia cifrada está incompleta.");

                PrepararNonceYAad(cabecera, indice, ultimo, nonce, aad);

                // GCM delata cualquier cambio en el texto cifrado, la cabecera o el orden de los trozos.
                try
                {
                    // The tag is checked against nonce, ciphertext and AAD; any mismatch throws
                    // CryptographicException.
                    gcm.Decrypt(nonce, cifrado.AsSpan(0, tamClaro), etiqueta, claro.AsSpan(0, tamClaro), aad);
                }
                catch (CryptographicException)
                {
                    // A failure on the first chunk is reported as a wrong phrase, since a wrong
                    // key fails right there. A failure on a later chunk means the key was right
                    // and the data changed.
                    throw new CopiaCifradaException(
                        indice == 0
                            ? "La frase de recuperación no es correcta (o la copia está dañada)."
                            : "La copia cifrada está dañada.");
                }

                // Earlier chunks are already written when a later one fails, so salida can hold
                // partial plaintext; DescargarAsync deletes its output file for that case.
                salida.Write(claro, 0, tamClaro);

                if (ultimo) break;
                indice = checked(indice + 1);
            }

            // Tras el último trozo no puede venir nada.
            if (entrada.ReadByte() != -1)
                throw new CopiaCifradaException("La copia cifrada tiene datos de más tras el final.");
        }
        finally
        {
            // Wipes the plaintext buffer on success and on every failure path.
            CryptographicOperations.ZeroMemory(claro);
        }
    }

    // -------------------------------------------------------------------
    // Piezas internas
    // -------------------------------------------------------------------

    private static byte[] LeerCabeceraBytes(Stream entrada)
    {
        var cabecera = new byte[BytesCabecera];
        // A file shorter than 38 bytes or with the wrong magic gets the not-a-backup message. A
        // correct magic with another version or KDF gets the newer-format message.
        if (LeerCompleto(entrada, cabecera) != BytesCabecera
            || !cabecera.AsSpan(0, 4).SequenceEqual(Magia))
            throw new CopiaCifradaException("El archivo no es una copia cifrada de Zalvolin.");
        if (cabecera[4] != Version || cabecera[5] != KdfPbkdf2Sha256)
            throw new CopiaCifradaException("La copia cifrada es de un formato más reciente: actualice Zalvolin.");
        return cabecera;
    }

    /// <summary>
    /// Nonce e integridad de un trozo, deterministas:
    /// nonce = prefijo aleatorio de la cabecera (8 bytes) + contador del trozo (4 bytes, big-endian);
    /// los datos autenticados (AAD) del trozo = cabecera completa + contador + marca de último trozo.
    /// </summary>
    private static void PrepararNonceYAad(byte[] cabecera, uint indice, bool ultimo, byte[] nonce, byte[] aad)
    {
        // Example: chunk 2 uses the 8 prefix bytes followed by 00 00 00 02. Its AAD is the 38
        // header bytes, the same four counter bytes and a final 1 or 0, 43 bytes in all.
        Buffer.BlockCopy(cabecera, 26, nonce, 0, 8);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), indice);

        Buffer.BlockCopy(cabecera, 0, aad, 0, BytesCabecera);
        BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(BytesCabecera), indice);
        aad[BytesCabecera + 4] = (byte)(ultimo ? 1 : 0);
    }

    /// <summary>
    /// Lee hasta rellenar el buffer (o hasta el final del stream) y devuelve cuántos bytes hay.
    /// Un <c>Stream.Read</c> suelto puede entregar menos de lo pedido y no distingue fin de stream.
    /// </summary>
    private static int LeerCompleto(Stream? s, byte[] buffer, int cuantos = -1)
    {
        // A negative count means the whole buffer.
        if (cuantos < 0) cuantos = buffer.Length;
        int total = 0;
        while (total < cuantos)
        {
            int n = s!.Read(buffer, total, cuantos - total);
            // Read returns 0 only at end of stream, so the total falls short of the request only
            // when the stream ended; callers treat that as incomplete.
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
