using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Payload of a "Verified DNS Names" JWT: host names, or SHA-256 hashes of them, that may serve
/// device scripts.
/// </summary>
public class VerifiedDnsNamesContract
{
    [JsonPropertyName("expiration")] public DateTime Expiration { get; set; }
    [JsonPropertyName("names")] public List<string> Names { get; set; } = new();
    [JsonPropertyName("hashes")] public List<string> Hashes { get; set; } = new();
}
