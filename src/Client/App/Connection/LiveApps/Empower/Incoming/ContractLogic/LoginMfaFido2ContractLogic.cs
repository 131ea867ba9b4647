using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers the sign-in's FIDO2 challenge with the security key.
/// </summary>
public class LoginMfaFido2ContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    protected override void Run() => SubmitLogin<OnBoardingOtpAction>();
}
