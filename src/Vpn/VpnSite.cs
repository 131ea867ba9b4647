using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn;

/// <summary>
/// A site of a deployment: its client IPs (null when not allocated), routes and gateways.
/// </summary>
public class VpnSite
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("ip4")]
    public string Ip4 { get; set; }

    [JsonPropertyName("ip6")]
    public string Ip6 { get; set; }

    [JsonPropertyName("routes")]
    public List<string> Routes { get; set; } = [];

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; set; } = [];

    [JsonPropertyName("gateways")]
    public List<VpnGateway> Gateways { get; set; } = [];

    [JsonPropertyName("spaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }
}
