/*
 * Carries a device's id, machine name and platform, serialized under the JSON names deviceId,
 * machineName and platform.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.DeviceClaims.Interfaces;

public class DeviceInfo
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; }
    [JsonPropertyName("machineName")] public string MachineName { get; set; }
    [JsonPropertyName("platform")] public string Platform { get; set; }
}
