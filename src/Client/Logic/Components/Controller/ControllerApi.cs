/*
 * Wraps the controller core API with the client-side state around each controller call. It builds
 * its own core API, then reads and writes the claims token, authentication data and authorization
 * data on the token provider, and keeps on-boarding cookies and CA certificates in secure storage.
 * A sign-in, either UpdateClaimsTokenAsync or ValidateOnBoardingOtpAsync, passes its
 * AuthenticationData through HandlePostAuthenticationAsync, which stores the cookie, records the
 * data and starts a device claims update; UpdateEntitlementTokens and UpdateVpnCertificate then
 * use the resulting claims token. Several calls retry once after MigrateNextCaCertificate switches
 * to the next stored CA certificate because the controller's certificate was rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using ISecureStorage = Shared.Client.App.Interfaces.ISecureStorage;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The instance passes itself to the certificate provider in RetrieveVpnCertificate, so that
    /// provider can call back into the certificate methods at the end of this class.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// Owned by this instance and built in the constructor; every controller request in this
        /// class goes through it.
        /// </summary>
        private readonly ControllerCoreApi _coreApi;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;

        public ControllerApi(
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,

            OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeout)
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;
            // Only the source-IP override and the timeout are fixed here; the controller URL and
            // CA certificate arrive later through Initialize, Reinitialize or
            // MigrateNextCaCertificate.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        /// <summary>
        /// Taken straight from the core API; ValidateOtpAsync and ValidateEnterPassword check it
        /// before they send anything.
        /// </summary>
        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Raised only from UpdateEntitlementTokens, when the controller returns no entitlement
        /// tokens but sends profile settings that are both admin-controlled and forced.
        /// </summary>
        public event Action<ProfileSettingsContract> OnForceProfileSettings;

        /// <summary>
        /// Resets the core API and the device claims handler together.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        /// <summary>
        /// MigrateNextCaCertificate calls the same core initialization again with the same URL and
        /// a different CA certificate.
        /// </summary>
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        /// <summary>
        /// Uses the CA certificate the certificate provider holds right now, which may already be
        /// the one MigrateNextCaCertificate switched to.
        /// </summary>
        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Holds the last lists given to RunDeviceClaimsUpdateAsync by reference. Both stay null
        /// until that method first runs, and StartScheduledDeviceClaimUpdateAsync reuses them.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        /// <summary>
        /// Updates the device claims and remembers the on-demand claims and
        /// device script checksums for later scheduled updates.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Both lists are stored before the await, so a scheduled update that starts while this
            // one is still running already sees the new lists.
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;

            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        /// <summary>
        /// Updates the device claims using the last received on-demand claims and device script checksums.
        /// </summary>
        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            // The download lambda reads the token provider's claims token each time it runs.
            // HandlePostAuthenticationAsync instead captures the token from the authentication
            // that just finished.
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(
                _onDemandClaims,
                _deviceScriptChecksums,
                (scriptsToDownload) => _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload));
        }

        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key comes from the current CA certificate, the provider and the device info.
            // When it is null, no cookie is looked up and HandlePostAuthenticationAsync derives a
            // key from the username instead.
            string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                _certificateProvider.CaCertificate,
                provider,
                _systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {

                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                // An empty stored value is turned into null, so the core API gets null whenever no
                // usable cookie exists.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            // The existing claims token is sent along with the provider's credentials and the
            // cookie, if there is one.
            AuthenticationData authenticationData =
                _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);
            PostAuthenticationResponse response = await HandlePostAuthenticationAsync(
                authenticationData,
                onBoardingKey);
            // The provider's token is discarded only after post-authentication succeeds; if
            // GetClaimsToken or HandlePostAuthenticationAsync throws, this line is skipped.
            provider.DiscardToken();
            return response;
        }

        /// <summary>
        /// Authorizes with the claims token and the device claims token. The response is saved on
        /// the token provider only when it carries at least one entitlement token; otherwise only
        /// the forced-profile case is handled. In both cases a returned claims token replaces the
        /// current one.
        /// </summary>
        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            AuthorizationData authorizationData = _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);

            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                // A sorted set merges the policy names of all sites without duplicates. For
                // example, sites with policies {B, A} and {A} are logged as "A, B".
                SortedSet<string> policies = new SortedSet<string>();
                foreach (SiteEntitlements siteEntitlements in authorizationData.SiteEntitlements)
                {
                    Log.Info(siteEntitlements.ToEntitlementLogString());
                    policies.UnionWith(
                        siteEntitlements.Entitlements.SelectMany(static entitlement => entitlement.PolicyNames).ToHashSet());
                }

                Log.Info($"Policies: {string.Join(", ", policies)}");

                List<RingfenceRuleContract> ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                string proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    // An empty string leaves the sentence as "will persist"; otherwise it reads
                    // "will not persist".
                    string negation = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {negation} persist.");
                }

                string trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // Skipped when there are no tokens, so authorization data stored earlier stays on
                // the token provider.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else
            {
                // No entitlements received, might be a Stop Policy
                ProfileSettingsContract profileConfigurationContract = authorizationData.ProfileSettings;
                // The property pattern matches only non-null settings with both ControlledByAdmin
                // and Force set to true. Any other settings in a token-less response are dropped
                // without an event.
                if (profileConfigurationContract is {
                        ControlledByAdmin: true,
                        Force: true })
                {
                    Log.Info("Received profile configuration with authorization failure," +
                             $" usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                    OnForceProfileSettings?.Invoke(authorizationData.ProfileSettings);
                }
            }

            // This runs after either branch, so a response with no entitlements can still refresh
            // the claims token.
            if (authorizationData.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Updates the VPN certificate based on the current claims token
        /// </summary>
        /// <returns>
        /// True if successful. False if no valid claims token is available.
        /// </returns>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            // A missing claims token or an empty distinguished name marks the claims token as
            // expired and returns before any certificate request is made.
            string distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName))
            {
                // Claims token not available or unknown
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            // On success, the stored or fetched certificate stays with the certificate provider;
            // this method only reports the result.
            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the claims token without a null check, because UpdateVpnCertificate has already
        /// made sure it exists. The storage name is built from the controller URL and the token's
        /// distinguished name.
        /// </summary>
        private bool RetrieveVpnCertificate()
        {
            string distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            string vpnCertificateName =
                ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, vpnCertificateName);
        }

        /// <summary>
        /// Stores a new on-boarding cookie, keeps any password warning, saves the authentication
        /// data and then runs a device claims update. Scripts are downloaded with the claims token
        /// captured from this authentication. The returned response only carries the password
        /// warning.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(
            AuthenticationData authenticationData,
            string onBoardingKey)
        {
            // Only computed when the caller had no key. It falls back to the username in the new
            // claims token, which the caller may not have known before authenticating.
            onBoardingKey ??= ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                _certificateProvider.CaCertificate,
                authenticationData.ClaimsToken.Info.Username,
                _systemInformationProvider.DeviceInfo);
            PostAuthenticationResponse postAuthenticationResponse = new PostAuthenticationResponse();
            // A cookie is stored only when the controller sent one and a key exists. A new cookie
            // under the same key replaces the cookie used for this request.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                postAuthenticationResponse.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // The new authentication data is saved before the device claims update is awaited, so
            // it is already stored if that update throws.
            _tokenProvider.AuthenticationData = authenticationData;

            await RunDeviceClaimsUpdateAsync(
                authenticationData.OnDemandClaims,
                authenticationData.DeviceScriptChecksums,
                scriptsToDownload =>
                    _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Retries once when the rejection came from an invalid CA and migration to the next CA
        /// succeeded. The migration runs inside the exception filter; if it returns false, the
        /// original exception propagates unchanged, and a second failure is not caught.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException e) when (e.InvalidCa && MigrateNextCaCertificate())
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
        }

        /// <summary>
        /// Switches the core API to the next CA certificate stored for the controller host. Profile
        /// fingerprints and on-boarding storage are migrated while the certificate provider still
        /// holds the old CA, and only then is the provider's CA replaced and a VPN certificate
        /// update flagged. Returns false and clears the forced-update flag when no next certificate
        /// exists.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            ControllerUrl url = _coreApi.ControllerUrl;
            Log.Info($"SSL certificate of controller '{url.Url.Host}' was not accepted." +
                     $" Trying the next CA certificate stored in the system.");

            string nextCaCertificate = _secureStorage.FetchNextCaCertificate(url.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The URL stays the same and only the trusted CA changes, so the caller's retry goes
            // to the same controller.
            _coreApi.Initialize(url, nextCaCertificate);
            Log.Info("Next CA certificate is in use. Migrating storage.");

            MigrateProfilesCaFingerprints(nextCaCertificate);
            // The old prefix must be read before the assignment below, because both it and
            // MigrateProfilesCaFingerprints read the provider's current CA.
            string oldPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string newPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(url.Url.Host, oldPrefix, newPrefix);
            // Every later on-boarding key and Reinitialize call uses this certificate from now on.
            _certificateProvider.CaCertificate = nextCaCertificate;
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Returns true only when the core API hands back a seed. IO and HTTP failures are logged
        /// and turned into false with a null seed, and any other exception propagates. A current
        /// password is sent only for credential providers; otherwise null is sent.
        /// </summary>
        public bool InitializeOtpSeed(
            IdentityProvider identityProvider,
            Guid providerId,
            out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;

            try
            {
                string currentPassword = (identityProvider as CredentialProvider)?.Credentials.Password;
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, currentPassword);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP seed initialization has failed." +
                          $" Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, failures are thrown as user-facing errors. An IO error shows
        /// its own message, and an HTTP rejection shows the generic internal error. An exception
        /// thrown by the retry inside the CA catch block is not handled by the later catch clauses,
        /// so it propagates as it is.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e) when (e.InvalidCa && MigrateNextCaCertificate())
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP seed initialization has failed." +
                          $" Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Sends the on-boarding OTP and, if it succeeds, finishes authentication like
        /// UpdateClaimsTokenAsync. Returns null when the user canceled. HTTP rejections other than
        /// precondition-failed become on-boarding login, RADIUS reinitialize or user-facing errors.
        /// </summary>
        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(
            IdentityProvider identityProvider,
            IOtpSeed seed,
            string otp,
            Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            string onBoardingKey;
            try
            {
                // Only a push seed that asks for the password sends the credential password in
                // place of the OTP; every other seed sends the OTP as typed.
                bool sendPassword = (seed as PushOtp)?.SendPassword ?? false;
                if (sendPassword && identityProvider is CredentialProvider credentials)
                {
                    otp = credentials.Credentials.Password;
                }

                // The RADIUS challenge state and the seed's timeout are forwarded; other seed
                // types send a null state and a timeout of 0.
                string state = (seed as RadiusChallenge)?.State;

                // Process the onboarding
                AuthenticationData authenticationData;
                try
                {
                    authenticationData = _coreApi.OnBoardWithOtp(
                        identityProvider,
                        _tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo,
                        otp,
                        state,
                        (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException e) when (e.InvalidCa &&
                                                            MigrateNextCaCertificate())
                {
                    authenticationData = _coreApi.OnBoardWithOtp(
                        identityProvider,
                        _tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo,
                        otp,
                        state,
                        (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }


                // Computed after the request, so if the CA was migrated during the retry the key
                // is built from the new CA. If the key is null, a canceled attempt takes the
                // success branch below.
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                    _certificateProvider.CaCertificate,
                    identityProvider,
                    _systemInformationProvider.DeviceInfo);

                // We have to store the on-boarding key even if the user cancelled the authentication
                // because there is no distinguished username available in the authentication data
                // that could be used as the key otherwise.
                if (isCanceled() && onBoardingKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP." +
                             " Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
                    // A null response is how the caller learns the attempt was canceled; the
                    // authentication data is not saved.
                    return null;
                }
                else
                {
                    Log.Info("Successfully on-boarded with OTP.");
                    PostAuthenticationResponse response = await HandlePostAuthenticationAsync(
                        authenticationData,
                        onBoardingKey);
                    identityProvider.DiscardToken();
                    return response;
                }
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                // Unauthorized is expected if the OTP was not acceptable
                // Internal Server Error is expected if the backend cannot proceed with the authentication.
                //
                // In both cases, extract detailed message if any.

                string message = null;
                // A 401 body is read as an authentication error. The failure type "Login" means
                // the first sign-in step expired, so the token is discarded and a login exception
                // is thrown; any other 401 only supplies a message.
                if (e.StatusCode == 401)
                {
                    AuthenticationErrorContract contract =
                        Serializer.ToObject<AuthenticationErrorContract>(e.Body);

                    if (contract.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication" +
                                 " has expired.");
                        identityProvider.DiscardToken();
                        throw new OnBoardingLoginException();
                    }

                    message = contract.Message;
                }

                // Only a RADIUS challenge with a non-empty state, answered with 401 or 500, asks
                // the caller to start the challenge again.
                bool radiusReinitialize = !string.IsNullOrEmpty((seed as RadiusChallenge)?.State) &&
                                          e.StatusCode is 401 or 500;
                if (radiusReinitialize)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                // Statuses that are not invalid-input rethrow the original HttpException with its
                // stack. Invalid-input statuses become an OTP error message for the seed type,
                // with the server message attached.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    throw;
                }

                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true),
                    message);
            }
        }

        /// <summary>
        /// The method is not async and returns Task.CompletedTask, so every error is thrown to the
        /// caller at call time rather than through a faulted task. On success the new claims token
        /// replaces the current one.
        /// </summary>
        public Task ValidateOtpAsync(
            IdentityProvider identityProvider,
            OtpRequestInformation info,
            Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the password is requested, a credential provider supplies it and any other
            // provider sends the literal "push". This changes the caller's info object.
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentials)
                {
                    info.Otp = credentials.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                ClaimsToken claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // Cancellation is checked after the request, so a valid token is still dropped if
                // the user canceled meanwhile. If there was no cancellation and no token came
                // back, an internal error is thrown.
                if (isCanceled())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}" +
                             " but the OTP was canceled by user, so discarding it.");
                    return Task.CompletedTask;
                }
                else if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return Task.CompletedTask;
                }
                else
                {
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed." +
                          $" Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string message = null;
                if (e.StatusCode == 401)
                {
                    RestErrorContract contract = Serializer.ToObject<RestErrorContract>(e.Body);
                    message = contract.Message;
                }

                // Any non-null state counts here, with the same 401 or 500 rule as on-boarding.
                bool radiusReinitialize = info.State != null && e.StatusCode is 401 or 500;
                if (radiusReinitialize)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                // Every other HTTP rejection becomes a user-facing error, and the invalid-input
                // flag chooses the message wording.
                bool invalid = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalid),
                    message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports failure through the return value and the out message instead of throwing for the
        /// handled errors. On success the claims token is replaced.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;

            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                ClaimsToken claimsToken = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " +
                             $"{info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }
                // A null token without an exception falls through to the false return with the
                // internal error message.
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                string errorMessageText = DisplayMessages.InternalError;
                // For invalid-input statuses the message depends on what was sent, checked in this
                // order: SAML token, then signed data, then password. A request with both a SAML
                // token and signed data therefore reports SamlFailed. Other statuses report the
                // internal error.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        errorMessageText = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        errorMessageText = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        errorMessageText = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(errorMessageText);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed." +
                          $" Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// The zip file is deleted whether the upload succeeds or throws, so the caller must not
        /// reuse zipPath afterwards.
        /// </summary>
        public void UploadLogs(string id, string hostname, string zipPath)
        {
            try
            {
                _coreApi.UploadLogs(_tokenProvider.ClaimsToken, zipPath, id, hostname);
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Compares lowercase SHA-256 thumbprints of the current and next CA and does nothing if
        /// either certificate is null. It reads the provider's CA, so it must run before
        /// MigrateNextCaCertificate replaces it.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            string nextCaFingerPrint = nextCaCertificate?.GetSha256ThumbprintLower();
            string currentCaFingerPrint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            if (nextCaFingerPrint == null || currentCaFingerPrint == null)
            {
                return;
            }

            _setup.MigrateProfilesCaFingerprints(currentCaFingerPrint, nextCaFingerPrint);
        }
        /// <summary>
        /// Signs with the current claims token; the certificate provider reaches this through the
        /// instance passed in RetrieveVpnCertificate.
        /// </summary>
        public string SignVpnCertificate(string rsaPublicKey)
        {
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }
        /// <summary>
        /// Asks the controller for the next CA certificate using the current claims token.
        /// </summary>
        public string GetNextCaCertificate()
        {
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        /// <summary>
        /// Sends the current claims token to the controller; the token provider's tokens are not
        /// cleared here.
        /// </summary>
        public void Logout()
        {
            _coreApi.Logout(_tokenProvider.ClaimsToken);
        }
    }
}
