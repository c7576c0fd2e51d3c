/*
 * Encodes text as a Code 128 barcode and returns its element widths in modules, as the card
 * printer draws them: bar, space, bar… starting with a bar, from the start symbol through the
 * data, the check symbol and the stop pattern (quiet zones are the caller's). Runs of digits use
 * code set C (two digits per symbol) and the rest code set B, switching between them when that
 * makes the symbol shorter. The check symbol is (start value + Σ value × position) mod 103.
 */
namespace Zalvolin.Domain
{
    /// <summary>
    /// Código de barras Code 128 (juegos B y C, con dígito de control).
    ///
    /// <para>
    /// Es un tipo puro (sin WinForms).
    /// </para>
    /// </summary>
    public static class Code128
    {
        /// <summary>Anchos de barra/espacio de los símbolos 0–105 (seis elementos, once módulos cada uno).</summary>
        private static readonly string[] Patrones =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232",
        };

        /// <summary>Parada: siete elementos (trece módulos), acaba en barra.</summary>
        private const string Parada = "2331112";

        private const int CodigoC = 99, CodigoB = 100, InicioB = 104, InicioC = 105;

        /// <summary>
        /// Deja solo lo que el juego B puede codificar (ASCII imprimible, sin espacios en los
        /// extremos); si no queda nada, usa <paramref name="alternativo"/> saneado igual.
        /// Ej.: ("  ÁB-12 ", "7") → "B-12"; (null, "42") → "42".
        /// </summary>
        public static string Sanear(string? texto, string? alternativo)
        {
            string limpio = Limpiar(texto);
            return limpio.Length > 0 ? limpio : Limpiar(alternativo);
        }

        private static string Limpiar(string? texto)
            => texto == null ? "" : new string(texto.Where(c => c >= ' ' && c <= '~').ToArray()).Trim();

        /// <summary>
        /// Anchos en módulos de barras y espacios alternos, empezando por barra: inicio, datos,
        /// control y parada. Un carácter que el juego B no tiene lanza <see cref="ArgumentException"/>.
        /// </summary>
        public static int[] Anchos(string texto)
        {
            var anchos = new List<int>();
            foreach (int simbolo in Simbolos(texto ?? ""))
                anchos.AddRange(Patrones[simbolo].Select(c => c - '0'));
            anchos.AddRange(Parada.Select(c => c - '0'));
            return anchos.ToArray();
        }

        /// <summary>Anchura total en módulos, sin los silencios: 11 por símbolo más 13 de la parada.</summary>
        public static int TotalModulos(string texto) => Simbolos(texto ?? "").Count * 11 + 13;

        /// <summary>Valores de los símbolos: inicio, datos (con cambios de juego) y control.</summary>
        private static List<int> Simbolos(string texto)
        {
            foreach (char c in texto)
                if (c < ' ' || c > '~')
                    throw new ArgumentException($"El carácter «{c}» no se puede codificar en Code 128.", nameof(texto));

            var valores = new List<int>();
            bool enC;
            int i = 0;
            int inicial = Digitos(texto, 0);
            // Set C from the start pays off with four digits or more, or when the whole text is an
            // even number of digits (two digits in one symbol instead of two).
            if (inicial >= 4 || (inicial == texto.Length && inicial >= 2 && inicial % 2 == 0))
            {
                valores.Add(InicioC);
                enC = true;
            }
            else
            {
                valores.Add(InicioB);
                enC = false;
            }

            while (i < texto.Length)
            {
                int d = Digitos(texto, i);
                if (enC)
                {
                    if (d >= 2)
                    {
                        valores.Add((texto[i] - '0') * 10 + (texto[i + 1] - '0'));
                        i += 2;
                        continue;
                    }
                    valores.Add(CodigoB);
                    enC = false;
                }
                else
                {
                    // A run of six digits, or four at the end of the text, is shorter in set C. With
                    // an odd run the first digit stays in B so the rest pair up.
                    bool alFinal = i + d == texto.Length;
                    if (d >= 6 || (d >= 4 && alFinal))
                    {
                        if (d % 2 == 1)
                        {
                            valores.Add(texto[i] - ' ');
                            i++;
                        }
                        valores.Add(CodigoC);
                        enC = true;
                        continue;
                    }
                    valores.Add(texto[i] - ' ');
                    i++;
                }
            }

            int suma = valores[0];
            for (int p = 1; p < valores.Count; p++)
                suma += valores[p] * p;
            valores.Add(suma % 103);
            return valores;
        }

        private static int Digitos(string texto, int desde)
        {
            int n = 0;
            while (desde + n < texto.Length && texto[desde + n] >= '0' && texto[desde + n] <= '9')
                n++;
            return n;
        }
    }
}
