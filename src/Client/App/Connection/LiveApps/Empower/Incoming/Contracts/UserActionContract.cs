using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A user action, by its id.
/// </summary>
public class UserActionContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}
