/*
 * JSON body for an OTP seed request: the user's current password and the provider id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    [JsonPropertyName("userPassword")] public string UserPassword { get; set; }
    [JsonPropertyName("providerId")] public string ProviderId { get; set; }
}
