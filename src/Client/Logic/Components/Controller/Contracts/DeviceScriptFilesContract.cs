/*
 * JSON wrapper holding a list of device script files under the key data.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptFilesContract
{
    [JsonPropertyName("data")] public List<DeviceScriptFileContract> Data { get; set; }
}
