using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// What a contract logic gives back to the UI: success, or the error to show.
/// </summary>
public class ContractResult
{
    public static ContractResult Succeeded { get; } = new() { Success = true };

    public static ContractResult Failed(string error) => new() { Error = error };

    [JsonPropertyName("success")] public bool Success { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
}
