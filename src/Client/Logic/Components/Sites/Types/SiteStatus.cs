using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site's tunnel as the driver reports it.
/// </summary>
public class SiteStatus
{
    /// <summary>
    /// "connected", "connecting" or "disconnected".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "disconnected";

    /// <summary>
    /// The gateway (its name) the tunnel goes to.
    /// </summary>
    [JsonPropertyName("gatewayId")]
    public string GatewayId { get; set; }

    [JsonPropertyName("host")]
    public string Host { get; set; }

    [JsonPropertyName("ip")]
    public string Ip { get; set; }

    [JsonPropertyName("errorCode")]
    public VpnErrorCode VpnErrorCode { get; set; }

    [JsonIgnore]
    public SiteState SiteState => Status switch
    {
        "connected" => SiteState.Connected,
        "connecting" => SiteState.Connecting,
        _ => SiteState.Disconnected
    };

    public override string ToString() => $"{Status} via '{GatewayId}' {Host} ({Ip}), error {VpnErrorCode}";
}
