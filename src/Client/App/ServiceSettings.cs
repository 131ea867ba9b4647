using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Debug;

namespace Shared.Client.App;

/// <summary>
/// The service's start settings (the file named by the first argument); relative folders are taken
/// from the file's folder.
/// </summary>
public class ServiceSettings
{
    [JsonPropertyName("dataFolder")] public string DataFolder { get; set; } = "data";

    [JsonPropertyName("logLevel")]
    [JsonConverter(typeof(JsonStringEnumConverter<LogLevel>))]
    public LogLevel LogLevel { get; set; } = LogLevel.Info;

    /// <summary>
    /// Folder of the log file; none logs to standard error only.
    /// </summary>
    [JsonPropertyName("logFolder")] public string? LogFolder { get; set; }

    /// <summary>
    /// The UI's JSON-RPC port on 127.0.0.1.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; set; }

    [JsonPropertyName("clientType")]
    [JsonConverter(typeof(JsonStringEnumConverter<ClientType>))]
    public ClientType ClientType { get; set; }

    /// <summary>
    /// True tunnels through the in-process proxy instead of the VPN driver daemon.
    /// </summary>
    [JsonPropertyName("proxyMode")] public bool ProxyMode { get; set; }

    /// <summary>
    /// The VPN driver daemon's JSON-RPC port on 127.0.0.1.
    /// </summary>
    [JsonPropertyName("driverPort")] public int DriverPort { get; set; }

    public static ServiceSettings Load(string file)
    {
        var settings = JsonSerializer.Deserialize<ServiceSettings>(File.ReadAllText(file));
        var folder = Path.GetDirectoryName(Path.GetFullPath(file));
        settings.DataFolder = Path.GetFullPath(settings.DataFolder, folder);
        settings.LogFolder = settings.LogFolder == null ? null : Path.GetFullPath(settings.LogFolder, folder);
        return settings;
    }
}
