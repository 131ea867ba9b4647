/*
 * Runs a complete client service in-process for the RPC tests. StartAsync first starts the
 * controller, gateway and VPN driver servers from JSON files in a fresh temp folder. It then wires
 * settings, storage, profiles, the status provider and session logic together, and processes them
 * on a background loop. Connect hands out in-memory JSON-RPC connections served by their own
 * EmpowerRpcService. Tests poll shared state through WaitForAsync, and DisposeAsync stops the loop
 * before releasing the sessions, connections and servers and deleting the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Nerdbank.Streams;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc;
using Shared.Stubs.Controller;
using Shared.Stubs.Gateway;
using Shared.Stubs.VpnDriver;
using Shared.Vpn;
using StreamJsonRpc;
using ProfileStore = Shared.Client.Logic.Components.Setup.Setup;

namespace Shared.Tests.Rpc;

/// <summary>
/// The service as the program joins it, driven by its own loop, with the controller, gateway and VPN driver
/// stand-ins; UIs connect to an EmpowerRpcService over a JSON-RPC pair as the listener serves them.
/// </summary>
internal sealed class RpcTestBed : IAsyncDisposable
{
    /// <summary>
    /// Each bed gets its own temp folder, so parallel tests do not share files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("rpc-tests-").FullName;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<JsonRpc> _connections = new();
    /// <summary>
    /// The servers, the session logic and the loop are assigned during StartAsync and are unset
    /// before it.
    /// </summary>
    private StandInController _controller;
    private StandInGateway _gateway;
    private StandInVpnDriver _driver;
    private SessionCollectionLogic _sessionCollectionLogic;
    private Task _loop;

    public string ClientFolder => Path.Combine(_folder, "client");
    public string ControllerFolder => Path.Combine(_folder, "controller");
    public StatusProvider StatusProvider { get; private set; }
    public SetupLogic SetupLogic { get; private set; }
    public SessionCollection Sessions { get; private set; }
    public StandInGateway Gateway => _gateway;
    public StandInController Controller => _controller;

    public StandInVpnDriver Driver => _driver;

    /// <summary>
    /// configure may change the controller stand-in's settings.
    /// </summary>
    public static async Task<RpcTestBed> StartAsync(Action<JsonNode>? configure = null)
    {
        var bed = new RpcTestBed();
        // The servers start first because StartService needs the driver's port.
        await bed.StartStandInsAsync(configure);
        bed.StartService();
        return bed;
    }

    private async Task StartStandInsAsync(Action<JsonNode>? configure)
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test binaries until a folder with a stubs subfolder is found.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "stubs", "Controller", "controller.json")))!;
        // Port 0 lets the system pick a free port, and the data folder is the same path as
        // ControllerFolder.
        config["port"] = 0;
        config["dataFolder"] = Path.Combine(_folder, "controller");
        // configure runs after these defaults, so a test's settings override them.
        configure?.Invoke(config);
        File.WriteAllText(Path.Combine(_folder, "controller.json"), config.ToJsonString());
        File.WriteAllText(Path.Combine(_folder, "gateway.json"), """{"port":0,"controllerDataFolder":"controller"}""");
        File.WriteAllText(Path.Combine(_folder, "driver.json"), """{"port":0}""");
        _controller = await StandInController.StartAsync(Path.Combine(_folder, "controller.json"));
        _gateway = await StandInGateway.StartAsync(Path.Combine(_folder, "gateway.json"));
        // The gateway's real port is known only after it starts, so the first site's first gateway
        // is pointed at it afterwards.
        _controller.Config.Sites[0].Gateways[0].Port = _gateway.Port;
        _driver = await StandInVpnDriver.StartAsync(Path.Combine(_folder, "driver.json"));
    }

    private void StartService()
    {
        var settings = new SettingsManager(ClientFolder);
        var storage = new SecureStorage(ClientFolder);
        var systemInformation = new SystemInformationProvider();
        var sessions = Sessions = new SessionCollection();
        var setup = new ProfileStore(ClientFolder, sessions, storage);
        // Each time SetupLogic invokes this factory, it gets a new login API with its own token
        // and certificate providers.
        var setupLogic = SetupLogic = new SetupLogic(setup, settings, () =>
        {
            var tokens = new TokenProvider();
            var certificates = new CertificateProvider(storage, tokens);
            var controllerApi = new ControllerApi(storage, systemInformation, certificates, tokens, setup,
                new DeviceClaimsHandler(systemInformation, new DefaultOnDemandClaimProvider(), new NullDeviceScriptHandler()),
                new OverrideSrcIpProvider(), 30);
            return new ControllerLoginApi(controllerApi, certificates, storage, tokens, false);
        });
        var logPackageHandler = new LogPackageHandler(new List<string>());
        var appSettings = new AppSettings { Setup = setup };
        StatusProvider = new StatusProvider(setupLogic, logPackageHandler, settings, storage, systemInformation, appSettings, sessions);
        var appConfiguration = new AppConfiguration { SettingsManager = settings, SecureStorage = storage, PlatformTools = new LinuxPlatformTools() };
        var sessionLogicFactory = new SessionLogicFactory(appConfiguration, appSettings, StatusProvider, setup,
            new VersionUpdateLogic(Path.Combine(_folder, "updates")), systemInformation, new DefaultOnDemandClaimProvider(),
            new NullDeviceScriptHandler(), new OverrideSrcIpProvider(), logPackageHandler, false, false,
            new SocketTextCommunicationFactory(new IPEndPoint(IPAddress.Loopback, _driver.Port)), new NullProxyAutoConfig());
        // The idle source passed here always returns 0.
        _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessions, new ClientIdleLogic(() => 0));
        // The status provider is created before the collection logic, so the link is set
        // afterwards.
        StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;

        // Every 20 ms, profile setup is processed and then the sessions, with the same timestamp,
        // until _stop is cancelled. An exception ends the loop as a faulted task, which
        // WaitForAsync reports.
        _loop = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                var now = Time.GetTimeInSecondsSinceStart();
                setupLogic.Process(now);
                await _sessionCollectionLogic.ProcessAsync(now);
                await Task.Delay(20);
            }
        });
    }

    /// <summary>
    /// A UI connection: its own EmpowerRpcService over a JSON-RPC pair, as the listener makes one per connection.
    /// </summary>
    public JsonRpc Connect(bool isWeb = false)
    {
        // Two connected in-memory streams: the service end answers through EmpowerRpcService, and
        // the UI end is returned. Both sides use newline-delimited System.Text.Json messages.
        var (serviceEnd, uiEnd) = FullDuplexStream.CreatePair();
        var service = new JsonRpc(new NewLineDelimitedMessageHandler(serviceEnd, serviceEnd, new SystemTextJsonFormatter()));
        // Each connection gets its own service instance with a new Guid, and isWeb marks it as a
        // web client.
        service.AddLocalRpcTarget(new EmpowerRpcService(StatusProvider, new EmpowerIncomingContractLogic(StatusProvider), isWeb, Guid.NewGuid()));
        service.StartListening();
        var ui = new JsonRpc(new NewLineDelimitedMessageHandler(uiEnd, uiEnd, new SystemTextJsonFormatter()));
        ui.StartListening();
        // Both ends are kept so DisposeAsync can close them.
        _connections.AddRange(new[] { service, ui });
        return ui;
    }

    /// <summary>
    /// Builds the controller URL with the CA fingerprint, the identity provider and the profile
    /// name as query parameters, for example
    /// ...?caFingerprint=&lt;fp&gt;&amp;identityProvider=local&amp;profileName=Office.
    /// </summary>
    public string ProfileUrl(string name, string provider = "local") =>
        $"{_controller.Url}?caFingerprint={_controller.CaFingerprint}&identityProvider={provider}&profileName={name}";

    /// <summary>
    /// Returns the first pending action of type T, or default when there is none.
    /// </summary>
    public T? Pending<T>() => StatusProvider.GetPendingConsumerActions().OfType<T>().FirstOrDefault();

    /// <summary>
    /// Polls condition every 20 ms until it holds.
    /// </summary>
    public async Task WaitForAsync(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Stops waiting at the deadline or as soon as the loop has faulted.
            if (DateTime.UtcNow > deadline || _loop.IsFaulted)
            {
                // Awaiting the faulted loop rethrows its exception, so the real cause surfaces
                // instead of a timeout.
                await (_loop.IsFaulted ? _loop : Task.CompletedTask);
                throw new TimeoutException();
            }

            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is stopped and awaited first, so no processing runs while the parts below are
        // disposed.
        _stop.Cancel();
        await _loop;
        _sessionCollectionLogic.Dispose();
        _connections.ForEach(connection => connection.Dispose());
        await _driver.DisposeAsync();
        await _gateway.DisposeAsync();
        await _controller.StopAsync();
        // Removes the folder and everything in it, including the client and controller data.
        Directory.Delete(_folder, true);
    }
}
