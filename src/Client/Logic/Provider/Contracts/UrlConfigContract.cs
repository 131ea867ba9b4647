/*
 * The JSON shape of the settings read from a controller URL or provisioning link; the attributes
 * fix the camel-case property names that System.Text.Json reads and writes.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Provider.Contracts;

/// <summary>
/// What a controller URL or provisioning link carries besides the controller address.
/// </summary>
public class UrlConfigContract
{
    /// <summary>
    /// The fingerprint of the controller's CA; only the next CA's fingerprint, below, is declared
    /// nullable.
    /// </summary>
    [JsonPropertyName("caFingerprint")] public string CaFingerprint { get; set; }
    [JsonPropertyName("nextCaFingerprint")] public string? NextCaFingerprint { get; set; }
    [JsonPropertyName("identityProvider")] public string IdentityProviderName { get; set; }
    [JsonPropertyName("profileName")] public string? ProfileName { get; set; }
    [JsonPropertyName("spa")] public SpaConfig? Spa { get; set; }
    [JsonPropertyName("grouping")] public Grouping? Grouping { get; set; }
}
