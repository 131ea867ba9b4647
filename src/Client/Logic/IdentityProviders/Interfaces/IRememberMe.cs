namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// A provider whose user asked to stay signed in.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; }
}
