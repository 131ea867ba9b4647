using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets and stores whether SAML sign-in starts by itself.
/// </summary>
public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : ContractLogic<SetAutoSamlContract>(contract)
{
    protected override void Run() => StatusProvider.SetAutoSaml(Contract.AutoSaml);
}
