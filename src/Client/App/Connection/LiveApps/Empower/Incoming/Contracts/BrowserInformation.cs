/*
 * Carries the browser and device details that the web client reports inside the system information
 * it sends.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class BrowserInformation
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; }
    [JsonPropertyName("engine")] public string Engine { get; set; }
    [JsonPropertyName("timeZone")] public string TimeZone { get; set; }
    [JsonPropertyName("deviceType")] public string DeviceType { get; set; }
    [JsonPropertyName("cpuArch")] public string CpuArch { get; set; }
    /// <summary>
    /// A field missing from the JSON keeps its default, which is false, 0 or null.
    /// </summary>
    [JsonPropertyName("isJavaEnabled")] public bool IsJavaEnabled { get; set; }
    [JsonPropertyName("screenWidth")] public int ScreenWidth { get; set; }
    [JsonPropertyName("screenHeight")] public int ScreenHeight { get; set; }
    /// <summary>
    /// This is null rather than an empty array when the JSON has no plugins array.
    /// </summary>
    [JsonPropertyName("plugins")] public string[] Plugins { get; set; }
}
