/*
 * Drives a client's periodic work against a controller service. ProcessAsync is meant to be called
 * repeatedly with the current time. It does nothing until a retry timer has elapsed, then runs one
 * processing pass and resets the timer if the pass succeeds. A private token-update state, set by
 * the MFA, renewal and new-claims-token callbacks, is read by predicates together with the API's
 * initialization flag, the token provider's validity values and the certificate provider's state.
 * Pass failures are mostly logged, except that invalid-CA errors switch the certificate
 * force-update mode and HTTP Not Acceptable is rethrown as an API version incompatibility.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    internal static class OtpSeedContractExtension
    {
        /// <summary>
        /// Picks a seed type by exact, case-sensitive match on Type. Any other value, including
        /// null, yields a NoSeed that carries only the input type.
        /// </summary>
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
                case "RadiusChallenge":
                    Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                    return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout, otpInitializationResponseContract.InputType);
                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);                
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }

    public partial class ControllerLogic
    {
        /// <summary>
        /// Raised with false and an internal-error message when the MFA consumable calls its logout
        /// callback in HandleLoginMfaAsync.
        /// </summary>
        public event LogoutDelegate OnLogout;
        public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
        public event Action OnCollectiveFailoverTriggered;

        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Starts at NoUpdate, the enum's zero value, until one of the state-changing methods
        /// assigns it.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly RetryTimer _controllerRetryTimer;
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;
        /// <summary>
        /// Set back to true whenever a new claims token is handled, and read only through
        /// ShouldCheckNextCaCertificate.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        public ControllerLogic(ControllerUrl controllerUrl, IdentityProvider identityProvider, ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic, ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both validities start as Valid, so ShouldUpdateEntitlementToken can pass before any
            // token state has been reported.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            
            // Gates ProcessAsync. It is restarted before each pass and reset only after a pass
            // completes without an exception.
            _controllerRetryTimer = new RetryTimerIncreasing(1, 60);
            _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds);
            _certificateProvider = certificateProvider;
        }

        public void Dispose()
        {
            // Logout runs on a worker task, and disposal waits for it at most three seconds. If
            // the wait expires, cleanup goes ahead while the logout may still be running.
            Task.Run(() =>
            {
                try
                {
                    Log.Info("Logging out from controller.");
                    _controllerApi.Logout();
                    Log.Debug("Logout successful.");
                }
                catch (Exception e)
                {
                    Log.Info("Logout failed. Reason: " + e.Message);
                }
            }).Wait(TimeSpan.FromSeconds(3));
            
            Log.Debug("Cleaning up controller API.");
            // Runs whether logout succeeded, failed or timed out.
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.Reset();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            // Returns at once while the timer has not elapsed, so frequent calls with the current
            // time are cheap.
            if (!_controllerRetryTimer.HasTimedOut(currentTime)) return;
            try
            {
                // The timer is restarted before the pass, so a pass that throws leaves the next
                // attempt waiting for the restarted interval.
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                
                await InternalProcessAsync(currentTime);
                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException ex) when (ex.InvalidCa)
            {
                // Invalid-CA errors toggle the force-update mode. The first failure sets
                // NextCaCert for the next pass, and a failure while NextCaCert is set falls back
                // to NoUpdate, meaning the old CA.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {ex.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                    return;
                }
                
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {ex.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
            catch (HttpNotAcceptableException ex)
            {
                // Of the exceptions caught here, this is the only one that escapes ProcessAsync,
                // wrapped with the original as its inner exception.
                throw new ApiVersionIncompatibleException(ex.Message, ex);
            }
            catch (IOErrorMessageException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {ex.Message}");
            }
            catch (HttpInternalServerError ex)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {ex.Message}");
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {ex.Message}");
            }
            catch (System.IO.IOException ex)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ex.Message}");
            }
            catch (FormatException ex)
            {
                Log.Error($"JSON parsing error. {ex}");
            }
        }

        private void InitializeProviderHandler()
        {
            // The handler is created once and reused afterwards. Passing false for
            // disablePersistingTokens keeps token persistence on.
            _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, disablePersistingTokens: false);
        }

        private void UpdateOrRenewClaimsToken()
        {
            // Chooses interactive renewal when the identity provider needs a UI action, and a
            // plain claims-token update otherwise.
            _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            // WaitingForMfa makes TokenRenewalOngoingOrWaitingForMfa true, which keeps
            // ShouldUpdateVpnCertificate false until the MFA flow moves the status on.
            this._tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
            _userActionLifeCycleLogic.TokenRenewalResult(default);
            
            // The consumable receives four callbacks: HandleNewClaimsToken,
            // HandleAuthenticationForMfaExpired, a logout raiser and a failover-event raiser.
            await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage, HandleNewClaimsToken,
                HandleAuthenticationForMfaExpired, () => {OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError));}, () => OnCollectiveFailoverTriggered?.Invoke()));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken; // To re trigger the token retrieval flow
        }

        private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
        {
            if (authResponse.PasswordWarning != null)
            {
                // Blocks on the async consume, because this callback returns void.
                _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).GetAwaiter().GetResult();
            }
            else
            {
                // Without a warning in the response, any pending password-expiration request is
                // removed, so an older warning does not linger.
                _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
            }
            
            // Advances the flow to the entitlement update and re-arms the next-CA check for the
            // new token.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            // Initialization waits until the API is uninitialized and both a controller URL and a
            // CA certificate exist. If either is null, this stays false.
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }
        
        private bool ShouldRefreshClaimsToken()
        {
            if (!_controllerApi.IsInitialized || _identityProvider == null) return false;
            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (!_controllerApi.IsInitialized || _identityProvider == null) return false;
            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Requires the claims token to be reported Valid, not merely present.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid) return false;
            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            if (_controllerApi.IsInitialized)
            {
                // A VPN certificate is wanted when none exists or a forced VPN update is flagged.
                // It also needs a claims token that is not Expired and no renewal or MFA in
                // progress.
                if (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
                {
                    if (_tokenProvider.ClaimsToken != null && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired)
                    {
                        return !TokenRenewalOngoingOrWaitingForMfa();
                    }
                }
            }

            return false;
        }
        
        private bool ShouldCheckNextCaCertificate()
        {
            // Requires an initialized API and an existing claims token, so the next-CA check waits
            // until a token is held.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null) return false;
            return _checkNextCaCertificate;
        }
        
        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // Device claims follow their own timer and are skipped while the site is suspended or
            // the claims token is expired.
            return !_siteStatusProvider.Suspended && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                && _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ForceDeviceClaimUpdate()
        {
            // Switches the device-claims timer's behaviour to Inactive, which HasTimedOut in
            // ShouldUpdateDeviceClaims then reads.
            _updateDeviceClaimsRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        }

        private async Task InitiateTokenRenewalAsync()
        {
            // Set before awaiting, so anything checking the status meanwhile sees a renewal in
            // progress. The consumable's callback later returns the status to UpdateClaimsToken.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

            await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() =>
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
            }));
        }

        /// <summary>
        /// States of the token-update flow, for example UpdateClaimsToken, then WaitingForMfa when
        /// MFA is required, then UpdateEntitlement once a new claims token arrives.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            WaitingForMfa
        }
    }
}
