namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The identity provider needs the user to sign in again; OnRenewed runs once it holds fresh credentials.
/// </summary>
public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(Action onRenewed)
    {
        OnRenewed = onRenewed;
    }

    public Action OnRenewed { get; }
}
