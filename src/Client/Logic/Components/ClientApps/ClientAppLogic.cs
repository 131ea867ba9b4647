/*
 * Collects each site's app list from ClientAppSource events and the entitled site names from
 * ParseEntitlementToken, under one lock, and marks the state as changed. ProcessAsync rebuilds the
 * shortcut store only when something has changed since the last rebuild.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Keeps the app shortcut store in step with the apps the sites' gateways offer, for the sites the
/// entitlement tokens still cover. Changes are applied on ProcessAsync.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly ClientAppSource _clientAppSource;
    private readonly AppShortcutStore _appShortcutStore;
    private readonly object _lock = new();
    /// <summary>
    /// Holds the latest app list per site id; a new list for a site replaces the old one.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, AppContract>> _appsBySite = new();
    /// <summary>
    /// Stays null until the first entitlement token is parsed, and while it is null every site's
    /// apps are kept.
    /// </summary>
    private HashSet<string>? _entitledSites;
    private bool _changed;

    public ClientAppLogic(ClientAppSource clientAppSource, AppShortcutStore appShortcutStore)
    {
        _clientAppSource = clientAppSource;
        _appShortcutStore = appShortcutStore;
        _clientAppSource.OnAppsUpdated += HandleAppsUpdated;
    }

    /// <summary>
    /// Apps of sites missing from the entitlements are dropped.
    /// </summary>
    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
    {
        lock (_lock)
        {
            // A null list yields an empty set, which drops every site's apps, unlike a null
            // _entitledSites.
            _entitledSites = siteEntitlements?.Select(site => site.SiteName).ToHashSet() ?? new HashSet<string>();
            _changed = true;
        }
    }

    public Task ProcessAsync()
    {
        lock (_lock)
        {
            if (!_changed)
            {
                return Task.CompletedTask;
            }
            _changed = false;
            // Clears the store before refilling it, so apps that left a list or belong to a site
            // no longer entitled disappear.
            _appShortcutStore.Clear();
            // With _entitledSites null, the test is null != false, which is true, so every site
            // passes. With the set {"a"}, site "b" gives false != false and is skipped.
            foreach (var (siteId, apps) in _appsBySite.Where(pair => _entitledSites?.Contains(pair.Key) != false))
            {
                foreach (var (appId, app) in apps)
                {
                    _appShortcutStore.Set(new AppShortcut(appId, app.Uri, siteId));
                }
            }
            Log.Debug($"App shortcuts: {_appShortcutStore.Shortcuts.Count}.");
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _clientAppSource.OnAppsUpdated -= HandleAppsUpdated;
    }

    /// <summary>
    /// Runs on the event raiser's thread, which is why it takes the same lock as ProcessAsync.
    /// </summary>
    private void HandleAppsUpdated(string siteId, Dictionary<string, AppContract> apps)
    {
        lock (_lock)
        {
            // A null list counts as empty, so that site's shortcuts vanish on the next
            // ProcessAsync.
            _appsBySite[siteId] = apps ?? new Dictionary<string, AppContract>();
            _changed = true;
        }
    }
}
