/*
 * Acknowledging means submitting the pending DisplayMessageAction with that id as it stands.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges a gateway's message.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    /// <summary>
    /// No answer data is filled in; if the id finds no DisplayMessageAction, the UI gets an error.
    /// </summary>
    protected override void Run() => Answer<DisplayMessageAction>(Contract.Id);
}
