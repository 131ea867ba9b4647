using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The password the user gives for a prompt.
/// </summary>
public class RespondCredentialsContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
}
