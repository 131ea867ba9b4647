using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Leaves the fallback profile: the group's preferred profiles are tried again, signing in by itself.
/// </summary>
public class RespondReconnectFallbackProfile(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    protected override void Run()
    {
        StatusProvider.GetUserActionFromId(Contract.Id)?.Cancel();
        StatusProvider.ShouldAutoLogin = true;
        StatusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        StatusProvider.SetupLogic.RefreshSelectedProfileAsync();
    }
}
