using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection;

/// <summary>
/// What the UI sends with ready: whether to sign in automatically and, from a web UI, the secure
/// storage blob it keeps.
/// </summary>
public class ReadyParams
{
    [JsonPropertyName("autoLogin")] public bool AutoLogin { get; set; }
    [JsonPropertyName("storedSettingsBlob")] public string? StoredSettingsBlob { get; set; }
}
