using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Profiles an admin collective sets for the client. Profiles holds profile links, the same
/// URLs a user would add.
/// </summary>
public class ProfileSettingsContract
{
    [JsonPropertyName("controlledByAdmin")] public bool ControlledByAdmin { get; set; }
    [JsonPropertyName("force")] public bool Force { get; set; }
    [JsonPropertyName("silent")] public bool Silent { get; set; }
    [JsonPropertyName("profiles")] public List<string> Profiles { get; set; } = new();

    public override string ToString() =>
        $"ControlledByAdmin={ControlledByAdmin}, Force={Force}, Silent={Silent}, Profiles={Profiles?.Count ?? 0}";
}
