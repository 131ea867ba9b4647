/*
 * Sits between the UI and the session and setup logic. UI calls for logout, suspend, profile
 * switching, settings and the ready handshake go to SetupLogic, the session collection logic or
 * the settings and storage managers, and changes coming back are raised again as this class's
 * events. Most reads go through the collection's current session and fall back to default objects
 * or idle values when there is none. On each session change, handlers move from the old session's
 * action center and details handler to the new one's. SessionCollectionLogic must be assigned
 * before the members that use it, and most changes end with SendCurrentState.
 */
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui;

public class StatusProvider : IActionCenterConsumer
{
    /// <summary>
    /// Shared settings object. The Set* methods change it first, and UpdateSettings then copies it
    /// into the settings manager.
    /// </summary>
    public readonly AppSettings AppSettings;
    /// <summary>
    /// This and the other default instances are returned when no session is current, so
    /// AppShortcutStore, ClientSettings and SessionDetailsHandler never yield null.
    /// </summary>
    private readonly ClientApps.Types.AppShortcutStore _defaultShortcutStore = new ClientApps.Types.AppShortcutStore();
    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISecureStorage _secureStorage;
    private readonly Session.SessionDetailsHandler _sessionDetailsHandlerDefault = new Session.SessionDetailsHandler();
    private readonly ISettingsManager _settingsManager;
    private readonly Session.SessionCollection _sessionCollection;
    private readonly ISystemInformationProvider _systemInformationProvider;
    /// <summary>
    /// Set by ReloadWebProfiles when a reload arrives while the connection is not idle. Logout
    /// consumes it and starts the deferred reload.
    /// </summary>
    private bool _profilesNeedReload;
    private SessionCollectionLogic _sessionCollectionLogic;

    /// <summary>
    /// Subscribes to setup updates (state push), log saving (extra session info), storage reload
    /// (web profile reload), and the session collection's session-changing and profile-switch-start
    /// events.
    /// </summary>
    public StatusProvider(
        Setup.SetupLogic setupLogic,
        LogPackageHandler logPackageHandler,
        ISettingsManager settingsManager,
        ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider,
        AppSettings appSettings,
        Session.SessionCollection sessionCollection
    )
    {
        SetupLogic = setupLogic;
        SetupLogic.OnSetupUpdated += SendCurrentState;
        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogs += HandleSaveLogs;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;
        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    public Setup.SetupLogic SetupLogic { get; }

    /// <summary>
    /// Each assignment adds the state-push, finish-switch and profile-selected handlers to the
    /// given object. A selected profile id is written to the settings manager's Profile.
    /// </summary>
    public SessionCollectionLogic SessionCollectionLogic
    {
        private get => _sessionCollectionLogic;
        set
        {
            _sessionCollectionLogic = value;
            _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
            _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
            _sessionCollectionLogic.OnProfileSelected += profileId => _settingsManager.Profile = profileId;
        }
    }

    /// <summary>
    /// This and every other member that uses _sessionCollectionLogic directly throws
    /// NullReferenceException if SessionCollectionLogic has not been assigned yet.
    /// </summary>
    public bool IsSessionFallback()
    {
        return _sessionCollectionLogic.IsFallbackSession();
    }

    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        return _sessionCollectionLogic.GetFirstUnavailableAtInGroup();
    }

    private Session.ISessionLogic CurrentSessionLogic =>
        _sessionCollection.CurrentSessionLogic;

    /// <summary>
    /// Null when no session is current. The members below then fall back: ConnectionStatus reports
    /// Idle, Suspended reports false, and HelpUrl and CurrentCollective are null.
    /// </summary>
    public IActionCenter? ActionCenter => CurrentSessionLogic?.ActionCenter;

    public ClientApps.Types.AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

    public ControllerDefinedClientSettings ClientSettings =>
        CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

    public string? HelpUrl => CurrentSessionLogic?.HelpUrl;
    public bool ShouldAutoLogin { get; set; }

    public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping != null;

    public Session.SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

    public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

    public string? CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    /// <summary>
    /// Returns a new empty list rather than null when no session is current.
    /// </summary>
    public List<IAction> GetPendingConsumerActions()
    {
        return ActionCenter != null ? ActionCenter.GetPendingConsumerActions() : new List<IAction>();
    }

    public ProviderActions.IUserAction? GetUserActionFromId(string? id)
    {
        return ActionCenter?.GetUserActionFromId(id);
    }

