/*
 * Lo que el código usa de .NET 6+ y .NET Framework 4.8 no trae (el paquete Polyfill cubre el
 * resto). Bloques de extensión de C# 14 y unas pocas clases que hacen el trabajo de verdad con lo
 * que net48 y Mono ofrecen.
 */
using System.Diagnostics;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Globalization
{
    /// <summary>Semanas ISO 8601: la semana 1 es la que contiene el primer jueves del año.</summary>
    public static class ISOWeek
    {
        public static int GetWeekOfYear(DateTime date)
        {
            int semana = (date.DayOfYear - DiaIso(date) + 10) / 7;
            if (semana < 1) return SemanasDelAnio(date.Year - 1);
            if (semana > SemanasDelAnio(date.Year)) return 1;
            return semana;
        }

        public static int GetYear(DateTime date)
        {
            int semana = (date.DayOfYear - DiaIso(date) + 10) / 7;
            if (semana < 1) return date.Year - 1;
            if (semana > SemanasDelAnio(date.Year)) return date.Year + 1;
            return date.Year;
        }

        private static int DiaIso(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

        private static int SemanasDelAnio(int anio)
        {
            static int P(int y) => (y + y / 4 - y / 100 + y / 400) % 7;
            return P(anio) == 4 || P(anio - 1) == 3 ? 53 : 52;
        }
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>Carga de bibliotecas nativas: LoadLibrary en Windows, dlopen en Mono/Linux.</summary>
    public static class NativeLibrary
    {
        public static IntPtr Load(string libraryPath)
        {
            IntPtr h = EsWindows ? LoadLibrary(libraryPath) : dlopen(libraryPath, 2);
            if (h == IntPtr.Zero && !EsWindows)
                h = dlopen("lib" + Path.GetFileNameWithoutExtension(libraryPath) + ".so", 2);
            if (h == IntPtr.Zero) throw new DllNotFoundException(libraryPath);
            return h;
        }

        public static IntPtr GetExport(IntPtr handle, string name)
        {
            IntPtr p = EsWindows ? GetProcAddress(handle, name) : dlsym(handle, name);
            if (p == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return p;
        }

        private static bool EsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string nombre);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr h, string nombre);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string nombre, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr h, string nombre);
    }
}

