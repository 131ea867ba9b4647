/*
 * Request body naming unreachable sites. The Version setter it gets from IGatewayContract is where
 * the site's API version is stamped.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("sites")]
    public IEnumerable<string> Sites { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
