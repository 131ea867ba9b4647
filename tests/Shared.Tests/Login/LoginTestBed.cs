/*
 * Builds a client-side sign-in stack over a StandInController launched from a copy of the
 * repository's stubs/Controller/controller.json. StartAsync prepares a temp folder for each bed
 * and starts the controller. The constructor wires storage, tokens, certificates and the
 * controller APIs, then initializes the controller with the named identity provider. Tests create
 * LoginLogic from Factory, drive it with TickAsync, read what it asks of the UI through Pending,
 * and answer one-time-password prompts with Totp. The provider handlers and the logic factory
 * share the bed's ActionCenter, and DisposeAsync stops the controller and deletes the folder.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Stubs.Controller;

namespace Shared.Tests.Login;

/// <summary>
/// A session's sign-in parts against the stand-in controller, with the identity provider the profile names.
/// </summary>
internal sealed class LoginTestBed : IAsyncDisposable
{
    /// <summary>
    /// Temp folder holding both the client's storage and the controller's data; deleted on dispose.
    /// </summary>
    private readonly string _folder;

    private LoginTestBed(string folder, StandInController controller, string providerName)
    {
        _folder = folder;
        Controller = controller;
        // The client's files live in the client subfolder, apart from the controller subfolder set
        // in StartAsync.
        Storage = new SecureStorage(Path.Combine(folder, "client"));
        Tokens = new TokenProvider();
        Certificates = new CertificateProvider(Storage, Tokens);
        var setup = new Client.Logic.Components.Setup.Setup(Path.Combine(folder, "client"), new SessionCollection(), Storage);
        ControllerApi = new ControllerApi(Storage, new SystemInformationProvider(), Certificates, Tokens, setup,
            new NoDeviceClaims(), new OverrideSrcIpProvider(), 30);
        var loginApi = LoginApi = new ControllerLoginApi(ControllerApi, Certificates, Storage, Tokens, false);
        var url = new ControllerUrl(controller.Url, null);
        // Connects the login API to the controller, checked against its CA fingerprint, and yields
        // the identity provider named by providerName for LoginData.
        loginApi.InitializeController(url, controller.CaFingerprint, providerName, null, out var provider, out _, out _);
        LoginData = new LoginData { ControllerUrl = url, IdentityProvider = provider };
        // ActionCenter is set by its property initializer before this body runs, so the handlers
        // and the factory get the same instance the tests read from.
        ProviderHandlers = new ProviderHandlerFactory(ActionCenter);
        var settings = new SettingsManager(Path.Combine(folder, "client")) { Profile = "profile-1" };
        Factory = new LoginLogicFactory(ActionCenter, loginApi, new AppSettings(), Storage, settings, ProviderHandlers);
    }

    public StandInController Controller { get; }
    public ActionCenter ActionCenter { get; } = new();
    public SecureStorage Storage { get; }
    public TokenProvider Tokens { get; }
    public CertificateProvider Certificates { get; }
    public ControllerLoginApi LoginApi { get; }
    public ControllerApi ControllerApi { get; }
    public LoginData LoginData { get; }
    public ProviderHandlerFactory ProviderHandlers { get; }
    public LoginLogicFactory Factory { get; }

    /// <summary>
    /// configure may change the controller stand-in's settings.
    /// </summary>
    public static async Task<LoginTestBed> StartAsync(string providerName, Action<JsonNode>? configure = null)
    {
        // A new GUID for each bed keeps tests from sharing files.
        var folder = Path.Combine(Path.GetTempPath(), "login-tests-" + Guid.NewGuid().ToString("N"));
        var root = AppContext.BaseDirectory;
        // Walks up from the test binaries' folder to the first folder that contains a stubs
        // folder.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "stubs", "Controller", "controller.json")))!;
        // By the usual socket convention, port 0 leaves the choice of a free port to the system.
        // The data folder moves into this bed's temp folder, and the checked-in file itself is
        // never written.
        config["port"] = 0;
        config["dataFolder"] = Path.Combine(folder, "controller");
        // Runs after the defaults are set, so configure can also override port and dataFolder.
        configure?.Invoke(config);
        Directory.CreateDirectory(folder);
        var configFile = Path.Combine(folder, "controller.json");
        File.WriteAllText(configFile, config.ToJsonString());
        return new LoginTestBed(folder, await StandInController.StartAsync(configFile), providerName);
    }

    /// <summary>
    /// First pending consumer action of type T, or null when there is none.
    /// </summary>
    public T? Pending<T>() => ActionCenter.GetPendingConsumerActions().OfType<T>().FirstOrDefault();

    /// <summary>
    /// Ticks the login logic until the condition holds or it signed in; true when it signed in.
    /// </summary>
    public async Task<bool> TickAsync(LoginLogic loginLogic, Func<bool> until)
    {
        // ProcessAsync is asked before the condition, so when sign-in and the condition both hold,
        // true wins. With 20 ms pauses the loop polls at most about 1500 times before the 30 s
        // deadline throws.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            if (await loginLogic.ProcessAsync(null, false, Time.GetTimeInSecondsSinceStart()))
            {
                return true;
            }

            if (until())
            {
                return false;
            }

            await Task.Delay(20);
        }

        throw new TimeoutException();
    }

    /// <summary>
    /// The current RFC 6238 code (HMAC-SHA1, 30 s, 6 digits) of a base32 secret.
    /// </summary>
    public static string Totp(string base32Secret)
    {
        // After trailing padding is trimmed, each base32 character becomes its 5-bit index; for
        // example 'C' gives 2, written as "00010".
        var bits = string.Concat(base32Secret.TrimEnd('=').Select(c =>
            Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // Only whole bytes are kept: a 32-character secret gives 160 bits and 20 key bytes, and a
        // 16-character one gives 80 bits and 10 bytes; leftover bits are dropped.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        // BitConverter gives the machine's byte order; reversing it gives the big-endian 8-byte
        // counter of the time step.
        Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        // The last byte's low four bits pick an offset from 0 to 15, so offset + 3 stays within
        // the 20-byte SHA-1 hash.
        var offset = hash[^1] & 0x0f;
        // Masking the top byte with 0x7f clears the sign bit, so the 31-bit value is never
        // negative.
        var code = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // Six digits with leading zeros; for example 1234 becomes "001234".
        return (code % 1_000_000).ToString("D6");
    }

    public async ValueTask DisposeAsync()
    {
        // The controller is stopped before the folder holding its data is deleted.
        await Controller.StopAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Passed to ControllerApi as the device claims handler: it has no token and does no work.
    /// </summary>
    private sealed class NoDeviceClaims : IDeviceClaimsHandler
    {
        public DeviceClaimsToken DeviceClaimsToken => null;

        public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) => Task.CompletedTask;

        public void CleanUp()
        {
        }
    }
}
