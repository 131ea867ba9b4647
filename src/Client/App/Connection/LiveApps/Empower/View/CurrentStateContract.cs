/*
 * Builds the whole UI state in one pass from the StatusProvider: connection status, the profiles
 * and the selected one, pending actions, settings together with the controller's policy, and
 * session details. EmpowerNotifications calls From when it sends currentState, so each
 * notification shows the provider as it stands at that moment.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// Everything the UI shows, sent as one currentState notification.
/// </summary>
public class CurrentStateContract
{
    /// <summary>
    /// This is the status's ToString text, not a number.
    /// </summary>
    [JsonPropertyName("connectionStatus")] public string ConnectionStatus { get; set; }
    [JsonPropertyName("profiles")] public List<ProfileViewContract> Profiles { get; set; }
    /// <summary>
    /// It is null when no profile is selected; otherwise it holds the same kind of ExtractedId that
    /// Profiles' entries carry.
    /// </summary>
    [JsonPropertyName("selectedProfile")] public string? SelectedProfile { get; set; }
    [JsonPropertyName("pendingActions")] public List<PendingActionViewContract> PendingActions { get; set; }
    [JsonPropertyName("settings")] public SettingsViewContract Settings { get; set; }
    [JsonPropertyName("sessionDetails")] public SessionDetails SessionDetails { get; set; }

    /// <summary>
    /// A profile without a grouping gets a null Group, and missing controller settings give every
    /// toggle Unset.
    /// </summary>
    public static CurrentStateContract From(StatusProvider statusProvider)
    {
        // AppSettings is read once and shared by the profile list, the selection and the settings.
        var appSettings = statusProvider.AppSettings;
        return new CurrentStateContract
        {
            ConnectionStatus = statusProvider.ConnectionStatus.ToString(),
            Profiles = appSettings.Setup.Profiles.Select(profile => new ProfileViewContract
            {
                Id = profile.ExtractedId, Name = profile.Name, Group = profile.Grouping?.Name
            }).ToList(),
            SelectedProfile = appSettings.Setup.SelectedProfile?.ExtractedId,
            PendingActions = statusProvider.GetPendingConsumerActions().Select(PendingActionViewContract.From).ToList(),
            Settings = new SettingsViewContract
            {
                AutoSaml = appSettings.AutoSaml, AutoStart = appSettings.AutoStart, KeepCredentials = appSettings.KeepCredentials,
                PinCaching = appSettings.PinCaching, NoIntroMessage = appSettings.NoIntroMessage,
                Controller = UiControllerSettingsContract.FromControllerSettings(statusProvider.ClientSettings)
            },
            SessionDetails = statusProvider.SessionDetailsHandler.SessionDetails
        };
    }
}
