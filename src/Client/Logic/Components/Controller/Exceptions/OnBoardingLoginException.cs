namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The first on-boarding step has expired: sign-in must start again.
/// </summary>
public class OnBoardingLoginException : Exception
{
}
