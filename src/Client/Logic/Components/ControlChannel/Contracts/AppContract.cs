using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// An app a gateway offers.
/// </summary>
public class AppContract
{
    [JsonPropertyName("uri")]
    public string Uri { get; set; }
}
