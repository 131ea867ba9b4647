using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Payload of an entitlement token JWT: one site, the addresses allocated on it and the user's
/// entitlements there. Expiration is in Unix seconds.
/// </summary>
public class EntitlementTokenPayload
{
    [JsonPropertyName("jti")] public string TokenId { get; set; }
    [JsonPropertyName("exp")] public long? Expiration { get; set; }
    [JsonPropertyName("allocatedIpv4")] public string AllocatedIpv4 { get; set; }
    [JsonPropertyName("allocatedIpv6")] public string AllocatedIpv6 { get; set; }
    [JsonPropertyName("site")] public SiteInfo Site { get; set; }
    [JsonPropertyName("entitlements")] public List<EntitlementContract> Entitlements { get; set; } = new();
}
