using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Payload of the claims token JWT. Expiration is in Unix seconds.
/// </summary>
public class ClaimsTokenInfo
{
    [JsonPropertyName("jti")] public string TokenId { get; set; }
    [JsonPropertyName("sub")] public string Username { get; set; }
    [JsonPropertyName("dn")] public string DistinguishedName { get; set; }
    [JsonPropertyName("exp")] public long? Expiration { get; set; }

    public override string ToString() =>
        $"TokenId={TokenId}, Username={Username}, DistinguishedName={DistinguishedName}, Expiration={Expiration}";
}
