/*
 * JSON reply of authentication: the claims token plus on-demand claims, device script checksums
 * and verified DNS name JWTs, together with DNS, password warning and inactivity settings for the
 * client.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Reply of the authentication endpoints; the claims token is a JWT read by TokenParser.
/// </summary>
public class AuthenticationResponseContract
{
    [JsonPropertyName("claimsToken")] public string ClaimsToken { get; set; }
    /// <summary>
    /// These three lists default to empty, so a reply that omits them gives empty lists rather than
    /// null. DnsServers and DnsSearchDomains have no default and stay null when absent.
    /// </summary>
    [JsonPropertyName("onDemandClaims")] public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();
    [JsonPropertyName("deviceScriptChecksums")] public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();
    [JsonPropertyName("verifiedDnsNamesJwts")] public List<string> VerifiedDnsNamesJwts { get; set; } = new();
    [JsonPropertyName("onBoardingCookie")] public string OnBoardingCookie { get; set; }
    [JsonPropertyName("dnsServers")] public List<string> DnsServers { get; set; }
    [JsonPropertyName("dnsSearchDomains")] public List<string> DnsSearchDomains { get; set; }
    [JsonPropertyName("blockLocalDnsRequests")] public bool BlockLocalDnsRequests { get; set; }
    [JsonPropertyName("enforceWindowsNetworkProfileAsDomain")] public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    [JsonPropertyName("passwordWarning")] public PasswordWarningContract PasswordWarning { get; set; }
    /// <summary>
    /// Whole minutes; a reply without this key leaves it at 0.
    /// </summary>
    [JsonPropertyName("inactivityTimeoutMinutes")] public int InactivityTimeoutMinutes { get; set; }
    [JsonPropertyName("networkInactivityTimeoutEnabled")] public bool NetworkInactivityTimeoutEnabled { get; set; }
}
