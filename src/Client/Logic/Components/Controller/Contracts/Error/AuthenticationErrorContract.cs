using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// 401 body of the on-boarding OTP endpoint. FailureType "Login" means the first sign-in step
/// has expired.
/// </summary>
public class AuthenticationErrorContract : RestErrorContract
{
    [JsonPropertyName("failureType")] public string FailureType { get; set; }
}
