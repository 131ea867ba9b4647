using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether credentials are kept on sign-out.
/// </summary>
public class SetKeepCredentialsContract
{
    [JsonPropertyName("keepCredentials")] public bool KeepCredentials { get; set; }
}
