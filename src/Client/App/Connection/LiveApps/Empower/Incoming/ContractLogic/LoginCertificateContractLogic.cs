/*
 * Fills the pending certificate login with the chosen thumbprint and the PIN-caching setting, then
 * submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the certificate of that thumbprint.
/// </summary>
public class LoginCertificateContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    protected override void Run() => SubmitLogin<CertificateLoginAction>(action =>
    {
        action.SetCertificateThumbprint(Contract.Thumbprint);
        // Read from AppSettings on each call, so a changed PinCaching setting applies to the next
        // sign-in.
        action.UsePinCaching = StatusProvider.AppSettings.PinCaching;
    });
}
