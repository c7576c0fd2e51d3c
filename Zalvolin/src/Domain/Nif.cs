/*
 * Cleans up Spanish tax identifiers and checks their control character. Normalizar is the first
 * step of both other methods, so both see the same uppercase form with no separators.
 * CompletarLetra appends the computed DNI or NIE letter. EsValido recomputes the check for DNI,
 * NIE, K/L/M and CIF forms.
 */
namespace Zalvolin.Domain
{
    /// <summary>
    /// DNI, NIE y CIF: normalización y validación del NIF de clientes y
    /// proveedores.
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public static class Nif
    {
        /// <summary>
        /// La tabla de letras de control del DNI y del NIE, indexada por el resto
        /// del número entre 23.
        /// </summary>
        private const string LetrasDni = "TRWAGMYFPDXBNJZSQVHLCKE";

        /// <summary>
        /// La tabla de letras de control del CIF, indexada por su dígito de control.
        /// </summary>
        private const string LetrasCif = "JABCDEFGHI";

        /// <summary>
        /// El NIF tal como se guarda: sin espacios, guiones ni prefijo de país, y en
        /// mayúsculas. Se acepta con o sin ellos: "12345678-Z" o, con el prefijo del
        /// NIF-IVA, "ES12345678Z".
        /// </summary>
        public static string Normalizar(string? nif)
        {
            if (string.IsNullOrWhiteSpace(nif))
            {
                return "";
            }

            // Every character that is not a letter or digit is dropped, not only spaces and
            // hyphens, so dots and slashes also disappear.
            string n = new string(nif.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // The prefix is stripped only when eleven characters remain, leaving the nine of a
            // full identifier.
            if (n.Length == 11 && n.StartsWith("ES", StringComparison.Ordinal))
            {
                n = n.Substring(2);
            }

            return n;
        }

        /// <summary>
        /// El NIF con su letra de control cuando no la lleva —"12345678" a secas.
        /// <c>null</c> si no son ocho cifras (o un NIE sin letra), porque entonces no
        /// es un DNI y adivinar una letra sería inventar un dato fiscal.
        /// </summary>
        public static string? CompletarLetra(string? nif)
        {
            string n = Normalizar(nif);
            if (n.Length == 8 && n.All(char.IsDigit))
            {
                // Example: 12345678 % 23 = 14, and index 14 of the table is Z, giving 12345678Z.
                return n + LetrasDni[int.Parse(n) % 23];
            }

            // El NIE también se encuentra sin letra: "X1234567".
            if (n.Length == 8 && "XYZ".IndexOf(n[0]) >= 0 && n.Substring(1).All(char.IsDigit))
            {
                // The prefix's index is concatenated as text (X 0, Y 1, Z 2), so X1234567 is read
                // as 01234567, and 1234567 % 23 = 19 gives L.
                return n + LetrasDni[int.Parse("XYZ".IndexOf(n[0]) + n.Substring(1)) % 23];
            }

            return null;
        }

        /// <summary>Si el NIF tiene la forma y el dígito de control de un DNI, un NIE o un CIF.</summary>
        public static bool EsValido(string? nif)
        {
            string n = Normalizar(nif);
            // Every kind must be exactly nine characters after normalisation, with positions 1 to
            // 7 all digits.
            if (n.Length != 9)
            {
                return false;
            }

            char primero = n[0];
            char ultimo = n[8];
            string central = n.Substring(1, 7);
            if (!central.All(char.IsDigit))
            {
                return false;
            }

            // DNI: ocho cifras y la letra del resto entre 23.
            if (char.IsDigit(primero))
            {
                return n.Substring(0, 8).All(char.IsDigit)
                    && ultimo == LetrasDni[int.Parse(n.Substring(0, 8)) % 23];
            }

            // NIE: X, Y o Z delante y el número del DNI detrás.
            if ("XYZ".IndexOf(primero) >= 0)
            {
                // Same rule as CompletarLetra's NIE branch, with the last character compared
                // instead of appended.
                return ultimo == LetrasDni[int.Parse("XYZ".IndexOf(primero) + central) % 23];
            }

            // K, L y M: la letra del DNI sobre las siete cifras centrales.
            if ("KLM".IndexOf(primero) >= 0)
            {
                return ultimo == LetrasDni[int.Parse(central) % 23];
            }

            // CIF: solo las letras de entidad admitidas.
            if ("ABCDEFGHJNPQRSUVW".IndexOf(primero) < 0)
            {
                return false;
            }

            // La suma de los siete dígitos centrales, con los de las posiciones
            // impares duplicados y sumadas sus dos cifras.
            int suma = 0;
            // Example with central 1234567: the doubled positions give 2, 6, 1 (from 10) and 5
            // (from 14), and the others give 2, 4 and 6, a sum of 26. The control is then (10 − 6)
            // % 10 = 4, so the check is the digit 4 or the letter LetrasCif[4], D.
            for (int i = 0; i < 7; i++)
            {
                int d = central[i] - '0';
                if (i % 2 == 0)
                {
                    d *= 2;
                    suma += d / 10 + d % 10;
                }
                else
                {
                    suma += d;
                }
            }

            int control = (10 - suma % 10) % 10;
            // P, Q, R, S, N and W must end in the letter, A, B, E and H in the digit, and the
            // other admitted entity letters accept either.
            bool soloLetra = "PQRSNW".IndexOf(primero) >= 0;
            bool soloCifra = "ABEH".IndexOf(primero) >= 0;
            bool coincideLetra = ultimo == LetrasCif[control];
            // '0' + control is an int compared with the character's code, so it matches the digit
            // character for control.
            bool coincideCifra = ultimo == '0' + control;
            return soloLetra ? coincideLetra : (soloCifra ? coincideCifra : coincideLetra || coincideCifra);
        }
    }
}
