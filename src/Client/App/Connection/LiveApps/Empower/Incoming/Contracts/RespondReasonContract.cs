using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The reason the user gives for a reason prompt.
/// </summary>
public class RespondReasonContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}
