using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Accepts the profile waiting for the user's approval, once the setup has taken it.
/// </summary>
public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : ContractLogic<VerifyUserApprovalContract>(contract)
{
    protected override void Run()
    {
        var accepted = StatusProvider.SetupLogic.AcceptUserApprovalAsync();
        WaitForSetup(accepted.OnCompleted, accepted.GetResult);
    }
}
