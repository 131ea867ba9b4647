/*
 * The serializable shape of settings.json, with camelCase JSON names. The user's choices (profile,
 * admin-controlled profiles, flags, confirmed messages) sit beside deployment values (isService,
 * isWeb, defaultProfiles, controllerUrl, timeoutSettings). SettingsManager exposes the deployment
 * values read-only and carries them over on Wipe.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App;

/// <summary>
/// The settings file of SettingsManager.
/// </summary>
public class SettingsContract
{
    [JsonPropertyName("profile")]
    public string Profile { get; set; }

    [JsonPropertyName("profilesControlledByAdminCollectives")]
    public List<string> ProfilesControlledByAdminCollectives { get; set; } = new();

    [JsonPropertyName("autoSaml")]
    public bool AutoSaml { get; set; }

    [JsonPropertyName("noIntroMessage")]
    public bool NoIntroMessage { get; set; }

    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; }

    [JsonPropertyName("keepCredentials")]
    public bool KeepCredentials { get; set; }

    [JsonPropertyName("pinCaching")]
    public bool PinCaching { get; set; }

    /// <summary>
    /// Keyed by collective; each entry holds the last message confirmed for it.
    /// </summary>
    [JsonPropertyName("confirmedMessagesOfTheDay")]
    public Dictionary<string, string> ConfirmedMessagesOfTheDay { get; set; } = new();

    [JsonPropertyName("isService")]
    public bool IsService { get; set; }

    [JsonPropertyName("isWeb")]
    public bool IsWeb { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null when the file leaves it out, which callers read as no
    /// default profiles.
    /// </summary>
    [JsonPropertyName("defaultProfiles")]
    public List<string> DefaultProfiles { get; set; }

    [JsonPropertyName("controllerUrl")]
    public string ControllerUrl { get; set; }

    [JsonPropertyName("timeoutSettings")]
    public TimeoutSettings TimeoutSettings { get; set; } = new();

    [JsonPropertyName("uiControllerSettings")]
    public UiControllerSettingsContract UiControllerSettings { get; set; }
}
