/*
 * Starts the service as the program does, from a service.json through ServiceSettings,
 * LogicFactory and App, and talks to it as a UiClient over TCP. StandInController, StandInGateway
 * and StandInVpnDriver take the part of the outside systems. InitializeAsync writes each of their
 * configurations into a temporary folder for the test and starts them. Each test then calls
 * StartServiceAsync, sends ready and further calls, and polls the state that currentState
 * notifications leave in _state. DisposeAsync stops the service before the other parts and then
 * deletes the folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Shared.Client.App;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Stubs.Controller;
using Shared.Stubs.Gateway;
using Shared.Stubs.Ui;
using Shared.Stubs.VpnDriver;
using Xunit;

namespace Shared.Tests.Service;

/// <summary>
/// The service as Program starts it, driven through a real TCP connection by the UI stand-in, against
/// the controller, gateway and VPN driver stand-ins.
/// </summary>
public class ServiceStartTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder for
    /// configurations and data, which DisposeAsync deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("service-tests-").FullName;
    /// <summary>
    /// Notification method names in arrival order; the queues are concurrent because notifications
    /// arrive while the test is reading them.
    /// </summary>
    private readonly ConcurrentQueue<string> _notifications = new();
    /// <summary>
    /// Every currentState payload as JSON text, so a test can search all the states seen so far,
    /// not only the latest.
    /// </summary>
    private readonly ConcurrentQueue<string> _states = new();
    private StandInController _controller;
    private StandInGateway _gateway;
    private StandInVpnDriver _driver;
    private App _app;
    private Task _run;
    private UiClient _ui;
    /// <summary>
    /// The latest currentState payload; null until the first one arrives after a start.
    /// </summary>
    private JsonNode _state;
    /// <summary>
    /// The settings text most recently sent with a storedSettings notification.
    /// </summary>
    private string _storedSettings;
    /// <summary>
    /// Set by StartServiceAsync and read by StopServiceAsync to decide whether quit is sent.
    /// </summary>
    private bool _web;

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test binary's folder until a parent folder contains the stubs
        // directory.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var controller = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "stubs", "Controller", "controller.json")))!;
        // Port 0 lets the controller bind any free port; its Url is read back from the started
        // instance.
        controller["port"] = 0;
        controller["dataFolder"] = "controller";
        _controller = await StandInController.StartAsync(Write("controller.json", controller.ToJsonString()));
        // The gateway is given the same folder name, controller, as its controllerDataFolder.
        _gateway = await StandInGateway.StartAsync(Write("gateway.json", """{"port":0,"controllerDataFolder":"controller"}"""));
        // Points the first gateway of the first site at the port the gateway actually bound.
        _controller.Config.Sites[0].Gateways[0].Port = _gateway.Port;
        _driver = await StandInVpnDriver.StartAsync(Write("driver.json", """{"port":0}"""));
    }

    /// <summary>
    /// Profile URL for the controller as started, with its CA fingerprint and the local identity
    /// provider.
    /// </summary>
    private string ProfileUrl => $"{_controller.Url}?caFingerprint={_controller.CaFingerprint}&identityProvider=local";

    /// <summary>
    /// The service as Program starts it, with the VPN driver daemon or the in-process proxy, and a UI connected to it.
    /// A web client takes its profile from its data folder's settings.
    /// </summary>
    private async Task StartServiceAsync(bool proxyMode = false, bool web = false, string dataFolder = "service")
    {
        // The service listens on this port, and the UI client connects to the same number.
        var port = FreePort();
        _web = web;
        // A web client reads its profile from defaultProfiles in settings.json in its data folder,
        // so web tests make no setProvidedUrl call.
        if (web)
        {
            Directory.CreateDirectory(Path.Combine(_folder, dataFolder));
            Write(Path.Combine(dataFolder, "settings.json"), new JsonObject { ["defaultProfiles"] = new JsonArray(ProfileUrl) }.ToJsonString());
        }
        // For example, proxyMode false and web true give "proxyMode":false,"clientType":"Web";
        // driverPort is the port the VPN driver bound.
        var settings = ServiceSettings.Load(Write("service.json",
            $$"""{"dataFolder":"{{dataFolder}}","port":{{port}},"driverPort":{{_driver.Port}},"proxyMode":{{(proxyMode ? "true" : "false")}},"clientType":"{{(web ? "Web" : "Desktop")}}"}"""));
        var logicFactory = new LogicFactory(settings);
        _app = new App(logicFactory, new ServiceListenerFactory(logicFactory, port));
        // Runs the app loop on the thread pool; _run completes when RunUntilExit returns, which
        // Quit_EndsRunUntilExit and StopServiceAsync wait for.
        _run = Task.Run(() => _app.RunUntilExit());
        // Cleared so that after a restart the test never reads the previous service's client or
        // state.
        _ui = null;
        _state = null;
        // Retries every 100 ms while the listener may not be up yet: the filter catches
        // SocketException while i is 0 to 99, and the next one propagates and fails the start.
        for (var i = 0; _ui == null; i++)
        {
            try
            {
                _ui = await UiClient.ConnectAsync(port);
            }
            catch (SocketException) when (i < 100)
            {
                await Task.Delay(100);
            }
        }

        // Every notification is queued by name; currentState also replaces _state before its text
        // is queued, and storedSettings replaces _storedSettings.
        _ui.OnNotification += (method, parameters) =>
        {
            _notifications.Enqueue(method);
            if (method == "currentState") _states.Enqueue((_state = parameters![0]).ToJsonString());
            if (method == "storedSettings") _storedSettings = (string)parameters![0];
        };
    }

    public async Task DisposeAsync()
    {
        // The service stops before the parts it talks to.
        await StopServiceAsync();
        await _driver.DisposeAsync();
        await _gateway.DisposeAsync();
        await _controller.StopAsync();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Ready_IsAnsweredWithTheCurrentState()
    {
        await StartServiceAsync();
        await _ui.CallAsync("ready", false);

        // The state is read from the currentState notification rather than from the call's result.
        await UntilAsync(() => _state != null);
        Assert.Equal("Idle", (string)_state["connectionStatus"]);
        // A fresh data folder holds no profile yet.
        Assert.Empty(_state["profiles"]!.AsArray());
    }

    /// <summary>
    /// Runs once with the VPN driver and once with the in-process proxy; both must reach Connected
    /// and then Idle.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SignsInFromAProvidedUrlToConnected_ThenLogsOut(bool proxyMode)
    {
        await StartServiceAsync(proxyMode);
        await _ui.CallAsync("ready", false);
        await _ui.CallAsync("setProvidedUrl", ProfileUrl);
        await UntilAsync(() => Pending("CredentialsLoginAction") != null);
        // setProvidedUrl adds exactly one profile.
        Assert.Single(_state["profiles"]!.AsArray());

        await _ui.CallAsync("loginCredentials", "alice", "alice-password");
        await UntilAsync(() => (string)_state["connectionStatus"] == "Connected");
        Assert.Equal("alice", (string)_state["sessionDetails"]!["username"]);

        await _ui.CallAsync("logout");
        await UntilAsync(() => (string)_state["connectionStatus"] == "Idle");
    }

    [Fact]
    public async Task OnBoardingStep_ShowsTheSecretAndOtpAuthUrl_AndNoPassword()
    {
        await StartServiceAsync();
        await _ui.CallAsync("ready", false);
        await _ui.CallAsync("setProvidedUrl", ProfileUrl);
        await UntilAsync(() => Pending("CredentialsLoginAction") != null);

        await _ui.CallAsync("loginCredentials", "bob", "bob-password");
        await UntilAsync(() => Pending("OnBoardingOtpAction") != null);
        var step = Pending("OnBoardingOtpAction")!;
        Assert.Equal("JBFHX9CSUMMI2IFV", (string)step["secret"]);
        Assert.StartsWith("otpauth://totp/", (string)step["otpAuthUrl"]);
        // Checks every state seen rather than only the last, so the password appearing at any step
        // fails the test.
        Assert.DoesNotContain(_states, state => state.Contains("bob-password"));
    }

    [Fact]
    public async Task WebClient_GetsStoredSettings_ThatRestoreAFreshService()
    {
        await StartServiceAsync(web: true);
        await _ui.CallAsync("ready", false);
        await UntilAsync(() => Pending("CredentialsLoginAction") != null);
        // With a third argument of true, the credentials are expected to appear in the stored
        // settings, which the wait below checks.
        await _ui.CallAsync("loginCredentials", "alice", "alice-password", true);
        await UntilAsync(() => _storedSettings?.Contains("alice-password") == true);
        var blob = _storedSettings;
        await StopServiceAsync();

        // The new data folder holds nothing, so the profile and credentials there can come only
        // from the blob passed with ready and true.
        await StartServiceAsync(web: true, dataFolder: "fresh");
        await _ui.CallAsync("ready", true, blob);
        await UntilAsync(() => (string)_state?["connectionStatus"] == "Connected");
    }

    [Fact]
    public async Task Quit_EndsRunUntilExit()
    {
        await StartServiceAsync();
        await _ui.CallAsync("quit");

        // Fails unless the loop has ended within 30 seconds.
        await _run.WaitAsync(TimeSpan.FromSeconds(30));
        await UntilAsync(() => _notifications.Contains("shutdown"));
    }

    /// <summary>
    /// A web UI may not quit the service: it ends with the program.
    /// </summary>
    private async Task StopServiceAsync()
    {
        // Only a desktop service that is still running is sent quit; a web service, or one that
        // has already ended, just has its client and app disposed.
        if (_run is { IsCompleted: false } && !_web)
        {
            await _ui.CallAsync("quit");
            await _run.WaitAsync(TimeSpan.FromSeconds(30));
        }

        // Null-conditional calls, because a start may have failed before these fields were set.
        _ui?.Dispose();
        _app?.Dispose();
    }

    /// <summary>
    /// The first pending action whose type name matches in the latest state, or null before any
    /// state has arrived.
    /// </summary>
    private JsonNode? Pending(string type) =>
        _state?["pendingActions"]!.AsArray().FirstOrDefault(action => (string)action!["type"] == type);

    private string Write(string name, string json)
    {
        var file = Path.Combine(_folder, name);
        File.WriteAllText(file, json);
        return file;
    }

    /// <summary>
    /// Binds a listener to port 0 on loopback, reads the port the system chose, and releases it so
    /// the service can take it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 100 ms for up to 600 tries, about 60 seconds, then asserts the condition once
    /// more so that a timeout fails the test.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 600 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }
}
