using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A profile, by its id.
/// </summary>
public class SetProfileContract
{
    [JsonPropertyName("profile")] public string Profile { get; set; }
}
