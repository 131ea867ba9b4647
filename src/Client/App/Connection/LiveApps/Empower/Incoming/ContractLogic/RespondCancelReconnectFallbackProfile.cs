using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stays on the fallback profile; a prompt with that id is dismissed.
/// </summary>
public class RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    protected override void Run() => StatusProvider.GetUserActionFromId(Contract.Id)?.Cancel();
}
