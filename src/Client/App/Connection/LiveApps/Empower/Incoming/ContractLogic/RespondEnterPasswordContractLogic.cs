/*
 * Puts the contract's password into the pending password prompt with that id and submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the password a gateway asked for.
/// </summary>
public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
    /// <summary>
    /// The password is set as the contract holds it; a missing or mistyped action throws before
    /// anything is set.
    /// </summary>
    protected override void Run() => Answer<EnterPasswordCredentialsAction>(Contract.Id, action => action.Password = Contract.Password);
}
