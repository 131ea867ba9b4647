using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    /// <summary>
    /// SHA-256 of the DER certificate in the PEM text, as lower-case hex.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string pemCertificate)
    {
        using var certificate = X509Certificate2.CreateFromPem(pemCertificate);
        return Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
    }
}
