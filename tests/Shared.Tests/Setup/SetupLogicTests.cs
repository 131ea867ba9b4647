/*
 * Exercises SetupLogic end to end against a StandInController started from the repository's
 * controller.json, with all client state in a temporary folder per test. InitializeAsync starts
 * the controller and creates storage and settings once. StartClient then builds a new profile
 * store, session collection and SetupLogic over the same folder, so calling it again reads
 * everything back from disk as a restart would. SetupLogic's async calls finish when Process runs,
 * so each test starts a call and then calls Process before reading the result. DisposeAsync stops
 * the controller and deletes the folder.
 */
using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Stubs.Controller;
using Xunit;
using ProfileStore = Shared.Client.Logic.Components.Setup.Setup;

namespace Shared.Tests.Setup;

/// <summary>
/// Profiles created from URLs against the stand-in controller, then switched and removed through
/// SetupLogic; the profile store is read back from disk.
/// </summary>
public sealed class SetupLogicTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID-named folder, and
    /// both the controller's data and the client's data live beneath it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
    private StandInController _controller;
    private SecureStorage _storage;
    private SettingsManager _settings;
    private SessionCollection _sessions;
    /// <summary>
    /// StartClient replaces this on every call, and CreateLoginApi reads whatever value is current
    /// when SetupLogic invokes it.
    /// </summary>
    private ProfileStore _setup;
    private SetupLogic _setupLogic;

    /// <summary>
    /// Secure storage, settings and the profile store all share this folder, which is what lets a
    /// restart find the profiles made earlier.
    /// </summary>
    private string ClientFolder => Path.Combine(_folder, "client");

    public async Task InitializeAsync()
    {
        // Walks up from the test output folder to the first ancestor that contains a stubs
        // directory.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "stubs", "Controller", "controller.json")))!;
        // Port 0 lets the operating system pick a free port, and the data folder is moved under
        // the test folder so runs do not share controller state. The edited copy is written out
        // and passed to StartAsync.
        config["port"] = 0;
        config["dataFolder"] = Path.Combine(_folder, "controller");
        Directory.CreateDirectory(_folder);
        var configFile = Path.Combine(_folder, "controller.json");
        File.WriteAllText(configFile, config.ToJsonString());
        _controller = await StandInController.StartAsync(configFile);

        // Storage and settings are created only here and are kept across StartClient calls, so
        // their contents survive a simulated restart along with the files on disk.
        _storage = new SecureStorage(ClientFolder);
        _settings = new SettingsManager(ClientFolder);
        StartClient();
    }

    public async Task DisposeAsync()
    {
        // The controller is stopped first because its data folder lies inside the folder that is
        // deleted next.
        await _controller.StopAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// A fresh store, session collection and setup logic over the same data folder, as after a restart.
    /// </summary>
    private void StartClient()
    {
        _sessions = new SessionCollection();
        _setup = new ProfileStore(ClientFolder, _sessions, _storage);
        // CreateLoginApi is passed as a delegate rather than as an instance, so each API it builds
        // works over the _setup that is current at the time of the call.
        _setupLogic = new SetupLogic(_setup, _settings, CreateLoginApi);
        // One pass runs right after construction, and the restart tests rely on it: state read
        // from disk is already applied when StartClient returns.
        Process();
    }

    private ControllerLoginApi CreateLoginApi()
    {
        // Each call builds a new token provider and certificate provider over the shared storage,
        // and NoDeviceClaims keeps device claims out of the controller API.
        var tokens = new TokenProvider();
        var certificates = new Client.Logic.Provider.CertificateProvider(_storage, tokens);
        var controllerApi = new ControllerApi(_storage, new SystemInformationProvider(), certificates, tokens, _setup,
            new NoDeviceClaims(), new OverrideSrcIpProvider(), 30);
        return new ControllerLoginApi(controllerApi, certificates, _storage, tokens, false);
    }

    /// <summary>
    /// The time since start is passed in so timed work inside SetupLogic sees a running clock. The
    /// first test asserts the boolean result.
    /// </summary>
    private bool Process() => _setupLogic.Process(Time.GetTimeInSecondsSinceStart());

    /// <summary>
    /// Uses the controller's own CA fingerprint unless one is given, and adds profileName only when
    /// a name is passed. For example, Url("local", "Office") gives &lt;controller
    /// url&gt;?caFingerprint=&lt;fp&gt;&amp;identityProvider=local&amp;profileName=Office.
    /// </summary>
    private string Url(string provider, string? name = null, string? fingerprint = null) =>
        $"{_controller.Url}?caFingerprint={fingerprint ?? _controller.CaFingerprint}&identityProvider={provider}" +
        (name == null ? "" : $"&profileName={name}");

    private Profile Create(string url)
    {
        // Starts the creation, runs one pass to carry it out, then reads the result. GetResult
        // throws a failed creation's exception, which the error tests catch through Create.
        var awaiter = _setupLogic.CreateNewProfileAsync(url);
        Process();
        return awaiter.GetResult();
    }

    [Fact]
    public void CreatingAProfileFromAUrl_StoresSelectsAndQueuesItsSession()
    {
        var selected = 0;
        // Counts OnStartProfileSwitch events; creating a single profile should raise it exactly
        // once.
        _sessions.OnStartProfileSwitch += () => selected++;

        var profile = Create(Url("local", "Office"));

        Assert.Equal("Office", profile.Name);
        Assert.IsType<CredentialProvider>(profile.IdentityProvider);
        Assert.Equal(_controller.CaFingerprint, profile.CaFingerprint);
        Assert.Same(profile, _setup.SelectedProfile);
        Assert.Equal(1, selected);
        // Creation queues the profile twice in the session collection, once for addition and once
        // for selection.
        Assert.True(_sessions.TryDequeueSessionAddition(out var added));
        Assert.Same(profile, added);
        Assert.True(_sessions.TryDequeueSessionSelection(out var toSelect));
        Assert.Same(profile, toSelect);
        // The controller's CA certificate is stored under the controller's host name.
        Assert.NotNull(_storage.FetchCaCertificate(_controller.Url.Host, false));
        Assert.True(Process());
        Assert.False(_setup.Loading);
    }

    [Fact]
    public void AReloadForTheWeb_RunsTheTasksQueuedBeforeIt()
    {
        // The reload is queued after the creation, and one pass runs both in order. That is why
        // the creation awaiter is already complete and the listing already holds the new profile.
        var awaiter = _setupLogic.CreateNewProfileAsync(Url("local", "Office"));
        _setupLogic.ReloadProfilesForWebAsync();
        Process();

        Assert.True(awaiter.IsCompleted);
        Assert.Equal("Office", Assert.Single(_setupLogic.ListProfiles()).Name);
    }

    [Fact]
    public void AProfileWithoutAName_IsNamedAfterHostAndProvider_AndSurvivesARestart()
    {
        // Without profileName, the name is built from host and provider, so a host of ctl.example
        // with saml would give ctl.example-saml. Storing the id in settings is what makes the
        // restart select this profile.
        var profile = Create(Url("saml"));
        _settings.Profile = profile.ExtractedId;

        StartClient();

        var stored = Assert.Single(_setup.FetchAllProfiles());
        Assert.Equal($"{_controller.Url.Host}-saml", stored.Name);
        Assert.Equal(profile.ExtractedId, stored.ExtractedId);
        Assert.Equal(_controller.Url, stored.ControllerUrl.Url);
        Assert.IsType<SamlProvider>(stored.IdentityProvider);
        Assert.Equal(profile.ExtractedId, _setup.SelectedProfile?.ExtractedId);
        Assert.True(_setup.Created);
    }

    [Fact]
    public void AWrongFingerprintOrABadUrl_CreatesNothing()
    {
        // A 64-character fingerprint that is not the controller's CA is refused with
        // InvalidCertificateError.
        var wrongFingerprint = Assert.Throws<ErrorMessageException>(() => Create(Url("local", fingerprint: new string('a', 64))));
        Assert.Equal(DisplayMessages.InvalidCertificateError, wrongFingerprint.ErrorMessage.Message);

        // A URL without caFingerprint is refused as an invalid controller URL.
        var badUrl = Assert.Throws<ErrorMessageException>(() => Create($"{_controller.Url}?identityProvider=local"));
        Assert.Equal(DisplayMessages.InvalidControllerUrl, badUrl.ErrorMessage.Message);

        // Neither failure leaves behind a stored profile or a selection.
        Assert.Empty(_setup.FetchAllProfiles());
        Assert.Null(_setup.SelectedProfile);
    }

    [Fact]
    public void SwitchingProfiles_SelectsTheChosenOneOnce()
    {
        var office = Create(Url("local", "Office"));
        var home = Create(Url("oidc", "Home"));
        // Home was created last, so it is selected. The loop drains the selections queued by both
        // creations, so the next check sees only the switch.
        Assert.Same(home, _setup.SelectedProfile);
        while (_sessions.TryDequeueSessionSelection(out _))
        {
        }

        _setupLogic.SetProfileAsync(office.ExtractedId);
        Process();
        Assert.Same(office, _setup.SelectedProfile);
        Assert.True(_sessions.TryDequeueSessionSelection(out var toSelect));
        Assert.Same(office, toSelect);

        // Selecting the profile that is already selected queues nothing, and an unknown id also
        // queues nothing and leaves Office selected.
        _setupLogic.SetProfileAsync(office.ExtractedId);
        _setupLogic.SetProfileAsync("no-such-profile");
        Process();
        Assert.False(_sessions.HasQueuedSessionSelections());
        Assert.Same(office, _setup.SelectedProfile);
    }

    [Fact]
    public void RemovingAProfile_DropsItFromStoreAndCollection()
    {
        var office = Create(Url("local", "Office"));
        var home = Create(Url("certificate", "Home"));

        // Home was created last and is selected. Removing it clears the selection in memory, while
        // Office stays in both the store and the session collection.
        _setupLogic.RemoveProfileAsync(home);
        Process();

        Assert.Equal(new[] { office.ExtractedId }, _setupLogic.ListProfiles().Select(p => p.ExtractedId));
        Assert.Equal(new[] { office.ExtractedId }, _sessions.Profiles.Select(p => p.ExtractedId));
        Assert.Null(_setup.SelectedProfile);

        // After the restart, the store selects the profile that remains.
        StartClient();
        Assert.Equal(new[] { "Office" }, _setup.FetchAllProfiles().Select(p => p.Name));
        Assert.Equal(office.ExtractedId, _setup.SelectedProfile?.ExtractedId);
    }

    [Fact]
    public void AForcedProfileConfiguration_TakesOverTheUsersProfileAndAddsTheRest()
    {
        var office = Create(Url("local", "Office"));
        // The collective is identified by the controller's fingerprint and host. Both managed URLs
        // share group g, with weights 2 and 0.
        var collective = new ConfiguringCollectiveIdentifier(_controller.CaFingerprint, _controller.Url.Host);
        var settings = new ProfileSettingsContract
        {
            ControlledByAdmin = true,
            Profiles = { Url("local", "Managed") + "&group=g&weight=2", Url("saml", "Fallback") + "&group=g&weight=0" }
        };

        // The last argument true applies the configuration immediately, and the call then returns
        // false. The deferred case in the next test returns true instead.
        Assert.False(_setupLogic.HandleProfileConfiguration(settings, collective, true));
        Process();

        // Sorted by name, Managed is at index 1. It carries Office's ExtractedId, so the user's
        // existing profile was taken over and renamed rather than a new profile being added next
        // to it.
        var profiles = _setup.FetchAllProfiles().OrderBy(p => p.Name).ToList();
        Assert.Equal(new[] { "Fallback", "Managed" }, profiles.Select(p => p.Name));
        Assert.All(profiles, p => Assert.Equal(_controller.CaFingerprint, p.ConfiguringCollective));
        Assert.Equal(office.ExtractedId, profiles[1].ExtractedId);
        Assert.Equal(0, profiles[0].Grouping?.Weight);
        // The collective's fingerprint is recorded in settings. While it is recorded, user URLs
        // for that fingerprint are refused with ProfilesControlledByAdmin.
        Assert.Contains(_controller.CaFingerprint, _settings.ProfilesControlledByAdminCollectives);

        var userUrl = Assert.Throws<ErrorMessageException>(() => Create(Url("oidc", "Mine")));
        Assert.Equal(DisplayMessages.ProfilesControlledByAdmin, userUrl.ErrorMessage.Message);

        // A configuration that is not admin-controlled releases the profiles, clearing
        // ConfiguringCollective on each of them.
        Assert.False(_setupLogic.HandleProfileConfiguration(new ProfileSettingsContract { ControlledByAdmin = false }, collective, true));
        Assert.All(_setup.FetchAllProfiles(), p => Assert.Null(p.ConfiguringCollective));
    }

    [Fact]
    public void AProfileConfigurationKeptForLater_IsAppliedFromDiskAtTheNextStart()
    {
        var collective = new ConfiguringCollectiveIdentifier(_controller.CaFingerprint, _controller.Url.Host);
        var settings = new ProfileSettingsContract { ControlledByAdmin = true, Profiles = { Url("local", "Managed") } };

        // Passing false defers the configuration: it is kept on disk, no profile is created, and
        // true is returned.
        Assert.True(_setupLogic.HandleProfileConfiguration(settings, collective, false));
        Assert.Empty(_setup.FetchAllProfiles());

        StartClient();

        // At the next start the saved configuration is applied, the new profile is selected, and
        // the saved copy is consumed, so none is left to fetch.
        var profile = Assert.Single(_setup.FetchAllProfiles());
        Assert.Equal(("Managed", _controller.CaFingerprint), (profile.Name, profile.ConfiguringCollective));
        Assert.Same(profile, _setup.SelectedProfile);
        Assert.Empty(_setup.GetAndDeleteProfileConfigurations());
    }

    [Fact]
    public void ACaMigration_MovesTheProfilesToTheNextFingerprint()
    {
        var office = Create(Url("local", "Office"));
        var next = new string('b', 64);

        // The migration rewrites the stored fingerprint. The restart shows it reached disk with
        // the profile id unchanged.
        _setup.MigrateProfilesCaFingerprints(_controller.CaFingerprint, next);
        StartClient();

        Assert.Equal(next, Assert.Single(_setup.FetchAllProfiles()).CaFingerprint);
        Assert.Equal(office.ExtractedId, _setup.FetchAllProfiles()[0].ExtractedId);
    }

    /// <summary>
    /// A device claims handler with no token whose update completes immediately, so ControllerApi
    /// runs without device claims.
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
