/*
 * Maps the authorization reply's camelCase JSON keys to settable properties. None has a default,
 * so keys missing from the reply leave strings and lists null and flags false.
 */
using System.Text.Json.Serialization;
using Shared.Client.App;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Reply of GET /authorization/: one entitlement JWT per site, an optional renewed claims JWT and
/// the controller's settings for the client.
/// </summary>
public class AuthorizationResponseContract
{
    [JsonPropertyName("entitlementTokens")] public List<string> EntitlementTokens { get; set; }
    [JsonPropertyName("claimsToken")] public string ClaimsToken { get; set; }
    [JsonPropertyName("ringfenceRules")] public List<RingfenceRuleContract> RingfenceRules { get; set; }
    [JsonPropertyName("proxyAutoConfigUrl")] public string ProxyAutoConfigUrl { get; set; }
    [JsonPropertyName("proxyAutoConfigPersist")] public bool ProxyAutoConfigPersist { get; set; }
    [JsonPropertyName("trustedNetworkCheckDnsSuffix")] public string TrustedNetworkCheckDnsSuffix { get; set; }
    [JsonPropertyName("helpUrl")] public string HelpUrl { get; set; }
    [JsonPropertyName("messageOfTheDay")] public string MessageOfTheDay { get; set; }
    [JsonPropertyName("clientSettings")] public ControllerDefinedClientSettings ClientSettings { get; set; }
    [JsonPropertyName("profileSettings")] public ProfileSettingsContract ProfileSettings { get; set; }
    /// <summary>
    /// ClientUpdateUrl and ForceClientUpdate have the same types as the two arguments of
    /// IVersionUpdateLogic.TriggerVersionUpdate.
    /// </summary>
    [JsonPropertyName("clientUpdateUrl")] public string ClientUpdateUrl { get; set; }
    [JsonPropertyName("forceClientUpdate")] public bool ForceClientUpdate { get; set; }
}
