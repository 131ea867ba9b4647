using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Steps back: dismisses the user action with that id, or takes the sign-in back to its form.
/// </summary>
public class RespondUserActionBackLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    protected override void Run()
    {
        var action = StatusProvider.GetUserActionFromId(Contract.Id);
        if (action != null)
        {
            action.Cancel();
        }
        else
        {
            PendingAction<LoginAction>().SubmitWithLinks(goToLogin: true);
        }
    }
}
