using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers the sign-in's FIDO2 challenge with the security key and its PIN.
/// </summary>
public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    protected override void Run() => SubmitLogin<OnBoardingOtpAction>(action => action.Fido2Pin = Contract.Pin);
}
