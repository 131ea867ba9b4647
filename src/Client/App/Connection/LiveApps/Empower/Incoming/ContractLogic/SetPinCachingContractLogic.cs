using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets and stores whether the certificate PIN is cached (off drops the cached PIN).
/// </summary>
public class SetPinCachingContractLogic(SetPinCachingContract contract) : ContractLogic<SetPinCachingContract>(contract)
{
    protected override void Run() => StatusProvider.SetPinCaching(Contract.PinCaching);
}
