using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Dismisses the app prompt with that id; without an id nothing is pending to dismiss.
/// </summary>
public class AppCancelledContractLogic(AppCancelledContract contract) : ContractLogic<AppCancelledContract>(contract)
{
    protected override void Run() => StatusProvider.GetUserActionFromId(Contract.Id)?.Cancel();
}
