using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What GET /authorization/ returned, with the entitlement tokens parsed. ClaimsToken is a renewed
/// claims token, or null when the controller sent none.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = new();
    public List<SiteEntitlements> SiteEntitlements { get; init; } = new();
    public ClaimsToken ClaimsToken { get; init; }
    public List<RingfenceRuleContract> RingfenceRules { get; init; }
    public string ProxyAutoConfigUrl { get; init; }
    public bool ProxyAutoConfigPersist { get; init; }
    public string TrustedNetworkCheckDnsSuffix { get; init; }
    public string HelpUrl { get; init; }
    public string MessageOfTheDay { get; init; }
    public ControllerDefinedClientSettings ClientSettings { get; init; }
    public ProfileSettingsContract ProfileSettings { get; init; }
    public string ClientUpdateUrl { get; init; }
    public bool ForceClientUpdate { get; init; }
}
