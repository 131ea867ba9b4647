namespace Shared.Vpn;

/// <summary>
/// Errors the VPN driver reports, as JSON-RPC error codes and in site statuses.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    BadClientCertificate = 1,
    BadServerCertificate = 2,
    BadCACertificate = 3,
    ServerNameError = 4,
    CrlMissing = 5,
    CrlCertRevoked = 6
}
