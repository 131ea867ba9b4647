using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Switches to the profile with that id.
/// </summary>
public class SetProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    protected override void Run() => StatusProvider.SwitchProfile(FindProfile(Contract.Profile).ExtractedId);
}
