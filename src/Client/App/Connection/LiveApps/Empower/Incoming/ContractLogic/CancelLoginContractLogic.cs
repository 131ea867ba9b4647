/*
 * Maps the UI's cancel-login call onto the pending login action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Cancels the sign-in step in progress.
/// </summary>
public class CancelLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    /// <summary>
    /// Takes the first pending LoginAction, subtypes included; with none pending, PendingAction
    /// throws and the UI gets that error.
    /// </summary>
    protected override void Run() => PendingAction<LoginAction>().Cancel();
}
