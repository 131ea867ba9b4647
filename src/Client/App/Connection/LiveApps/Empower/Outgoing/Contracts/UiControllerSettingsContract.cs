using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The controller's client policy as the UI gets it: a toggle other than Unset locks that choice.
/// </summary>
public class UiControllerSettingsContract
{
    [JsonPropertyName("keepMeSignedIn")] public Toggle KeepMeSignedIn { get; set; }
    [JsonPropertyName("samlAutoSignIn")] public Toggle SamlAutoSignIn { get; set; }
    [JsonPropertyName("autoStart")] public Toggle AutoStart { get; set; }

    /// <summary>
    /// No settings give every toggle Unset.
    /// </summary>
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings? settings) => new()
    {
        KeepMeSignedIn = settings?.KeepMeSignedIn ?? Toggle.Unset,
        SamlAutoSignIn = settings?.SamlAutoSignIn ?? Toggle.Unset,
        AutoStart = settings?.AutoStart ?? Toggle.Unset
    };
}
