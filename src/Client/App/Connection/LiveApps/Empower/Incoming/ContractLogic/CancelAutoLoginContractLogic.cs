using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stops signing in by itself and shows the sign-in form.
/// </summary>
public class CancelAutoLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    protected override void Run()
    {
        StatusProvider.ShouldAutoLogin = false;
        StatusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.SetAutoLoginOngoingIfApplicable(false);
        StatusProvider.SendCurrentState();
    }
}
