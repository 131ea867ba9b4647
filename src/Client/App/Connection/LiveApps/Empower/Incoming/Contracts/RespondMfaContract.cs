using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The second-factor code (or FIDO2 PIN) the user gives for a prompt.
/// </summary>
public class RespondMfaContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("pin")] public string? Pin { get; set; }
}
