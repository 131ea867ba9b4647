namespace Shared.Service.Exceptions;

/// <summary>
/// The identity provider cannot sign in without a user at a UI.
/// </summary>
public class ProviderNotSupportedException : Exception
{
    public ProviderNotSupportedException(string message) : base(message)
    {
    }
}
