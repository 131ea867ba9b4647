/*
 * Renews the sign-in by answering a TokenRenewalAction for the contract's id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the sign-in with the password.
/// </summary>
public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
    /// <summary>
    /// The step copies the contract's Password onto the action, and a null password is assigned as
    /// well.
    /// </summary>
    protected override void Run() => Answer<TokenRenewalAction>(Contract.Id, action => action.Password = Contract.Password);
}
