using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A FIDO2 challenge to register a new credential or to sign with an existing one.
/// </summary>
public class FIDO2Otp : IOtpSeed
{
    public FIDO2Otp(string challenge, bool isRegistrationFlow)
    {
        Challenge = challenge;
        IsRegistrationFlow = isRegistrationFlow;
    }

    public string Challenge { get; }
    public bool IsRegistrationFlow { get; }

    /// <summary>
    /// Lets the authenticator answer the challenge for the relying party (the controller host). Returns the
    /// authenticator's result code; the answer is what goes to the controller as the OTP.
    /// </summary>
    public int CreateAnswer(string rpId, string? pin, out string answer) =>
        IsRegistrationFlow
            ? Fido2Wrapper.shim_fido2_make_credential(rpId, Challenge, pin, out answer)
            : Fido2Wrapper.shim_fido2_get_assertion(rpId, Challenge, pin, out answer);
}