namespace System.Security.Cryptography
{
    /// <summary>AES-GCM (cifrado autenticado) sobre BouncyCastle, con la forma de la clase de .NET 6+.</summary>
    public sealed class AesGcm : IDisposable
    {
        private readonly byte[] _clave;
        private readonly int _bytesEtiqueta;

        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            _clave = (byte[])key.Clone();
            _bytesEtiqueta = tagSizeInBytes;
        }

        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext,
            Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
        {
            var gcm = Iniciar(true, nonce, associatedData);
            var salida = new byte[plaintext.Length + _bytesEtiqueta];
            int n = gcm.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, salida, 0);
            gcm.DoFinal(salida, n);
            salida.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            salida.AsSpan(plaintext.Length, _bytesEtiqueta).CopyTo(tag);
        }

        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
            Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
        {
            var gcm = Iniciar(false, nonce, associatedData);
            var entrada = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(entrada);
            tag.CopyTo(entrada.AsSpan(ciphertext.Length));
            var salida = new byte[ciphertext.Length];
            try
            {
                int n = gcm.ProcessBytes(entrada, 0, entrada.Length, salida, 0);
                gcm.DoFinal(salida, n);
            }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex)
            {
                throw new AuthenticationTagMismatchException(ex.Message);
            }
            salida.CopyTo(plaintext);
        }

        private GcmBlockCipher Iniciar(bool cifrar, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> aad)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(cifrar, new AeadParameters(new KeyParameter(_clave), _bytesEtiqueta * 8, nonce.ToArray(), aad.ToArray()));
            return gcm;
        }

        public void Dispose() => Array.Clear(_clave, 0, _clave.Length);
    }

    public class AuthenticationTagMismatchException : CryptographicException
    {
        public AuthenticationTagMismatchException(string message) : base(message) { }
    }

    /// <summary>
    /// ECDSA sobre BouncyCastle (curvas con nombre: P-256, P-384, P-521), para donde ECDsa.Create()
    /// no está implementado (Mono). Firmas en formato IEEE P1363 (r‖s de tamaño fijo), como .NET.
    /// </summary>
    public sealed class EcdsaBouncyCastle : ECDsa
    {
        private ECPublicKeyParameters? _publica;
        private ECPrivateKeyParameters? _privada;
        private string? _oid;

        public EcdsaBouncyCastle() => LegalKeySizesValue = new[] { new KeySizes(256, 384, 128), new KeySizes(521, 521, 0) };

        private int Bytes => (KeySizeValue + 7) / 8;

        public override void ImportParameters(ECParameters parameters)
        {
            parameters.Validate();
            string oid = parameters.Curve.Oid?.Value ?? throw new CryptographicException("Solo se admiten curvas con nombre (OID).");
            var x9 = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByOid(new Org.BouncyCastle.Asn1.DerObjectIdentifier(oid))
                     ?? throw new CryptographicException("Curva no admitida: " + oid);
            var dominio = new ECDomainParameters(x9);
            var q = x9.Curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(1, parameters.Q.X), new Org.BouncyCastle.Math.BigInteger(1, parameters.Q.Y));
            _publica = new ECPublicKeyParameters(q, dominio);
            _privada = parameters.D == null ? null : new ECPrivateKeyParameters(new Org.BouncyCastle.Math.BigInteger(1, parameters.D), dominio);
            _oid = oid;
            KeySizeValue = x9.Curve.FieldSize;
        }

        public override ECParameters ExportParameters(bool includePrivateParameters)
        {
            var publica = _publica ?? throw new CryptographicException("No hay ninguna clave cargada.");
            if (includePrivateParameters && _privada == null) throw new CryptographicException("La clave no tiene parte privada.");
            var q = publica.Q.Normalize();
            return new ECParameters
            {
                Curve = ECCurve.CreateFromValue(_oid),
                Q = new ECPoint { X = q.AffineXCoord.GetEncoded(), Y = q.AffineYCoord.GetEncoded() },
                D = includePrivateParameters ? Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(Bytes, _privada!.D) : null
            };
        }

        public override byte[] SignHash(byte[] hash)
        {
            var firmante = new Org.BouncyCastle.Crypto.Signers.ECDsaSigner();
            firmante.Init(true, _privada ?? throw new CryptographicException("La clave no tiene parte privada."));
            var rs = firmante.GenerateSignature(hash);
            return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(Bytes, rs[0])
                .Concat(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(Bytes, rs[1])).ToArray();
        }

        public override bool VerifyHash(byte[] hash, byte[] signature)
        {
            var publica = _publica ?? throw new CryptographicException("No hay ninguna clave cargada.");
            if (signature == null || signature.Length != 2 * Bytes) return false;
            var verificador = new Org.BouncyCastle.Crypto.Signers.ECDsaSigner();
            verificador.Init(false, publica);
            return verificador.VerifySignature(hash, new Org.BouncyCastle.Math.BigInteger(1, signature, 0, Bytes),
                new Org.BouncyCastle.Math.BigInteger(1, signature, Bytes, Bytes));
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using var h = HashAlgorithm.Create(hashAlgorithm.Name) ?? throw new CryptographicException("Resumen no admitido: " + hashAlgorithm.Name);
            return h.ComputeHash(data, offset, count);
        }
    }
}

// Sin espacio de nombres: las extensiones se ven desde todos los archivos.
public static class CompatNet48
{
    private static readonly ConditionalWeakTable<TextBox, Label> Marcadores = new();
    private static readonly ConditionalWeakTable<FolderBrowserDialog, object> TituloDescripcion = new();

    /// <summary>ECDsa.Create() de la plataforma o, donde no está implementado (Mono), el de BouncyCastle.</summary>
    public static ECDsa NuevoEcdsa()
    {
        try { return ECDsa.Create() ?? new EcdsaBouncyCastle(); }
        catch (NotImplementedException) { return new EcdsaBouncyCastle(); }
    }

