using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The profile group a profile belongs to and its weight in it; weight 0 marks a fallback.
/// </summary>
public class Grouping
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("weight")] public int Weight { get; set; } = 1;
}
