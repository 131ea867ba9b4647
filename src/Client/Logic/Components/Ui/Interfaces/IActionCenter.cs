using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The per-session registry of actions pending for the UI, and the links and confirmations that go out with them.
/// </summary>
public interface IActionCenter
{
    event Action? OnPendingConsumerActionsUpdated;
    event Action<string>? OnSendWeblink;
    event Action<string, Guid?>? OnSendSamlLink;
    event Action? OnSendCurrentState;
    event Action<string, string>? OnMessageOfTheDayConfirmed;
    event Action<string, string, bool>? OnAppShortcutLaunched;

    AppShortcutStore AppShortcutStore { get; }

    /// <summary>
    /// Adds the action if it is not pending yet, then tells the UI at once (also when it was pending already).
    /// </summary>
    void RequestNewInput(IAction action);

    void RemoveRequest(IAction action, bool notify);

    List<IAction> GetPendingConsumerActions();

    IUserAction? GetUserActionFromId(string? id);

    void SendSamlLink(string url, Guid? liveAppInstance);

    void ConfirmMessageOfTheDay(string collective, string message);

    /// <summary>
    /// Launches the app shortcut with this id and reports the outcome through OnAppShortcutLaunched.
    /// </summary>
    void LaunchAppShortcut(string id);

    /// <summary>
    /// Drops every pending action and shortcut (on disconnect).
    /// </summary>
    void CleanUp();
}
