/*
 * Accepting the update means submitting the NewClientUpdateAction found by the contract's id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Accepts the client update.
/// </summary>
public class RespondClientUpdateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    /// <summary>
    /// Nothing is filled in; an id naming no pending action, or another action type, makes
    /// FindUserAction throw.
    /// </summary>
    protected override void Run() => Answer<NewClientUpdateAction>(Contract.Id);
}
