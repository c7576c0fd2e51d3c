using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Zalvolin.Services;

namespace Zalvolin.Tests;

/// <summary>
/// Un sustituto local de un servicio HTTPS (un guion Python de stubs/) en 127.0.0.1:443 para una
/// prueba: los hosts del certificado del servidor se apuntan a 127.0.0.1 en /etc/hosts y la AC de la
/// prueba se hace de confianza para Mono con cert-sync; al acabar se para el servidor y se quita la AC.
/// </summary>
sealed class SustitutoTls : IDisposable
{
    readonly Process _proceso;
    readonly CertificadosPrueba _cert;
    readonly string _nombre;
    /// <summary>La línea que esta prueba añadió a /etc/hosts (se quita al acabar), o null.</summary>
    string? _lineaHosts;
    readonly System.Text.StringBuilder _salida;
    public string Salida { get { lock (_salida) return $" | sustituto {_nombre}: " + _salida; } }

    SustitutoTls(Process proceso, CertificadosPrueba cert, string nombre, System.Text.StringBuilder salida)
    {
        _proceso = proceso; _cert = cert; _nombre = nombre; _salida = salida;
    }

    /// <summary>
    /// Arranca <c>stubs/<paramref name="guion"/></c> con <c>--cert</c> y <c>--key</c> del servidor de
    /// <paramref name="cert"/> más <paramref name="argumentos"/>, y espera a que escriba «LISTO».
    /// </summary>
    public static SustitutoTls Arrancar(CertificadosPrueba cert, string guion, string argumentos)
    {
        const string hosts = "/etc/hosts";
        var faltan = cert.Hosts.Where(h => !File.ReadAllText(hosts).Contains(" " + h)).ToList();
        string? linea = faltan.Count > 0 ? "127.0.0.1 " + string.Join(" ", faltan) : null;
        if (linea != null)
            File.AppendAllText(hosts, linea + "\n");
        Ejecutar("cert-sync", $"--quiet --user \"{cert.Ac}\"");

        var salida = new System.Text.StringBuilder();
        var (p, listo) = Entorno.ArrancarGuion(guion, $"--cert \"{cert.Servidor}\" --key \"{cert.ClaveServidor}\" {argumentos}", salida);
        var s = new SustitutoTls(p, cert, Path.GetFileName(guion), salida) { _lineaHosts = linea };
        if (listo == null)
        {
            s.Dispose();
            Assert.Fail($"El sustituto {guion} no arranca" + s.Salida);
        }
        return s;
    }

    static void Ejecutar(string programa, string argumentos)
    {
        using var p = Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true })!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, programa + " " + argumentos + " ha fallado");
    }

    public void Dispose()
    {
        if (!_proceso.HasExited) _proceso.Kill();
        _proceso.WaitForExit();
        _proceso.Dispose();
        if (_lineaHosts != null)
            File.WriteAllLines("/etc/hosts", File.ReadAllLines("/etc/hosts").Where(l => l != _lineaHosts));
        // La AC de la prueba sale de los dos almacenes de confianza del usuario de Mono.
        string pem = File.ReadAllLines(_cert.Ac)[1];
        string btls = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
        if (Directory.Exists(btls))
            foreach (var f in Directory.GetFiles(btls).Where(f => File.ReadAllText(f).Contains(pem))) File.Delete(f);
        CertificadosPrueba.RetirarConfianza();
    }
}

/// <summary>
/// Certificados de prueba hechos al vuelo con BouncyCastle (Mono no trae CertificateRequest): una AC,
/// el certificado del centro en .pfx (cifrado 3DES/RC2, el que lee Mono) y el del servidor sustituto
/// para los hosts dados (por defecto, los dos hosts de pruebas de la AEAT), en PEM.
/// </summary>
sealed class CertificadosPrueba
{
    public string Pfx { get; private set; } = "";
    public string Ac { get; private set; } = "";
    public string Servidor { get; private set; } = "";
    public string ClaveServidor { get; private set; } = "";
    /// <summary>Los hosts que cubre el certificado del servidor.</summary>
    public string[] Hosts { get; private set; } = Array.Empty<string>();

