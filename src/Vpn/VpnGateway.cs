using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// A gateway of a deployed site. The app-health readings and the time it was last found dead are
/// kept while connecting and are not part of the deployment.
/// </summary>
public class VpnGateway
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; }

    [JsonPropertyName("port")]
    public int Port { get; set; }

    /// <summary>
    /// "dtls", "quic" or anything else for TLS.
    /// </summary>
    [JsonPropertyName("protocol")]
    public string Protocol { get; set; }

    [JsonPropertyName("weight")]
    public int Weight { get; set; }

    [JsonIgnore]
    public uint AppsTotal { get; set; }

    [JsonIgnore]
    public uint AppsUnhealthy { get; set; }

    [JsonIgnore]
    public DateTime AppsHealthTime { get; set; }

    [JsonIgnore]
    public DateTime DeadAt { get; set; }
}
