using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Profile links a collective configured, kept until they are applied.
/// </summary>
public class ProfileConfigurationsContract
{
    [JsonPropertyName("caFingerprint")] public string CaFingerprint { get; set; }
    [JsonPropertyName("controllerHost")] public string ControllerHost { get; set; }
    [JsonPropertyName("profiles")] public List<string> Profiles { get; set; } = new();
}
