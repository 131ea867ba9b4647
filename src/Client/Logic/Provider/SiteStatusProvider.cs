/*
 * Token and certificate events both lead into UpdateSiteConfig, which rebuilds the config under
 * one lock and compares its serialized form with the last published JSON. A dirty flag is set by
 * config changes, status writes and suspension changes, and GetSitesOnChange reads and clears it,
 * so a polling caller sees each change once. Gateways relayed for a site override that token's
 * gateways until the next entitlement tokens arrive, and disconnected gateways queue up until
 * popped. Dispose drops the event subscriptions the constructor adds.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Builds the site config from the entitlement tokens (through SiteParser) and the certificates,
/// anew whenever either changes, and holds the driver's statuses of the sites. A config equal to
/// the current one keeps the current instance, so drivers can compare by reference.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly object _lock = new();
    /// <summary>
    /// Relayed gateway lists keyed by site id; a newer relay for the same id replaces the old list,
    /// and CreateSite reads it while UpdateSiteConfig holds the lock.
    /// </summary>
    private readonly Dictionary<string, List<Gateway>> _relayedGateways = new();
    /// <summary>
    /// Queue that PopDisconnectedGateways drains as a whole.
    /// </summary>
    private readonly List<DisconnectedGateway> _disconnectedGateways = new();
    private Sites _sites = new();
    private bool _sitesChanged;
    private bool _suspended;
    /// <summary>
    /// JSON of the last published config, the key that decides whether UpdateSiteConfig replaces
    /// SiteConfig and raises the event.
    /// </summary>
    private string _siteConfigJson;

    public event Action<SiteConfig> OnSiteConfigUpdated;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
    }

    public bool Suspended
    {
        // Read without the lock; only the setter synchronizes.
        get => _suspended;
        set
        {
            lock (_lock)
            {
                // The OR keeps a pending change set: assigning true while already true leaves the
                // flag as it was instead of clearing it.
                _sitesChanged |= _suspended != value;
                _suspended = value;
            }
        }
    }

    public SiteConfig SiteConfig { get; private set; }

    public Sites Sites
    {
        get
        {
            lock (_lock)
            {
                return _sites;
            }
        }
        set
        {
            lock (_lock)
            {
                _sites = value;
                // Marks a change even when the same instance is assigned again.
                _sitesChanged = true;
            }
        }
    }

    /// <summary>
    /// Only Expired blocks, so an Expiring claims token still passes; for example, not suspended,
    /// one site, a non-empty P12 and validity Expiring give true.
    /// </summary>
    public bool ArePrerequisitesFulfilled() =>
        !Suspended && SiteConfig is { Sites.Count: > 0 } siteConfig &&
        !string.IsNullOrEmpty(siteConfig.ClientCertificateP12) &&
        _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;

    /// <summary>
    /// Rebuilds the site config; raises OnSiteConfigUpdated when it changed.
    /// </summary>
    public void UpdateSiteConfig()
    {
        var tokens = _tokenProvider.AuthorizationData?.Tokens;
        if (tokens == null)
        {
            // No entitlement tokens yet, so there is nothing to build and the current config
            // stays.
            return;
        }

        SiteConfig siteConfig;
        lock (_lock)
        {
            siteConfig = new SiteConfig(tokens.Select(CreateSite).ToList(), _certificateProvider.VpnCertificate,
                _certificateProvider.CaCertificate);
            var json = Serializer.ToJson(siteConfig);
            // An equal serialization leaves SiteConfig, the flag and the event untouched, so
            // subscribers only hear of real changes.
            if (json == _siteConfigJson)
            {
                return;
            }
            _siteConfigJson = json;
            SiteConfig = siteConfig;
            _sitesChanged = true;
        }

        // Runs after the lock is released, so event handlers do not hold up other callers waiting
        // on _lock.
        Log.Info($"Site config updated: {siteConfig.Sites.Count} site(s).");
        OnSiteConfigUpdated?.Invoke(siteConfig);
    }

    /// <summary>
    /// True when the statuses, the site config or the suspension changed since the last call.
    /// </summary>
    public bool GetSitesOnChange(out Sites sites)
    {
        lock (_lock)
        {
            // Hands out the live instance, not a copy.
            sites = _sites;
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    public void SetAllSitesDisconnected()
    {
        lock (_lock)
        {
            // Changes the status objects of the current Sites in place, so callers already holding
            // that instance see the change too.
            foreach (var status in _sites.Statuses.Values)
            {
                status.Status = "disconnected";
            }
            _sitesChanged = true;
        }
    }

    public void AddDisconnectedGateway(DisconnectedGateway disconnectedGateway)
    {
        lock (_lock)
        {
            _disconnectedGateways.Add(disconnectedGateway);
        }
    }

    public List<DisconnectedGateway> PopDisconnectedGateways()
    {
        lock (_lock)
        {
            // Copy, then clear, so the caller owns the returned list; it is empty when nothing was
            // queued.
            var gateways = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return gateways;
        }
    }

    /// <summary>
    /// Kept until new entitlement tokens arrive.
    /// </summary>
    public void RelayGatewayConfig(string siteId, List<Gateway> gateways)
    {
        lock (_lock)
        {
            // Replaces any earlier relay for the same site; the rebuild below uses it right away.
            _relayedGateways[siteId] = gateways;
        }
        UpdateSiteConfig();
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
    }

    private Site CreateSite(EntitlementToken token)
    {
        // A site without an SPA key gets no SPA configuration.
        var spa = _certificateProvider.GetSpa(token);
        var site = SiteParser.CreateSite(token, spa.Key == null ? null : new SpaConfigWithMode { Name = spa.Name, Key = spa.Key });
        // With relayed gateways, every field except the gateways is copied from the parsed site.
        if (!_relayedGateways.TryGetValue(site.Id, out var gateways))
        {
            return site;
        }
        return new Site(site.Id, site.AllocatedIpv4, site.AllocatedIpv6, gateways, site.ConnectionBrokers,
            site.EntitlementBasedRouting, site.Routes, site.ExcludedRoutes, site.SpaConfigWithMode);
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        lock (_lock)
        {
            // Cleared before the rebuild so the new tokens' own gateways are used again.
            _relayedGateways.Clear();
        }
        UpdateSiteConfig();
        return Task.CompletedTask;
    }
}
