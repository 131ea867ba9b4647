using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// An external (SAML/OIDC) sign-in, tied to the UI instance that opens the browser.
/// </summary>
public class LoginSamlContract
{
    [JsonPropertyName("liveAppInstance")] public Guid LiveAppInstance { get; set; }
    [JsonPropertyName("switchUser")] public bool SwitchUser { get; set; }
}
