using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens.Contracts;

namespace Shared.Stubs.Controller;

/// <summary>
/// The stand-in's JSON config: port, data folder, token lifetimes, test users, identity providers and sites.
/// </summary>
public class ControllerConfig
{
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("dataFolder")] public string DataFolder { get; set; } = "data";
    [JsonPropertyName("createNextCa")] public bool CreateNextCa { get; set; }
    [JsonPropertyName("claimsTokenMinutes")] public int ClaimsTokenMinutes { get; set; } = 60;
    [JsonPropertyName("entitlementTokenMinutes")] public int EntitlementTokenMinutes { get; set; } = 60;
    [JsonPropertyName("clientCertificateDays")] public int ClientCertificateDays { get; set; } = 30;
    [JsonPropertyName("onBoardingCookieDays")] public int OnBoardingCookieDays { get; set; } = 30;
    [JsonPropertyName("inactivityTimeoutMinutes")] public int InactivityTimeoutMinutes { get; set; }
    [JsonPropertyName("networkInactivityTimeoutEnabled")] public bool NetworkInactivityTimeoutEnabled { get; set; }
    /// <summary>Sent with every authorization, as the controller's message of the day and profile configuration.</summary>
    [JsonPropertyName("messageOfTheDay")] public string MessageOfTheDay { get; set; }
    [JsonPropertyName("profileSettings")] public ProfileSettingsContract ProfileSettings { get; set; }
    /// <summary>Sent with every authorization when set: the client update, the controller's client settings, the trusted network's DNS suffix.</summary>
    [JsonPropertyName("clientUpdateUrl")] public string ClientUpdateUrl { get; set; }
    [JsonPropertyName("forceClientUpdate")] public bool ForceClientUpdate { get; set; }
    [JsonPropertyName("clientSettings")] public ControllerDefinedClientSettings ClientSettings { get; set; }
    [JsonPropertyName("trustedNetworkCheckDnsSuffix")] public string TrustedNetworkCheckDnsSuffix { get; set; }
    /// <summary>Claim suffixes of the access conditions that ask for a reason: enter-password takes any non-empty text for them.</summary>
    [JsonPropertyName("reasonClaimSuffixes")] public List<string> ReasonClaimSuffixes { get; set; } = new();
    [JsonPropertyName("users")] public List<User> Users { get; set; } = new();
    [JsonPropertyName("identityProviders")] public List<Provider> IdentityProviders { get; set; } = new();
    [JsonPropertyName("sites")] public List<Site> Sites { get; set; } = new();

    public static ControllerConfig Load(string file) =>
        JsonSerializer.Deserialize<ControllerConfig>(File.ReadAllText(file));

    public User FindUser(string username) =>
        Users.Find(user => string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The user if the password is right, else null.
    /// </summary>
    public User CheckPassword(string username, string password)
    {
        var user = FindUser(username);
        return user != null && password != null && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(user.Password), System.Text.Encoding.UTF8.GetBytes(password)) ? user : null;
    }

    public Provider FindProvider(string name) =>
        IdentityProviders.Find(provider => string.Equals(provider.Name, name, StringComparison.OrdinalIgnoreCase));

    public class User
    {
        [JsonPropertyName("username")] public string Username { get; set; }
        [JsonPropertyName("password")] public string Password { get; set; }
        /// <summary>Base32 TOTP secret (RFC 6238); set, it makes the user on-board with OTP.</summary>
        [JsonPropertyName("otpSecret")] public string OtpSecret { get; set; }
        /// <summary>On-boarding OTP asked as a RADIUS challenge (the answer is the TOTP code).</summary>
        [JsonPropertyName("radius")] public bool Radius { get; set; }
        /// <summary>On-boarding OTP by push: approved when the client sends the user's password.</summary>
        [JsonPropertyName("push")] public bool Push { get; set; }
        /// <summary>On-boarding with a FIDO2 security key: registered at the first sign-in, asked for after that.</summary>
        [JsonPropertyName("fido2")] public bool Fido2 { get; set; }

        [JsonIgnore] public bool NeedsOtp => !string.IsNullOrEmpty(OtpSecret) || Push || Fido2;

        /// <summary>
        /// RFC 6238 TOTP (HMAC-SHA1, 30 s, 6 digits), one step of clock drift either way.
        /// </summary>
        public bool IsValidTotp(string code)
        {
            if (string.IsNullOrEmpty(OtpSecret) || code == null)
            {
                return false;
            }
            var key = Base32Decode(OtpSecret);
            var counter = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            for (var step = -1; step <= 1; step++)
            {
                if (CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(Totp(key, counter + step)), System.Text.Encoding.ASCII.GetBytes(code.Trim())))
                {
                    return true;
                }
            }
            return false;
        }

        private static string Totp(byte[] key, long counter)
        {
            var message = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(message);
            }
            var hash = HMACSHA1.HashData(key, message);
            var offset = hash[^1] & 0x0f;
            var binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % 1_000_000).ToString("D6");
        }

        private static byte[] Base32Decode(string text)
        {
            const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var c in text.TrimEnd('=').Replace(" ", "").ToUpperInvariant())
            {
                buffer = (buffer << 5) | Alphabet.IndexOf(c);
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)(buffer >> bits));
                }
            }
            return bytes.ToArray();
        }
    }

    public class Provider
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("id")] public Guid Id { get; set; }
        /// <summary>credentials, saml, oidc or certificate.</summary>
        [JsonPropertyName("type")] public string Type { get; set; }
    }

    public class Site
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("routes")] public List<string> Routes { get; set; } = new();
        /// <summary>Network the client's address on the site comes from (the user's index + 2), e.g. "10.77.1.0/24".</summary>
        [JsonPropertyName("ipv4Network")] public string Ipv4Network { get; set; }
        [JsonPropertyName("entitlements")] public List<EntitlementContract> Entitlements { get; set; } = new();
        [JsonPropertyName("gateways")] public List<Gateway> Gateways { get; set; } = new();
    }

    public class Gateway
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("host")] public string Host { get; set; } = "127.0.0.1";
        [JsonPropertyName("port")] public int Port { get; set; }
        [JsonPropertyName("protocol")] public string Protocol { get; set; } = "tls";
        [JsonPropertyName("weight")] public int Weight { get; set; } = 100;
    }
}
