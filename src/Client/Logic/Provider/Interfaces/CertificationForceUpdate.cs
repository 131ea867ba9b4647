namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Which certificate the next controller pass must renew, if any.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}
