using System.Text.Json.Serialization;

namespace Shared.Stubs.Gateway;

/// <summary>
/// The gateway stand-in's JSON config file.
/// </summary>
public class GatewayConfig
{
    /// <summary>
    /// TCP port on 127.0.0.1; 0 picks a free one (see StandInGateway.Port).
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; }

    /// <summary>
    /// Host name put in the server certificate beside "localhost" and 127.0.0.1.
    /// </summary>
    [JsonPropertyName("hostName")]
    public string HostName { get; set; } = "localhost";

    /// <summary>
    /// Data folder of the controller stand-in, holding ca.pem and ca.key.pem. A relative path is
    /// taken from the folder of the config file.
    /// </summary>
    [JsonPropertyName("controllerDataFolder")]
    public string ControllerDataFolder { get; set; }
}
