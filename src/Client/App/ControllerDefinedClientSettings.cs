/*
 * Holds the controller's three client policy toggles, read from camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App;

/// <summary>
/// Client policy toggles the controller sends with authorization.
/// </summary>
public class ControllerDefinedClientSettings
{
    [JsonPropertyName("keepMeSignedIn")] public Toggle KeepMeSignedIn { get; set; }
    [JsonPropertyName("samlAutoSignIn")] public Toggle SamlAutoSignIn { get; set; }
    [JsonPropertyName("autoStart")] public Toggle AutoStart { get; set; }

    /// <summary>
    /// Renders all three toggles as name=value pairs, for example KeepMeSignedIn=Unset,
    /// SamlAutoSignIn=Unset, AutoStart=Unset.
    /// </summary>
    public override string ToString() =>
        $"KeepMeSignedIn={KeepMeSignedIn}, SamlAutoSignIn={SamlAutoSignIn}, AutoStart={AutoStart}";
}
