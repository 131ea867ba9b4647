using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Tunnel protocol of a gateway; the lower-cased name is what the VPN layer uses.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VpnProtocol>))]
public enum VpnProtocol
{
    [JsonStringEnumMemberName("tls")] Tls,
    [JsonStringEnumMemberName("dtls")] Dtls,
    [JsonStringEnumMemberName("quic")] Quic
}
