using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Waits for the push approval the sign-in asked for.
/// </summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    protected override void Run() => SubmitLogin<OnBoardingOtpAction>();
}
