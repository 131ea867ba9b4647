using Shared.Utility.Types;

namespace Shared.Vpn;

/// <summary>
/// The operating system's proxy settings (PAC URL, HTTP proxy, exceptions), read and written.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
