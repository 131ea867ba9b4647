using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor prompt with the FIDO2 security key.
/// </summary>
public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    protected override void Run() => Answer<OtpAction>(Contract.Id, action => action.FIDO2 = true);
}
