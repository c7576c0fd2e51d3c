/*
 * Turns a licence into a pasteable token and back. Firmar serializes it to compact JSON, signs
 * those exact bytes with ECDSA over SHA-256, and joins the prefix, the base64url body and the
 * base64url signature with dots. Verificar undoes each step in reverse order and returns a licence
 * only when the signature matches and the format is 2. NormalizarNif is the single canonical form
 * used by NifCoincide, ValidarNifTitular and LicenciaService, so every tax-ID comparison goes
 * through it. Signing needs the private key, while verifying only loads the public PEM through
 * CargarClavePublica.
 */
namespace Zalvolin.Licencias
{
    using System;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;

    /// <summary>
    /// Formato de las licencias: token pegable "CG2.cuerpo.firma" (json en base64url + ES256),
    /// que no se puede falsificar: esta app solo conoce la clave pública del vendedor.
    /// </summary>
    public static class LicenciaFormato
    {
        /// <summary>Cabecera de las licencias de esta línea .NET.</summary>
        public const string Prefijo = "CG2.";

        /// <summary>Clave pública del vendedor (en PEM); tiene pareja la clave privada que firma.</summary>
        public const string ClavePublicaVendedorPem =
            "-----BEGIN PUBLIC KEY-----\r\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESb+QhbhlYoGHGBmIR22rJw9Oe+A5\r\n" +
            "TbWqAarysFRDsFmrXuotjvu0b002Ybv2M/GpswcX5BFwcC4wjHk3/A5s8A==\r\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// Pasa un NIF/CIF a su forma canónica: letras y dígitos en mayúsculas y sin el prefijo
        /// "ES" de un NIF europeo (ESB12345678); asi cuenta igual el que viene
        /// del portapapeles, el que se tecleó con un guión o el de la configuración del centro.
        /// </summary>
        public static string NormalizarNif(string nif)
        {
            // Null, empty or blank input yields an empty string, which NifCoincide and
            // NifParaRellenar treat as having no NIF.
            if (string.IsNullOrWhiteSpace(nif))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // Upper-casing first makes the "ES" check below and all later comparisons
            // case-insensitive. Spaces, dashes, dots and other symbols are dropped, so "
            // b-1234567-8 " becomes "B12345678".
            foreach (char c in nif.Trim().ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                }
            }
            string n = sb.ToString();
            // The prefix is removed only when more than nine characters remain. "ESB12345678" (11
            // characters) becomes "B12345678", while a nine-character NIF that happens to start
            // with ES is kept whole.
            if (n.Length > 9 && n.StartsWith("ES", StringComparison.Ordinal))
            {
                n = n.Substring(2);
            }
            return n;
        }

        /// <summary>
        /// Si una licencia es de este centro: el NIF de la licencia y el NIF del centro (sus datos
        /// de configuración) deben coincidir una vez normalizados. Si falta alguno de los dos
        /// se acepta: el arranque le rellena al centro este mismo dato desde la licencia.
        /// </summary>
        public static bool NifCoincide(string nifLicencia, string nifCentro)
        {
            string l = NormalizarNif(nifLicencia);
            string c = NormalizarNif(nifCentro);
            if (l.Length == 0 || c.Length == 0)
            {
                return true;
            }
            return l == c;
        }

        /// <summary>
        /// Comprobación del NIF con que se firma una licencia, por si se teclea mal: en blanco la
        /// licencia quedaría ligada a un NIF que no se podría activar. Un NIF/CIF tiene letra y/o
        /// dígitos y cabe en 9 caracteres (las variantes europeas, con su prefijo de país, en 12).
        /// Devuelve el motivo del rechazo, o null si el NIF vale.
        /// </summary>
        public static string ValidarNifTitular(string nif)
        {
            string n = NormalizarNif(nif);
            if (n.Length == 0)
            {
                return "El NIF del cliente es obligatorio: la licencia queda ligada al NIF del centro.";
            }
            // Lengths are counted after normalization: "B12345678" (9) passes, "ESB12345678" has
            // already been cut to 9, and anything under 8 or over 12 characters is rejected.
            if (n.Length < 8 || n.Length > 12)
            {
                return "El NIF del cliente no es válido (se esperan unos 9 caracteres, p. ej. B12345678).";
            }
            return null;
        }

        /// <summary>Firma una licencia y devuelve la cadena pegable.</summary>
        public static string Firmar(Licencia licencia, ECDsa clavePrivada)
        {
            // The signature covers these exact UTF-8 bytes, and the token carries them verbatim.
            // Verification therefore never depends on the licence being re-serialized the same
            // way.
            byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(licencia, JsonOpciones));
            byte[] firma = clavePrivada.SignData(payload, HashAlgorithmName.SHA256);
            // Base64url without padding keeps the token free of '+', '/' and '=', and its alphabet
            // never contains the '.' used as separator.
            return Prefijo + B64(payload) + "." + B64(firma);
        }

        /// <summary>
        /// Verifica una cadena con la clave pública y devuelve la licencia, o null si no es válida
        /// o no es de este formato.
        /// </summary>
        public static Licencia Verificar(string texto, ECDsa clavePublica)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return null;
            }
            // Se toleran espacios, saltos de línea y que el cliente de correo parta la línea
            // en medio (CR/LF y espacios van fuera del base64url).
            string limpio = texto.Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
            if (!limpio.StartsWith(Prefijo, StringComparison.Ordinal))
            {
                return null;
            }
            // Exactly two parts must follow the prefix; an extra dot or a missing signature part
            // returns null.
            string[] partes = limpio.Substring(Prefijo.Length).Split('.');
            if (partes.Length != 2)
            {
                return null;
            }
            try
            {
                byte[] payload = DeB64(partes[0]);
                byte[] firma = DeB64(partes[1]);
                // The signature is checked on the raw payload before any JSON is parsed, so
                // altered content is rejected without being deserialized.
                if (!clavePublica.VerifyData(payload, firma, HashAlgorithmName.SHA256))
                {
                    return null;
                }
                Licencia licencia = JsonSerializer.Deserialize<Licencia>(payload, JsonOpciones);
                // A correctly signed payload with any other format number is still rejected.
                return licencia != null && licencia.FormatoVersion == 2 ? licencia : null;
            }
            catch (Exception e)
                when (e is FormatException || e is JsonException || e is CryptographicException)
            {
                // Cabecera correcta pero contenido alterado o roto.
                return null;
            }
        }

        /// <summary>Clave pública lista para verificar la firma de una licencia.</summary>
        public static ECDsa CargarClavePublica(string pem)
        {
            ECDsa clave = CompatNet48.NuevoEcdsa();
            // ImportFromPem throws if the text holds no usable PEM key. The caller owns the
            // returned key and must dispose it, as Leer does with its using block.
            clave.ImportFromPem(pem);
            return clave;
        }

        private static string B64(byte[] b)
        {
            // Example: the standard Base64 text "ab+/cd==" becomes "ab-_cd".
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] DeB64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that B64 removed: a length remainder of 2 needs "==", 3 needs
            // "=", and 0 needs none. A remainder of 1 is left unchanged, so FromBase64String
            // throws FormatException, which Verificar catches.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// One options object serves both directions, so signing and verifying use the same
        /// property layout; no indentation keeps the token short.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpciones = new JsonSerializerOptions
        {
            WriteIndented = false
        };
    }
}
