using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// A VPN driver as VpnDriverLogic drives it. Connect, SetLogLevel and SynchronizeSiteConfig throw
/// IOException when the driver link fails.
/// </summary>
public interface IVpnDriver
{
    event SiteStatusChangedDelegate OnSiteStatusChanged;
    event ErrorDelegate OnError;
    event ConnectionChangedDelegate OnConnectionChanged;
    event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    string DriverName { get; }
    bool Connected { get; }

    /// <summary>
    /// True from Connect until a site config has been deployed.
    /// </summary>
    bool OutOfSync { get; }

    void Connect();
    void Close();
    void SetLogLevel(LogLevel logLevel);

    /// <summary>
    /// Deploys the config when it differs from the one last deployed.
    /// </summary>
    void SynchronizeSiteConfig(SiteConfig siteConfig);

    void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);

    /// <summary>
    /// Asks the driver to write extra diagnostics to its log.
    /// </summary>
    void LogExtraInfo();
}
