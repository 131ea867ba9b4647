/*
 * Both answers go through the same pending certificate login, which is submitted either way.
 */
using System.Net;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the selected certificate's PIN, or cancels the PIN prompt.
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    protected override void Run()
    {
        SubmitLogin<CertificateLoginAction>(action =>
        {
            // When CancelPin is set, any PIN sent with it is ignored.
            if (Contract.CancelPin)
            {
                action.SetCancelPin();
            }
            else
            {
                // NetworkCredential with an empty username is used only to turn the plain PIN
                // string into a SecureString.
                action.Pin = new NetworkCredential("", Contract.Pin).SecurePassword;
            }
        });
    }
}
