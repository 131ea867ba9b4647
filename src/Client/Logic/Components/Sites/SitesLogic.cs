/*
 * Keeps the driver's reported site tunnels in step with a set of gateway logics, one per site, and
 * turns them into site states for the session. SynchronizeSites drives everything. When the
 * statuses changed, it stores them and rebuilds the gateway set. It then processes each gateway
 * logic, drops those logged out too long, and updates Status and the all-sites-down timer. The
 * other public methods take the same lock on the dictionary. The fallback and unreachable lists
 * are kept, so gateway logics created later get them too.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps one GatewayLogic for each site whose tunnel the driver reports connected, to the gateway
/// the tunnel goes to, and processes them. A gateway that does not log in within a minute is
/// dropped, so the driver tries another. Raises OnAllSitesUnavailable once when no site has been
/// logged in for a minute.
/// </summary>
public class SitesLogic : IDisposable
{
    /// <summary>
    /// Shared by both timeouts: how long a gateway may stay logged out before it is dropped, and
    /// how long no site may be logged in before the event fires.
    /// </summary>
    private const double UnavailableSeconds = 60;

    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    private readonly ISiteStatusProvider _siteStatusProvider;
    /// <summary>
    /// Keyed by site id, with at most one entry per site; it is also the lock object for every
    /// public method.
    /// </summary>
    private readonly Dictionary<string, GatewayEntry> _gateways = new();
    private Types.Sites _sites = new();
    private List<string> _fallbackSites = new();
    private List<string> _unreachableSites = new();
    private Time? _allSitesDownSince;
    /// <summary>
    /// Limits the event to one raise until ResetAllSitesDownTimeStamp clears this flag; a gateway
    /// logging in clears only the timestamp, not the flag.
    /// </summary>
    private bool _allSitesUnavailableRaised;

    public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, ISiteStatusProvider siteStatusProvider)
    {
        _gatewayLogicFactory = gatewayLogicFactory;
        _siteStatusProvider = siteStatusProvider;
    }

    public event Action OnAllSitesUnavailable;

    /// <summary>
    /// Where the gateways deliver their app updates.
    /// </summary>
    public ClientAppSource ClientAppSource { get; } = new();

    /// <summary>
    /// Idle when no gateway logic has work pending.
    /// </summary>
    public SitesLogicStatus Status { get; private set; } = SitesLogicStatus.Idle;

    /// <summary>
    /// Takes the driver's statuses when they changed (an empty Sites stops every gateway logic),
    /// then processes the gateway logics.
    /// </summary>
    public void SynchronizeSites(Types.Sites sites, bool sitesChanged, Time currentTime)
    {
        lock (_gateways)
        {
            if (sitesChanged)
            {
                _sites = sites;
                UpdateGatewayLogics(currentTime);
            }

            // Iterates a copy because entries are removed inside the loop.
            foreach (var (siteId, entry) in _gateways.ToList())
            {
                entry.Logic.Process(currentTime);
                if (entry.Logic.IsConnected)
                {
                    // Refreshed on every logged-in pass, so the timeout counts from the last time
                    // the gateway was logged in, or from its creation. Example: created at 0s and
                    // never logged in, it is dropped on the first pass at 60s or later.
                    entry.LastConnected = currentTime;
                }
                else if ((currentTime - entry.LastConnected).Seconds >= UnavailableSeconds)
                {
                    Log.Warn($"Gateway '{entry.Logic.GatewayName}' of site '{siteId}' did not log in. Dropping it.");
                    _siteStatusProvider.AddDisconnectedGateway(new DisconnectedGateway(siteId, entry.Logic.GatewayName));
                    entry.Logic.Dispose();
                    _gateways.Remove(siteId);
                }
            }

            Status = _gateways.Values.Any(entry => entry.Logic.NeedsUpdate) ? SitesLogicStatus.Working : SitesLogicStatus.Idle;
            // Checked on every call, not only on changes, so the timer advances with currentTime.
            CheckAllSitesUnavailable(currentTime);
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        lock (_gateways)
        {
            _allSitesDownSince = null;
            _allSitesUnavailableRaised = false;
        }
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        lock (_gateways)
        {
            // The total comes from the site config, not the gateways. Example: three configured
            // sites with two logged in gives Partially, and three gives All. None logged in gives
            // None, even with no config.
            var total = _siteStatusProvider.SiteConfig?.Sites.Count ?? 0;
            var connected = _gateways.Values.Count(entry => entry.Logic.IsConnected);
            if (connected == 0)
            {
                return SessionLogic.ConnectedSitesStatus.None;
            }
            return connected >= total ? SessionLogic.ConnectedSitesStatus.All : SessionLogic.ConnectedSitesStatus.Partially;
        }
    }

    /// <summary>
    /// The configured sites; a site is Connected once its gateway logic is logged in. Null before
    /// there is a site config.
    /// </summary>
    public List<SiteDetails>? GetSites()
    {
        lock (_gateways)
        {
            // A logged-in gateway logic makes the site Connected. Otherwise a Connecting or
            // Connected tunnel shows as Connecting, because it is not logged in yet. A site the
            // driver does not report counts as Disconnected.
            return _siteStatusProvider.SiteConfig?.Sites.Select(site =>
            {
                var loggedIn = _gateways.TryGetValue(site.Id, out var entry) && entry.Logic.IsConnected;
                var tunnel = _sites.Statuses.GetValueOrDefault(site.Id)?.SiteState ?? SiteState.Disconnected;
                return new SiteDetails(site.Id, loggedIn ? SiteState.Connected
                    : tunnel == SiteState.Disconnected ? SiteState.Disconnected : SiteState.Connecting);
            }).ToList();
        }
    }

    /// <summary>
    /// The gateways of the fallback sites are told which sites are unreachable.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        lock (_gateways)
        {
            // Null lists become empty ones, and both lists are stored for logics that
            // UpdateGatewayLogics creates later.
            _fallbackSites = fallbackSites ?? new List<string>();
            _unreachableSites = unreachableSites ?? new List<string>();
            foreach (var siteId in _fallbackSites.Where(_gateways.ContainsKey))
            {
                _gateways[siteId].Logic.NotifySitesUnreachableUpdated(_unreachableSites);
            }
        }
    }

    public void Dispose()
    {
        lock (_gateways)
        {
            foreach (var entry in _gateways.Values)
            {
                entry.Logic.Dispose();
            }
            _gateways.Clear();
        }
    }

    private void UpdateGatewayLogics(Time currentTime)
    {
        // A site needs a gateway logic only if it is configured and its tunnel is Connected with a
        // gateway id; with no config, every existing logic is disposed.
        var configured = _siteStatusProvider.SiteConfig?.Sites.Select(site => site.Id).ToHashSet() ?? new HashSet<string>();
        var wanted = _sites.Statuses
            .Where(pair => pair.Value.SiteState == SiteState.Connected && pair.Value.GatewayId != null && configured.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value.GatewayId);

        foreach (var (siteId, entry) in _gateways.ToList())
        {
            // An unwanted site yields null here, so its logic is disposed; a tunnel that moved to
            // another gateway also mismatches, and the loop below creates the replacement.
            if (wanted.GetValueOrDefault(siteId) != entry.Logic.GatewayName)
            {
                Log.Info($"Site '{siteId}' left gateway '{entry.Logic.GatewayName}'.");
                entry.Logic.Dispose();
                _gateways.Remove(siteId);
            }
        }

        foreach (var (siteId, gatewayName) in wanted.Where(pair => !_gateways.ContainsKey(pair.Key)))
        {
            var logic = _gatewayLogicFactory.CreateGatewayLogic(siteId, gatewayName, $"Gateway '{siteId}/{gatewayName}'", ClientAppSource);
            // A null from the factory skips the site until the next call with changed statuses.
            if (logic == null)
            {
                continue;
            }
            if (_fallbackSites.Contains(siteId))
            {
                logic.NotifySitesUnreachableUpdated(_unreachableSites);
            }
            _gateways[siteId] = new GatewayEntry(logic, currentTime);
        }
    }

    private void CheckAllSitesUnavailable(Time currentTime)
    {
        if (_siteStatusProvider.Suspended || (_siteStatusProvider.SiteConfig?.Sites.Count ?? 0) == 0 ||
            _gateways.Values.Any(entry => entry.Logic.IsConnected))
        {
            _allSitesDownSince = null;
            return;
        }

        // Keeps the first moment of the outage. Example: down first at 10s, the event is raised on
        // the first call at 70s or later.
        _allSitesDownSince ??= currentTime;
        if (_allSitesUnavailableRaised || (currentTime - _allSitesDownSince.Value).Seconds < UnavailableSeconds)
        {
            return;
        }
        Log.Warn("No site has been available for a minute.");
        _allSitesUnavailableRaised = true;
        OnAllSitesUnavailable?.Invoke();
    }

    private class GatewayEntry
    {
        public GatewayEntry(IGatewayLogic logic, Time lastConnected)
        {
            Logic = logic;
            LastConnected = lastConnected;
        }

        public IGatewayLogic Logic { get; }
        public Time LastConnected { get; set; }
    }
}
