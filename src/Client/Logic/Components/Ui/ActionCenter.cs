/*
 * Keeps the session's pending UI actions in a list guarded by a private lock, and relays link,
 * confirmation and launch requests as events. Each change takes the lock only to touch the list,
 * then raises OnPendingConsumerActionsUpdated. CleanUp empties both the actions and the shortcut
 * store and then asks for the current state.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The pending login and user actions of one session, in the order they were requested. Events are raised on the
/// caller's thread, after the lock is released, so the UI sees the state of the moment.
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly object _lock = new();
    /// <summary>
    /// Insertion order is kept, and each action appears at most once, by equality.
    /// </summary>
    private readonly List<IAction> _pendingActions = new();

    public event Action? OnPendingConsumerActionsUpdated;
    public event Action<string>? OnSendWeblink;
    public event Action<string, Guid?>? OnSendSamlLink;
    public event Action? OnSendCurrentState;
    public event Action<string, string>? OnMessageOfTheDayConfirmed;
    public event Action<string, string, bool>? OnAppShortcutLaunched;

    public AppShortcutStore AppShortcutStore { get; } = new();

    public void RequestNewInput(IAction action)
    {
        lock (_lock)
        {
            if (!_pendingActions.Contains(action))
            {
                _pendingActions.Add(action);
            }
        }

        OnPendingConsumerActionsUpdated?.Invoke();
    }

    public void RemoveRequest(IAction action, bool notify)
    {
        bool removed;
        lock (_lock)
        {
            removed = _pendingActions.Remove(action);
        }

        // Nothing is raised if the action was not pending or the caller passes notify as false.
        if (removed && notify)
        {
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_lock)
        {
            // A copy, so callers can enumerate it while other threads change the list.
            return new List<IAction>(_pendingActions);
        }
    }

    public IUserAction? GetUserActionFromId(string? id)
    {
        lock (_lock)
        {
            // Login actions are skipped; an unknown id gives null.
            return _pendingActions.OfType<IUserAction>().FirstOrDefault(action => action.Id == id);
        }
    }

    public void SendSamlLink(string url, Guid? liveAppInstance) => OnSendSamlLink?.Invoke(url, liveAppInstance);

    public void ConfirmMessageOfTheDay(string collective, string message) =>
        OnMessageOfTheDayConfirmed?.Invoke(collective, message);

    public void LaunchAppShortcut(string id)
    {
        var shortcut = AppShortcutStore.Find(id);
        if (shortcut == null)
        {
            Log.Warn($"No app shortcut '{id}'.");
            return;
        }

        var succeeded = false;
        // A throwing launch counts as a failure; the outcome event fires either way.
        try
        {
            succeeded = ProcessExecution.OpenUrl(shortcut.Uri);
        }
        catch (Exception e)
        {
            Log.Warn($"App shortcut '{id}' could not be launched: {e.Message}");
        }

        OnAppShortcutLaunched?.Invoke(shortcut.Uri, shortcut.Source, succeeded);
    }

    public void CleanUp()
    {
        lock (_lock)
        {
            _pendingActions.Clear();
        }

        AppShortcutStore.Clear();
        OnPendingConsumerActionsUpdated?.Invoke();
        // Both events fire after the clearing, so the UI sees empty state.
        OnSendCurrentState?.Invoke();
    }
}
