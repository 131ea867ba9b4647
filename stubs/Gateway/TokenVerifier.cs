/*
 * Unlike Tokens.Verify, Check ignores "kind" and revocation, and an "exp" equal to now already
 * counts as expired.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Stubs.Gateway;

/// <summary>
/// Checks an RS256 JWT against the controller CA's public key, then its "exp" claim.
/// </summary>
public class TokenVerifier(RSA caPublicKey)
{
    public enum Result
    {
        Valid,
        Invalid,
        Expired
    }

    public Result Check(string? jwt)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
        {
            return Result.Invalid;
        }

        try
        {
            var header = JsonNode.Parse(Base64Url.DecodeFromChars(parts[0]));
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if ((string?)header?["alg"] != "RS256" ||
                !caPublicKey.VerifyData(signed, Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return Result.Invalid;
            }

            var exp = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))?["exp"];
            if (exp != null && DateTimeOffset.FromUnixTimeSeconds((long)exp.GetValue<double>()) <= DateTimeOffset.UtcNow)
            {
                return Result.Expired;
            }

            return Result.Valid;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return Result.Invalid;
        }
    }
}
