namespace Shared.Service.Exceptions;

/// <summary>
/// On-boarding a second factor needs a user at a UI.
/// </summary>
public class OnboardingProviderNotSupportedException : ProviderNotSupportedException
{
    public OnboardingProviderNotSupportedException(string message) : base(message)
    {
    }
}
