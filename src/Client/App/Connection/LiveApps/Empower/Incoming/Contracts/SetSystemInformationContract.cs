using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// What the web client tells of the system it runs on.
/// </summary>
public class SetSystemInformationContract
{
    [JsonPropertyName("locale")] public string? Locale { get; set; }
    [JsonPropertyName("os")] public string? Os { get; set; }
    [JsonPropertyName("deviceId")] public string? DeviceId { get; set; }
    [JsonPropertyName("browser")] public BrowserInformation? Browser { get; set; }
    [JsonPropertyName("host")] public string? Host { get; set; }
}
