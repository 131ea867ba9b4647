using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// 412 body of the authentication endpoint; OtpRequired asks for OTP on-boarding.
/// </summary>
public class OnBoardingRestErrorContract : RestErrorContract
{
    [JsonPropertyName("otpRequired")] public bool OtpRequired { get; set; }
    [JsonPropertyName("otpMessage")] public string OtpMessage { get; set; }
    [JsonPropertyName("username")] public string Username { get; set; }
}
