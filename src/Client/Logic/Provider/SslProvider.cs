using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Makes the VPN client key pair and packs the controller-signed certificate with its key.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;

    public RsaKeyPair GenerateKeyPair()
    {
        using var rsa = RSA.Create(KeySize);
        return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// Returns base64 PKCS#12 without a password, holding the certificate and the private key.
    /// </summary>
    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        using var certificate = X509Certificate2.CreateFromPem(signedCertificate, keyPair.PrivateKey);
        return Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
    }
}
