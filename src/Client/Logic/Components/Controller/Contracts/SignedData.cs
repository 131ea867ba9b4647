using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Proof of a client certificate: Data signed with the certificate's private key.
/// </summary>
public class SignedData
{
    [JsonPropertyName("data")] public string Data { get; set; }
    [JsonPropertyName("signature")] public string Signature { get; set; }
    [JsonPropertyName("certificate")] public string Certificate { get; set; }
}
