using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// JSON body of a controller error reply.
/// </summary>
public class RestErrorContract
{
    [JsonPropertyName("message")] public string Message { get; set; }
}
