using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Marks the user action as no longer being answered.
/// </summary>
public class DeactivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    protected override void Run()
    {
        FindUserAction<UserAction>(Contract.Id).Active = false;
        StatusProvider.SendCurrentState();
    }
}
