using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the certificate PIN is cached.
/// </summary>
public class SetPinCachingContract
{
    [JsonPropertyName("pinCaching")] public bool PinCaching { get; set; }
}
