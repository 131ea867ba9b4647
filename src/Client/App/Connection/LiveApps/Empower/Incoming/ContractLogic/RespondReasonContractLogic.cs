/*
 * Answers the reason prompt named by the contract's id: Answer gets that id for a ReasonAction,
 * plus a step that copies the contract's Reason onto the action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the reason a gateway asked for.
/// </summary>
public class RespondReasonContractLogic(RespondReasonContract contract) : ContractLogic<RespondReasonContract>(contract)
{
    protected override void Run() => Answer<ReasonAction>(Contract.Id, action => action.Reason = Contract.Reason);
}
