/*
 * Checks Spanish 20-digit account codes (CCC), converts them to IBAN, and validates IBANs of any
 * country using only local arithmetic. CccValido relies on the weighted-digit routine, while
 * DesdeCcc and IbanValido rely on the mod-97 routine. Limpiar strips the input first for the IBAN
 * methods, while CccValido takes its string exactly as given.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Zalvolin.Infrastructure
{
    /// <summary>
    /// Conversión y validación de CCC ↔ IBAN para España, sin depender de ningún servicio.
    /// </summary>
    public static class Iban
    {
        /// <summary>Valida los dos dígitos de control del CCC.</summary>
        public static bool CccValido(string ccc)
        {
            if (ccc is null || ccc.Length != 20 || !ccc.All(char.IsDigit)) return false;
            // Digits 9–10 of the CCC are the check digits. The first comes from the 8 bank and
            // branch digits padded with "00" to ten digits; the second comes from the last ten
            // account digits.
            return ccc.Substring(8, 2) == $"{DigitoCcc("00" + ccc.Substring(0, 8))}{DigitoCcc(ccc.Substring(10, 10))}";
        }

        /// <summary>Algoritmo de pesos 1,2,4,8,5,10,9,7,3,6 del CCC.</summary>
        private static int DigitoCcc(string diez)
        {
            int[] pesos = { 1, 2, 4, 8, 5, 10, 9, 7, 3, 6 };
            int suma = 0;
            for (int i = 0; i < 10; i++) suma += (diez[i] - '0') * pesos[i];
            // A remainder of 0 gives 11, mapped to 0, and a remainder of 1 gives 10, mapped to 1;
            // for example, suma 23 leaves 1 and yields digit 1.
            int d = 11 - (suma % 11);
            return d == 11 ? 0 : d == 10 ? 1 : d;
        }

        /// <summary>CCC de 20 dígitos → IBAN "ES" + 2 dígitos-control + CCC.</summary>
        public static string DesdeCcc(string ccc)
        {
            ccc = Limpiar(ccc);
            if (ccc.Length != 20 || !ccc.All(char.IsDigit))
                throw new FormatException("El CCC debe tener 20 dígitos.");

            // Truco del mod-97: para calcular los dígitos que van delante de ES
            // se hace el módulo del CCC seguido de "ES00" (E=14, S=28, 00).
            int resto = Mod97(ccc + "142800");
            // The remainder lies in 0–96, so k is 2–98 and {k:00} always writes two digits; a
            // remainder of 96 gives "ES02".
            int k = 98 - resto;
            return $"ES{k:00}{ccc}";
        }

        /// <summary>
        /// Valida un IBAN internacional por el algoritmo del mod-97 (las letras
        /// se sustituyen por 10..35). Solo se exige que empiece por 2 letras y tenga
        /// longitud 15–34, con lo que acepta IBANes extranjeros sin saber su país.
        /// </summary>
        public static bool IbanValido(string iban)
        {
            iban = Limpiar(iban);
            if (iban.Length < 15 || iban.Length > 34) return false;
            if (!char.IsLetter(iban[0]) || !char.IsLetter(iban[1])) return false;

            // 4 caracteres iniciales van al final; las letras se sustituyen por número.
            string reordenado = iban.Substring(4) + iban.Substring(0, 4);
            var sb = new StringBuilder();
            foreach (char c in reordenado)
            {
                // Limpiar has already uppercased the text, so 'A'..'Z' become 10..35, each
                // appended as two digits.
                if (char.IsDigit(c)) sb.Append(c);
                else if (char.IsLetter(c)) sb.Append(c - 'A' + 10);
                else return false;
            }
            return Mod97(sb.ToString()) == 1;
        }

        /// <summary>Quita espacios, guiones y puntos, y pone mayúsculas.</summary>
        public static string Limpiar(string s)
            => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>Módulo 97 de un número de cientos de dígitos (no cabe en un long).</summary>
        private static int Mod97(string numero)
            => (int)(BigInteger.Parse(numero) % 97);
    }
}
