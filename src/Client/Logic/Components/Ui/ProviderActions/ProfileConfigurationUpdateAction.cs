namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to apply a profile configuration the controller sent.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    public ProfileConfigurationUpdateAction() : base(Guid.NewGuid().ToString(), null, null, null, false)
    {
    }

    public override string Type => "profileConfigurationUpdate";
}
