using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the session's tokens. A new claims or entitlement token makes its validity Valid; the
/// renewal requests from gateways lower it to Expiring for the controller logic to act on.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken _claimsToken;
    private AuthenticationData _authenticationData;
    private AuthorizationData _authorizationData;
    private TokenValidity _claimsTokenValidity = TokenValidity.NotInitialized;

    public event Action<AuthenticationData> OnClaimsTokenUpdated;
    public event Action OnClaimsTokenExpired;
    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    /// <summary>
    /// A new token (refreshed, renewed or after MFA) also replaces the one in AuthenticationData
    /// and raises OnClaimsTokenUpdated, so gateways waiting for it go on.
    /// </summary>
    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        set
        {
            if (value == null || value.Token == _claimsToken?.Token)
            {
                _claimsToken = value;
                return;
            }
            _claimsToken = value;
            ClaimsTokenValidity = TokenValidity.Valid;
            _authenticationData = WithClaimsToken(_authenticationData, value);
            OnClaimsTokenUpdated?.Invoke(_authenticationData);
        }
    }

    /// <summary>
    /// Setting it also sets ClaimsToken to its claims token, then raises OnClaimsTokenUpdated.
    /// </summary>
    public AuthenticationData AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            if (value?.ClaimsToken != null)
            {
                _claimsToken = value.ClaimsToken;
                ClaimsTokenValidity = TokenValidity.Valid;
            }
            OnClaimsTokenUpdated?.Invoke(value);
        }
    }

    /// <summary>
    /// A non-null value makes the entitlement tokens Valid and raises OnEntitlementTokensUpdated.
    /// The handlers are not awaited, so one waiting on the logic loop cannot block it.
    /// </summary>
    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value == null)
            {
                return;
            }
            EntitlementTokensValidity = TokenValidity.Valid;
            if (OnEntitlementTokensUpdated == null)
            {
                return;
            }
            foreach (Func<AuthorizationData, Task> handler in OnEntitlementTokensUpdated.GetInvocationList())
            {
                _ = RunHandlerAsync(handler, value);
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            var wasExpired = _claimsTokenValidity == TokenValidity.Expired;
            _claimsTokenValidity = value;
            if (value == TokenValidity.Expired && !wasExpired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.NotInitialized;

    public EntitlementToken GetEntitlementToken(string siteName)
    {
        return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        if (_claimsToken == null || _claimsToken.Info.TokenId != tokenId || _claimsTokenValidity == TokenValidity.Expired)
        {
            Log.Info($"Claims token '{tokenId}' is not the current valid one. No refresh requested.");
            return false;
        }
        Log.Info($"Claims token '{tokenId}' needs a refresh.");
        ClaimsTokenValidity = TokenValidity.Expiring;
        return true;
    }

    /// <summary>
    /// Callers pass 0 seconds left: the token is due for renewal now.
    /// </summary>
    public bool UpdateTokenId(string tokenId, int secondsLeft)
    {
        if (_claimsToken != null && _claimsToken.Info.TokenId == tokenId)
        {
            Log.Info($"Claims token '{tokenId}' must be renewed within {secondsLeft} s.");
            ClaimsTokenValidity = TokenValidity.Expiring;
            return true;
        }
        if (_authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            Log.Info($"Entitlement token '{tokenId}' must be renewed within {secondsLeft} s.");
            EntitlementTokensValidity = TokenValidity.Expiring;
            return true;
        }
        Log.Info($"Token '{tokenId}' is not held any more. Nothing to renew.");
        return false;
    }

    public void CleanUp()
    {
        _claimsToken = null;
        _authenticationData = null;
        _authorizationData = null;
        _claimsTokenValidity = TokenValidity.NotInitialized;
        EntitlementTokensValidity = TokenValidity.NotInitialized;
    }

    private static AuthenticationData WithClaimsToken(AuthenticationData data, ClaimsToken claimsToken)
    {
        return data == null ? null : new AuthenticationData(claimsToken, data.OnDemandClaims, data.DeviceScriptChecksums,
            data.OnBoardingCookie, data.DnsServers, data.DnsSearchDomains, data.BlockLocalDnsRequests,
            data.EnforceWindowsNetworkProfileAsDomain, data.PasswordWarning, data.InactivityTimeoutMinutes,
            data.NetworkInactivityTimeoutEnabled);
    }

    private static async Task RunHandlerAsync(Func<AuthorizationData, Task> handler, AuthorizationData authorizationData)
    {
        try
        {
            await handler(authorizationData);
        }
        catch (Exception e)
        {
            Log.Error($"Entitlement tokens handler failed: {e}");
        }
    }
}
