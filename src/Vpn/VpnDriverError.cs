namespace Shared.Vpn;

/// <summary>
/// The error a tunnel connect reports through its out parameter (SslWrapper.shim_connect).
/// </summary>
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;

    public readonly string ToLogString() => $"error {(int)VpnErrorCode} ({VpnErrorCode})";
}
