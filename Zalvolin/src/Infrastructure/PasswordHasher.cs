/*
 * Creates and checks salted PBKDF2-SHA256 password hashes stored as one text field. Hash writes
 * the field, and Verificar parses it back and recomputes the hash with the stored iterations and
 * salt. NecesitaRehash tells a caller when a stored value is plain text or uses fewer iterations
 * than IteracionesPorDefecto, so it can be replaced with a new Hash.
 */
using System;
using System.Security.Cryptography;

namespace Zalvolin.Infrastructure
{
    #region Zalvolin - PasswordHasher
    /// <summary>
    /// Hash de contraseñas con PBKDF2-SHA256, sal aleatoria y formato autodescriptivo:
    /// prefijo, iteraciones, sal y hash en un solo campo separados por '$'.
    /// </summary>
    public static class PasswordHasher
    {
        public const string Prefijo = "pbkdf2-sha256";

        /// <summary>Número de iteraciones de PBKDF2 por defecto</summary>
        public const int IteracionesPorDefecto = 210000;

        private const int BytesSal = 16;      // 128 bits
        private const int BytesHash = 32;     // 256 bits, el tamaño de la salida de SHA-256

        /// <summary>Genera un hash para guardar en el registro de usuario.</summary>
        public static string Hash(string password, int iteraciones = IteracionesPorDefecto)
        {
            if (password is null)
                throw new ArgumentNullException(nameof(password));

            byte[] sal = RandomNumberGenerator.GetBytes(BytesSal);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                password, sal, iteraciones, HashAlgorithmName.SHA256, BytesHash);

            // The result looks like pbkdf2-sha256$210000$<salt base64>$<hash base64>; Base64 never
            // contains '$', so splitting gives exactly four parts.
            return $"{Prefijo}${iteraciones}${Convert.ToBase64String(sal)}${Convert.ToBase64String(hash)}";
        }
        public static bool EsHash(string almacenado)
            => almacenado is not null && almacenado.StartsWith(Prefijo + "$", StringComparison.Ordinal);

        /// <summary>
        /// Comprueba una contraseña contra un valor almacenado en hash.
        /// Si lo almacenado no tiene el formato esperado, devuelve que NO coincide.
        /// </summary>
        public static bool Verificar(string password, string almacenado)
        {
            if (password is null || !EsHash(almacenado))
                return false;

            string[] partes = almacenado.Split('$');
            // A field with more or fewer than four parts, or an iteration count that is not a
            // positive integer, simply does not match.
            if (partes.Length != 4 || !int.TryParse(partes[1], out int iteraciones) || iteraciones <= 0)
            {
                return false; // Formato no reconocido
            }
            try
            {
                byte[] sal = Convert.FromBase64String(partes[2]);
                byte[] hashEsperado = Convert.FromBase64String(partes[3]);

                // The hash length comes from the stored value, so fields written with a different
                // hash size still verify.
                byte[] hashCalculado = Rfc2898DeriveBytes.Pbkdf2(
                    password, sal, iteraciones, HashAlgorithmName.SHA256, hashEsperado.Length);

                // FixedTimeEquals compares without stopping at the first byte that differs.
                return CryptographicOperations.FixedTimeEquals(hashCalculado, hashEsperado);
            }
            catch (FormatException)
            {
                return false; // Base64 roto
            }
        }

        /// <summary>
        /// Si el almacenado está en formato antiguo (en claro) o con menos iteraciones
        /// que las actuales, conviene guardar de nuevo el hash calculado.
        /// </summary>
        public static bool NecesitaRehash(string almacenado)
        {
            if (!EsHash(almacenado))
                return true;

            string[] partes = almacenado.Split('$');
            // EsHash guarantees the prefix and a '$', so partes[1] exists. For example, a field
            // with 100000 iterations returns true and one with 210000 returns false.
            return !int.TryParse(partes[1], out int iteraciones) || iteraciones < IteracionesPorDefecto;
        }
    }
    #endregion
}
