using System.Text.Json.Serialization;
using Shared.Client.Tokens.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The user's entitlements on one site, as the UI lists them.
/// </summary>
public class SiteEntitlementsContract
{
    [JsonPropertyName("site")] public string Site { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("entitlements")] public List<EntitlementContract> Entitlements { get; set; } = new();
}
