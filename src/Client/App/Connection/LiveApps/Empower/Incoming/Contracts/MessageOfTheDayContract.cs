using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The message of the day the user confirmed.
/// </summary>
public class MessageOfTheDayContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
}
