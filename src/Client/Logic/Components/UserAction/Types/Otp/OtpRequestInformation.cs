/*
 * Holds one OTP answer as UserActionLifeCycleLogic builds it from the prompt and the seed;
 * ToString masks the code for logs.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The answer to an OTP remedy as it goes to the controller.
/// </summary>
public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; init; }
    /// <summary>
    /// Either the typed code or the FIDO2 authenticator's answer; ToString prints *** for any
    /// non-empty value and nothing for null or empty.
    /// </summary>
    public string? Otp { get; set; }
    public string? State { get; init; }
    public bool SendPassword { get; init; }
    public bool Push { get; init; }
    public bool FIDO2 { get; init; }
    /// <summary>
    /// Seconds taken from an OtpSeedWithTimeout seed, and 0 for any other seed.
    /// </summary>
    public int Timeout { get; init; }

    public override string ToString()
    {
        return $"RemedyProperties: {RemedyProperties}, Push: {Push}, FIDO2: {FIDO2}, SendPassword: {SendPassword}, " +
               $"State: {State}, Timeout: {Timeout}, Otp: {(string.IsNullOrEmpty(Otp) ? "" : "***")}";
    }
}
