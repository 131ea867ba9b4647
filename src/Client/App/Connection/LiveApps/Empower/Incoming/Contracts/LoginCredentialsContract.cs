using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A username and password sign-in, or one with the stored credentials.
/// </summary>
public class LoginCredentialsContract
{
    [JsonPropertyName("username")] public string Username { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    [JsonPropertyName("rememberMe")] public bool RememberMe { get; set; }
    [JsonPropertyName("useStoredCredentials")] public bool UseStoredCredentials { get; set; }
}
