namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A push approval; SendPassword asks for the user's password in place of a code.
/// </summary>
public class PushOtp : OtpSeedWithTimeout
{
    public PushOtp(bool sendPassword, int timeout) : base(timeout)
    {
        SendPassword = sendPassword;
    }

    public bool SendPassword { get; }
}
