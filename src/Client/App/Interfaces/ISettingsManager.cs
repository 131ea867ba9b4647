using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The client's persisted settings. Setters persist at once.
/// </summary>
public interface ISettingsManager
{
    string ScriptsPath { get; }

    /// <summary>
    /// Id of the selected profile.
    /// </summary>
    string Profile { get; set; }

    /// <summary>
    /// CA fingerprints of the collectives whose admins control profiles.
    /// </summary>
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    bool AutoSaml { get; set; }
    bool NoIntroMessage { get; set; }
    bool AutoStart { get; set; }
    bool KeepCredentials { get; set; }
    bool PinCaching { get; set; }

    bool IsService { get; }
    bool IsWeb { get; }

    /// <summary>
    /// Profile URLs to create when no profile exists, or null.
    /// </summary>
    List<string> DefaultProfiles { get; }

    /// <summary>
    /// A profile URL to create when no profile exists, or null.
    /// </summary>
    string ControllerUrl { get; }

    TimeoutSettings TimeoutSettings { get; }

    /// <summary>
    /// The controller's client policy, kept for the UI.
    /// </summary>
    UiControllerSettingsContract UiControllerSettings { get; set; }

    void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message);

    /// <summary>
    /// Resets the user's choices; deployment settings stay.
    /// </summary>
    void Wipe();
}
