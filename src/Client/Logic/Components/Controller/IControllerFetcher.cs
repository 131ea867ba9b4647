/*
 * Low-level controller calls, each taking as arguments every claims token, device info or provider
 * it needs. ControllerCoreApi calls members of the same names on its ControllerFetcher: Connect
 * once in Initialize before anything else, and ResetConnection when the source-IP override
 * changes.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// One method per controller REST endpoint.
/// </summary>
public interface IControllerFetcher
{
    void Connect();
    void ResetConnection();
    IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
    AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie);
    ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);
    AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken);
    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);
    /// <summary>
    /// ControllerCoreApi passes its state and extraTimeout arguments through to this call
    /// unchanged.
    /// </summary>
    AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout);
    ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
    ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);
    string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
    /// <summary>
    /// Takes no claims token because it is called before sign-in, on a fetcher that
    /// ControllerCoreApi builds without a CA.
    /// </summary>
    string GetCaCertificate();
    string GetNextCaCertificate(ClaimsToken claimsToken);
    ProviderNameObject GetProviderByName(string name);
    ProviderNameObject GetProviderById(Guid id);
    List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
    /// <summary>
    /// ControllerCoreApi passes a zip path here, and its own hostname argument as
    /// controllerHostname.
    /// </summary>
    void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname);
    void Logout(ClaimsToken claimsToken);
}
