/*
 * Builds a Site from the site and token sections of an entitlement token, copying gateways and
 * connection brokers into their own types and passing the SPA configuration through unchanged.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        // The site id is taken from the site Name, not from SiteInfo.Id.
        var id = entitlementToken.SiteInfo.Name;
        // Missing route lists become empty lists, so Site never receives null routes.
        var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();

        var ipv4Address = entitlementToken.TokenInfo.AllocatedIpv4;
        var ipv6Address = entitlementToken.TokenInfo.AllocatedIpv6;

        // Each gateway's VPN protocol enum is stored as its lowercased name.
        var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Gateway(gatewayInfo.Name,
            gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
        var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers.Select(broker =>
            new ConnectionBroker(broker.Name, broker.Host)).ToList();
        return new Site(id, ipv4Address, ipv6Address, gateways, connectionBrokers,
            entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
    }
}
