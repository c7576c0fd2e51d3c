/*
 * Turns the stored VERI*FACTU settings into the decisions the rest of the program uses: mode, test
 * or production environment, certificate type, service URL and installation number. Aplicar copies
 * mode and environment into the static flags of VerifactuService. It has to run again after the
 * settings change, or the register and the QR link keep using the old values. The certificate
 * helpers store the password in protected form and open the .pfx only to show its data, while the
 * sending client loads it on its own.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Services
{
    /// <summary>
    /// Ajustes de VERI*FACTU en la pestaña «Opciones»: modo, entorno, certificado
    /// y número de instalación, guardados en la configuración del programa.
    /// </summary>
    public static class VerifactuOpciones
    {
        /// <summary>Preguntas frecuentes de la AEAT sobre el sistema VERI*FACTU,
        /// donde se describen las dos opciones del art. 13 RD 1007/2023.</summary>
        public const string UrlFaqAeat =
            "https://sede.agenciatributaria.gob.es/Sede/iva/sistemas-informaticos-facturacion-verifactu/preguntas-frecuentes/sistemas-verifactu.html";

        /// <summary>Ruta del servicio SOAP de registro de facturación.</summary>
        public const string RutaServicioVerifactu = "/wlpl/TIKE-CONT/ws/SistemaFacturacion/VerifactuSOAP";

        // Hosts según el tipo de certificado y el entorno.
        public const string HostPruebasPersona  = "prewww1.aeat.es";
        /// <summary>
        /// Each environment has one host for personal certificates and one for seal certificates;
        /// UrlServicio picks among these four, and EsUrlDelEntorno accepts only the two of the
        /// chosen environment.
        /// </summary>
        public const string HostPruebasSello    = "prewww10.aeat.es";
        public const string HostProduccionPersona = "www1.agenciatributaria.gob.es";
        public const string HostProduccionSello   = "www10.agenciatributaria.gob.es";

        /// <summary>Ajustes de VERI*FACTU del registro (se crea si falta).</summary>
        public static ConfigVerifactu De(ConfiguracionApp cfg)
        {
            if (cfg == null) return new ConfigVerifactu();
            // The ??= stores the new object in cfg, so a later ConfigManager.Guardar writes it out
            // together with any values set on it.
            return cfg.verifactu ??= new ConfigVerifactu();
        }

        // ---------------------------------------------------------------
        // Decisiones derivadas de la configuración
        // ---------------------------------------------------------------

        public static bool EsModoVerifactu(ConfigVerifactu v) =>
            !string.Equals(v?.modo, "no_verifactu", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both tests fall back to one side: any mode other than «no_verifactu», null or empty
        /// included, counts as VERI*FACTU, and any environment other than «produccion» counts as
        /// tests, so production must be chosen explicitly.
        /// </summary>
        public static bool EsEntornoPruebas(ConfigVerifactu v) =>
            !string.Equals(v?.entorno, "produccion", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the word «sello», in any letter case, selects the seal-certificate host; anything
        /// else, null included, uses the personal one.
        /// </summary>
        public static bool EsCertificadoSello(ConfigVerifactu v) =>
            string.Equals(v?.tipo_certificado, "sello", StringComparison.OrdinalIgnoreCase);

        /// <summary>URL del servicio según tipo de certificado y entorno.</summary>
        public static string UrlServicio(bool pruebas, bool sello)
        {
            string host = pruebas
                ? (sello ? HostPruebasSello : HostPruebasPersona)
                : (sello ? HostProduccionSello : HostProduccionPersona);
            return "https://" + host + RutaServicioVerifactu;
        }

        public static string UrlServicio(ConfigVerifactu v) =>
            UrlServicio(EsEntornoPruebas(v), EsCertificadoSello(v));

        /// <summary>Comprueba que una URL guardada (o pegada a mano) corresponde al
        /// entorno elegido, para no volcar un certificado de pruebas a producción.</summary>
        public static bool EsUrlDelEntorno(string url, bool pruebas) =>
            !string.IsNullOrEmpty(url)
            && (string.Equals(url, UrlServicio(pruebas, false), StringComparison.Ordinal)
                || string.Equals(url, UrlServicio(pruebas, true), StringComparison.Ordinal));

        /// <summary>¿Está en modo VERI*FACTU y hay certificado para el envío?</summary>
        public static bool EnvioConfigurado(ConfigVerifactu v) =>
            v != null && EsModoVerifactu(v) && !string.IsNullOrWhiteSpace(v.certificado_ruta);

        /// <summary>«pruebas» o «produccion», para enviarlo a la sede.</summary>
        public static string Entorno(ConfigVerifactu v) =>
            EsEntornoPruebas(v) ? "pruebas" : "produccion";

        /// <summary>Aplica el modo y el entorno a los indicadores en memoria del registro.</summary>
        public static void Aplicar(ConfiguracionApp cfg)
        {
            // De creates the settings block if it is missing, but nothing is saved here.
            var v = De(cfg);
            // VerifactuService reads these static flags when it sets a new record's signature
            // state and builds the QR link; until this runs they keep their defaults of VERI*FACTU
            // mode and test environment.
            VerifactuService.ModoVerifactu  = EsModoVerifactu(v);
            VerifactuService.EntornoPruebas = EsEntornoPruebas(v);
        }

        /// <summary>
        /// Número de instalación único del SIF (campo <c>NumeroInstalacion</c> del
        /// registro de alta). Se genera una vez y queda fijo: la ficha de productor
        /// del software y el propio registro tienen que decir siempre lo mismo.
        /// Formato <c>CG-</c> + 16 hex en mayúsculas: sin espacios y
        /// dentro del límite de 100 caracteres del XSD.
        /// </summary>
        public static string NumeroInstalacion(ConfiguracionApp cfg, bool guardarSiNuevo = true)
        {
            var v = De(cfg);
            // A blank or whitespace value counts as missing and is replaced; once set, the same
            // number is returned on every call.
            if (string.IsNullOrWhiteSpace(v.numero_instalacion))
            {
                // Guid format «N» gives 32 lowercase hex digits with no hyphens; keeping the first
                // 16 and upper-casing them gives a 19-character value counting the «CG-» prefix.
                v.numero_instalacion = "CG-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
                // With guardarSiNuevo false the number lives only in memory, so unless something
                // else saves cfg afterwards a different one is generated next time.
                if (guardarSiNuevo) ConfigManager.Guardar(cfg);
            }
            return v.numero_instalacion;
        }

        /// <summary>Ficha del SIF para las facturas emitidas (productor del software).</summary>
        public static DatosSistemaInformatico Sistema(ConfiguracionApp cfg) => new()
        {
            // El productor del programa; la versión sale de SistemaInformatico.
            NombreRazonProductor= "Productor de Ejemplo",
            NifProductor        = "00000000T",
            Version             = SistemaInformatico.Version,
            NumeroInstalacion   = NumeroInstalacion(cfg),
        };

        // ---------------------------------------------------------------
        // Certificado
        // ---------------------------------------------------------------

        /// <summary>
        /// Guarda la contraseña del certificado de forma reversible pero no clara
        /// (véase <see cref="SecretoProtegido"/>).
        /// </summary>
        public static void PonerPasswordCertificado(ConfigVerifactu v, string textoClaro)
            => v.certificado_password = string.IsNullOrEmpty(textoClaro)
                ? null
                : SecretoProtegido.Proteger(textoClaro);

        /// <summary>Contraseña del certificado en claro, o "" si no hay.</summary>
        public static string PasswordCertificado(ConfigVerifactu v)
            => SecretoProtegido.Desproteger(v?.certificado_password) ?? "";

        /// <summary>
        /// Comprueba que el .pfx/.p12 abre con esa contraseña y devuelve sus datos,
        /// para confirmarlo en «Opciones» antes de guardar.
        /// </summary>
        public static InfoCertificado ComprobarCertificado(string ruta, string password)
        {
            if (string.IsNullOrWhiteSpace(ruta)) throw new ReglaNegocioException("Indique el archivo del certificado (.pfx o .p12).");
            if (!System.IO.File.Exists(ruta))    throw new ReglaNegocioException("No existe el archivo del certificado:\n" + ruta);
            try
            {
                // EphemeralKeySet keeps the private key in memory only, so checking a certificate
                // leaves nothing in the user's key store; the using disposes it once its data has
                // been copied into plain values.
                using var cert = new X509Certificate2(System.IO.File.ReadAllBytes(ruta), password ?? "",
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
                return new InfoCertificado
                {
                    Titular          = cert.GetNameInfo(X509NameType.SimpleName, false),
                    Emisor           = cert.GetNameInfo(X509NameType.SimpleName, true),
                    ValidoDesde      = cert.NotBefore,
                    ValidoHasta      = cert.NotAfter,
                    TieneClavePrivada= cert.HasPrivateKey
                };
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Only cryptographic errors, such as a wrong password or a damaged file, become a
                // business message; other exceptions from the loader propagate unchanged.
                throw new ReglaNegocioException("No se ha podido abrir el certificado. Compruebe la contraseña.\n\n" + ex.Message);
            }
        }

        /// <summary>Texto de una línea con los datos del certificado, para la etiqueta de Opciones.</summary>
        public static string Describir(InfoCertificado c) =>
            c == null ? ""
            : $"{c.Titular} (emitido por {c.Emisor}), válido hasta el {c.ValidoHasta:d}" +
              (c.Caducado ? " — CADUCADO" : "") +
              (c.TieneClavePrivada ? "" : " — SIN CLAVE PRIVADA: no sirve para firmar ni enviar");
    }

    /// <summary>Resumen del certificado de firma elegido en «Opciones».</summary>
    public sealed class InfoCertificado
    {
        public string   Titular          { get; set; }
        public string   Emisor           { get; set; }
        public DateTime ValidoDesde      { get; set; }
        public DateTime ValidoHasta      { get; set; }
        public bool     TieneClavePrivada{ get; set; }
        /// <summary>
        /// Worked out on every read against the local clock; NotAfter is also local time, so a
        /// certificate that expires while the program is open turns true without reloading.
        /// </summary>
        public bool     Caducado         => DateTime.Now > ValidoHasta;
    }
}
