using Shared.Utility.Types;

namespace Shared.Vpn;

/// <summary>
/// For systems whose proxy settings are not managed: no proxy is configured, and changes are
/// not applied.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig config)
    {
    }
}
