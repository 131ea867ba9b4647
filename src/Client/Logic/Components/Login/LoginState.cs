namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Where a sign-in stands: Setup (controller not initialised), Login (waiting for the user), NeedsProcessing
/// (input to check), OnBoardingOtp (a second factor to enrol), LoggingIn (signed in).
/// </summary>
public enum LoginState
{
    Setup,
    Login,
    NeedsProcessing,
    OnBoardingOtp,
    LoggingIn
}
