using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The OIDC refresh token kept in secure storage, with the user it belongs to.
/// </summary>
public class OidcRefreshToken
{
    [JsonPropertyName("username")] public string Username { get; set; }
    [JsonPropertyName("refreshToken")] public string RefreshToken { get; set; }

    /// <summary>
    /// Null for an empty value; FormatException for one that is not such JSON.
    /// </summary>
    public static OidcRefreshToken? CreateFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<OidcRefreshToken>(json);
        }
        catch (JsonException e)
        {
            throw new FormatException("Stored OIDC refresh token is not valid JSON.", e);
        }
    }
}
