using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Reads the certificates again for the sign-in form.
/// </summary>
public class LoginCertificateRefreshLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    protected override void Run() => SubmitLogin<CertificateLoginAction>(action => action.Refresh = Contract.Refresh);
}
