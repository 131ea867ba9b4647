/*
 * Every member takes the same lock, so Set, Find and Clear never interleave, and the Shortcuts
 * getter returns a new list that later changes to the store do not alter.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts of a session by id. Safe to use from several threads.
/// </summary>
public class AppShortcutStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, AppShortcut> _shortcuts = new();

    public List<AppShortcut> Shortcuts
    {
        get
        {
            lock (_lock)
            {
                return _shortcuts.Values.ToList();
            }
        }
    }

    public void Set(AppShortcut shortcut)
    {
        lock (_lock)
        {
            // A shortcut with an id already present replaces the earlier one instead of throwing.
            _shortcuts[shortcut.Id] = shortcut;
        }
    }

    public AppShortcut? Find(string id)
    {
        lock (_lock)
        {
            // An unknown id gives null.
            return _shortcuts.GetValueOrDefault(id);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _shortcuts.Clear();
        }
    }
}
