using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The setup file: the profiles, the collectives' pending profile configurations, and whether the
/// user gave approval.
/// </summary>
public class SetupContract
{
    [JsonPropertyName("profiles")] public List<ProfileContract> Profiles { get; set; } = new();
    [JsonPropertyName("profileConfigurations")] public List<ProfileConfigurationsContract> ProfileConfigurations { get; set; } = new();
    [JsonPropertyName("userApproved")] public bool UserApproved { get; set; }
}
