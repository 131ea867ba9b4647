/*
 * Holds the host's operating system and machine details, set once through the constructor and
 * read-only after that. System.Text.Json writes them under the lower-camel-case names the
 * attributes give.
 */
using System.Text.Json.Serialization;

namespace Shared.Base.Types;

public class Os
{
    /// <summary>
    /// Each value is stored as given, with no check for null or empty strings.
    /// </summary>
    public Os(string name, string family, string version, string deviceType, string architecture, string machineName)
    {
        Name = name;
        Family = family;
        Version = version;
        DeviceType = deviceType;
        Architecture = architecture;
        MachineName = machineName;
    }

    [JsonPropertyName("name")] public string Name { get; }
    [JsonPropertyName("family")] public string Family { get; }
    [JsonPropertyName("version")] public string Version { get; }
    [JsonPropertyName("deviceType")] public string DeviceType { get; }
    [JsonPropertyName("architecture")] public string Architecture { get; }
    [JsonPropertyName("machineName")] public string MachineName { get; }
}
