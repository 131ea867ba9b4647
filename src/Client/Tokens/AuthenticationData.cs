/*
 * Immutable bundle: every value is set once by the constructor and exposed get-only, so replacing
 * the claims token means building a new instance, as TokenProvider does by copying the other ten
 * values.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What a successful authentication returned: the claims token and the settings sent with it.
/// </summary>
public class AuthenticationData
{
    /// <summary>
    /// Stores the arguments as given, with no null checks and no copies of the lists, so later
    /// changes to a passed list show through.
    /// </summary>
    public AuthenticationData(
        ClaimsToken claimsToken,
        List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        string onBoardingCookie,
        List<string> dnsServers,
        List<string> dnsSearchDomains,
        bool blockLocalDnsRequests,
        bool enforceWindowsNetworkProfileAsDomain,
        PasswordWarningContract passwordWarning,
        int inactivityTimeoutMinutes,
        bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        OnDemandClaims = onDemandClaims;
        DeviceScriptChecksums = deviceScriptChecksums;
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers;
        DnsSearchDomains = dnsSearchDomains;
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    /// <summary>
    /// Can be null; TokenProvider's AuthenticationData setter checks for that before taking it as
    /// the current claims token.
    /// </summary>
    public ClaimsToken ClaimsToken { get; }
    public List<OnDemandClaimContract> OnDemandClaims { get; }
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }
    public string OnBoardingCookie { get; }
    public List<string> DnsServers { get; }
    public List<string> DnsSearchDomains { get; }
    public bool BlockLocalDnsRequests { get; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; }
    public PasswordWarningContract PasswordWarning { get; }
    public int InactivityTimeoutMinutes { get; }
    public bool NetworkInactivityTimeoutEnabled { get; }
}
