namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the controller answered to an OTP initialisation: how the user is to prove the second factor.
/// </summary>
public interface IOtpSeed
{
}