    /// <summary>
    /// Records the start of a switch with a local-time timestamp and pushes state at once, so
    /// listeners see the switching status.
    /// </summary>
    private void HandleOnStartProfileSwitch()
    {
        AppSettings.LastProfileSwitch = new SwitchingProfileInformation
        {
            SwitchingStatus = ProfileSwitching.Switching,
            Timestamp = new DateTimeOffset(DateTime.Now)
        };
        SendCurrentState();
    }

    /// <summary>
    /// Only a switch still marked Switching moves to Done, so a finish without a recorded start
    /// leaves LastProfileSwitch as it is. No state push follows.
    /// </summary>
    private void HandleOnFinishProfileSwitch()
    {
        if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Done,
                Timestamp = new DateTimeOffset(DateTime.Now)
            };
    }

    /// <summary>
    /// ActionCenter and SessionDetailsHandler are read from the collection's current session.
    /// Handlers are therefore removed from whichever session is current when this event fires, and
    /// then added to the given sessionLogic.
    /// </summary>
    private void HandleSessionChanging(Session.ISessionLogic? sessionLogic)
    {
        if (ActionCenter != null)
        {
            ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
        }

        if (SessionDetailsHandler != null) SessionDetailsHandler.OnWebStatusUpdated -= OnWebStatusUpdated;

        if (sessionLogic == null)
            Log.Info("No session currently in use");

        else
        {
            // This adds the delegate OnWebStatusUpdated holds right now, a snapshot of its
            // subscribers; handlers added to this class's event later are forwarded only after the
            // next session change. The immediate invoke lets listeners refresh for the new
            // session.
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += OnWebStatusUpdated;
            OnWebStatusUpdated?.Invoke();

            Log.Debug("Session has been updated");

            // The new action center's events are routed through the Notify* handlers, which add
            // tracing and, for pending actions, a state push.
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }
    }


    public event SuspendOrResumeDelegate? OnSuspendOrResume;
    public event CleanUpStateDelegate? OnCleanUpState;
    public event Action? OnWebStatusUpdated;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event SendStoredSettingsDelegate? OnSendStoredSettings;
    public event ShutdownDelegate? OnShutdown;
    public event ReadyDelegate? OnReady;
    public event PendingConsumerActionsUpdatedDelegate? OnPendingConsumerActionsUpdated;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event LogoutDelegate? OnLogout;

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CleanState()
    {
        Log.Debug("Clean state");

        OnCleanUpState?.Invoke();
    }

    /// <summary>
    /// A null is passed as the second argument to the collection logic. If ReloadWebProfiles
    /// deferred a reload, the flag is cleared and the reload starts after logout.
    /// </summary>
    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");

        _sessionCollectionLogic.Logout(clearCredentials, null);

        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    /// <summary>
    /// Suspension is awaited before OnSuspendOrResume and the state push, so listeners see the
    /// suspended state.
    /// </summary>
    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");

        await SessionCollectionLogic.SuspendAsync();
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");

        SessionCollectionLogic.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");

        OnShutdown?.Invoke();
    }

    public void SwitchProfile(string id)
    {
        Log.Debug($"Switch profile {id}");
        SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection()
    {
        _sessionCollectionLogic.AbortProfileSelection();
    }

    public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

    /// <summary>
    /// Reloads immediately only when ConnectionStatus is Idle, which is also its value with no
    /// current session. Otherwise the reload is deferred until the next Logout.
    /// </summary>
    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");

        if (ConnectionStatus == ConnectionStatus.Idle)
            SetupLogic.ReloadProfilesForWebAsync();
        else
            _profilesNeedReload = true;
    }

    /// <summary>
    /// Starts removal of each profile in the collection through SetupLogic.
    /// </summary>
    public void ClearProfiles()
    {
        foreach (var profile in _sessionCollection.Profiles)
        {
            SetupLogic.RemoveProfileAsync(profile);
        }
    }

    /// <summary>
    /// Clears the secure storage first, then the settings manager. AppSettings and the current
    /// session are not touched here.
    /// </summary>
    public void WipeData()
    {
        Log.Debug("Wiping data");

        _secureStorage.Wipe();
        _settingsManager.Wipe();
    }

    /// <summary>
    /// Ready handshake from the UI. readyParams is serialized to JSON only when debug logging is
    /// on. A non-empty stored settings blob is saved into secure storage first, and only after that
    /// are AutoSaml and NoIntroMessage copied from the settings manager into AppSettings.
    /// </summary>
    public void Ready(ReadyParams readyParams)
    {
        if (Log.IsDebugEnabled)
            Log.Debug($"NotifyOnReady with '{readyParams.ToJson()}'");

        Log.Trace("Received ready");

        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            Log.Info("Received storage blob from the UI.");

            _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);

            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;

            // With the intro message disabled, the portal banner is marked as shown on the current
            // session details, or on the fallback details when no session is current.
            if (AppSettings.NoIntroMessage)
                SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
        }

        OnReady?.Invoke();

        SendCurrentState();

        // This is set after OnReady and the state push, so handlers of those still see the
        // previous ShouldAutoLogin value.
        ShouldAutoLogin = readyParams.AutoLogin;
    }

    /// <summary>
    /// This and the Set* setters below share one pattern: change AppSettings, then UpdateSettings
    /// persists it and pushes state.
    /// </summary>
    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetKeepCredentials(bool value)
    {
        AppSettings.KeepCredentials = value;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// Only changes the resource language; nothing is persisted and no state is pushed.
    /// </summary>
    public void SetLocale(string locale)
    {
        Log.Info($"Setting locale to {locale}.");
        Resources.I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// host is kept in AppSettings.BrowserHost, and locale, os, deviceId and browser go to the
    /// system information provider.
    /// </summary>
    public void SetSystemInformation(string locale, string os, string version, string deviceId, object? browser, string host)
    {
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
        AppSettings.BrowserHost = host;
    }

    public string? SaveLogs()
    {
        return _logPackageHandler.SaveLogs();
    }

    public void PortalIntroductionShown()
    {
        SessionCollectionLogic.PortalBannerShown();
    }

    /// <summary>
    /// Hands the storage blob to the UI through OnSendStoredSettings; a null blob is passed on
    /// unchanged.
    /// </summary>
    public void SendStoredSettings(string? secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    /// <summary>
    /// When the settings manager reports IsService, this returns before persisting, removing a pin
    /// or pushing state, so the caller's AppSettings change stays in memory only.
    /// </summary>
    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");

        if (_settingsManager.IsService)
            return;

        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.KeepCredentials = settings.KeepCredentials;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;

        // Turning pin caching off removes the cached pin only when the selected profile's identity
        // provider is a CertificateProvider. Any other provider, or no selected profile, skips it.
        if (!settings.PinCaching)
            (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?
            .SecureCertificate.RemoveCertificatePin();

        SendCurrentState();
    }

    private void NotifyOnSuspendOrResume()
    {
        Log.Trace("[NotifyOnSuspendOrResume]");
        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    /// <summary>
    /// Null settings or a null collective identifier end the call without a state push.
    /// applyProfilesDirectly only ever sets ShouldAutoLogin to true here, never false.
    /// </summary>
    public async Task NotifyOnProfileConfigurationsUpdatedAsync(Controller.Contracts.ProfileSettingsContract? profileSettings,
        Profiles.ConfiguringCollectiveIdentifier? configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        Log.Trace("[NotifyOnProfileConfigurationReceived]");

        if (profileSettings == null)
        {
            Log.Debug("Empty profile configuration received. Disregarding.");
            return;
        }

        if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
            return;
        }

        // direct login
        if (applyProfilesDirectly)
            ShouldAutoLogin = true;

        // When HandleProfileConfiguration returns true, a profile configuration user action is
        // added whose callback applies the configurations from disk. Otherwise that action is
        // removed.
        if (SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly))
            await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
        else
            SessionCollectionLogic.RemoveProfileConfigurationUserAction();

        SendCurrentState();
    }

    private void NotifyOnPendingConsumerActionsUpdated()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");

        OnPendingConsumerActionsUpdated?.Invoke();
        SendCurrentState();
    }

    /// <summary>
    /// Without an instance, only the first subscriber is called, through DynamicInvoke with a null
    /// instance, and its result is discarded. With an instance, every subscriber gets the link.
    /// With no subscribers nothing runs.
    /// </summary>
    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace("[NotifyOnSendSamlLink]");

        if (!instance.HasValue)
        {
            _ = OnSendSamlLink?.GetInvocationList()
                .FirstOrDefault()?
                .DynamicInvoke(url, null);
        }
        else
        {
            OnSendSamlLink?.Invoke(url, instance);
        }
    }

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace("[NotifyOnSendWeblink]");

        OnSendWeblink?.Invoke(url);
    }

    /// <summary>
    /// Lets the current session write extra information into the temp directory, then returns the
    /// shortcut store, which is the default store when no session is current.
    /// </summary>
    private ClientApps.Types.AppShortcutStore HandleSaveLogs(string systemTempDir)
    {
        CurrentSessionLogic?.LogExtraInfo(systemTempDir);

        return AppShortcutStore;
    }
}
