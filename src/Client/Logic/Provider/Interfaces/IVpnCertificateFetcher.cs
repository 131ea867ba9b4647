namespace Shared.Client.Logic.Provider.Interfaces;

public interface IVpnCertificateFetcher
{
    /// <summary>
    /// Has the controller sign the public key (PEM); returns the certificate (PEM) or null.
    /// </summary>
    string SignVpnCertificate(string rsaPublicKey);
}
