using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Clears the error shown on the pending login form.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    protected override void Run()
    {
        StatusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();
        StatusProvider.SendCurrentState();
    }
}
