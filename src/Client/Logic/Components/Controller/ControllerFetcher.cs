/*
 * Talks to a controller over a REST fetcher: authentication and OTP steps, authorization,
 * certificate signing and CA retrieval, identity-provider lookup, device-script download, log
 * upload and logout. Most calls build an authorization header from a claims token and send a path
 * prefixed with its HTTP verb ("GET:" or "POST:") through Request. Request turns a 406 response
 * into an API-version exception. Authentication responses pass through
 * RequestAuthenticationResponse, which drops script-running claims and script checksums unless a
 * signed DNS-names JWT covers the configured hostname. One flag is kept across calls: once a
 * controller refuses POST for OTP seed initialization, later seed requests on this instance use
 * GET.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    using System.Net;

    /// <summary>
    /// Disposing this object disposes the fetcher it was given, so callers should not keep using
    /// that fetcher afterwards.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher, IDisposable
    {
        /// <summary>
        /// Carries every request except Upload through Request, which adds the 406 translation.
        /// </summary>
        private IRestFetcher fetcher;
        /// <summary>
        /// Used only to check DNS-names JWTs, both as a plain name and as a SHA-256 hash.
        /// UploadLogs takes its own controller hostname instead.
        /// </summary>
        private string hostname;

        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// {0} is filled with the provider Guid's default string form by OldInitializeOtpSeed.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// {0} is the log id and {1} the controller hostname. string.Format inserts both as they
        /// are, without URL-escaping.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";
        /// <summary>
        /// Becomes true after the first HttpNotAllowedException from the POST seed endpoint and is
        /// never reset. From then on InitializeOtpSeed goes straight to the GET variant.
        /// </summary>
        private bool _oldController = false;

        /// <summary>
        /// Only stores its arguments; no network activity happens until Connect or a request is
        /// made.
        /// </summary>
        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            this.fetcher = fetcher;
            this.hostname = hostname;
        }

        public void Connect()
        {
            this.fetcher.Connect();
        }

        public void Dispose()
        {
            // The null-conditional call lets Dispose run even when the constructor was given a
            // null fetcher.
            this.fetcher?.Dispose();
        }

        /// <summary>
        /// Only Authorize passes a device claims token. That adds the serialized device claims as
        /// UntrustedClaimsToken next to the claims token. Every other caller sends the claims token
        /// alone.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract authToken;

            // Use device claims token if exists (token endpoint),
            // otherwise this is a claims token refresh
            if (deviceClaimsToken != null)
            {
                authToken = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
                };
            }
            else
            {
                authToken = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token
                };
            }

            var header = new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(authToken)
            };
            // Only the header length is logged, so the bearer value itself never reaches the log.
            Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
            return header;
        }

        /// <summary>
        /// Worked size: a 100-byte JSON body becomes 4 × ceil(100/3) = 136 base64 characters, so
        /// the header value is 7 + 136 = 143 characters long.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            // claimsTokenContract is being serialized to UTF-8 for compatibility reasons (the ASCII range should be the same).
            byte[] jsonTokenAsBytes = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);

            // Return the base64-encoded token using the 'Bearer ' URI Scheme, see RFC 7235.
            return "Bearer " + Convert.ToBase64String(jsonTokenAsBytes);
        }

        /// <summary>
        /// location carries the verb prefix (for example "POST:/authentication/"). Only
        /// HttpNotAcceptableException is translated here; every other exception from the fetcher
        /// propagates unchanged.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return this.fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout: extraTimeout);
            }
            catch (HttpNotAcceptableException notAcceptable)
            {
                // The 406 body is parsed into an error contract and attached to the new exception,
                // which keeps the original as its inner exception.
                var errorResponse = NotAcceptableRestErrorContract.FromBody(notAcceptable.Body);
                throw new ControllerApiVersionIncompatibleException(notAcceptable.Message, notAcceptable, errorResponse);
            }
        }

        public void ResetConnection()
        {
            this.fetcher.ResetConnection();
        }

        /// <summary>
        /// Verifies a Verified DNS Names JWT with the server key, falling back to the test key.
        /// </summary>
        /// <param name="jwt">The JWT token to parse and verify.</param>
        /// <returns>(contract, isTestKey) or (null, false) if invalid.</returns>
        private static (VerifiedDnsNamesContract, bool) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            // This outer try also catches a FormatException thrown by the test-key attempt. That
            // attempt's own catch handles only CryptographicException.
            try
            {
                try
                {
                    // The first attempt uses the server key, so a success is reported with
                    // isTestKey = false.
                    var contract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(
                        jwt,
                        // Server key
                        "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\nny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\nsAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\nj6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\nLGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\nZ/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\nh+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\nd/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\nh/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\nMrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\nF4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n-----END PUBLIC KEY-----"
                    );
                    return (contract, false);

                }
                catch (CryptographicException cryptoException)
                {
                    try
                    {
                        Log.Warn($"Failed to verify Verified DNS Names JWT. {cryptoException.Message}. Will try with the test key.");
                        // A JWT that fails the server-key check is tried once more with the test
                        // key. A success is flagged true so the caller can apply the 7-day limit.
                        var contract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(
                            jwt,
                            // Test key
                            "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\ne71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\njHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\nvEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\nUjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\nI8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\nvE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\nuXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\nMRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n-----END PUBLIC KEY-----"
                        );
                        return (contract, true);
                    }
                    catch (CryptographicException)
                    {
                        // The message logged here comes from the first, server-key failure, not
                        // from this second one.
                        Log.Warn($"Failed to verify Verified DNS Names JWT with the test key as well. {cryptoException.Message}. Ignoring it.");
                    }
                }
            }
            catch (FormatException formatException)
            {
                // Malformed JWT: this is not a DNS Names JWT, just ignore it
                Log.Warn($"Format error on Verified DNS Names JWT. {formatException.Message}. Ignoring it.");
            }

            // Reached on any verification or format failure; the caller treats a null contract as
            // "skip this JWT".
            return (null, false);
        }

        /// <summary>
        /// Verify that the controller's hostname is secured. For more details,
        /// see how this is implemented in VerifyAndParseVerifiedDnsNamesJwt.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // Hashed once before the loop and compared with each contract's Hashes list.
            var controllerHostnameHash = Crypto.ComputeSha256Hash(this.hostname);
            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {this.hostname}, Hash: {controllerHostnameHash}");

            // JWTs are checked in order, and an invalid or expired one does not stop the search.
            // The first JWT that passes every check and names the host wins. An empty list returns
            // false.
            foreach (var jwt in verifiedDnsNamesJwts)
            {
                var (contract, isTestKey) = VerifyAndParseVerifiedDnsNamesJwt(jwt);
                if (contract == null) continue;

                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {contract.Expiration}, " +
                    $"Names: {contract.Names.ToArrayString()}, Hashes: {contract.Hashes.ToArrayString()}");
                // Expiration is compared against the current UTC time, so an already expired JWT
                // is skipped whichever key signed it.
                if (contract.Expiration < DateTime.UtcNow)
                {
                    Log.Warn($"Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }

                // Since this JWT contains a public key that is not part of the trust chain, we limit the number
                // of cases where we accept self-signed JWTs (=test keys), used from Controllers running in devMode
                if (isTestKey && (contract.Expiration - DateTime.UtcNow).TotalDays > 7)
                {
                    Log.Warn($"Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                    continue;
                }

                // Verify Names contains the controller's hostname
                if (contract.Names.Contains(this.hostname))
                {
                    return true;
                }

                // Verify Hashes contains the hash of the controller's hostname
                if (contract.Hashes.Contains(controllerHostnameHash))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends authenticationContract by POST to location and parses the returned claims token.
        /// Before returning, it checks whether script-related data may be kept. Every login, OTP,
        /// on-boarding and enter-password call goes through here.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
        {
            AuthenticationResponseContract authenticationResponse =
                Request<AuthenticationResponseContract, TContract>(
                    "POST:" + location,
                    authenticationContract,
                    authorizationHeader,
                    extraTimeout);

            // The claims token is parsed before any script check, so a bad token throws before the
            // DNS-names logic runs.
            var claimsToken = TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken);

            var onDemandClaims = authenticationResponse.OnDemandClaims;
            var deviceScriptChecksums = authenticationResponse.DeviceScriptChecksums;

            // The DNS-names check runs only when script checksums arrive. With none,
            // onDemandClaims are passed through unchanged.
            if (deviceScriptChecksums.Count > 0)
            {
                if (authenticationResponse.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    // Only claims whose Command is "runScript" are removed, and the checksum list
                    // is emptied; all other on-demand claims are kept.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(authenticationResponse.VerifiedDnsNamesJwts))
                {
                    // Reached when JWTs were sent but none verified, was still valid and covered
                    // this.hostname. The result is the same stripping as the branch above.
                    Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }

            // Apart from the possibly filtered claims and checksums, every field is copied from
            // the response as received.
            return new AuthenticationData
                (
                    claimsToken,
                    onDemandClaims,
                    deviceScriptChecksums,
                    authenticationResponse.OnBoardingCookie,
                    authenticationResponse.DnsServers,
                    authenticationResponse.DnsSearchDomains,
                    authenticationResponse.BlockLocalDnsRequests,
                    authenticationResponse.EnforceWindowsNetworkProfileAsDomain,
                    authenticationResponse.PasswordWarning,
                    authenticationResponse.InactivityTimeoutMinutes,
                    authenticationResponse.NetworkInactivityTimeoutEnabled
                );
        }

        /// <summary>
        /// Sends the password and provider id by POST. If the controller answers with
        /// HttpNotAllowedException, it falls back to the GET endpoint, which carries only the
        /// provider id and no password.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);

            var postData = new OtpInitializeRequestContract
            {
                UserPassword = password,
                ProviderId = providerId.ToString()
            };

            try
            {
                return
                    Request<OtpInitializationResponseContract, dynamic>(
                        $"POST:{UriInitializeOtpSeedPost}",
                        postData,
                        authHeader
                    ).ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // Set before the retry, so later calls skip the POST attempt even if this GET also
                // fails.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }

        /// <summary>
        /// The provider id travels in the query string. There is no request body, and the user
        /// password is not sent.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);

            return
                Request<OtpInitializationResponseContract, dynamic>(
                    $"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}",
                    null,
                    authHeader
                ).ToSeed();
        }

        /// <summary>
        /// The first login step is sent without authorization. When a claims token from an earlier
        /// step is passed in, it is attached as a bearer header.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");

            LoginContract authContract = provider.CreateAuthenticationContract(deviceInfo);
            // Overwrites whatever on-boarding cookie the provider's contract carried with the
            // caller's value, including null.
            authContract.OnBoardingCookie = onBoardingCookie;

            AuthorizationHeader authHeader = null;
            if (claimsToken != null)
            {
                // This is the step with MFA up
                authHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(authContract, authHeader, UriAuthentication);
        }

        /// <summary>
        /// Unlike the authentication calls, this goes through Request directly. Only the new claims
        /// token is used, and no script or DNS-names filtering happens.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");

            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);
            return TokenParser.ParseClaimsToken(Request<AuthenticationResponseContract, AuthTokenContract>("GET:" + UriAuthenticationRefresh, null, authHeader).ClaimsToken);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            // Added to the fetcher's own timeout for this request only; the fetcher decides the
            // unit.
            const int AdditionalAuthorizeTimeout = 5;
            try
            {
                // The only call that sends both tokens in its header.
                var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                AuthorizationResponseContract authorizationResponse =
                    Request<AuthorizationResponseContract, AuthTokenContract>(
                        $"GET:{UriAuthorization}",
                        null,
                        authorizationHeader,
                        extraTimeout: AdditionalAuthorizeTimeout);
                return TokenParser.ParseAuthorizationData(authorizationResponse);
            }
            catch (ArgumentNullException)
            {
                // Logs the device claims token's string form, then rethrows the original exception
                // with its stack intact.
                Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
                throw;
            }
        }

        /// <summary>
        /// On-boarding seed initialization is sent without any authorization header; the provider's
        /// authentication contract is the whole request.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");

            var authContract = provider.CreateAuthenticationContract(deviceInfo);
            return Request<OtpInitializationResponseContract, LoginContract>(
                $"POST:{UriInitializeOnBoardingOtpSeed}",
                authContract).ToSeed();
        }


        /// <summary>
        /// Attaches the OTP and the RADIUS state from an earlier step to the provider's contract. A
        /// claims token is added as a header only when present. extraTimeout is forwarded
        /// unchanged.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(
            IdentityProvider provider,
            ClaimsToken claimsToken,
            DeviceInfo deviceInfo,
            string otp,
            string onBoardingRadiusState,
            int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var authContract = provider.CreateAuthenticationContract(deviceInfo);
            authContract.Otp = new OnBoardingOtp
            {
                Otp = otp,
                State = onBoardingRadiusState
            };

            AuthorizationHeader authHeader = null;
            if (claimsToken != null)
            {
                // This is the step with MFA up
                authHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(authContract, authHeader, UriOnBoardingOtpAuthentication, extraTimeout);
        }

        /// <summary>
        /// The full authentication response is requested and filtered, but only its claims token is
        /// returned. Other fields, such as DNS settings, are discarded.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);

            OtpContract otpContract;

            // A non-empty State selects the RADIUS subtype, which adds State. Otherwise the base
            // contract is sent without it.
            if (!string.IsNullOrEmpty(info.State))
            {
                otpContract = new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                };
            }
            else
            {
                otpContract = new OtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId
                };
            }

            return RequestAuthenticationResponse(otpContract, authHeader, UriOtpAuthentication, info.Timeout).ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");
            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);

            var enterPasswordContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null
            };

            return RequestAuthenticationResponse(enterPasswordContract, authHeader, UriEnterPassword).ClaimsToken;
        }

        /// <summary>
        /// Returns null when the fetcher yields no response object; otherwise returns the
        /// certificate string as received.
        /// </summary>
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);

            var reqObj = new PublicKeyContract
            {
                PublicKey = publicKey
            };

            return this.Request<CertificateContract, PublicKeyContract>(
                $"POST:{UriSignCertificate}",
                reqObj,
                authHeader
                )?.Certificate;
        }

        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");
            // The CA certificate is requested without authorization, so this works before any
            // login.
            return this.Request<CertificateContract, dynamic>($"GET:{UriCaCertificate}", null)?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");

            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);

            return this.Request<CertificateContract, dynamic>($"GET:{UriNextCaCertificate}", null, authHeader)?.Certificate;
        }

        public ProviderNameObject GetProviderByName(string name)
        {
            try
            {
                // The name is percent-escaped into the path. A 404 means "no such provider" and
                // yields null; other failures propagate.
                return this.Request<ProviderNameObject, dynamic>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public ProviderNameObject GetProviderById(Guid id)
        {
            try
            {
                return this.Request<ProviderNameObject, dynamic>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null);
            }
            catch (Exception e) when (e is HttpNotFoundException or IOException)
            {
                return null;
            }
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");
            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);

            // Example: names ["a b", "c"] produce "?name=a+b&name=c", because WebUtility.UrlEncode
            // turns spaces into "+". An empty sequence gives "?name=" with no value.
            var request = $"GET:{UriDeviceScriptsDownload}?name={string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode))}";
            var response = this.Request<DeviceScriptFilesContract, dynamic>(request, null, authHeader);

            // Returns the script list exactly as it was deserialized.
            return response.Data;
        }

        public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug("Uploading logs");
            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);

            // The id and hostname are inserted into the query template without URL-encoding.
            string uriEndpoint = string.Format(UriUploadLogs, id, controllerHostname);

            // Goes to the fetcher directly rather than through Request, so a 406 here is not
            // turned into ControllerApiVersionIncompatibleException.
            this.fetcher.Upload(uriEndpoint, filePath, authHeader);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            AuthorizationHeader authHeader = CreateAuthorizationHeader(claimsToken);
            // Sends no body; the deserialized response is discarded, and only exceptions tell the
            // caller that logout failed.
            this.Request<object, object>($"POST:{UriLogout}", null, authHeader);
        }
    }
}
