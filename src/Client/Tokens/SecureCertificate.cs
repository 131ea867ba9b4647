using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// A client certificate with private key the user signs in with; Id is its thumbprint. Pin is the
/// cached PIN of the key, if the user gave one.
/// </summary>
public class SecureCertificate
{
    private readonly X509Certificate2 _certificate;

    public SecureCertificate(X509Certificate2 certificate)
    {
        _certificate = certificate;
    }

    public string Id => _certificate.Thumbprint;

    public string Name => _certificate.GetNameInfo(X509NameType.SimpleName, false);

    public string? Pin { get; set; }

    public void RemoveCertificatePin()
    {
        Pin = null;
    }

    /// <summary>
    /// Signs the current UTC time (ISO 8601) with the private key (RSA PKCS#1 or ECDSA, SHA-256) and
    /// sends the PEM certificate along. Keys held in software take no PIN, so pin is not used by them.
    /// Throws CryptographicException when the key cannot sign.
    /// </summary>
    public SignedData CreateSignedData(string? pin)
    {
        var data = DateTime.UtcNow.ToString("o");
        var bytes = Encoding.UTF8.GetBytes(data);
        byte[] signature;
        using (var rsa = _certificate.GetRSAPrivateKey())
        using (var ecdsa = rsa == null ? _certificate.GetECDsaPrivateKey() : null)
        {
            signature = rsa?.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                        ?? ecdsa?.SignData(bytes, HashAlgorithmName.SHA256)
                        ?? throw new CryptographicException($"Certificate '{Id}' has no RSA or ECDSA private key.");
        }

        return new SignedData
        {
            Data = data,
            Signature = Convert.ToBase64String(signature),
            Certificate = _certificate.ExportCertificatePem()
        };
    }
}
