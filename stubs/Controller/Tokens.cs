using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Stubs.Controller;

/// <summary>
/// JWTs signed RS256 with the CA key. Each payload carries a "kind" (claims, entitlement, onboarding,
/// radius, saml, oidc) so one kind cannot stand in for another; logout revokes claims tokens by id.
/// </summary>
public sealed class Tokens
{
    private readonly RSA _key;
    private readonly ConcurrentDictionary<string, bool> _revoked = new();

    public Tokens(RSA key)
    {
        _key = key;
    }

    /// <summary>
    /// Signs the payload (a contract object or a JsonObject) with "kind", "jti" (if missing) and "exp" added.
    /// </summary>
    public string Sign(object payload, string kind, TimeSpan lifetime)
    {
        var body = payload as JsonObject ?? JsonSerializer.SerializeToNode(payload).AsObject();
        body["kind"] = kind;
        if (body["jti"] == null)
        {
            body["jti"] = Guid.NewGuid().ToString();
        }
        body["exp"] = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();
        var header = Encode(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
        var content = header + "." + Encode(Encoding.UTF8.GetBytes(body.ToJsonString()));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return content + "." + Encode(signature);
    }

    /// <summary>
    /// The payload if the JWT is well formed, signed by the CA, of the kind, unexpired and not revoked; else null.
    /// </summary>
    public JsonObject Verify(string jwt, string kind)
    {
        try
        {
            var parts = jwt?.Split('.');
            if (parts is not { Length: 3 } || !_key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                    Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }
            var body = JsonNode.Parse(Decode(parts[1])).AsObject();
            var expired = body["exp"]?.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return (string)body["kind"] == kind && !expired && !_revoked.ContainsKey((string)body["jti"] ?? "") ? body : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public void Revoke(string tokenId)
    {
        _revoked[tokenId] = true;
    }

    private static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
