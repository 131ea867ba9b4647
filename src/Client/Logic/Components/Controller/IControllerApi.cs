/*
 * Session-level controller operations, built on fetching the CA certificate. None of the members
 * takes a claims token, and InitializeOnBoardingOtpSeed takes no device info, unlike the
 * ControllerCoreApi methods of similar names, so implementations supply the session's tokens and
 * device details themselves.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller calls of an interactive sign-in.
/// </summary>
public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }
    void CleanUp();
    void Initialize(ControllerUrl controllerUrl, string caCertificate);
    bool MigrateNextCaCertificate();
    ProviderNameObject FetchIdentityProviderByName(string name);
    /// <summary>
    /// Both async calls return a PostAuthenticationResponse, which may carry a password-expiry
    /// warning.
    /// </summary>
    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);
    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider provider, IOtpSeed seed, string otp, Func<bool> isCanceled);
    AuthorizationData UpdateEntitlementTokens();
    bool UpdateVpnCertificate();
    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);
}
