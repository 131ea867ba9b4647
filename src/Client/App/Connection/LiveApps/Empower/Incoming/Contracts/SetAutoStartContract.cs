using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the client starts with the system.
/// </summary>
public class SetAutoStartContract
{
    [JsonPropertyName("autoStart")] public bool AutoStart { get; set; }
}
