/*
 * One gateway of a site as an entitlement token lists it, mapped from the JSON names in the
 * attributes.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

public class GatewayInfo
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; }
    [JsonPropertyName("vpnProtocol")] public VpnProtocol VpnProtocol { get; set; }
    [JsonPropertyName("weight")] public int Weight { get; set; }
}
