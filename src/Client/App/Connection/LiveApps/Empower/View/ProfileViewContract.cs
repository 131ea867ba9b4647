/*
 * Names one profile in the UI's list by its extracted id, name and group, which is null when the
 * profile has no group.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

public class ProfileViewContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("group")] public string? Group { get; set; }
}
