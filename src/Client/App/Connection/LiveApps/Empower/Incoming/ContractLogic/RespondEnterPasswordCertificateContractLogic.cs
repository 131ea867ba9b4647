using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs a gateway's password request with the certificate.
/// </summary>
public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    protected override void Run() => Answer<EnterPasswordCertificateAction>(Contract.Id);
}
