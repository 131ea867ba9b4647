using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Marks the user action as the one the user is answering.
/// </summary>
public class ActivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    protected override void Run()
    {
        FindUserAction<UserAction>(Contract.Id).Active = true;
        StatusProvider.SendCurrentState();
    }
}
