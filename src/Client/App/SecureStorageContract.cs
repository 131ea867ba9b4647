/*
 * The serializable shape of the secure storage: six string-keyed dictionaries with camelCase JSON
 * names. Each starts empty, so a fresh instance needs no null checks. The keys are the host names,
 * storage names, cookie keys, provider names and profile ids that SecureStorage passes in.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App;

/// <summary>
/// The file of SecureStorage, also the blob exchanged with a web UI.
/// </summary>
public class SecureStorageContract
{
    [JsonPropertyName("caCertificates")]
    public Dictionary<string, string> CaCertificates { get; set; } = new();

    [JsonPropertyName("nextCaCertificates")]
    public Dictionary<string, string> NextCaCertificates { get; set; } = new();

    [JsonPropertyName("clientCertificates")]
    public Dictionary<string, string> ClientCertificates { get; set; } = new();

    [JsonPropertyName("onBoardingCookies")]
    public Dictionary<string, string> OnBoardingCookies { get; set; } = new();

    [JsonPropertyName("oidcRefreshTokens")]
    public Dictionary<string, string> OidcRefreshTokens { get; set; } = new();

    [JsonPropertyName("credentials")]
    public Dictionary<string, Credentials> Credentials { get; set; } = new();
}
