/*
 * Decodes controller JWTs. ParseAuthorizationData turns an authorization response into parsed
 * entitlement tokens, their per-site entitlements and an optional claims token, and copies the
 * other settings through unchanged. Every read goes through Split, Decode and Deserialize. Only
 * ParseJwt verifies a signature, while ParseClaimsToken adds just an expiry check.
 * CreateDeviceClaimsToken builds an unsigned token from device claims.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads the controller's JWTs. Claims and entitlement tokens are read without a key (gateways
/// verify them); ParseJwt checks an RS256 signature against a given public key. A token that is
/// not three base64url parts with JSON header and payload gives FormatException.
/// </summary>
public static class TokenParser
{
    /// <summary>
    /// Throws CryptographicException when the token is not RS256 or its signature does not match
    /// the PEM public key.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        var parts = Split(jwt);
        // All three parts are decoded first, so a malformed signature part fails with
        // FormatException before the algorithm is even looked at.
        var (headerJson, payloadJson, signature) = (Decode(parts[0]), Decode(parts[1]), Decode(parts[2]));
        var header = Deserialize<Dictionary<string, JsonElement>>(headerJson);
        // Only RS256 passes, so "none", any other algorithm, or a missing or non-string alg is
        // rejected before the key is used.
        if (!header.TryGetValue("alg", out var alg) || alg.ValueKind != JsonValueKind.String || alg.GetString() != "RS256")
        {
            throw new CryptographicException("The JWT is not signed with RS256.");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // The signing input is the header and payload text exactly as received, not re-encoded
        // from the parsed JSON, so any changed character breaks verification.
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The JWT signature is not valid.");
        }

        // The payload is deserialized only after the signature has matched.
        return Deserialize<T>(payloadJson);
    }

    /// <summary>
    /// Throws InvalidClaimsTokenException when the token has expired.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string token)
    {
        var info = ReadPayload<ClaimsTokenInfo>(token);
        // Expiration is in Unix seconds and the comparison is <=, so a token whose exp equals the
        // current second counts as expired: exp 1000 at now 1000 throws.
        if (info.Expiration <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            throw new InvalidClaimsTokenException($"Claims token '{info.TokenId}' has expired.");
        }

        return new ClaimsToken(token, info);
    }

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // A null list is treated as empty. ToList runs ParseEntitlementToken on every entry, so
        // one bad token fails the whole call, and SiteEntitlements keeps the same order as Tokens.
        var tokens = (contract.EntitlementTokens ?? new List<string>()).Select(ParseEntitlementToken).ToList();
        return new AuthorizationData
        {
            Tokens = tokens,
            SiteEntitlements = tokens.Select(token => token.SiteEntitlements).ToList(),
            ClaimsToken = string.IsNullOrEmpty(contract.ClaimsToken) ? null : ParseClaimsToken(contract.ClaimsToken),
            RingfenceRules = contract.RingfenceRules,
            ProxyAutoConfigUrl = contract.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = contract.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = contract.TrustedNetworkCheckDnsSuffix,
            HelpUrl = contract.HelpUrl,
            MessageOfTheDay = contract.MessageOfTheDay,
            ClientSettings = contract.ClientSettings,
            ProfileSettings = contract.ProfileSettings,
            ClientUpdateUrl = contract.ClientUpdateUrl,
            ForceClientUpdate = contract.ForceClientUpdate
        };
    }

    /// <summary>
    /// The device claims as an unsigned JWT (alg "none"); null for no token.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        if (deviceClaimsToken == null)
        {
            return null;
        }

        // Base64Url encodes without padding. The signature part is left empty, so the result still
        // has three dot-separated parts, like "header.payload.".
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" }));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Claims));
        return header + "." + payload + ".";
    }

    private static EntitlementToken ParseEntitlementToken(string raw)
    {
        var payload = ReadPayload<EntitlementTokenPayload>(raw);
        // The site is the only field required here; TokenId and the allocated addresses pass
        // through even when null.
        var site = payload.Site ?? throw new FormatException("Entitlement token has no site.");
        // exp is converted from Unix seconds to local time, e.g. exp 0 becomes 1970-01-01 00:00
        // UTC shifted into the local zone; a missing exp gives null.
        DateTime? expiration = payload.Expiration is { } exp ? DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime : null;
        var tokenInfo = new TokenInfo(payload.TokenId, expiration, payload.AllocatedIpv4, payload.AllocatedIpv6);
        // A missing entitlements list becomes an empty one, and the site name is taken from the
        // site info.
        return new EntitlementToken(raw, tokenInfo, site, new SiteEntitlements(site.Name, payload.Entitlements ?? new()));
    }

    private static T ReadPayload<T>(string jwt)
    {
        // Only the payload is decoded; the header and signature are checked just for being present
        // as parts.
        return Deserialize<T>(Decode(Split(jwt)[1]));
    }

    private static string[] Split(string jwt)
    {
        // A null jwt gives FormatException too, and "a.b" with two parts fails here, while "a..b"
        // passes and fails later when the empty payload is not valid JSON.
        var parts = jwt?.Split('.');
        if (parts == null || parts.Length != 3)
        {
            throw new FormatException("A JWT has three dot-separated parts.");
        }

        return parts;
    }

    private static byte[] Decode(string part) => Base64Url.DecodeFromChars(part);

    private static T Deserialize<T>(byte[] json)
    {
        try
        {
            // A payload of literal JSON null would deserialize to null, so it is turned into
            // FormatException and callers never receive null.
            return JsonSerializer.Deserialize<T>(json) ?? throw new FormatException("The JWT holds JSON null.");
        }
        catch (JsonException e)
        {
            throw new FormatException("The JWT does not hold valid JSON.", e);
        }
    }
}
