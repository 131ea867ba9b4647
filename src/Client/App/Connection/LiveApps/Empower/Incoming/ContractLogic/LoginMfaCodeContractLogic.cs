using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the second-factor code asked for at sign-in.
/// </summary>
public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    protected override void Run() => SubmitLogin<OnBoardingOtpAction>(action => action.Otp = Contract.Pin);
}
