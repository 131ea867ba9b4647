/*
 * Holds one site's name with its entitlement list and formats them as one log line, e.g. two
 * entitlements give "Site 'a': 2 entitlement(s); 'x' by [p1, p2]; 'y' by [p3]".
 */
using Shared.Client.Tokens.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The user's entitlements on one site.
/// </summary>
public class SiteEntitlements
{
    public SiteEntitlements(string siteName, List<EntitlementContract> entitlements)
    {
        SiteName = siteName;
        Entitlements = entitlements;
    }

    public string SiteName { get; }

    public List<EntitlementContract> Entitlements { get; }

    /// <summary>
    /// An empty list gives just "Site 'a': 0 entitlement(s)" with nothing appended.
    /// </summary>
    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {Entitlements.Count} entitlement(s)" +
        string.Concat(Entitlements.Select(e => $"; '{e.Name}' by [{string.Join(", ", e.PolicyNames)}]"));
}
