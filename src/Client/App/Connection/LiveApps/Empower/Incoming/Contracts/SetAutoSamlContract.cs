using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether SAML sign-in starts by itself.
/// </summary>
public class SetAutoSamlContract
{
    [JsonPropertyName("autoSaml")] public bool AutoSaml { get; set; }
}
