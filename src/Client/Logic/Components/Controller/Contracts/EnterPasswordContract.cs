/*
 * JSON body that sends a password together with the same identity proofs LoginContract carries
 * (SAML response, id token, signed data), plus a claim suffix and the provider id as a string.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class EnterPasswordContract
{
    [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; }
    [JsonPropertyName("samlResponse")] public string SamlResponse { get; set; }
    [JsonPropertyName("idToken")] public string IdToken { get; set; }
    [JsonPropertyName("signedData")] public SignedData SignedData { get; set; }
    [JsonPropertyName("password")] public string Password { get; set; }
    [JsonPropertyName("providerId")] public string ProviderId { get; set; }
}
