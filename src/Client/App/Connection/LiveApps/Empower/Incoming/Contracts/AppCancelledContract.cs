using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The app prompt the user cancelled, if it has an id.
/// </summary>
public class AppCancelledContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
}
