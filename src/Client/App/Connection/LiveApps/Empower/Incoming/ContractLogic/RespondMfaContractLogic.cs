using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the second-factor code a prompt asked for.
/// </summary>
public class RespondMfaContractLogic(RespondMfaContract contract) : ContractLogic<RespondMfaContract>(contract)
{
    protected override void Run() => Answer<OtpAction>(Contract.Id, action => action.Otp = Contract.Pin);
}