    static readonly SecureRandom Azar = new();

    public static CertificadosPrueba Crear(string carpeta, params string[] hosts)
    {
        Directory.CreateDirectory(carpeta);
        var c = new CertificadosPrueba
        {
            Pfx = Path.Combine(carpeta, "centro.pfx"), Ac = Path.Combine(carpeta, "ac.pem"),
            Servidor = Path.Combine(carpeta, "servidor.pem"), ClaveServidor = Path.Combine(carpeta, "servidor.key"),
            Hosts = hosts.Length > 0 ? hosts : new[] { VerifactuOpciones.HostPruebasPersona, VerifactuOpciones.HostPruebasSello },
        };
        var kAc = Claves();
        // Un nombre distinto en cada prueba: Mono guarda en memoria las AC de confianza por nombre.
        var dnAc = new X509Name("CN=AC Pruebas Zalvolin " + Guid.NewGuid().ToString("N"));
        var ac = Emitir(dnAc, kAc.Public, dnAc, kAc.Private, g =>
        {
            g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
        });
        var kCentro = Claves();
        var centro = Emitir(new X509Name("CN=CENTRO PRUEBAS, SERIALNUMBER=B12345674"), kCentro.Public, dnAc, kAc.Private, g =>
        {
            g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment));
            g.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_clientAuth));
        });
        var kServidor = Claves();
        var servidor = Emitir(new X509Name("CN=" + c.Hosts[0]), kServidor.Public, dnAc, kAc.Private, g =>
        {
            g.AddExtension(X509Extensions.SubjectAlternativeName, false,
                new GeneralNames(c.Hosts.Select(h => new GeneralName(GeneralName.DnsName, h)).ToArray()));
            g.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
        });

        var almacen = new Pkcs12StoreBuilder().SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
            .SetCertAlgorithm(PkcsObjectIdentifiers.PbewithShaAnd40BitRC2Cbc).SetUseDerEncoding(true).Build();
        almacen.SetKeyEntry("centro", new AsymmetricKeyEntry(kCentro.Private),
            new[] { new X509CertificateEntry(centro), new X509CertificateEntry(ac) });
        using (var fs = File.Create(c.Pfx)) almacen.Save(fs, "clave-pfx".ToCharArray(), Azar);
        Pem(c.Ac, ac);
        Pem(c.Servidor, servidor);
        Pem(c.ClaveServidor, kServidor.Private);
        return c;
    }

    /// <summary>La AC, de confianza en el almacén del usuario, como la de un certificado de verdad: la firma la exige.</summary>
    public void ConfiarEnAc()
    {
        using var almacen = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        almacen.Open(OpenFlags.ReadWrite);
        almacen.Add(new X509Certificate2(Ac));
    }

    /// <summary>Quita del almacén de confianza del usuario las AC de las pruebas.</summary>
    public static void RetirarConfianza()
    {
        using var almacen = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        almacen.Open(OpenFlags.ReadWrite);
        foreach (var c in almacen.Certificates.Find(X509FindType.FindBySubjectName, "AC Pruebas Zalvolin", false)) almacen.Remove(c);
    }

    static AsymmetricCipherKeyPair Claves()
    {
        var g = new RsaKeyPairGenerator();
        g.Init(new KeyGenerationParameters(Azar, 2048));
        return g.GenerateKeyPair();
    }

    static Org.BouncyCastle.X509.X509Certificate Emitir(X509Name sujeto, AsymmetricKeyParameter publica, X509Name emisor,
        AsymmetricKeyParameter firma, Action<X509V3CertificateGenerator> extensiones)
    {
        var g = new X509V3CertificateGenerator();
        g.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ProbablePrime(64, Azar));
        g.SetIssuerDN(emisor);
        g.SetSubjectDN(sujeto);
        g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        g.SetNotAfter(DateTime.UtcNow.AddYears(1));
        g.SetPublicKey(publica);
        extensiones(g);
        return g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", firma, Azar));
    }

    static void Pem(string ruta, object objeto)
    {
        using var w = new StreamWriter(ruta);
        new PemWriter(w).WriteObject(objeto);
    }
}
