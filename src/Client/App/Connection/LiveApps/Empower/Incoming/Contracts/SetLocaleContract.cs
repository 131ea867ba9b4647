using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The UI's locale, e.g. en-US.
/// </summary>
public class SetLocaleContract
{
    [JsonPropertyName("locale")] public string Locale { get; set; }
}
