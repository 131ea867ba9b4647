using Shared.Client.Tokens.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The entitlement token of one site: the JWT as issued (Raw, passed on to the gateway) and what
/// its payload says.
/// </summary>
public class EntitlementToken
{
    public EntitlementToken(string raw, TokenInfo tokenInfo, SiteInfo siteInfo, SiteEntitlements siteEntitlements)
    {
        Raw = raw;
        TokenInfo = tokenInfo;
        SiteInfo = siteInfo;
        SiteEntitlements = siteEntitlements;
    }

    public string Raw { get; }

    public TokenInfo TokenInfo { get; }

    public SiteInfo SiteInfo { get; }

    public SiteEntitlements SiteEntitlements { get; }
}
