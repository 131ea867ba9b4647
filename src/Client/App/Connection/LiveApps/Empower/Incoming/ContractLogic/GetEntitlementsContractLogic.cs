using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the UI the current session's entitlements.
/// </summary>
public class GetEntitlementsContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    protected override void Run() => Result = StatusProvider.SessionDetailsHandler.GetEntitlementsContracts();
}
