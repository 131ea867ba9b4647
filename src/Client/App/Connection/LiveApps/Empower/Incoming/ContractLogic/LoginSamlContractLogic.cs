using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the external sign-in; the identity provider's link goes to this UI instance.
/// </summary>
public class LoginSamlContractLogic(LoginSamlContract contract) : ContractLogic<LoginSamlContract>(contract)
{
    protected override void Run() => SubmitLogin<ExternalLoginAction>(action =>
    {
        action.LiveAppInstance = Contract.LiveAppInstance;
        action.SwitchUser = Contract.SwitchUser;
    });
}
