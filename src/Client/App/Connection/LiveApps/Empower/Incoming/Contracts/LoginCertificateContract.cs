using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A certificate sign-in step: the certificate, its PIN, a cancelled PIN prompt or a refreshed list.
/// </summary>
public class LoginCertificateContract
{
    [JsonPropertyName("thumbprint")] public string? Thumbprint { get; set; }
    [JsonPropertyName("pin")] public string? Pin { get; set; }
    [JsonPropertyName("cancelPin")] public bool CancelPin { get; set; }
    [JsonPropertyName("refresh")] public bool Refresh { get; set; }
}
