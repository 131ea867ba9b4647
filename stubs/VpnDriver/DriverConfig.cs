using System.Text.Json.Serialization;

namespace Shared.Stubs.VpnDriver;

/// <summary>
/// The VPN driver stand-in's JSON config file.
/// </summary>
public class DriverConfig
{
    /// <summary>
    /// TCP port on 127.0.0.1 for the client's JSON-RPC link; 0 picks a free one (see StandInVpnDriver.Port).
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; }
}
