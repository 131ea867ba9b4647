using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Holds the session's claims and entitlement tokens and their validity.
/// </summary>
public interface ITokenProvider
{
    /// <summary>
    /// Raised on every assignment of AuthenticationData (a new claims token).
    /// </summary>
    event Action<AuthenticationData> OnClaimsTokenUpdated;

    /// <summary>
    /// Raised when ClaimsTokenValidity turns Expired.
    /// </summary>
    event Action OnClaimsTokenExpired;

    /// <summary>
    /// Raised on every non-null assignment of AuthorizationData (new entitlement tokens).
    /// </summary>
    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    ClaimsToken ClaimsToken { get; set; }
    AuthenticationData AuthenticationData { get; set; }
    AuthorizationData AuthorizationData { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }

    EntitlementToken GetEntitlementToken(string siteName);

    /// <summary>
    /// Asks for a refresh of the claims token a gateway rejected. False when that token is no
    /// longer the current one (or has expired), so nothing new will arrive for it.
    /// </summary>
    bool RefreshClaimsToken(string tokenId);

    /// <summary>
    /// Marks the claims token or the entitlement tokens holding tokenId for renewal. False when no
    /// held token has that id.
    /// </summary>
    bool UpdateTokenId(string tokenId, int secondsLeft);

    void CleanUp();
}
