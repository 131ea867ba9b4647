using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Shared.Cryptography;

namespace Shared.Stubs.Controller;

/// <summary>
/// The stand-in's certificate authority: a self-signed RSA CA kept as PEM files in the data folder.
/// It signs the TLS server certificate, the clients' VPN certificates and (as RS256) every token.
/// </summary>
public sealed class Ca
{
    private Ca(X509Certificate2 certificate, RSA key)
    {
        Certificate = certificate;
        Key = key;
        Pem = certificate.ExportCertificatePem();
        Fingerprint = Pem.GetSha256ThumbprintLower();
    }

    public X509Certificate2 Certificate { get; }
    public RSA Key { get; }
    public string Pem { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// Loads {name}.pem and {name}.key.pem from the folder, or creates them (with fingerprint.txt for the main CA).
    /// </summary>
    public static Ca LoadOrCreate(string folder, string name, string subject)
    {
        var certificateFile = Path.Combine(folder, name + ".pem");
        var keyFile = Path.Combine(folder, name + ".key.pem");
        var key = RSA.Create();
        if (File.Exists(certificateFile) && File.Exists(keyFile))
        {
            key.ImportFromPem(File.ReadAllText(keyFile));
            return new Ca(X509Certificate2.CreateFromPem(File.ReadAllText(certificateFile)), key);
        }

        key.KeySize = 2048;
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var ca = new Ca(X509CertificateLoader.LoadCertificate(created.RawData), key);
        Directory.CreateDirectory(folder);
        File.WriteAllText(certificateFile, ca.Pem);
        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        if (name == "ca")
        {
            File.WriteAllText(Path.Combine(folder, "fingerprint.txt"), ca.Fingerprint);
        }
        return ca;
    }

    /// <summary>
    /// A TLS server certificate for 127.0.0.1 and localhost, with its private key.
    /// </summary>
    public X509Certificate2 CreateServerCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var signed = Issue(request, TimeSpan.FromDays(365));
        using var withKey = signed.CopyWithPrivateKey(key);
        // Kestrel on some platforms needs a key that is not ephemeral: round-trip through PKCS#12.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// Signs the client's public key (PEM, or base64 DER SubjectPublicKeyInfo) into a client certificate for the DN.
    /// </summary>
    public string SignClientCertificate(string publicKey, string distinguishedName, TimeSpan lifetime)
    {
        using var key = RSA.Create();
        if (publicKey.Contains("-----BEGIN"))
        {
            key.ImportFromPem(publicKey);
        }
        else
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        }
        var request = new CertificateRequest(new X500DistinguishedName(distinguishedName), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var certificate = Issue(request, lifetime);
        return certificate.ExportCertificatePem();
    }

    private X509Certificate2 Issue(CertificateRequest request, TimeSpan lifetime)
    {
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));
        var notAfter = DateTimeOffset.UtcNow.Add(lifetime);
        if (notAfter > Certificate.NotAfter)
        {
            notAfter = Certificate.NotAfter;
        }
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        return request.Create(Certificate.SubjectName, X509SignatureGenerator.CreateForRSA(Key, RSASignaturePadding.Pkcs1), DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial);
    }
}
