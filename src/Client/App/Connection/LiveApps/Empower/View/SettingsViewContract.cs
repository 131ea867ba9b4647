/*
 * Carries the user's stored choices from AppSettings with the controller's toggles beside them.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The user's choices and the controller's policy over them.
/// </summary>
public class SettingsViewContract
{
    [JsonPropertyName("autoSaml")] public bool AutoSaml { get; set; }
    [JsonPropertyName("autoStart")] public bool AutoStart { get; set; }
    /// <summary>
    /// Logout passes the inverse of this flag, so true keeps the stored credentials on sign-out.
    /// </summary>
    [JsonPropertyName("keepCredentials")] public bool KeepCredentials { get; set; }
    [JsonPropertyName("pinCaching")] public bool PinCaching { get; set; }
    [JsonPropertyName("noIntroMessage")] public bool NoIntroMessage { get; set; }
    /// <summary>
    /// CurrentStateContract always fills this in, even when there are no controller settings.
    /// </summary>
    [JsonPropertyName("controller")] public UiControllerSettingsContract Controller { get; set; }
}
