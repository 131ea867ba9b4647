using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a gateway's password request through the external identity provider.
/// </summary>
public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    protected override void Run() => Answer<EnterPasswordExternalAction>(Contract.Id);
}
