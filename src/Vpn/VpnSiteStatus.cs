namespace Shared.Vpn;

/// <summary>
/// A site's tunnel: Connected once the TLS tunnel is open, Up once the gateway sent READY.
/// </summary>
public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}
