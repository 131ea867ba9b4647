using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The certificate PIN the user gives for a prompt.
/// </summary>
public class RespondCertificatePinContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("pin")] public string? Pin { get; set; }
}
