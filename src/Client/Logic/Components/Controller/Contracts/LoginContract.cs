using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Body of the sign-in requests. The identity provider fills in its own proof (password, SAML
/// response, OIDC id token or certificate-signed data).
/// </summary>
public class LoginContract
{
    [JsonPropertyName("providerName")] public string ProviderName { get; set; }
    [JsonPropertyName("username")] public string Username { get; set; }
    [JsonPropertyName("password")] public string Password { get; set; }
    [JsonPropertyName("samlResponse")] public string SamlResponse { get; set; }
    [JsonPropertyName("idToken")] public string IdToken { get; set; }
    [JsonPropertyName("signedData")] public SignedData SignedData { get; set; }
    [JsonPropertyName("deviceInfo")] public DeviceInfo DeviceInfo { get; set; }
    [JsonPropertyName("onBoardingCookie")] public string OnBoardingCookie { get; set; }
    [JsonPropertyName("otp")] public OnBoardingOtp Otp { get; set; }
}
