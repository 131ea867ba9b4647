using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges that an app shortcut could not be opened.
/// </summary>
public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    protected override void Run() => Answer<UnsupportedShortcutAction>(Contract.Id);
}
