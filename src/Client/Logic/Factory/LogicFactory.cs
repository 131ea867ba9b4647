/*
 * Wires the service's object graph from ServiceSettings. The constructor picks a system
 * information source by client type. CreateBusinessLogic builds the storage, setup and settings
 * objects the other parts share, then a StatusProvider for the UI, then a SessionLogicFactory
 * whose sessions reach the driver on a loopback port. StatusProvider and SessionCollectionLogic
 * refer to each other, so the second is attached to the first only after both exist.
 */
using System.Net;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider;
using Shared.Communication.Rpc;
using Shared.Vpn;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates and joins the service's parts for this machine (Linux) from the start settings.
/// </summary>
public class LogicFactory
{
    /// <summary>
    /// Timeout in seconds for the separate controller connection used to create profiles.
    /// </summary>
    private const int ControllerConnectionTimeoutSeconds = 30;

    private readonly ServiceSettings _settings;
    private readonly ISystemInformationProvider _systemInformation;

    /// <summary>
    /// A web client reports its device itself; any other client runs on this machine.
    /// </summary>
    public LogicFactory(ServiceSettings settings)
    {
        _settings = settings;
        // A web client's provider gets the log folder, or the data folder when no log folder is
        // set.
        _systemInformation = settings.ClientType == ClientType.Web
            ? new WebSystemInformationProvider(settings.LogFolder ?? settings.DataFolder)
            : new SystemInformationProvider();
    }

    public Os OsInformation => _systemInformation.OsInformation;

    /// <summary>
    /// Set by CreateBusinessLogic; the service listener serves the UI through it.
    /// </summary>
    public StatusProvider StatusProvider { get; private set; }

    public BusinessLogic CreateBusinessLogic(bool waitForReady)
    {
        // The data folder holds the settings, the secure storage and the setup data, and later the
        // update downloads folder.
        var dataFolder = _settings.DataFolder;
        var settingsManager = new SettingsManager(dataFolder);
        var secureStorage = new SecureStorage(dataFolder);
        var sessionCollection = new SessionCollection();
        var setup = new Setup(dataFolder, sessionCollection, secureStorage);
        var onDemandClaims = new DefaultOnDemandClaimProvider();
        var deviceScripts = new DeviceScriptHandler(settingsManager, new List<ScriptExtensionHandler> { new ShellScriptExtensionHandler() });
        var overrideSrcIp = new OverrideSrcIpProvider();
        // Each time SetupLogic invokes this lambda, it gets a new controller login API with new
        // token and certificate providers. Only the storage, the setup and the claim sources are
        // shared with the rest of the service.
        var setupLogic = new SetupLogic(setup, settingsManager, () =>
        {
            // A controller connection of its own for creating profiles, outside any session.
            var tokens = new TokenProvider();
            var certificates = new CertificateProvider(secureStorage, tokens);
            var controllerApi = new ControllerApi(secureStorage, _systemInformation, certificates, tokens, setup,
                new DeviceClaimsHandler(_systemInformation, onDemandClaims, deviceScripts), overrideSrcIp,
                ControllerConnectionTimeoutSeconds);
            return new ControllerLoginApi(controllerApi, certificates, secureStorage, tokens, false);
        });
        // With no log folder configured, the log package handler gets an empty folder list.
        var logPackageHandler = new LogPackageHandler(_settings.LogFolder == null ? new List<string>() : new List<string> { _settings.LogFolder });
        var appSettings = new AppSettings
        {
            ClientType = _settings.ClientType, Setup = setup, AutoSaml = settingsManager.AutoSaml,
            AutoStart = settingsManager.AutoStart, KeepCredentials = settingsManager.KeepCredentials,
            PinCaching = settingsManager.PinCaching, NoIntroMessage = settingsManager.NoIntroMessage
        };
        // Assigned here, before the web storage hookup below, because that hookup subscribes a
        // method of this StatusProvider.
        StatusProvider = new StatusProvider(setupLogic, logPackageHandler, settingsManager, secureStorage, _systemInformation,
            appSettings, sessionCollection);
        if (_settings.ClientType == ClientType.Web)
        {
            // A web UI keeps the secure storage: every change goes to it as storedSettings.
            secureStorage.OnSave += StatusProvider.SendStoredSettings;
        }
        var appConfig = new AppConfiguration
        {
            SettingsManager = settingsManager, SecureStorage = secureStorage, PlatformTools = new LinuxPlatformTools()
        };
        // Sessions reach the driver daemon over a socket to the loopback address at the configured
        // driver port. They get a NullProxyAutoConfig for proxy auto-configuration.
        var sessionLogicFactory = new SessionLogicFactory(appConfig, appSettings, StatusProvider, setup,
            new VersionUpdateLogic(Path.Combine(dataFolder, "downloads")), _systemInformation, onDemandClaims, deviceScripts,
            overrideSrcIp, logPackageHandler, true, _settings.ProxyMode,
            new SocketTextCommunicationFactory(new IPEndPoint(IPAddress.Loopback, _settings.DriverPort)), new NullProxyAutoConfig());
        // A service has no user input to watch, so the user never counts as idle.
        var sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, new ClientIdleLogic(() => 0));
        // Set after construction, because SessionCollectionLogic is built from a factory that
        // already holds this StatusProvider.
        StatusProvider.SessionCollectionLogic = sessionCollectionLogic;
        return new BusinessLogic(setupLogic, sessionCollectionLogic, waitForReady);
    }
}
