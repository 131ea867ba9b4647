using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// One entitlement of the user on a site, with the policies that granted it.
/// </summary>
public class EntitlementContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("policyNames")] public List<string> PolicyNames { get; set; } = new();
}
