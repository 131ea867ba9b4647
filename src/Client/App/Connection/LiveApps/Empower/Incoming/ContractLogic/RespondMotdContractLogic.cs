/*
 * Only the contract's Id is used; the matching MessageOfTheDayAction is submitted unchanged.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms the message of the day.
/// </summary>
public class RespondMotdContractLogic(MessageOfTheDayContract contract) : ContractLogic<MessageOfTheDayContract>(contract)
{
    /// <summary>
    /// If the id finds no MessageOfTheDayAction, FindUserAction throws and the UI gets that error.
    /// </summary>
    protected override void Run() => Answer<MessageOfTheDayAction>(Contract.Id);
}
