/*
 * Nested under otp in LoginContract: a one-time password and its state string.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OnBoardingOtp
{
    [JsonPropertyName("otp")] public string Otp { get; set; }
    [JsonPropertyName("state")] public string State { get; set; }
}
