/*
 * Tests TokenParser with JWTs built here: header and payload are serialized as JSON, encoded with
 * Base64Url and signed with RS256 using a static 2048-bit RSA key. Authorization data and claims
 * tokens are read without a key, and claims tokens are also checked for expiry. ParseJwt verifies
 * the signature against a PEM public key before it returns the typed payload, and it reports
 * malformed tokens as FormatException.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Xunit;

namespace Shared.Tests.Tokens;

public class TokenParserTests
{
    /// <summary>
    /// One key serves the whole class. The ParseJwt tests export its public half as PEM, and the
    /// other tests only need tokens that are well formed.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    private static string CreateJwt(object payload, RSA key)
    {
        // The signature covers the ASCII bytes of header.body using SHA-256 with PKCS#1 v1.5
        // padding, as RS256 requires, so changing either part after signing invalidates it.
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT" }));
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        var signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + body + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// Unix seconds one hour ahead, so the claims token has not expired when it is parsed.
    /// </summary>
    private static long InOneHour => DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();

    [Fact]
    public void AuthorizationData_IsReadFromTheTokenPayloadsWithoutAKey()
    {
        var entitlementJwt = CreateJwt(new EntitlementTokenPayload
        {
            TokenId = "e1",
            AllocatedIpv4 = "10.0.0.5",
            Site = new SiteInfo { Name = "site-a", Gateways = { new GatewayInfo { Name = "gw", Host = "127.0.0.1", VpnProtocol = VpnProtocol.Dtls } } },
            Entitlements = { new EntitlementContract { Name = "web", PolicyNames = { "p1" } } }
        }, Key);
        var claimsJwt = CreateJwt(new ClaimsTokenInfo { TokenId = "c1", Username = "alice", DistinguishedName = "CN=alice", Expiration = InOneHour }, Key);

        // Each entitlement token becomes one parsed token holding its raw string, token info and
        // site. Entitlements are also collected per site into SiteEntitlements.
        var data = TokenParser.ParseAuthorizationData(new AuthorizationResponseContract
        {
            EntitlementTokens = new List<string> { entitlementJwt },
            ClaimsToken = claimsJwt
        });

        var token = Assert.Single(data.Tokens);
        Assert.Equal(entitlementJwt, token.Raw);
        Assert.Equal("e1", token.TokenInfo.TokenId);
        Assert.Equal("10.0.0.5", token.TokenInfo.AllocatedIpv4);
        Assert.Equal(VpnProtocol.Dtls, token.SiteInfo.Gateways[0].VpnProtocol);
        Assert.Equal("p1", Assert.Single(Assert.Single(data.SiteEntitlements).Entitlements).PolicyNames[0]);
        Assert.Equal("CN=alice", data.ClaimsToken.Info.DistinguishedName);
        Assert.Equal(claimsJwt, data.ClaimsToken.Token);
    }

    [Fact]
    public void ExpiredClaimsToken_ThrowsInvalidClaimsTokenException()
    {
        // Expired one minute ago, which is enough for the parser to reject it.
        var jwt = CreateJwt(new ClaimsTokenInfo { TokenId = "c1", Expiration = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds() }, Key);

        Assert.Throws<InvalidClaimsTokenException>(() => TokenParser.ParseClaimsToken(jwt));
    }

    [Fact]
    public void ParseJwt_ReturnsThePayloadWhenTheSignatureMatchesTheKey()
    {
        var jwt = CreateJwt(new VerifiedDnsNamesContract { Expiration = DateTime.UtcNow.AddDays(1), Names = { "controller.test" } }, Key);

        var contract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, Key.ExportSubjectPublicKeyInfoPem());

        Assert.Equal("controller.test", Assert.Single(contract.Names));
    }

    [Fact]
    public void ParseJwt_ThrowsCryptographicExceptionForAnotherKey()
    {
        var jwt = CreateJwt(new VerifiedDnsNamesContract { Names = { "controller.test" } }, Key);
        // A fresh key pair: the token was signed with Key, so verifying with this public key
        // fails.
        using var otherKey = RSA.Create(2048);

        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, otherKey.ExportSubjectPublicKeyInfoPem()));
    }

    [Theory]
    [InlineData("not-a-jwt")]
    [InlineData("a.b")]
    [InlineData("e30.%%%.e30")]
    [InlineData("bm90IGpzb24.e30.e30")]
    public void ParseJwt_ThrowsFormatExceptionForAMalformedToken(string jwt)
    {
        // The tokens are malformed in different ways, including too few parts and a part with
        // characters outside Base64Url, and each one must surface as FormatException.
        Assert.Throws<FormatException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, Key.ExportSubjectPublicKeyInfoPem()));
    }
}
