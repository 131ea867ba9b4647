using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The app shortcut the user opens.
/// </summary>
public class AppTriggeredContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}
