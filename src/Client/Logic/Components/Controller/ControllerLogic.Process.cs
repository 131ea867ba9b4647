/*
 * Runs one pass of a signed-in session's upkeep in a fixed order: reconnect if needed, migrate to
 * the next CA, turn token validity into a status, refresh the claims token or update it, fetch
 * entitlement tokens, renew the VPN certificate, check for the next CA, and start a scheduled
 * device-claims update. _tokenUpdateStatus is shared state carried from step to step and from pass
 * to pass, so a status set by one step can be acted on by a later step of the same pass or of a
 * later one. A step that throws leaves the flags it would have cleared still set.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The background pass of a signed-in session: keeps the connection, the claims and entitlement
/// tokens, the VPN certificate, the next CA and the device claims up to date.
/// </summary>
public partial class ControllerLogic : IDisposable
{
    /// <summary>
    /// The order matters: each step may change the status, validity or flags that later steps test.
    /// </summary>
    private async Task InternalProcessAsync(Time currentTime)
    {
        if (ShouldInitialize())
        {
            // Reconnects with the CA the certificate provider holds at this moment.
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        // The && short-circuits, so migration is tried only while a next-CA update is pending, and
        // the profile is refreshed only when the migration returns true.
        if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert && _controllerApi.MigrateNextCaCertificate())
        {
            OnRefreshSelectedProfile?.Invoke();
        }

        // Runs before the claims and entitlement steps so that they see a status derived from
        // current validity.
        UpdateTokenStatusFromValidity();

        if (ShouldRefreshClaimsToken())
        {
            RefreshClaimsToken();
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            InitializeProviderHandler();
            await InitiateTokenRenewalAsync();
        }

        if (ShouldUpdateClaimsToken())
        {
            await UpdateClaimsTokenAsync();
        }

        if (ShouldUpdateEntitlementToken())
        {
            // Only on success are the entitlement tokens marked valid and the status reset to
            // NoUpdate; a throw leaves both unchanged.
            var authorizationData = _controllerApi.UpdateEntitlementTokens();
            Log.Info($"{authorizationData.Tokens.Count} entitlement token(s) received.");
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        }

        // The forced-update flag is cleared only when UpdateVpnCertificate returns true, so after
        // a failure the flag stays set.
        if (ShouldUpdateVpnCertificate() && _controllerApi.UpdateVpnCertificate())
        {
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        }

        if (ShouldCheckNextCaCertificate())
        {
            // The check flag is cleared only after the call returns, so a throwing retrieval
            // leaves it set.
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            // The retry timer restarts at currentTime before the update begins, so the restart
            // stands even if the update throws.
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync();
        }
    }

    /// <summary>
    /// An expiring claims token is refreshed, an expired one is replaced by signing in again, and
    /// expiring or expired entitlement tokens are fetched again. Work already under way is kept.
    /// </summary>
    private void UpdateTokenStatusFromValidity()
    {
        // Any other status means work is already under way. UpdateEntitlement is let through so
        // that a claims-token problem can replace a pending entitlement update.
        if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate && _tokenUpdateStatus != TokenUpdateStatus.UpdateEntitlement)
        {
            return;
        }

        // The claims token is checked first and returns early, so the entitlement check below is
        // skipped; for example, claims Expiring with entitlements Expired yields
        // RefreshClaimsToken.
        switch (_tokenProvider.ClaimsTokenValidity)
        {
            case TokenValidity.Expiring:
                _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                return;
            case TokenValidity.Expired:
                UpdateOrRenewClaimsToken();
                return;
        }

        if (_tokenProvider.EntitlementTokensValidity is TokenValidity.Expiring or TokenValidity.Expired)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    private void RefreshClaimsToken()
    {
        // A null token falls back to UpdateOrRenewClaimsToken and nothing is stored.
        var claimsToken = _controllerApi.RefreshClaimsToken();
        if (claimsToken == null)
        {
            UpdateOrRenewClaimsToken();
            return;
        }

        Log.Info("Claims token refreshed.");
        _tokenProvider.ClaimsToken = claimsToken;
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        // A refreshed claims token leads on to fetching the entitlement tokens.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
    }

    private async Task UpdateClaimsTokenAsync()
    {
        try
        {
            // Validity becomes Valid only when the call returns without throwing; the response
            // then goes to HandleNewClaimsToken.
            var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider);
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            HandleNewClaimsToken(response);
        }
        catch (HttpPreconditionFailedException e)
        {
            // A 412 moves on to the MFA flow only if its body has OtpRequired true; a null
            // contract or OtpRequired false rethrows the original exception.
            var contract = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
            if (contract?.OtpRequired != true)
            {
                throw;
            }

            await HandleLoginMfaAsync(contract);
        }
        catch (HttpUnauthorizedException e)
        {
            // A 401 ends the session without rethrowing: a warning is logged and OnLogout is
            // raised with false and a login-failed message.
            Log.Warn($"Re-authentication at '{_controllerUrl}' was refused: {e.Message}");
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LoginFailed));
        }
    }
}
