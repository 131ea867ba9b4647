namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns that the password expires soon.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    public PasswordExpirationAction(string message, DateTime expires)
        : base(Guid.NewGuid().ToString(), message, null, null, false)
    {
        Expires = expires;
    }

    public DateTime Expires { get; }

    public override string Type => "passwordExpiration";
}
