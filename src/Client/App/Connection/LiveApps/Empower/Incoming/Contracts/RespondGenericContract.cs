using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The answer to a user action with that id, or no id.
/// </summary>
public class RespondGenericContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}
