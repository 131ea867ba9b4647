using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A controller URL or provisioning link, and whether to sign in by itself once its profile exists.
/// </summary>
public class UrlContract
{
    [JsonPropertyName("url")] public string Url { get; set; }
    [JsonPropertyName("autoLogin")] public bool AutoLogin { get; set; }
}
