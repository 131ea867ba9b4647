using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The code (or FIDO2 PIN) of the second factor at sign-in.
/// </summary>
public class LoginMfaCodeContract
{
    [JsonPropertyName("pin")] public string? Pin { get; set; }
}
