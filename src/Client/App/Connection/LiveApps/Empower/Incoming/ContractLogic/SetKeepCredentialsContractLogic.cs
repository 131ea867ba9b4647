using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets and stores whether credentials are kept on sign-out.
/// </summary>
public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : ContractLogic<SetKeepCredentialsContract>(contract)
{
    protected override void Run() => StatusProvider.SetKeepCredentials(Contract.KeepCredentials);
}
