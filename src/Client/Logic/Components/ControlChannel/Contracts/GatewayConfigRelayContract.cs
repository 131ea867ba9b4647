/*
 * JSON body listing a site's gateways under the key "gateways".
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<Gateway.Types.Gateway> Gateways { get; set; }
}
