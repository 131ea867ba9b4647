using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The session's sites: the config to deploy (from the entitlement tokens) and the driver's
/// statuses of them.
/// </summary>
public interface ISiteStatusProvider
{
    event Action<SiteConfig> OnSiteConfigUpdated;

    /// <summary>
    /// While suspended, no tunnel may run.
    /// </summary>
    bool Suspended { get; }

    /// <summary>
    /// Null until there are entitlement tokens.
    /// </summary>
    SiteConfig SiteConfig { get; }

    Sites Sites { get; set; }

    /// <summary>
    /// Not suspended, a VPN certificate, a valid claims token and at least one site.
    /// </summary>
    bool ArePrerequisitesFulfilled();

    void SetAllSitesDisconnected();

    /// <summary>
    /// Asks the driver to drop the site's tunnel to this gateway, so that it tries another one.
    /// </summary>
    void AddDisconnectedGateway(DisconnectedGateway disconnectedGateway);

    /// <summary>
    /// Returns the gateways to drop and forgets them.
    /// </summary>
    List<DisconnectedGateway> PopDisconnectedGateways();

    /// <summary>
    /// The site's gateway reported the site's current gateways; they replace the token's list.
    /// </summary>
    void RelayGatewayConfig(string siteId, List<Gateway> gateways);
}
