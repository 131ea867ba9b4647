/*
 * Runs the client side of signing in to a controller and turns low-level network, HTTP,
 * certificate and parsing failures into ErrorMessageException-based errors that carry display
 * messages. InitializeController comes first: it stores the controller URL, fetches the CA
 * certificate, checks its SHA-256 thumbprint against the expected fingerprints, initializes the
 * controller API and loads the named identity provider. LoginAsync then gets a claims token,
 * entitlement tokens and a VPN certificate in that order. LoginWithOnBoardingOtpAsync follows the
 * same order with an OTP check in place of the claims request. The stored URL and identity
 * provider are shared state checked by ThrowIfOperationInvalid. Connection-level and server-side
 * failures also raise OnCollectiveFailoverTriggered.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Cryptography;
using Shared.Ssl.Exceptions;
using Shared.Utility;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Net;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Holds the session state for one controller at a time. InitializeController replaces it, and
    /// CleanUp or Dispose clears it.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        private IControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        /// Passed unchanged to the certificate provider on every CA retrieval in SetNewController.
        /// </summary>
        private bool _requireCaCertificateInSystemStorage;
        private ControllerUrl _controllerUrl;
        private IdentityProvider _identityProvider;
        /// <summary>
        /// Shared by both DNS checks in IsDnsResponsive. It is the per-query timeout on desktop and
        /// the cancellation deadline on mobile.
        /// </summary>
        private readonly TimeSpan _dnsResponseTimeout;
        /// <summary>
        /// Raised before rethrowing on connection, HTTP, API-version, certificate and parsing
        /// failures. It is not raised for rejected credentials (401), on-boarding OTP requests,
        /// CryptographicException or invalid claims tokens.
        /// </summary>
        public event Action OnCollectiveFailoverTriggered;

        /// <summary>
        /// The DNS timeout is fixed at two seconds. No network call happens until
        /// InitializeController runs.
        /// </summary>
        public ControllerLoginApi(IControllerApi controllerApi, ICertificateProvider certificateProvider, ISecureStorage secureStorage, ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            _dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Clears the claims token and authorization data on the token provider, then the
        /// certificate provider's own login tokens. Each failure path in LoginAsync and CleanUp
        /// calls it so that a half-finished login leaves no tokens behind.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Both checks throw InvalidOperationException. A missing URL fails in every mode; a
        /// missing identity provider fails only when checkAll is true.
        /// </summary>
        private void ThrowIfOperationInvalid(bool checkAll = false)
        {
            if (_controllerUrl is null)
            {
                Debug.Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            // LoginAsync uses the URL-only mode because it sets the identity provider from its
            // LoginData right after this check.
            if (!checkAll)
            {
                return;
            }

            if (_identityProvider is null)
            {
                Debug.Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// All three parts must be present: the URL and identity provider set by
        /// InitializeController or LoginAsync, and the API's own initialized flag. After CleanUp
        /// this returns false.
        /// </summary>
        public bool IsControllerInitialized()
        {
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// Challenge an unauthenticated controller by fetching the CA certificate from it.
        /// Connection will be initialized with this CA and an identity provider will be returned.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
            string nextCaFingerprint,
            out IdentityProvider identityProvider, out string newCertificate,
            out string newCertificateFingerprint)
        {
            // Starts as null so that every exit path, including the skipped verification branch,
            // reports no matching fingerprint unless one is found.
            newCertificateFingerprint = null;
            SetNewController(controllerUrl, out newCertificate);

            // The check is skipped when no new certificate came back. SetNewController also nulls
            // it when Initialize rejected the CA and MigrateNextCaCertificate succeeded, so a
            // migrated CA is accepted without a fingerprint comparison.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate with no expected fingerprint to compare against is treated as
                // an invalid-certificate error.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Debug.Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                // We compare the hash from the QR with the hash from the controller.
                // If it doesn't match, we try again using the new CA fingerprint that was also sent in the QR link.
                var caFingerprintOnController = newCertificate.GetSha256ThumbprintLower();
                // On a mismatch CheckFingerprints still outputs nextCaFingerprint, so the next
                // line resets it to null before throwing.
                if (!CheckFingerprints(caFingerprintOnController, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    newCertificateFingerprint = null;
                    Debug.Log.Warn($"CA fingerprint does not match the one from the URL. " +
                                   $"URL: {caFingerprint}, " +
                                   $"Controller: {caFingerprintOnController}\n" +
                                   "Full Certificate: " + newCertificate);
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                
                Debug.Log.Info("CA fingerprint verified.");
            }

            // Runs only after the certificate step passed, because FetchIdentityProvider uses the
            // controller API that SetNewController initialized.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Debug.Log.Info("Identity Provider " + identityProviderName + " found.");
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// Compares case-insensitively and tries the current fingerprint first. For example, a
        /// controller thumbprint "ab12" matches caFingerprint "AB12" and returns it. If only
        /// nextCaFingerprint matches, that value is returned. An empty or null next fingerprint
        /// never matches.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, 
            string caFingerprint, string nextCaFingerprint, out string matchingFingerprint)
        {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            // Set before the comparison so the out value is assigned on both the true and false
            // paths.
            matchingFingerprint = nextCaFingerprint;
            return !string.IsNullOrEmpty(nextCaFingerprint) &&
                   caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Retrieves the CA certificate and initializes the controller API with it. When the
        /// provider returns no new certificate, it falls back to the provider's current
        /// CaCertificate. Each failure is mapped to an ErrorMessageException or
        /// IOErrorMessageException with a user-facing message.
        /// </summary>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            // The URL is stored before retrieval, so it stays set even when this method throws.
            // Later ThrowIfOperationInvalid calls then pass the URL check.
            _controllerUrl = controllerUrl;
            Debug.Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                // The returned certificate can be null or empty. InitializeController then skips
                // fingerprint verification.
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi, _secureStorage, _requireCaCertificateInSystemStorage);

                try
                {
                    // Has its own try so that a certificate rejection during initialization can
                    // fall back to the next CA before the outer handlers see it.
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException ex)
                {
                    newCertificate = null;
                    // Only an invalid-CA failure gets the next-CA migration. Any other certificate
                    // problem, or a failed migration, becomes InvalidCertificateError.
                    if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException ex)
            {
                newCertificate = null;
                Debug.Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Debug.Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException httpException)
            {
                // Client-side statuses mean the host refused the request and is reported as not a
                // controller. For example, 404 gives NotAController and 503 gives InternalError.
                if (httpException.StatusCode < 500)
                {
                    Debug.Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {httpException.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Debug.Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                                $" Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.IO.IOException e)
            {
                Debug.Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Converts the controller's provider contract into an IdentityProvider. An unknown name
        /// comes back as null and becomes InvalidIdentityProvider. HTTP failures use the same
        /// below-500 split as SetNewController.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                var providerNameContract = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                // A null contract is the not-found case. It throws an ErrorMessageException, which
                // the HttpException handler below does not catch.
                if (providerNameContract == null)
                {
                    Debug.Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(providerNameContract);
            }
            catch (HttpException httpException)
            {
                if (httpException.StatusCode < 500)
                {
                    Debug.Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {httpException.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Debug.Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                                $" Reason: (HTTP {httpException.StatusCode}) {httpException.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Log in the user with form data. The correct CA should be set before calling this method, in order to perform the log in request.
        /// If successful, it will retrieve an entitlement token and a vpn certificate next.
        /// Tokens can be retrieved via various properties, including <see cref="IControllerApi.AuthorizationData"/>.
        /// </summary>
        /// <exception cref="ErrorMessageException">In case the login request has failed or retrieving entitlement and vpn tokens has failed.
        /// Or if the response is bad on any step of log in process</exception>
        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is required here, so this method can run before an identity provider is
            // stored.
            ThrowIfOperationInvalid();

            // Replaces any provider stored by InitializeController. The 401 handler in
            // LoginControllerAsync and later calls such as InitializeOnBoardingOtpSeed use this
            // one.
            _identityProvider = loginData.IdentityProvider;
            Debug.Log.Info("Logging in using '" + _identityProvider.Name + "'.");
            try
            {
                // The three steps run in sequence. A failure stops the chain and lands in one of
                // the handlers below, each of which clears the login tokens.
                await LoginControllerAsync(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Debug.Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException)
            {
                Debug.Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Debug.Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                Debug.Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Debug.Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Try to perform authentication for the user with provided OTP during on-boarding.
        /// On-boarding OTP requires usage of on-boarding OTP and wont work with already obtained secret key.
        /// If successful, then a new entitlement token is obtained.
        /// Tokens can be retrieved via various properties, including <see cref="IControllerApi.AuthorizationData"/>.
        /// </summary>
        /// <exception cref="ErrorMessageException">In case the login (e.g. OTP validation) request has failed or retrieving entitlement has failed.
        /// Or if the response is bad on any step of log in process</exception>
        /// <exception cref="NoEntitlementException">In case there are no entitlements on a successful log in request</exception>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            // Both the URL and the stored identity provider are required, because the OTP
            // validation is sent for the stored provider rather than the one in loginData.
            ThrowIfOperationInvalid(true);

            try
            {
                var authenticationResponse = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider,
                        loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(continueOnCapturedContext: false);

                // A null response is tolerated here and simply adds no password warning.
                AddPasswordWarningUserActionIfNeeded(loginData, authenticationResponse?.PasswordWarning);

                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Debug.Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // SAML logins get the raw NoEntitlementException. Every other provider gets a
                // display-message error.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw;
                }

                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Debug.Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                Debug.Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                Debug.Log.Error("Connection to controller during on-boarding OTP authentication has failed." +
                    " Reason: " + ex.Message);
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException e)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Debug.Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Will try to find details about a provider (Identity Provider) by the given name.
        /// On success, <see cref="ProviderNameObject"/> will be returned, otherwise, a meaningful exception will be thrown.
        /// </summary>
        /// <param name="providerName">The name of the identity provider, e.g. 'local'</param>
        /// <exception cref="IOErrorMessageException">Thrown on connection issues with the controller and when a controller SSL CA certificate is invalid</exception>
        /// <exception cref="ErrorMessageException">Thrown when a request to controller has been rejected for any other reason</exception>
        /// <returns><see cref="ProviderNameObject"/> which contains the provider information.</returns>
        public ProviderNameObject GetProviderDetails(string providerName)
        {
            // Does not check for a stored URL and does not require InitializeController to have
            // run.
            try
            {
                Debug.Log.Info("Fetching provider details for '" + providerName + "'.");
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException ex)
            {
                // An invalid CA triggers one migration to the next CA and a single retry. If the
                // retry fails, its exception leaves this method unmapped because it is thrown from
                // inside the catch.
                if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw new IOErrorMessageException(ex.Message);
                }
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (System.IO.IOException e)
            {
                Debug.Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException exception)
            {
                Debug.Log.Error($"Request to controller '{_controllerUrl}' has been rejected." +
                                $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Login to controller and update claims using the controller url, identity provider and login form data
        /// which is provided in auth parameters.
        /// </summary>
        private async Task LoginControllerAsync([NotNull]LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            // The caller passes non-null LoginData, as marked by the attribute. Its identity
            // provider supplies the credentials for the claims request.
            Debug.Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            // Only the certificate provider's tokens are cleared here. The token provider's claims
            // token is replaced by the request that follows.
            _certificateProvider.CleanLoginTokens();

            PostAuthenticationResponse response;
            try
            {
                response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(continueOnCapturedContext: false);
                // A null response becomes ArgumentNullException, which the ArgumentException
                // handler below catches. It then raises the failover event and shows
                // PleaseContactYourAdministrator.
                if (response == null)
                {
                    throw new ArgumentNullException("response");
                }
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException e)
            {
                // Same next-CA fallback as in GetProviderDetails: one migration and one retry.
                // Failures of the retry propagate from inside this catch without the mappings
                // below.
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                // Try update claims token again with migrated CA.
                var newResponse = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(continueOnCapturedContext: false);
                AddPasswordWarningUserActionIfNeeded(loginData, newResponse.PasswordWarning);
            }
            catch (HttpSeeOtherException) // This exception is thrown when the config has been changed on the controller side i.e. for SAML authentication
            {
                throw;
            }
            catch (HttpNotAcceptableException httpNotAcceptableException)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ApiVersionIncompatibleException(httpNotAcceptableException.Message, httpNotAcceptableException);
            }
            catch (System.IO.IOException e)
            {
                Debug.Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Debug.Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                _identityProvider.DiscardToken();
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException ex)
            {
                // The 412 body is parsed as an on-boarding error contract. OtpRequired selects the
                // OTP path; otherwise its message is only logged and a generic on-boarding error
                // is shown.
                var responseBody = Utility.Json.Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);
                if (responseBody.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = responseBody.OtpMessage,
                        Username = responseBody.Username
                    };
                }

                Debug.Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " +
                               responseBody.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException exception)
            {
                Debug.Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected." +
                                $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException e)
            {
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Debug.Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// A null warning adds nothing. Otherwise the message and expiry are queued as a consumable
        /// on the LoginData for the caller to present.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Requires the URL and identity provider. It asks the controller for entitlement tokens
        /// and copies the message of the day and keep-signed-in setting into the LoginData.
        /// </summary>
        private void RetrieveEntitlementToken(LoginData loginData)
        {
            ThrowIfOperationInvalid(true);

            try
            {
                Debug.Log.Info("Getting entitlement tokens for the first time.");
                var authorizationData = _controllerApi.UpdateEntitlementTokens();

                // At least one token counts as success. An empty list throws
                // NoEntitlementException, which none of this method's handlers catch, so it
                // reaches the caller.
                if (authorizationData.Tokens.Count > 0)
                {
                    Debug.Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                    return;
                }

                Debug.Log.Info("No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
            
            catch (System.IO.IOException e)
            {
                Debug.Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                                $" Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException httpLicenseException)
            {
                Debug.Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");

                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.LicenseError, httpLicenseException.StatusCode);
            }
            catch (HttpException exception)
            {
                Debug.Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                                $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(exception.Message);
            }
            catch (FormatException e)
            {
                Debug.Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException e)
            {
                Debug.Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Updates the  <see cref="LoginData"/> with data from <see cref="AuthorizationData"/> and its tokens.
        /// </summary>
        /// <param name="loginData">The <see cref="LoginData"/> to update.</param>
        /// <param name="authorizationData">The <see cref="AuthorizationData"/> to set information from.</param>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            // The message of the day is added as a full-screen consumable labelled with the
            // controller host from the LoginData, not the stored URL.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host,
                    authorizationData.MessageOfTheDay));
            }
            // Assigned on every call. A response without client settings sets it to null,
            // overwriting any earlier value.
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Requires the URL and identity provider. A false result from the controller API becomes
        /// LoginFailed. That ErrorMessageException is not caught by the IO and HTTP handlers below.
        /// </summary>
        private void UpdateVpnToken()
        {
            ThrowIfOperationInvalid(true);

            try
            {
                Debug.Log.Info("Updating vpn certificate.");
                if (_controllerApi.UpdateVpnCertificate())
                {
                    Debug.Log.Debug("Successfully retrieved vpn certificate during login.");
                    return;
                }

                Debug.Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (System.IO.IOException e)
            {
                Debug.Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                                $" Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException exception)
            {
                Debug.Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                                $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(exception.Message);
            }
        }

        /// <summary>
        /// Initialize a new on-boarding OTP seed.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // Uses whatever provider InitializeController or LoginAsync stored last, with no
            // validity check first.
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }

        /// <summary>
        /// Chooses the resolver path in IsDnsResponsive: the platform resolver on Android and iOS,
        /// the DnsClient library elsewhere.
        /// </summary>
        private static bool IsMobile => System.OperatingSystem.IsAndroid() || System.OperatingSystem.IsIOS();

        /// <summary>
        /// Check if DNS can be resolved.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            // Returns true when the controller host resolves within the timeout and false on any
            // failure, including a missing URL.
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }
            try
            {
                var lookup = new DnsClient.LookupClient();
                // An A-record query with caching off, so each call really goes to the DNS server.
                // Any answer counts as responsive, because only an exception makes the method
                // return false.
                var question = new DnsClient.DnsQuestion(_controllerUrl.Url.Host, DnsClient.QueryType.A, DnsClient.QueryClass.IN);
                var options = new DnsClient.DnsQueryAndServerOptions
                {
                    UseCache = false,
                    Timeout = _dnsResponseTimeout
                };
                // ReSharper disable once MethodSupportsCancellation
                await lookup.QueryAsync(question, options);
                return true;
            }
            catch (Exception ex)
            {
                Debug.Log.Debug("DNS lookup failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing URL or blank host returns false without a lookup. Otherwise the host counts as
        /// responsive only if at least one address is returned before the two-second cancellation.
        /// </summary>
        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            string host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            try
            {
                // Cancelling after the shared timeout makes a slow lookup throw, and the handler
                // below turns that into false.
                using var cts = new CancellationTokenSource(_dnsResponseTimeout);
                var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
                return addresses != null && addresses.Length > 0;
            }
            catch (Exception ex)
            {
                Debug.Log.Debug($"DNS resolution failed for host '{host}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clean up session, Controller URL, Provider URL and Identity Provider.
        /// </summary>
        public void CleanUp()
        {
            // After this, ThrowIfOperationInvalid throws and IsControllerInitialized returns false
            // until InitializeController runs again.
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        /// <summary>
        /// Dispose the object and clean up all the states.
        /// </summary>
        public void Dispose()
        {
            // Disposing is the same as CleanUp, so the object can be reused only after
            // InitializeController is called again.
            CleanUp();
        }
    }
}
