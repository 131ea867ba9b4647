/*
 * Wraps one controller connection. Initialize disposes any earlier fetcher, builds a
 * ControllerFetcher over a RestFetcher pinned to the given CA, and connects; only after that does
 * it store the URL and the fetcher, so a failed connect leaves the object uninitialised. Every
 * other call goes through the Fetcher property, which throws until Initialize succeeds and again
 * after CleanUp. GetCaCertificate builds a throwaway fetcher with no CA instead. A change of the
 * source-IP override resets the live connection without replacing the fetcher.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Owns the REST connection to one controller, pinned to its CA, and forwards each call to the
/// fetcher. Until Initialize runs, only GetCaCertificate can be called.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// Raises the event that triggers ResetConnection whenever the source-IP override changes.
    /// </summary>
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    /// <summary>
    /// Handed to every RestFetcher this class creates, including the one-off fetcher of
    /// GetCaCertificate.
    /// </summary>
    private readonly int _connectionTimeout;
    /// <summary>
    /// Null before Initialize and after CleanUp; IsInitialized and the Fetcher property both test
    /// it.
    /// </summary>
    private ControllerFetcher? _fetcher;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
        // The handler acts on whichever fetcher is current when the event fires; if there is none,
        // ResetConnection does nothing.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
    }

    public bool IsInitialized => _fetcher != null;

    public ControllerUrl ControllerUrl { get; private set; }

    /// <summary>
    /// Connects to the controller trusting only the given CA. A server that the CA does not vouch
    /// for throws CertificateInvalidException.
    /// </summary>
    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        // Disposes the previous connection first, so a second Initialize replaces it; if the new
        // connect then throws, the object stays uninitialised.
        CleanUp();
        var fetcher = CreateFetcher(controllerUrl, caCertificate);
        // Connect runs before any field is set, so ControllerUrl and the fetcher are published
        // only after the connection succeeded; a server the CA does not vouch for fails here.
        fetcher.Connect();
        ControllerUrl = controllerUrl;
        _fetcher = fetcher;
    }

    /// <summary>
    /// Logs the API version that prompted the reconnect, then runs a full Initialize, which drops
    /// the old fetcher and connects a new one.
    /// </summary>
    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        Log.Info($"Reinitializing connection to '{controllerUrl}' for API version {apiVersion}.");
        Initialize(controllerUrl, caCertificate);
    }

    /// <summary>
    /// Resets the current fetcher's connection in place; the fetcher and ControllerUrl stay, so
    /// IsInitialized does not change.
    /// </summary>
    public void ResetConnection() => _fetcher?.ResetConnection();

    /// <summary>
    /// After this, every forwarding call throws until Initialize runs again; ControllerUrl keeps
    /// its last value.
    /// </summary>
    public void CleanUp()
    {
        _fetcher?.Dispose();
        _fetcher = null;
    }

    /// <summary>
    /// Fetched over a connection of its own that accepts any server certificate: no CA is known
    /// yet, and the caller checks the result's fingerprint.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // The using declaration disposes this no-CA fetcher when the method returns, and _fetcher
        // is never touched, so an existing pinned connection stays as it is; Connect is not called
        // on it.
        using var fetcher = CreateFetcher(controllerUrl, null);
        return fetcher.GetCaCertificate();
    }

    /// <summary>
    /// A null CA is what makes the RestFetcher accept any server certificate; the URL's host is
    /// also handed to the ControllerFetcher.
    /// </summary>
    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string? caCertificate) =>
        new(new RestFetcher(controllerUrl.Url, caCertificate, _connectionTimeout), controllerUrl.Url.Host);

    /// <summary>
    /// Guard for every forwarding member below: with no live fetcher it throws
    /// InvalidOperationException rather than a null dereference.
    /// </summary>
    private ControllerFetcher Fetcher => _fetcher ?? throw new InvalidOperationException("Controller connection is not initialized.");

    public ProviderNameObject GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

    public ProviderNameObject GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
        Fetcher.DownloadScripts(claimsToken, scriptsToDownload);

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie) =>
        Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken) =>
        Fetcher.Authorize(claimsToken, deviceClaimsToken);

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string currentPassword) =>
        Fetcher.InitializeOtpSeed(claimsToken, providerId, currentPassword);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) =>
        Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string state, int extraTimeout) =>
        Fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, state, extraTimeout);

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) =>
        Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) =>
        Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

    public void UploadLogs(ClaimsToken claimsToken, string zipPath, string id, string hostname) =>
        Fetcher.UploadLogs(claimsToken, zipPath, id, hostname);

    public string SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey) => Fetcher.SignVpnCertificate(claimsToken, rsaPublicKey);

    public string GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

    public void Logout(ClaimsToken claimsToken) => Fetcher.Logout(claimsToken);
}
