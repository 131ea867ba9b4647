using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An OTP answering a RADIUS challenge. Sent through a variable of type OtpContract, so it must be
/// serialized by its runtime type.
/// </summary>
public class RadiusOtpContract : OtpContract
{
    [JsonPropertyName("state")] public string State { get; set; }
}
