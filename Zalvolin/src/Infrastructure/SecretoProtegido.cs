/*
 * Keeps secrets in the settings file (passwords, tokens, protected dates) unreadable as plain
 * text. Proteger encrypts with the operating system's data protection (DPAPI) for the current user
 * and marks the result with a prefix, so protecting an already protected value leaves it as it is.
 * Desproteger returns text without the prefix unchanged, so values written before protection
 * existed still read; a protected value that cannot be decrypted here (another computer or user
 * account) gives an empty string. Null stays null in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalvolin.Infrastructure
{
    /// <summary>Secretos de la configuración cifrados para el usuario del equipo (DPAPI).</summary>
    public static class SecretoProtegido
    {
        /// <summary>Marca de los valores ya protegidos.</summary>
        private const string Prefijo = "dpapi:";

        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("Zalvolin.SecretoProtegido");

        /// <summary>
        /// Texto protegido; null y vacío se quedan igual, y un valor ya protegido no se vuelve a cifrar.
        /// </summary>
        public static string Proteger(string texto)
        {
            if (string.IsNullOrEmpty(texto) || EstaProtegido(texto)) return texto;
            byte[] cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), Entropia, DataProtectionScope.CurrentUser);
            return Prefijo + Convert.ToBase64String(cifrado);
        }

        /// <summary>
        /// Texto en claro. Un texto sin proteger se devuelve tal cual; uno protegido que aquí no se
        /// puede descifrar da "".
        /// </summary>
        public static string Desproteger(string texto)
        {
            if (string.IsNullOrEmpty(texto) || !EstaProtegido(texto)) return texto;
            try
            {
                byte[] claro = ProtectedData.Unprotect(Convert.FromBase64String(texto.Substring(Prefijo.Length)),
                    Entropia, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(claro);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static bool EstaProtegido(string texto) => texto.StartsWith(Prefijo, StringComparison.Ordinal);
    }
}
