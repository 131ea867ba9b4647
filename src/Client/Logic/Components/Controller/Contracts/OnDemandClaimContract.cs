using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A check the controller asks the device to run; its result goes into the device claims under Name.
/// Parameter is the file path, process or service name, registry key, or script name (runScript);
/// Args and Timeout (seconds) are for runScript only.
/// </summary>
public class OnDemandClaimContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("command")] public string Command { get; set; }
    [JsonPropertyName("parameter")] public string Parameter { get; set; }
    [JsonPropertyName("args")] public string Args { get; set; }
    [JsonPropertyName("timeout")] public int Timeout { get; set; }

    public override string ToString() => Command;
}
