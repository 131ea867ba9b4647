using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Signs in with an OpenID Connect id token. A refresh token, when held, lets a renewal get a new id
/// token without the user.
/// </summary>
public class OidcProvider : IdentityProvider
{
    private static readonly string[] UsernameClaims = { "preferred_username", "upn", "email" };

    private string? _idToken;

    public OidcProvider(string name) : base(name)
    {
    }

    /// <summary>
    /// The sign-in page of the identity provider.
    /// </summary>
    public string? RedirectUrl { get; private set; }

    public string? RefreshToken { get; set; }

    public string? Username { get; set; }

    /// <summary>
    /// Setting it takes Username from the token's username claim when there is one.
    /// </summary>
    public string? IdToken
    {
        get => _idToken;
        set
        {
            _idToken = value;
            Username = UsernameOf(value) ?? Username;
        }
    }

    /// <summary>
    /// True while an id token is held, so a sign-in can be tried without the browser.
    /// </summary>
    public bool HasTokens => !string.IsNullOrEmpty(IdToken);

    public override bool RequireUiAction => true;

    public void UpdateDetails(ProviderNameObject details)
    {
        RedirectUrl = details.RedirectUrl;
    }

    public override void DiscardToken(bool keepRefreshToken = true)
    {
        _idToken = null;
        if (!keepRefreshToken)
        {
            RefreshToken = null;
            Username = null;
        }
    }

    protected override void AddProof(LoginContract contract)
    {
        contract.IdToken = IdToken;
    }

    /// <summary>
    /// Reads the JWT payload without checking its signature; the controller checks the token.
    /// </summary>
    private static string? UsernameOf(string? idToken)
    {
        var parts = idToken?.Split('.');
        if (parts == null || parts.Length < 2)
        {
            return null;
        }

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            if (json.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var claim in UsernameClaims)
            {
                if (json.RootElement.TryGetProperty(claim, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
        }

        return null;
    }
}
