using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn;

/// <summary>
/// Maps the client's site config to what the proxy device deploys, and the device's site states
/// back to site statuses.
/// </summary>
public static class SiteConfigToDeploy
{
    /// <summary>
    /// One VpnSite per site, named by the site id. Gateway addresses "host:port"
    /// are split; without a port (or for a bare IPv6 address), 443. Empty IPs become null (not allocated).
    /// </summary>
    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig) => new()
    {
        Sites = (siteConfig.Sites ?? []).Select(site => new VpnSite
        {
            Name = site.Id,
            Ip4 = string.IsNullOrEmpty(site.AllocatedIpv4) ? null : site.AllocatedIpv4,
            Ip6 = string.IsNullOrEmpty(site.AllocatedIpv6) ? null : site.AllocatedIpv6,
            Routes = site.Routes ?? [],
            ExcludedRoutes = site.ExcludedRoutes ?? [],
            Gateways = (site.Gateways ?? []).Select(gateway =>
            {
                var (host, port) = SplitAddress(gateway.Address);
                return new VpnGateway { Id = gateway.Id, Hostname = host, Port = port, Protocol = gateway.Protocol ?? "", Weight = gateway.Weight };
            }).ToList(),
            SpaConfigWithMode = site.SpaConfigWithMode,
            EntitlementBasedRouting = site.EntitlementBasedRouting
        }).ToList()
    };

    /// <summary>
    /// The status entry of the site: Up is "connected", Connected (tunnel open, no READY yet)
    /// "connecting" and Down "disconnected".
    /// </summary>
    public static IEnumerable<KeyValuePair<string, SiteStatus>> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost,
        string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        yield return new KeyValuePair<string, SiteStatus>(site, new SiteStatus
        {
            Status = status switch
            {
                VpnSiteStatus.Up => "connected",
                VpnSiteStatus.Connected => "connecting",
                _ => "disconnected"
            },
            GatewayId = gatewayId,
            Host = gatewayHost,
            Ip = gatewayIp,
            VpnErrorCode = vpnErrorCode
        });
    }

    private static (string Host, int Port) SplitAddress(string address)
    {
        address ??= "";
        var colon = address.LastIndexOf(':');
        return colon > 0 && address.IndexOf(':') == colon
            ? (address[..colon], int.Parse(address[(colon + 1)..]))
            : (address, 443);
    }
}
