namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// On-boarding needs a one-time password before sign-in can go on.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public string OtpMessage { get; set; }

    public string Username { get; set; }
}
