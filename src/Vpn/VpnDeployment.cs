using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// What the proxy device deploys. Equal when the JSON forms are equal, so lists compare by their
/// elements in order.
/// </summary>
public class VpnDeployment
{
    [JsonPropertyName("sites")]
    public List<VpnSite> Sites { get; set; } = [];

    [JsonPropertyName("dnsServers")]
    public List<string> DnsServers { get; set; } = [];

    [JsonPropertyName("searchDomains")]
    public List<string> SearchDomains { get; set; } = [];

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("proxyAutoConfigUrlPersist")]
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public override bool Equals(object obj) => obj is VpnDeployment other && this.ToJson() == other.ToJson();

    public override int GetHashCode() => this.ToJson().GetHashCode();
}
