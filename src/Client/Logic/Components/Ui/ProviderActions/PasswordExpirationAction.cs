namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns that the password expires soon; the UI acknowledges it like any message.
/// </summary>
public class PasswordExpirationAction : DisplayMessageAction
{
    public PasswordExpirationAction(string message, DateTime expires)
        : base(Guid.NewGuid().ToString(), message, null)
    {
        Expires = expires;
    }

    public DateTime Expires { get; }

    public override string Type => "passwordExpiration";
}
