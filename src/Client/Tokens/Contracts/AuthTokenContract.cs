using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The raw tokens sent to the controller (base64 JSON Bearer header) and to gateways, which also
/// get the site's API version.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("claimsToken")] public string ClaimsToken { get; set; }
    [JsonPropertyName("untrustedClaimsToken")] public string UntrustedClaimsToken { get; set; }
    [JsonPropertyName("entitlementToken")] public string EntitlementToken { get; set; }
    [JsonPropertyName("version")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Version { get; set; }
}
