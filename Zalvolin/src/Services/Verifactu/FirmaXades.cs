/*
 * Builds and checks enveloped XAdES signatures for invoice and event record XML. Firmar validates
 * the certificate with MotivoCertificadoNoValido and writes the signed properties as a separate
 * XML document. It then signs two references, the whole record and those properties, with
 * RSA-SHA256 through SignedXmlXades, which can find the properties by Id before they are part of
 * the record. The Signature is appended to the record root, or to its Evento child for events, and
 * must pass Verificar before it is returned. Verificar needs only the signed text and the
 * authorities this machine trusts, and reports failures in a ResultadoVerificacionFirma instead of
 * throwing.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace Zalvolin.Services.Verifactu;

/// <summary>
/// Valida is false with Motivo set for every failed check; Firmante and MomentoFirma are read
/// before the mathematical check, so they can be set on an invalid result.
/// </summary>
public sealed class ResultadoVerificacionFirma
{
    public bool Valida { get; set; }
    public string? Motivo { get; set; }
    public string? Firmante { get; set; }
    public string? MomentoFirma { get; set; }
}

/// <summary>
/// Firma electrónica XAdES del registro de facturación, según la Orden HAC/1177/2024.
/// </summary>
public static class FirmaXades
{
    /// <summary>
    /// These namespaces, policy values and algorithm URIs are written verbatim into every
    /// signature; Verificar looks up elements by the two namespaces.
    /// </summary>
    public const string NsDs = "http://www.w3.org/2000/09/xmldsig#";
    public const string NsXades = "http://uri.etsi.org/01903/v1.3.2#";
    public const string PoliticaOid = "urn:oid:2.16.724.1.3.1.1.2.1.9";
    public const string PoliticaUrl = "https://sede.administracion.gob.es/politica_de_firma_anexo_1.pdf";
    public const string PoliticaHashSha1 = "G7roucf600+f03r/o0bAOQ6WAs0=";
    public const string AlgoritmoFirma = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
    public const string AlgoritmoResumen = "http://www.w3.org/2001/04/xmlenc#sha256";
    public const string AlgoritmoSha1 = "http://www.w3.org/2000/09/xmldsig#sha1";

    /// <summary>
    /// Tamaño mínimo de la clave RSA del certificado, en bits.
    /// </summary>
    public const int ClaveMinimaRsa = 2048;

    /// <summary>
    /// Comprueba que el certificado es utilizable para firmar en el momento dado: tiene clave privada RSA,
    /// está dentro de su validez y, si declara "uso de la clave", incluye la firma digital.
    /// Devuelve el motivo del rechazo o null si es válido.
    /// </summary>
    public static string? MotivoCertificadoNoValido(X509Certificate2? cert, DateTimeOffset momento)
    {
        // Checks run in a fixed order and only the first failure is returned, so a certificate
        // with no private key is reported as such even if it is also expired.
        if (cert is null) return "No hay certificado configurado.";
        if (!cert.HasPrivateKey) return "El certificado no incluye la clave privada.";
        // The RSA handle is used only to read the key size and is disposed at once; a 1024-bit key
        // is rejected, and 2048 bits or more passes.
        using (RSA? rsa = cert.GetRSAPrivateKey())
        {
            if (rsa is null)
                return "El certificado no es RSA: la AEAT especifica firma con algoritmos basados en RSA.";
            if (rsa.KeySize < ClaveMinimaRsa)
                return $"La clave RSA del certificado es demasiado corta ({rsa.KeySize} bits).";
        }
        // Both validity bounds are compared in UTC, so the offset carried by momento does not
        // matter.
        var instante = momento.UtcDateTime;
        if (instante < cert.NotBefore.ToUniversalTime()) return $"El certificado aún no es válido (desde el {cert.NotBefore:d}).";
        if (instante > cert.NotAfter.ToUniversalTime()) return $"El certificado está caducado (desde el {cert.NotAfter:d}).";
        // A certificate with no key-usage extension passes; one that has it passes if either
        // non-repudiation or digital signature is set.
        foreach (var ext in cert.Extensions)
            if (ext is X509KeyUsageExtension ku
                && (ku.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) == 0)
                return "El certificado no tiene permitido el uso de firma digital.";
        return null;
    }

    /// <summary>Identificación del certificado para guardar junto a la firma (sin la clave privada).</summary>
    public static string DescribirCertificado(X509Certificate2 cert) =>
        $"{cert.GetNameInfo(X509NameType.SimpleName, false)} · serie {cert.SerialNumber} " +
        $"· SHA-256 {Convert.ToHexString(SHA256.HashData(cert.RawData))}";

    /// <summary>
    /// Firma el XML de un registro y devuelve el documento con la firma incorporada.
    /// <paramref name="momento"/> es la fecha y hora oficial en que se firma (no se pide a la persona).
    /// </summary>
    public static string Firmar(string xmlRegistro, X509Certificate2 cert, DateTimeOffset momento)
    {
        // The check is repeated here so that a direct caller cannot sign with an unusable
        // certificate; the rejection is thrown as ReglaNegocioException.
        string? rechazo = MotivoCertificadoNoValido(cert, momento);
        if (rechazo is not null) throw new ReglaNegocioException(rechazo);

        // Whitespace is kept so that the digested text is exactly the stored text, and a null
        // resolver stops external resources from being loaded during parsing.
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        doc.LoadXml(xmlRegistro);
        var raiz = doc.DocumentElement!;
        XmlElement nodoFirma = raiz;
        // For RegistroEvento the signature goes into the first Evento element in the root's
        // namespace; any root other than RegistroAlta and RegistroAnulacion is refused.
        if (raiz.LocalName == "RegistroEvento")
            nodoFirma = (XmlElement)raiz.GetElementsByTagName("Evento", raiz.NamespaceURI)[0]!
                ?? throw new ReglaNegocioException("El registro de evento no tiene el nodo Evento.");
        else if (raiz.LocalName is not ("RegistroAlta" or "RegistroAnulacion"))
            throw new ReglaNegocioException("Solo se firman los nodos RegistroAlta, RegistroAnulacion y RegistroEvento.");

        // A fresh GUID in "N" format makes the Signature, SignedProperties and first Reference Ids
        // unique for each signature, and the properties' Target points back at the Signature Id.
        string idFirma = "Firma-" + Guid.NewGuid().ToString("N");
        string idSigned = idFirma + "-SignedProperties";
        string idRef0 = idFirma + "-ref0";
        // When the root uses a prefix, that prefix is redeclared on SignedProperties along with
        // the default ds namespace. The standalone properties then canonicalise with the same
        // namespaces they will have under the root and the Signature; otherwise the digest
        // computed here would not match the one computed from the final document.
        string nsDef = string.IsNullOrEmpty(raiz.Prefix) ? ""
            : $" xmlns:{raiz.Prefix}=\"{System.Security.SecurityElement.Escape(raiz.NamespaceURI)}\"";

        var hashCert = SHA256.HashData(cert.RawData);
        // The serial bytes are read as an unsigned big-endian integer and written in decimal, e.g.
        // bytes 01 00 give "256".
        string serie = new BigInteger(cert.GetSerialNumber().Concat(new byte[] { 0 }).ToArray())
            .ToString(CultureInfo.InvariantCulture);

        // Only the issuer name is escaped; every other inserted value is a constant, a base64
        // digest, a decimal serial or a formatted time, and SigningTime carries the offset of
        // momento, e.g. "+01:00".
        string propsXml =
            $"<xades:QualifyingProperties xmlns:xades=\"{NsXades}\" Target=\"#{idFirma}\">" +
            $"<xades:SignedProperties xmlns:xades=\"{NsXades}\" xmlns=\"{NsDs}\"{nsDef} Id=\"{idSigned}\">" +
            "<xades:SignedSignatureProperties>" +
            "<xades:SigningTime>" + momento.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) + "</xades:SigningTime>" +
            "<xades:SigningCertificate><xades:Cert>" +
            $"<xades:CertDigest><DigestMethod Algorithm=\"{AlgoritmoResumen}\"/><DigestValue>{Convert.ToBase64String(hashCert)}</DigestValue></xades:CertDigest>" +
            $"<xades:IssuerSerial><X509IssuerName>{System.Security.SecurityElement.Escape(cert.IssuerName.Name)}</X509IssuerName><X509SerialNumber>{serie}</X509SerialNumber></xades:IssuerSerial>" +
            "</xades:Cert></xades:SigningCertificate>" +
            "<xades:SignaturePolicyIdentifier><xades:SignaturePolicyId><xades:SigPolicyId>" +
            $"<xades:Identifier>{PoliticaOid}</xades:Identifier>" +
            $"</xades:SigPolicyId><xades:SigPolicyHash><DigestMethod Algorithm=\"{AlgoritmoSha1}\"/><DigestValue>{PoliticaHashSha1}</DigestValue></xades:SigPolicyHash>" +
            $"<xades:SigPolicyQualifiers><xades:SigPolicyQualifier><xades:SPURI>{PoliticaUrl}</xades:SPURI></xades:SigPolicyQualifier></xades:SigPolicyQualifiers>" +
            "</xades:SignaturePolicyId></xades:SignaturePolicyIdentifier>" +
            "</xades:SignedSignatureProperties>" +
            $"<xades:SignedDataObjectProperties><xades:DataObjectFormat ObjectReference=\"#{idRef0}\">" +
            "<xades:ObjectIdentifier><xades:Identifier>urn:oid:1.2.840.10003.5.109.10</xades:Identifier></xades:ObjectIdentifier>" +
            "<xades:MimeType>text/xml</xades:MimeType><xades:Encoding>UTF-8</xades:Encoding></xades:DataObjectFormat></xades:SignedDataObjectProperties>" +
            "</xades:SignedProperties></xades:QualifyingProperties>";

        var propsDoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        propsDoc.LoadXml(propsXml);

        // The key cannot be null here because MotivoCertificadoNoValido already rejected
        // certificates without an RSA private key.
        using (RSA rsa = cert.GetRSAPrivateKey()!)
        {
            // The subclass is needed because the second reference points at SignedProperties,
            // which lives in propsDoc and not yet in doc.
            var signed = new SignedXmlXades(doc, propsDoc) { SigningKey = rsa };
            signed.Signature.Id = idFirma;
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signed.SignedInfo.SignatureMethod = AlgoritmoFirma;

            // The empty URI covers the whole record, and the enveloped transform removes the
            // signature itself before digesting, so appending it afterwards does not change that
            // digest.
            var r0 = new Reference("") { Id = idRef0, DigestMethod = AlgoritmoResumen };
            r0.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(r0);

            // The second reference digests the canonicalised SignedProperties, which binds signing
            // time, certificate and policy to the signature.
            var r1 = new Reference("#" + idSigned) { Type = "http://uri.etsi.org/01903#SignedProperties", DigestMethod = AlgoritmoResumen };
            r1.AddTransform(new XmlDsigC14NTransform());
            signed.AddReference(r1);

            // Adding the properties as an Object places them inside the Signature, where Verificar
            // can resolve their Id with the plain SignedXml.
            signed.AddObject(new System.Security.Cryptography.Xml.DataObject { Data = propsDoc.ChildNodes });
            var ki = new KeyInfo();
            // Only the signing certificate goes into KeyInfo; Verificar takes the signer name and
            // the checking key from it.
            ki.AddClause(new KeyInfoX509Data(cert));
            signed.KeyInfo = ki;
            signed.ComputeSignature();
            // The Signature element belongs to another document, so it must be imported before it
            // can be appended.
            nodoFirma.AppendChild(doc.ImportNode(signed.GetXml(), true));
        }

        string firmado = doc.OuterXml;
        // The signed text is parsed again and verified; a failure throws, and FirmarPendientes
        // then leaves the row pending.
        var verif = Verificar(firmado);
        if (!verif.Valida) throw new InvalidOperationException("La firma generada no supera su propia verificación: " + verif.Motivo);
        return firmado;
    }

    /// <summary>Verifica la firma del XAdES: corrección matemática, resumen del documento y propiedades firmadas.</summary>
    public static ResultadoVerificacionFirma Verificar(string xmlFirmado)
    {
        // Only ds-namespace Signature elements count, and anything other than exactly one anywhere
        // in the document is rejected.
        var res = new ResultadoVerificacionFirma();
        try
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(xmlFirmado);
            var firmas = doc.GetElementsByTagName("Signature", NsDs);
            if (firmas.Count != 1) { res.Motivo = "El registro no tiene una firma única."; return res; }
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)firmas[0]!);

            // A mathematically valid signature is not enough: one reference must have an empty URI
            // and another the SignedProperties type.
            bool coberturaDoc = false;
            bool coberturaProps = false;
            foreach (System.Security.Cryptography.Xml.Reference r in signedXml.SignedInfo.References)
            {
                if (r.Uri == "") coberturaDoc = true;
                if (r.Type == "http://uri.etsi.org/01903#SignedProperties") coberturaProps = true;
            }
            if (!coberturaDoc) { res.Motivo = "La firma no cubre el registro completo."; return res; }
            if (!coberturaProps) { res.Motivo = "La firma no cubre las propiedades XAdES."; return res; }

            // When several X509Data clauses carry certificates, the last one sets Firmante and is
            // the one checked.
            X509Certificate2? certificado = null;
            foreach (object clausula in signedXml.KeyInfo)
                if (clausula is KeyInfoX509Data x509 && x509.Certificates is { Count: > 0 })
                {
                    certificado = (X509Certificate2)x509.Certificates[0];
                    res.Firmante = certificado.GetNameInfo(X509NameType.SimpleName, false);
                }

            var st = ((XmlElement)firmas[0]!).GetElementsByTagName("SigningTime", NsXades);
            // SigningTime is copied as text, without parsing.
            if (st.Count > 0) res.MomentoFirma = st[0]!.InnerText;

            // The certificate in KeyInfo must chain to an authority this machine trusts, as it stood
            // at the signing time, so a record re-signed with a self-made certificate fails here.
            if (certificado is null) { res.Motivo = "La firma no incluye su certificado."; return res; }
            using (var cadena = new X509Chain())
            {
                cadena.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (DateTimeOffset.TryParse(res.MomentoFirma, CultureInfo.InvariantCulture, DateTimeStyles.None, out var firmadoEn))
                    cadena.ChainPolicy.VerificationTime = firmadoEn.LocalDateTime;
                if (!cadena.Build(certificado)) { res.Motivo = "El certificado de la firma no es de una autoridad de confianza."; return res; }
            }
            // CheckSignature uses that certificate's key; any change to the record or to the signed
            // properties makes it false.
            res.Valida = signedXml.CheckSignature(certificado, true);
            if (!res.Valida) res.Motivo = "La firma no es válida: el registro se ha modificado o la firma está dañada.";
        }
        catch (Exception ex) when (ex is CryptographicException or XmlException or InvalidCastException)
        {
            // Only cryptographic, XML and cast errors become a result here; other exceptions reach
            // the caller.
            res.Valida = false;
            res.Motivo = "No se pudo comprobar la firma: " + ex.Message;
        }
        return res;
    }

    /// <summary>
    /// Devuelve una copia del registro como texto sin formato.
    /// </summary>
    public static string ExtraerRegistro(XElement registro)
    {
        // The copy has no parent or document, and DisableFormatting writes it without indentation
        // or added line breaks.
        if (registro is null) throw new ArgumentNullException(nameof(registro));
        return new XElement(registro).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>SignedXml que resuelve también los Id del objeto de propiedades de la firma en curso.</summary>
    private sealed class SignedXmlXades(XmlDocument doc, XmlDocument propiedades) : SignedXml(doc)
    {
        /// <summary>
        /// Only the properties document of the signature being built is searched.
        /// </summary>
        private readonly XmlDocument _propiedades = propiedades;

        public override XmlElement? GetIdElement(XmlDocument document, string idValue)
        {
            // Ids in the record itself take precedence; only when none matches is a
            // SignedProperties element with that Id returned from the properties document,
            // otherwise null.
            var local = base.GetIdElement(document, idValue);
            if (local is not null) return local;
            foreach (XmlElement nodo in _propiedades.GetElementsByTagName("SignedProperties", NsXades))
                if (nodo.GetAttribute("Id") == idValue) return nodo;
            return null;
        }
    }
}
