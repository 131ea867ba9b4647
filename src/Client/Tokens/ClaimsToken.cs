using Shared.Client.Tokens.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The user's claims token: the JWT as issued (Token) and its payload (Info).
/// </summary>
public class ClaimsToken
{
    public ClaimsToken(string token, ClaimsTokenInfo info)
    {
        Token = token;
        Info = info;
    }

    public string Token { get; }

    public ClaimsTokenInfo Info { get; }
}
