/*
 * JSON body sending a one-time password for a provider; RadiusOtpContract extends it with a state
 * field.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpContract
{
    [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; }
    [JsonPropertyName("otp")] public string Otp { get; set; }
    [JsonPropertyName("providerId")] public Guid ProviderId { get; set; }
}
