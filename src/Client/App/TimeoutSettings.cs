using System.Text.Json.Serialization;

namespace Shared.Client.App;

public class TimeoutSettings
{
    /// <summary>
    /// Seconds a logged-in session may show Connecting before it shows the sites as they are.
    /// </summary>
    [JsonPropertyName("connectingStatusTimeout")]
    public int ConnectingStatusTimeout { get; set; } = 30;
}
