/*
 * Builds the logic of one session for a profile. The constructor only stores app-wide
 * dependencies. Each CreateAsync call makes a new set of per-session objects: action center, token
 * and certificate providers, device-claims handler, controller and login APIs, and the login and
 * connected-logic factories. It then passes them, with the stored dependencies, to
 * SessionLogic.CreateAsync. Within one session the same token provider, certificate provider,
 * controller API and action center instances reach every component that takes them.
 */
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Service.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes a session for a profile with its own action center, tokens, certificates, controller
/// connection and device claims; the app-wide parts are shared by all sessions.
/// </summary>
public class SessionLogicFactory
{
    /// <summary>
    /// Passed as the connection timeout of each session's ControllerApi; the unit is seconds, as
    /// the name says.
    /// </summary>
    private const int ControllerConnectionTimeoutSeconds = 30;

    /// <summary>
    /// Supplies the secure storage and settings manager of every session, and is passed whole to
    /// SessionLogic.
    /// </summary>
    private readonly AppConfiguration _appConfig;
    private readonly AppSettings _appSettings;
    private readonly StatusProvider _statusProvider;
    private readonly Setup _setup;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly IOnDemandClaimProvider _onDemandClaimProvider;
    private readonly IDeviceScriptHandler _deviceScriptHandler;
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    /// <summary>
    /// Like the four fields from _hasDeviceNetwork on, it is only handed on to each
    /// ConnectedLogicFactory; the factory itself never reads it.
    /// </summary>
    private readonly LogPackageHandler _logPackageHandler;
    private readonly bool _hasDeviceNetwork;
    private readonly bool _proxyMode;
    private readonly ITextCommunicationFactory _vpnDriverCommunicationFactory;
    private readonly IProxyAutoConfig _proxyAutoConfig;

    /// <summary>
    /// hasDeviceNetwork false gives sessions no network watching; proxyMode picks the proxy driver
    /// (with proxyAutoConfig) over the driver daemon (reached through vpnDriverCommunicationFactory).
    /// </summary>
    public SessionLogicFactory(AppConfiguration appConfig, AppSettings appSettings, StatusProvider statusProvider,
        Setup setup, IVersionUpdateLogic versionUpdateLogic, ISystemInformationProvider systemInformationProvider,
        IOnDemandClaimProvider onDemandClaimProvider, IDeviceScriptHandler deviceScriptHandler,
        OverrideSrcIpProvider overrideSrcIpProvider, LogPackageHandler logPackageHandler, bool hasDeviceNetwork,
        bool proxyMode, ITextCommunicationFactory vpnDriverCommunicationFactory, IProxyAutoConfig proxyAutoConfig)
    {
        _appConfig = appConfig;
        _appSettings = appSettings;
        _statusProvider = statusProvider;
        _setup = setup;
        _versionUpdateLogic = versionUpdateLogic;
        _systemInformationProvider = systemInformationProvider;
        _onDemandClaimProvider = onDemandClaimProvider;
        _deviceScriptHandler = deviceScriptHandler;
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _logPackageHandler = logPackageHandler;
        _hasDeviceNetwork = hasDeviceNetwork;
        _proxyMode = proxyMode;
        _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
        _proxyAutoConfig = proxyAutoConfig;
    }

    /// <summary>
    /// The objects are built in dependency order: tokenProvider before certificateProvider, both
    /// before controllerApi, which controllerLoginApi then wraps. The two logic factories come last
    /// because they take these objects.
    /// </summary>
    public async Task<ISessionLogic> CreateAsync(Profile profile)
    {
        // The one app-wide store is given to the certificate provider, the controller API and the
        // login API.
        var secureStorage = _appConfig.SecureStorage;
        // One ActionCenter per session is shared by the provider-handler factory, the login logic,
        // the connected logic and the session. Browser sign-in links and other UI events of a
        // session therefore go through one instance.
        var actionCenter = new ActionCenter();
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        // The same handler goes to the controller API, the connected logic and the session, so all
        // of them work on one set of device claims.
        var deviceClaimsHandler = new DeviceClaimsHandler(_systemInformationProvider, _onDemandClaimProvider,
            _deviceScriptHandler);
        var controllerApi = new ControllerApi(secureStorage, _systemInformationProvider, certificateProvider,
            tokenProvider, _setup, deviceClaimsHandler, _overrideSrcIpProvider, ControllerConnectionTimeoutSeconds);
        // The controller's CA is kept in secure storage, not required in the OS store.
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider,
            false);
        var providerHandlerFactory = new ProviderHandlerFactory(actionCenter);
        var loginLogicFactory = new LoginLogicFactory(actionCenter, controllerLoginApi, _appSettings, secureStorage,
            _appConfig.SettingsManager, providerHandlerFactory);
        var connectedLogicFactory = new ConnectedLogicFactory(actionCenter, tokenProvider, certificateProvider,
            controllerApi, deviceClaimsHandler, providerHandlerFactory, _systemInformationProvider, _logPackageHandler,
            _hasDeviceNetwork, _proxyMode, _vpnDriverCommunicationFactory, _proxyAutoConfig);

        // A fresh SessionDetailsHandler is made for each session here, and the client type comes
        // from the app settings.
        return await SessionLogic.CreateAsync(actionCenter, profile, tokenProvider, deviceClaimsHandler,
            loginLogicFactory, connectedLogicFactory, _appConfig, _versionUpdateLogic, _statusProvider,
            new SessionDetailsHandler(), certificateProvider, _appSettings.ClientType, controllerApi, controllerLoginApi);
    }
}
