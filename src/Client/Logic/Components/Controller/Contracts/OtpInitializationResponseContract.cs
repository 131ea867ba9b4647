using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// OTP seed from the controller. Type is "Secret", "RadiusChallenge", "Push" or "Fido2"; any
/// other value means the user is already enrolled.
/// </summary>
public class OtpInitializationResponseContract
{
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("secret")] public string Secret { get; set; }
    [JsonPropertyName("barcode")] public string Barcode { get; set; }
    [JsonPropertyName("otpAuthUrl")] public string OtpAuthUrl { get; set; }
    [JsonPropertyName("inputType")] public string InputType { get; set; }
    [JsonPropertyName("responseMessage")] public string ResponseMessage { get; set; }
    [JsonPropertyName("state")] public string State { get; set; }
    [JsonPropertyName("timeout")] public int Timeout { get; set; }
    [JsonPropertyName("sendPassword")] public bool SendPassword { get; set; }
    [JsonPropertyName("challenge")] public string Challenge { get; set; }
    [JsonPropertyName("isRegistrationFlow")] public bool IsRegistrationFlow { get; set; }
}
