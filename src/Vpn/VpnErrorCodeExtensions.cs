namespace Shared.Vpn;

public static class VpnErrorCodeExtensions
{
    /// <summary>
    /// True when the gateway refused the client's VPN certificate, so a new one is needed.
    /// </summary>
    public static bool IsBadClientCertificate(this VpnErrorCode code) => code == VpnErrorCode.BadClientCertificate;
}
