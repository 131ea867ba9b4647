using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// A site's SPA settings together with the SPA mode the tunnel uses.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; }
}
