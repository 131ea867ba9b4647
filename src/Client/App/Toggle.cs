using System.Text.Json.Serialization;

namespace Shared.Client.App;

/// <summary>
/// A policy switch: Unset leaves the local choice alone.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Toggle>))]
public enum Toggle
{
    [JsonStringEnumMemberName("unset")] Unset,
    [JsonStringEnumMemberName("enabled")] Enabled,
    [JsonStringEnumMemberName("disabled")] Disabled
}
