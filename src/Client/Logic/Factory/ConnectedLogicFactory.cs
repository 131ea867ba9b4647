/*
 * Builds one session's logged-in components around a shared SiteStatusProvider, which most of the
 * factory methods take. CreateVpnDriverLogic picks the driver and stores it in
 * _controlChannelCommunication as the carrier of control channels. CreateSitesLogic reads that
 * field when it builds the gateway factory, so the driver logic must be created first. Each call
 * to CreateVpnDriverLogic replaces the carrier, so sites logic made afterwards uses the driver
 * made last.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Proxy;
using Shared.Service.Interfaces;
using Shared.Vpn;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the components of one session's LoggedInState. The VPN driver is the JSON-RPC driver
/// daemon, or the proxy driver in proxy mode; the sites' control channels run through it.
/// </summary>
public class ConnectedLogicFactory
{
    /// <summary>
    /// Passed to ControllerLogic as its device-claims update interval in seconds; 300 is five
    /// minutes.
    /// </summary>
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    private readonly IActionCenter _actionCenter;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ControllerApi _controllerApi;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly bool _hasDeviceNetwork;
    private readonly bool _proxyMode;
    private readonly ITextCommunicationFactory _vpnDriverCommunicationFactory;
    private readonly IProxyAutoConfig _proxyAutoConfig;
    /// <summary>
    /// The only field the constructor does not set. It stays null until CreateVpnDriverLogic runs
    /// and is replaced every time that method runs.
    /// </summary>
    private IVpnDriverControlChannelCommunication _controlChannelCommunication;

    public ConnectedLogicFactory(IActionCenter actionCenter, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, ControllerApi controllerApi, DeviceClaimsHandler deviceClaimsHandler,
        ProviderHandlerFactory providerHandlerFactory, ISystemInformationProvider systemInformationProvider,
        LogPackageHandler logPackageHandler, bool hasDeviceNetwork, bool proxyMode,
        ITextCommunicationFactory vpnDriverCommunicationFactory, IProxyAutoConfig proxyAutoConfig)
    {
        _actionCenter = actionCenter;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _controllerApi = controllerApi;
        _deviceClaimsHandler = deviceClaimsHandler;
        _providerHandlerFactory = providerHandlerFactory;
        _systemInformationProvider = systemInformationProvider;
        _logPackageHandler = logPackageHandler;
        _hasDeviceNetwork = hasDeviceNetwork;
        _proxyMode = proxyMode;
        _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
        _proxyAutoConfig = proxyAutoConfig;
    }

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) =>
        new(_tokenProvider, _certificateProvider);

    /// <summary>
    /// Without a device network the session gets a NullDeviceNetworkLogic in place of the real one.
    /// </summary>
    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) => _hasDeviceNetwork
        ? new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _systemInformationProvider)
        : new NullDeviceNetworkLogic();

    /// <summary>
    /// Makes a new driver; SitesLogic made after it carries the control channels over that driver.
    /// </summary>
    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        IVpnDriver vpnDriver;
        if (_proxyMode)
        {
            // In proxy mode one ProxyVpnDriver object plays both roles: the tunnel driver and the
            // carrier of the control channels.
            var proxyVpnDriver = new ProxyVpnDriver(_proxyAutoConfig);
            _controlChannelCommunication = proxyVpnDriver;
            vpnDriver = proxyVpnDriver;
        }
        else
        {
            // Each call wraps a new VpnDriverCommunication built from the shared text
            // communication factory. The one JsonRpcVpnDriver then serves as both the driver and
            // the carrier.
            var jsonRpcVpnDriver = new JsonRpcVpnDriver(new VpnDriverCommunication(_vpnDriverCommunicationFactory));
            _controlChannelCommunication = jsonRpcVpnDriver;
            vpnDriver = jsonRpcVpnDriver;
        }

        return new VpnDriverLogic(vpnDriver, new RetryTimerIncreasing(1d, 30d), siteStatusProvider, _certificateProvider);
    }

    /// <summary>
    /// The controller API is passed twice and fills two separate parameters of the life-cycle
    /// logic.
    /// </summary>
    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(_actionCenter, _controllerApi, _controllerApi, loginData, _providerHandlerFactory);

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        // The channel factory takes the carrier stored by CreateVpnDriverLogic. That method must
        // run before this one for the channels to reach a driver.
        var gatewayLogicFactory = new GatewayLogicFactory(
            new VpnDriverControlChannelFactory(_controlChannelCommunication),
            tokenProvider,
            _deviceClaimsHandler,
            siteStatusProvider,
            userActionLifeCycleLogic,
            _logPackageHandler.ForController(_controllerApi));
        return new SitesLogic(gatewayLogicFactory, siteStatusProvider);
    }

    /// <summary>
    /// The app logic reads apps from the sites logic's ClientAppSource, so CreateSitesLogic must
    /// run first; it also uses the action center's shortcut store.
    /// </summary>
    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic) =>
        new(sitesLogic.ClientAppSource, _actionCenter.AppShortcutStore);

    /// <summary>
    /// The controller logic takes the session's controller URL and identity provider from the login
    /// data.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider) =>
        new(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic, _tokenProvider,
            _certificateProvider, siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
}