    extension(IntPtr)
    {
        public static IntPtr Zero => IntPtr.Zero;
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
        }
    }

    extension(MailAddress)
    {
        public static bool TryCreate(string? address, out MailAddress? result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(address)) return false;
            try { result = new MailAddress(address); return true; }
            catch (FormatException) { return false; }
        }
    }

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => highDpiMode == HighDpiMode.DpiUnaware;

        /// <summary>La fuente por defecto de los controles: la que da Control.DefaultFont.</summary>
        public static void SetDefaultFont(Font font)
        {
            var campo = typeof(Control).GetField("s_defaultFont", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                        ?? typeof(Control).GetField("defaultFont", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            campo?.SetValue(null, font);
        }
    }

    extension(TextBox caja)
    {
        /// <summary>Texto de ayuda que se ve en gris mientras la caja está vacía y sin foco.</summary>
        public string PlaceholderText
        {
            get => Marcadores.TryGetValue(caja, out var l) ? l.Text : "";
            set
            {
                if (!Marcadores.TryGetValue(caja, out var marca))
                {
                    marca = new Label { AutoSize = false, ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window, Cursor = Cursors.IBeam, Dock = DockStyle.Fill };
                    marca.Click += (s, e) => caja.Focus();
                    void Ver() => marca.Visible = caja.TextLength == 0 && !caja.Focused;
                    caja.TextChanged += (s, e) => Ver();
                    caja.GotFocus += (s, e) => Ver();
                    caja.LostFocus += (s, e) => Ver();
                    caja.Controls.Add(marca);
                    Marcadores.Add(caja, marca);
                }
                marca.Text = value ?? "";
                marca.Visible = caja.TextLength == 0 && !caja.Focused;
            }
        }
    }

    extension(FolderBrowserDialog dialogo)
    {
        /// <summary>El diálogo de carpetas de Mono ya muestra la descripción como su cabecera.</summary>
        public bool UseDescriptionForTitle
        {
            get => TituloDescripcion.TryGetValue(dialogo, out _);
            set { TituloDescripcion.Remove(dialogo); if (value) TituloDescripcion.Add(dialogo, true); }
        }
    }

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName))
            {
                File.Replace(sourceFileName, destFileName, null);
                return;
            }
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(ECDsa clave)
    {
        /// <summary>Importa una clave pública PEM (SubjectPublicKeyInfo, «BEGIN PUBLIC KEY»).</summary>
        public void ImportFromPem(string input)
        {
            const string inicio = "-----BEGIN PUBLIC KEY-----", fin = "-----END PUBLIC KEY-----";
            int a = input.IndexOf(inicio, StringComparison.Ordinal);
            int b = a < 0 ? -1 : input.IndexOf(fin, a, StringComparison.Ordinal);
            if (a < 0 || b < 0) throw new ArgumentException("El texto no contiene una clave PEM.", nameof(input));
            var der = Convert.FromBase64String(input.Substring(a + inicio.Length, b - a - inicio.Length).Trim());
            clave.ImportSubjectPublicKeyInfo(der, out _);
        }

        /// <summary>Importa una clave pública EC (P-256/P-384/P-521) en DER SubjectPublicKeyInfo.</summary>
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var info = Org.BouncyCastle.Asn1.X509.SubjectPublicKeyInfo.GetInstance(source.ToArray());
            var bc = (ECPublicKeyParameters)Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(info);
            var q = bc.Q.Normalize();
            int tam = (bc.Parameters.Curve.FieldSize + 7) / 8;
            var curva = tam switch
            {
                32 => ECCurve.NamedCurves.nistP256,
                48 => ECCurve.NamedCurves.nistP384,
                _ => ECCurve.NamedCurves.nistP521
            };
            clave.ImportParameters(new ECParameters
            {
                Curve = curva,
                Q = new ECPoint
                {
                    X = q.AffineXCoord.GetEncoded(),
                    Y = q.AffineYCoord.GetEncoded()
                }
            });
            bytesRead = info.GetDerEncoded().Length;
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return kdf.GetBytes(outputLength);
        }

        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, hashAlgorithm, outputLength);
    }
}
