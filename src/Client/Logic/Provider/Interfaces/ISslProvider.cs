using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    /// <summary>
    /// Joins the signed certificate (PEM) with the key pair's private key into a base64 PKCS#12.
    /// </summary>
    string CreateCertificate(RsaKeyPair keyPair, string signedCertificate);
}
