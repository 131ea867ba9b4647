using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Opens the app shortcut with that id; one that fails to open comes back as a prompt.
/// </summary>
public class AppTriggeredContractLogic(AppTriggeredContract contract) : ContractLogic<AppTriggeredContract>(contract)
{
    protected override void Run()
    {
        if (StatusProvider.ActionCenter?.AppShortcutStore.Find(Contract.Id) == null)
        {
            throw new ErrorMessageException($"No app shortcut '{Contract.Id}'.");
        }

        StatusProvider.ActionCenter.LaunchAppShortcut(Contract.Id);
    }
}
