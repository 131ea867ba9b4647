using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// One control-channel JSON-RPC message between a site's gateway and the client, as the driver
/// carries it (`send-to` both ways, `send-to-error` without a message).
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("siteId")]
    public string SiteId { get; set; }

    /// <summary>
    /// A JsonDocument when sent; a JsonElement when received.
    /// </summary>
    [JsonPropertyName("message")]
    public object Message { get; set; }
}
