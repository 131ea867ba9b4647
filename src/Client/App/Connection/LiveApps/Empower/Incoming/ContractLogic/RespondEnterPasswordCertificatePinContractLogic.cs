using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs a gateway's password request with the certificate and its PIN.
/// </summary>
public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : ContractLogic<RespondCertificatePinContract>(contract)
{
    protected override void Run() => Answer<EnterPasswordCertificatePinAction>(Contract.Id, action => action.Pin = Contract.Pin);
}
