/*
 * Holds one SessionDetails instance, the entitlement list and the names of the connected sites,
 * and changes them under a single lock as token, suspend, banner and site events arrive. Each
 * mutator changes its fields inside the lock and raises events only after leaving it, so handlers
 * that read the details back do not run while the lock is held. UpdateSites compares sites by a
 * key, so repeated identical passes raise nothing.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Keeps the session details from the tokens, the sites and suspend/resume. Every change raises
/// OnSessionDetailsUpdated and OnWebStatusUpdated. When the sites that are down change, the
/// connected (fallback) sites and the unreachable ones are raised through OnSitesUnreachableUpdated.
/// </summary>
public class SessionDetailsHandler
{
    private readonly object _lock = new();
    private List<SiteEntitlementsContract> _entitlements = new();
    /// <summary>
    /// Connected site names from the last change, compared with the new list to decide whether
    /// OnSitesUnreachableUpdated fires.
    /// </summary>
    private List<string> _fallbackSites = new();

    public SessionDetails SessionDetails { get; } = new();

    public event Action OnSessionDetailsUpdated;
    public event Action OnWebStatusUpdated;
    public event Action<List<string>, List<string>> OnSitesUnreachableUpdated;

    public void OnNewClaimsToken(AuthenticationData authenticationData)
    {
        lock (_lock)
        {
            // A null authenticationData, or a token without info, leaves Username null instead of
            // throwing.
            SessionDetails.Username = authenticationData?.ClaimsToken?.Info?.Username;
            SessionDetails.ClaimsTokenExpired = false;
        }

        NotifyUpdated();
    }

    public void OnClaimsTokenExpired()
    {
        lock (_lock)
        {
            SessionDetails.ClaimsTokenExpired = true;
        }

        NotifyUpdated();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        lock (_lock)
        {
            // Builds one contract per entitled site. Description comes from the token whose
            // SiteInfo.Name matches, and stays null when no token matches.
            _entitlements = authorizationData.SiteEntitlements.Select(site => new SiteEntitlementsContract
            {
                Site = site.SiteName,
                Description = authorizationData.Tokens.Find(token => token.SiteInfo.Name == site.SiteName)?.SiteInfo.Description,
                Entitlements = site.Entitlements
            }).ToList();
        }

        NotifyUpdated();
        // The work runs synchronously and returns an already completed task.
        return Task.CompletedTask;
    }

    public void Suspend(bool byPolicy)
    {
        lock (_lock)
        {
            SessionDetails.Suspended = true;
            SessionDetails.SuspendedByPolicy = byPolicy;
        }

        NotifyUpdated();
    }

    public void Resume()
    {
        lock (_lock)
        {
            SessionDetails.Suspended = false;
            SessionDetails.SuspendedByPolicy = false;
        }

        NotifyUpdated();
    }

    public void OnPortalBannerShown()
    {
        lock (_lock)
        {
            SessionDetails.PortalBannerShown = true;
        }

        NotifyUpdated();
    }

    /// <summary>
    /// Called on every pass; raises only when a site's name, state, description or entitlement
    /// count changed. A site that is down is unreachable; the connected ones are the fallback.
    /// </summary>
    public void UpdateSites(List<SiteDetails>? sites)
    {
        // A null list is treated as no sites, so it compares equal to an empty
        // SessionDetails.Sites and returns early.
        sites ??= new List<SiteDetails>();
        List<string> unreachable;
        List<string> fallback;
        bool unreachableChanged;
        lock (_lock)
        {
            // For example, two passes reporting the same sites with the same four key fields in
            // the same order match, so nothing is replaced or raised. Reordering the same sites
            // counts as a change, because SequenceEqual depends on order.
            if (sites.Select(SiteKey).SequenceEqual(SessionDetails.Sites.Select(SiteKey)))
            {
                return;
            }

            SessionDetails.Sites = sites;
            // A site whose state is neither Disconnected nor Connected goes into neither list.
            unreachable = sites.Where(site => site.State == SiteState.Disconnected).Select(site => site.Name).ToList();
            fallback = sites.Where(site => site.State == SiteState.Connected).Select(site => site.Name).ToList();
            // True when either list changes in content or order. For example, a site going from
            // Connected to Disconnected moves its name from fallback to unreachable and changes
            // both.
            unreachableChanged = !unreachable.SequenceEqual(SessionDetails.UnreachableSites) || !fallback.SequenceEqual(_fallbackSites);
            SessionDetails.UnreachableSites = unreachable;
            _fallbackSites = fallback;
        }

        if (unreachableChanged)
        {
            // Passes the fallback list first and the unreachable list second.
            OnSitesUnreachableUpdated?.Invoke(fallback, unreachable);
        }

        // Raised whenever a site key changed, even when the unreachable and fallback lists did
        // not.
        NotifyUpdated();
    }

    /// <summary>
    /// Forgets the signed-in session; whether the portal banner was shown is kept.
    /// </summary>
    public void CleanUp()
    {
        lock (_lock)
        {
            SessionDetails.Username = null;
            SessionDetails.ClaimsTokenExpired = false;
            SessionDetails.Sites = new List<SiteDetails>();
            SessionDetails.UnreachableSites = new List<string>();
            SessionDetails.Suspended = false;
            SessionDetails.SuspendedByPolicy = false;
            // Because the fallback list is emptied, the next UpdateSites call that reports
            // connected sites raises OnSitesUnreachableUpdated again.
            _fallbackSites = new List<string>();
            _entitlements = new List<SiteEntitlementsContract>();
        }

        NotifyUpdated();
    }

    public object GetEntitlementsContracts()
    {
        lock (_lock)
        {
            // Returns the stored list itself. Later token updates and CleanUp assign a new list
            // instead of changing this one, so the caller keeps the set that existed at the time
            // of the call.
            return _entitlements;
        }
    }

    /// <summary>
    /// Tuple equality compares these four fields by value, so a change in any other SiteDetails
    /// field is not seen as a change.
    /// </summary>
    private static (string, SiteState, string, int) SiteKey(SiteDetails site) =>
        (site.Name, site.State, site.Description, site.EntitlementCount);

    /// <summary>
    /// Raises both events in this order, with no lock held.
    /// </summary>
    private void NotifyUpdated()
    {
        OnSessionDetailsUpdated?.Invoke();
        OnWebStatusUpdated?.Invoke();
    }
}
