using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Creates and selects a profile from the URL, signing in by itself when asked; the UI gets the outcome once the
/// setup has created it.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    protected override void Run()
    {
        StatusProvider.ShouldAutoLogin = Contract.AutoLogin;
        var created = StatusProvider.SetupLogic.CreateNewProfileAsync(Contract.Url);
        WaitForSetup(created.OnCompleted, () => created.GetResult());
    }
}
