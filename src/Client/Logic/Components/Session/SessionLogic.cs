/*
 * Runs one profile's VPN session as a small state machine, and coordinates the sub-logics that
 * exist only while a login or a connection is active. CreateAsync moves the session from IdleState
 * to LoggingInState. After that, ProcessAsync is the periodic tick: it first applies any state
 * queued by Logout, then hands control to the current state. PrepareStateAsync builds the login
 * logic, or the full set of connected sub-logics, for the state being entered. DiscardState tears
 * them down in stages, so some objects outlive the LoggedIn state until Disconnecting ends.
 * _loginData is shared with the factories and buffers consumables until user-action handling
 * exists, and _networkActivityLock guards a timestamp that VPN driver events write and
 * idle-timeout checks read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// The constructor is private, so instances come only from CreateAsync. Event subscriptions
    /// made in the constructor are removed again in Dispose.
    /// </summary>
    public class SessionLogic : IStateLogic, ISessionLogic
    {
        /// <summary>
        /// Result type of GetConnectedSites, which passes through whatever the sites logic reports.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        private ControllerDefinedClientSettings _clientSettings;
        private string _helpUrl;

        private readonly StatusProvider _statusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly ConnectedLogicFactory _connectedLogicFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly ClientType _clientType;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly ControllerApi _controllerApi;
        private readonly LoginData _loginData;

        private VpnDriverLogic _vpnDriverLogic;
        private ControllerLogic _controllerLogic;
        private LoginLogic _loginLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IDeviceNetworkLogic _deviceNetworkLogic;
        private ClientAppLogic _clientAppLogic;

        /// <summary>
        /// Set by the public Logout and handed to the login logic exactly once in
        /// ProcessLoggingInAsync, which then nulls it.
        /// </summary>
        private ErrorMessage _logoutErrorMessage;
        /// <summary>
        /// Set by the public Logout. ProcessDisconnectingAsync reads it to decide whether stored
        /// credentials, cookies, remember-me and certificate pins are wiped, and every login pass
        /// also receives it.
        /// </summary>
        private bool _removeCredentialsOnLogout;

        /// <summary>
        /// Set first thing in Dispose. The entitlement handler checks it so that a token update
        /// arriving during teardown does not start a client auto-update.
        /// </summary>
        private bool _disposing;

        /// <summary>
        /// Starts as IdleState. It is replaced only in UpdateInternalStateAsync, and only when the
        /// current state's DoTransitionAsync agrees.
        /// </summary>
        private SessionLogicState _internalState;
        /// <summary>
        /// Written by the public Logout and applied at the start of the next ProcessAsync, then
        /// cleared. A logout requested from an event handler therefore runs inside the processing
        /// loop, not inside the caller.
        /// </summary>
        private SessionLogicState _queuedState;

        public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

        public IActionCenter ActionCenter { get; }

        public SessionDetailsHandler SessionDetailsHandler { get; }

        /// <summary>
        /// False whenever no site status provider exists, which is before LoggedIn preparation and
        /// after the Disconnecting state is discarded.
        /// </summary>
        public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;

        public Profile Profile { get; }

        /// <summary>
        /// Stamped with UtcNow when the controller fails to respond while DNS still works, and when
        /// a collective failover proceeds.
        /// </summary>
        public DateTimeOffset UnavailableAt { get; set; }

        public Guid? RetryGuid { get; set; }

        /// <summary>
        /// Every assignment logs and pushes the current state to the status provider, even when the
        /// new value equals the old one.
        /// </summary>
        public ControllerDefinedClientSettings ClientSettings
        {
            get => _clientSettings;
            private set
            {
                Log.Debug("New client settings from controller.");
                _clientSettings = value;
                _statusProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// Like ClientSettings, each assignment pushes the current state.
        /// </summary>
        public string HelpUrl
        {
            get => _helpUrl;
            private set
            {
                _helpUrl = value;
                _statusProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// A new value is built on each access. It pairs the lowercase SHA-256 thumbprint of the CA
        /// certificate with the controller host, and it goes with every profile configuration
        /// notification.
        /// </summary>
        private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
            new(
                _certificateProvider.CaCertificate.GetSha256ThumbprintLower(),
                _loginData.ControllerUrl.Url.Host
            );

        /// <summary>
        /// Reports Working whenever the VPN driver is working; otherwise it reports Idle only if
        /// the sites logic is idle. Both _vpnDriverLogic and _sitesLogic must exist when this is
        /// read, which holds only after LoggedIn preparation and before the Disconnecting state is
        /// discarded.
        /// </summary>
        public LogicStatus Status
        {
            get
            {
                if (_vpnDriverLogic.Status == LogicStatus.Working)
                {
                    return LogicStatus.Working;
                }

                if (_sitesLogic.Status == SitesLogicStatus.Idle)
                {
                    return LogicStatus.Idle;
                }

                return LogicStatus.Working;
            }
        }

        /// <summary>
        /// Builds the instance and then requests the move from IdleState to LoggingInState. Whether
        /// that move takes effect is decided by IdleState.DoTransitionAsync.
        /// </summary>
        public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter, Profile profile,
            ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler,
            LoginLogicFactory loginLogicFactory, ConnectedLogicFactory connectedLogicFactory,
            AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider,
            SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider, ClientType clientType,
            ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
        {
            var instance = new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler,
                loginLogicFactory, connectedLogicFactory, appConfig, versionUpdateLogic,
                statusProvider, sessionDetailsHandler, certificateProvider, clientType, controllerApi,
                controllerLoginApi);

            await instance.UpdateInternalStateAsync(new LoggingInState(instance));

            return instance;
        }

        /// <summary>
        /// Guards _lastNetworkActivity. HandleNetworkIdleStatus writes it from VPN driver
        /// callbacks, EvaluateIdleTimeoutAsync reads it, and LoggedIn preparation resets it.
        /// </summary>
        private readonly object _networkActivityLock = new();
        /// <summary>
        /// Absolute time of the last traffic to the collective. The driver reports a relative idle
        /// count, which is converted to this timestamp.
        /// </summary>
        private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

        private SessionLogic(ActionCenter actionCenter, Profile profile,
            ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler,
            LoginLogicFactory loginLogicFactory, ConnectedLogicFactory connectedLogicFactory,
            AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic,
            StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler,
            ICertificateProvider certificateProvider, ClientType clientType,
            ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
        {
            ActionCenter = actionCenter;
            _internalState = new IdleState(this);
            Profile = profile;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _loginLogicFactory = loginLogicFactory;
            _connectedLogicFactory = connectedLogicFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _statusProvider = statusProvider;
            _certificateProvider = certificateProvider;
            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;
            SessionDetailsHandler = sessionDetailsHandler;
            _clientType = clientType;
            _controllerApi = controllerApi;
            _controllerLoginApi = controllerLoginApi;

            // Carries the controller URL and identity provider to the login and connected
            // factories. Its Consumables list holds user actions raised before a user-action
            // lifecycle exists.
            _loginData = new LoginData
            {
                ControllerUrl = profile.ControllerUrl,
                IdentityProvider = profile.IdentityProvider
            };

            // The message-of-the-day confirmation is wired straight to the settings manager, so
            // confirmations persist without passing through this class.
            ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;
            ActionCenter.OnMessageOfTheDayConfirmed +=
                _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

            _tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
            _tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
            // Two handlers share the entitlement event: the session details handler and
            // HandleEntitlementTokenUpdatedAsync, which applies policies and auto-update.
            _tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;

            SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

            _controllerApi.OnForceProfileSettings += HandleForceProfileSettings;
            _controllerLoginApi.OnCollectiveFailoverTriggered += HandleOnCollectiveFailoverTriggered;
            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;
            _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
        }

        /// <summary>
        /// Sets _disposing before unsubscribing. Each sub-logic is disposed through a
        /// null-conditional call because which ones exist depends on the current state. Of the
        /// injected dependencies, only _controllerLoginApi is disposed here.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            _disposing = true;

            ActionCenter.OnAppShortcutLaunched -= HandleAppShortcutLaunched;
            ActionCenter.OnMessageOfTheDayConfirmed -=
                _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

            _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
            _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
            _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;


            SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;

            _versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;
            _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;

            _controllerApi.OnForceProfileSettings -= HandleForceProfileSettings;
            _controllerLoginApi.OnCollectiveFailoverTriggered -= HandleOnCollectiveFailoverTriggered;

            _logoutErrorMessage = null;

            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            _vpnDriverLogic?.Dispose();
            _deviceNetworkLogic?.Dispose();
            _clientAppLogic?.Dispose();
            _userActionLifeCycleLogic?.Dispose();

            _controllerLoginApi.Dispose();

            Log.Debug("Dispose finished");
        }

        /**
         * Stops the connection to the Vpn gateways by shutting down the tun-driver.
         * Prevents new sites to be started, and will stop reconnect attempts to a suspended site.
         */
        public async Task SuspendAsync(bool byPolicy = false)
        {
            // Suspending an already disconnected session does nothing, not even setting the
            // Suspended flag.
            if (ConnectionStatus.IsDisconnected())
            {
                return;
            }

            if (_siteStatusProvider != null)
            {
                _siteStatusProvider.Suspended = true;
            }

            // byPolicy is true when the device network logic triggers the suspend through
            // HandleNetworkSuspend, and false by default for direct callers.
            SessionDetailsHandler.Suspend(byPolicy);

            var currentTime = Time.GetTimeInSecondsSinceStart();
            // The sites logic receives an empty site set marked as changed. The VPN driver and
            // client apps are then processed in this same call with the same timestamp, instead of
            // waiting for ProcessSubLogicAsync, which returns early once the session is suspended.
            _sitesLogic.SynchronizeSites(new Sites.Types.Sites(), true, currentTime);

            ProcessVpnDriver(currentTime);

            await _clientAppLogic.ProcessAsync();
        }

        public void ResetAllSitesDownTimeStamp() => _sitesLogic?.ResetAllSitesDownTimeStamp();

        /// <summary>
        /// Sets the status to Connecting and forces a device-claim refresh even when nothing is
        /// connected. The suspended flag and site config are touched only if a site status provider
        /// exists.
        /// </summary>
        public void Resume()
        {
            _internalState.ConnectionStatus = ConnectionStatus.Connecting;
            _controllerLogic?.ForceDeviceClaimUpdate();
            SessionDetailsHandler.Resume();
            if (_siteStatusProvider == null)
            {
                return;
            }

            _siteStatusProvider.Suspended = false;
            _siteStatusProvider.UpdateSiteConfig();
        }

        public void PortalBannerShown()
        {
            SessionDetailsHandler.OnPortalBannerShown();
        }

        /// <summary>
        /// The callback is wrapped as a consumable. Before LoggedIn preparation it waits in
        /// _loginData.Consumables; afterwards it is consumed immediately.
        /// </summary>
        public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
        {
            await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
        }

        public void AbortPendingUserActions(Type type)
        {
            _userActionLifeCycleLogic?.RemoveRequests(type);
        }

        public ConnectedSitesStatus GetConnectedSites() => _sitesLogic.GetConnectedSites();

        /// <summary>
        /// Skips the check when the session is disconnected and not suspended, or when no positive
        /// inactivity timeout is set. A null AuthenticationData or timeout makes the lifted
        /// comparison false. Because &amp;&amp; binds tighter than ||, a suspended session is still
        /// evaluated. Example: a timeout of 15 minutes gives 900 seconds, so a user idle for 901
        /// seconds is signed out.
        /// </summary>
        public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
        {
            if (ConnectionStatus.IsDisconnected() && !IsSuspended ||
                !(_tokenProvider.AuthenticationData?.InactivityTimeoutMinutes > 0))
            {
                return;
            }

            var timeoutSeconds = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;
            if (userSecondsIdle > timeoutSeconds)
            {
                Log.Info($"Signing out profile {Profile.Name} after user being inactive " +
                               $"for {userSecondsIdle} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
                return;
            }

            // The network-traffic check reuses the same threshold in seconds as the user-idle
            // check.
            if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
            {
                return;
            }

            double idleSeconds;
            lock (_networkActivityLock)
            {
                // Turns the stored timestamp back into elapsed seconds. Example: a driver report
                // of 120 seconds idle, made 30 seconds ago, gives about 150 here.
                idleSeconds = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
            }

            if (idleSeconds > timeoutSeconds)
            {
                Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                         $"for {idleSeconds:F0} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
            }
        }

        /// <summary>
        /// Only records the request and queues DisconnectingState; nothing is torn down until the
        /// next ProcessAsync. A second call before then overwrites both flags and the queued state.
        /// </summary>
        public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _logoutErrorMessage = errorMessage;
            _queuedState = new DisconnectingState(this);
        }
        
        /// <summary>
        /// Returns true if initialization or the identity-provider fetch completed and the token
        /// was not cancelled afterwards. Any exception leads to a DNS probe: an unresponsive DNS
        /// returns null, meaning a local network problem, while a responsive DNS stamps
        /// UnavailableAt, cleans up the controller API and returns false. A token that is already
        /// cancelled makes Task.Run's task throw, which follows the same catch path.
        /// </summary>
        public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Run(() =>
                {
                    // A controller that is not yet initialized is initialized by name, with no
                    // OTP; once initialized, a lighter identity-provider fetch serves as the
                    // probe.
                    if (!_controllerLoginApi.IsControllerInitialized())
                    {
                        _controllerLoginApi.InitializeController(
                            _loginData.ControllerUrl,
                            // No OTP needed to fetch Idp
                            null,
                            _loginData.IdentityProvider.Name,
                            null,
                            out _,
                            out _,
                            out _
                        );
                    }
                    else
                    {
                        _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name);
                    }
                }, cancellationToken);
            }
            catch (Exception)
            {
                if (!await _controllerLoginApi.IsDnsResponsive())
                {
                    Log.Info("Looks like a local network problem, will not try other profiles yet.");

                    return null;
                }

                UnavailableAt = DateTimeOffset.UtcNow;
                _controllerApi.CleanUp();
                return false;
            }

            return !cancellationToken.IsCancellationRequested;
        }
        
        /// <summary>
        /// Blocks the event thread until the forced notification finishes; force is always true on
        /// this path.
        /// </summary>
        private void HandleForceProfileSettings(ProfileSettingsContract profileSettings)
        {
            _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                profileSettings,
                ConfiguringCollectiveIdentifier,
                true
            ).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns true only when the session is a fallback and the setup logic allows a reconnect
        /// on token renewal. In that case the group's unavailable timestamps are cleared and the
        /// selected-profile refresh is started without being awaited.
        /// </summary>
        private bool HandleRefreshSelectedProfile()
        {
            if (_statusProvider.IsSessionFallback()
                && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
            {
                _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
                _statusProvider.SetupLogic.RefreshSelectedProfileAsync();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills in each site's description and entitlement count from its entitlement token. A
        /// site without a token gets a null description and a count of 0. A null site list is still
        /// passed on to UpdateSites.
        /// </summary>
        private void UpdateAvailableSites()
        {
            var sites = _sitesLogic.GetSites();
            sites?.ForEach(site =>
            {
                var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
                site.Description = entitlementToken?.SiteInfo.Description;
                site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
            });

            SessionDetailsHandler.UpdateSites(sites);
        }

        /// <summary>
        /// Local cleanup only: it clears tokens and unpauses platform tools. Credentials are left
        /// in place.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            _tokenProvider.CleanUp();

            _platformTools.Pause = false;
            Log.Info("Logout done.");
        }

        /// <summary>
        /// Used only by disconnects that requested credential removal. It drops the controller's
        /// client certificate, the stored credentials for the settings profile and the identity
        /// provider's OIDC refresh token.
        /// </summary>
        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials(_settingsManager.Profile);

            Log.Info("Removing OIDC refresh token.");
            _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
        }

        /// <summary>
        /// Marks entitlement tokens Expired. HandleIpAddressChange, by contrast, only marks them
        /// Expiring.
        /// </summary>
        private void HandleDeviceClaimsNeedUpdate()
        {
            _controllerLogic?.ForceDeviceClaimUpdate();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
        }

        /// <summary>
        /// Waits synchronously on SuspendAsync, flagged as a policy suspend.
        /// </summary>
        private void HandleNetworkSuspend()
        {
            SuspendAsync(true).GetAwaiter().GetResult();
        }

        /**
         * Resumes the Vpn gateways connections, and trigger checks for new claim tokens.
         */
        private void HandleNetworkResume()
        {
            Resume();
        }

        /// <summary>
        /// Dereferences _controllerLogic without a null check. The handler is attached during
        /// LoggedIn preparation, while the controller logic is discarded earlier, with the LoggedIn
        /// state.
        /// </summary>
        private void HandleIpAddressChange()
        {
            _controllerLogic.ResetRetryTimer();
            _controllerLogic.ForceDeviceClaimUpdate();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }

        /// <summary>
        /// Any buffered update consumable is removed first, so at most one update result waits in
        /// the pre-login buffer. Once user-action handling exists, the new result is consumed
        /// directly and the removal has no effect.
        /// </summary>
        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            _loginData.Consumables.RemoveAll(consumable =>
                consumable is UpdateClientConsumable
            );
            var updateConsumable = new UpdateClientConsumable(updateResult);
            AddConsumableAsync(updateConsumable).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Routes a consumable to the pre-login buffer or to the live lifecycle, depending on
        /// whether LoggedIn preparation has created one.
        /// </summary>
        private async Task AddConsumableAsync(IConsumable consumable)
        {
            if (_userActionLifeCycleLogic == null)
            {
                _loginData.Consumables.Add(consumable);
            }
            else
            {
                await _userActionLifeCycleLogic.ConsumeAsync(consumable);
            }
        }

        /// <summary>
        /// Only failed shortcut launches produce a user-facing consumable, naming the launch
        /// source.
        /// </summary>
        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            if (!succeeded)
            {
                AddConsumableAsync(new UnsupportedShortcutConsumable(source))
                    .GetAwaiter().GetResult();
            }
        }

        private void HandleSessionDetailsUpdated()
        {
            _statusProvider.SendCurrentState();
        }

        /// <summary>
        /// The null-conditional call drops notifications that arrive while no sites logic exists.
        /// </summary>
        private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
        {
            _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
        }

        /// <summary>
        /// Converts the driver's relative idle count into an absolute time. Example: 120 seconds
        /// reported at 10:00:00 stores 09:58:00.
        /// </summary>
        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            lock (_networkActivityLock)
            {
                _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
            }
        }

        /// <summary>
        /// Credentials survive the logout if the app setting keeps them or the identity provider
        /// has remember-me set. While suspended, ProcessAsync runs immediately so the queued
        /// DisconnectingState is applied now, not on a later tick.
        /// </summary>
        private async Task IdleTimeoutLogoutAsync(Time currentTime)
        {
            var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
            var keepSignedInEnabled = _statusProvider.AppSettings.KeepCredentials || rememberMe;

            Logout(!keepSignedInEnabled,
                new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

            if (IsSuspended)
            {
                await ProcessAsync(currentTime);
            }
        }

        /// <summary>
        /// Web, Connector and Sso clients ignore controller profile settings. All other types
        /// forward them, forced if the settings demand it or the client is Headless. Afterwards the
        /// client settings and help URL are read from the token provider's AuthorizationData rather
        /// than the argument, and each assignment triggers a state push.
        /// </summary>
        private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
        {
            _deviceNetworkLogic?.ResetTimeout();
            switch (_clientType)
            {
                case ClientType.Web:
                case ClientType.Connector:
                case ClientType.Sso:
                    if (authorizationData.ProfileSettings is {ControlledByAdmin: true})
                    {
                        Log.Info("Client type doesn't support profile configuration. Disregarding.");
                    }

                    break;
                default:
                    var force = authorizationData.ProfileSettings is {Force: true} ||
                                _clientType == ClientType.Headless;
                    await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                        authorizationData.ProfileSettings,
                        ConfiguringCollectiveIdentifier,
                        force
                    );
                    break;
            }

            ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
            HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;

            _settingsManager.UiControllerSettings =
                UiControllerSettingsContract.FromControllerSettings(ClientSettings);

            // Policy toggles are applied only when settings arrived and the process is not the
            // service. An Unset toggle leaves the local auto-SAML or auto-start choice untouched.
            if (_clientSettings is not null && !_settingsManager.IsService)
            {
                if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
                {
                    Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there " +
                                   "are any.");
                    _secureStorage.RemoveCredentials(_settingsManager.Profile);
                }

                if (_clientSettings.SamlAutoSignIn != Toggle.Unset)
                {
                    _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
                }

                if (_clientSettings.AutoStart != Toggle.Unset)
                {
                    _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
                }
            }

            Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
            // An empty or missing update URL ends the handler before any update is triggered.
            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl,
                authorizationData.ForceClientUpdate);
        }

        public void HandleConnectionStatusChanged()
        {
            _statusProvider.SendCurrentState();
        }

        /// <summary>
        /// Acts only for profile groups, and only once at least one minute has passed since the
        /// group's first unavailability. Example: first unavailable 30 seconds ago gives 0.5
        /// minutes, so it waits. A blocking DNS probe then rules out a local network fault before
        /// auto-login is enabled and the profile refresh starts unawaited. Subscribed to the login
        /// API, the sites logic and the controller logic.
        /// </summary>
        private void HandleOnCollectiveFailoverTriggered()
        {
            if (!_statusProvider.IsProfileGroup)
            {
                return;
            }

            Log.Info("Collective failover triggered.");
            var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup();
            var minutesSinceFirstUnavailableAt = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;
            const int firstProfileGroupRetryMinutes = 1;
            if (minutesSinceFirstUnavailableAt < firstProfileGroupRetryMinutes)
            {
                Log.Warn("All profiles are unavailable. Waiting until next retry.");
                return;
            }

            if (!_controllerLoginApi.IsDnsResponsive().GetAwaiter().GetResult())
            {
                Log.Info("Looks like a local network problem, skipping failover.");
                return;
            }

            UnavailableAt = DateTimeOffset.UtcNow;

            _statusProvider.ShouldAutoLogin = true;
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
        }

        /// <summary>
        /// The queued state is applied before the current state runs, so a logout requested since
        /// the last tick takes effect in this one. An InvalidOperationException disposes the
        /// controller and login logic but leaves their fields and the current state unchanged;
        /// other exceptions propagate.
        /// </summary>
        public async Task ProcessAsync(Time currentTime)
        {
            await UpdateToQueuedStateAsync();

            try
            {
                await _internalState.ProcessAsync(currentTime);
            }
            catch (InvalidOperationException e)
            {
                Log.Warn("InvalidOperationException in Session Process: " + e.Message);
                _controllerLogic?.Dispose();
                _loginLogic?.Dispose();
            }
        }

        /// <summary>
        /// Treats error code 402 on the first pending login action as a license expiry.
        /// </summary>
        public bool IsLicenseExpiredErrorMessage()
        {
            var error = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.ErrorMessage;
            return error?.Code == 402;
        }

        public void ClearLoginErrorMessage()
        {
            var action = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
            action?.RemoveErrorMessage();
        }

        /// <summary>
        /// LoggingIn gets fresh login logic that reads ShouldAutoLogin lazily through a lambda, so
        /// later changes are seen. For LoggedIn, creation order follows dependencies: the site
        /// status provider feeds the device network, VPN driver, sites and controller logic, and
        /// the user-action lifecycle must exist before sites, client apps and controller. Other
        /// state types prepare nothing.
        /// </summary>
        public async Task PrepareStateAsync(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
            switch (internalState)
            {
                case LoggingInState:
                    _loginLogic = _loginLogicFactory.Create(_loginData,
                        () => _statusProvider.ShouldAutoLogin,
                        _clientType == ClientType.Sso);

                    break;
                case LoggedInState:
                    _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);

                    _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                    _deviceNetworkLogic.Initialize();
                    _deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume += HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

                    _vpnDriverLogic  = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                    _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                    // Restarts the network-idle clock at connect time, so a stale timestamp from
                    // an earlier session cannot trigger an immediate logout.
                    lock (_networkActivityLock)
                    {
                        _lastNetworkActivity = DateTimeOffset.UtcNow;
                    }

                    _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                    // Consumables buffered before login, such as update results and configuration
                    // changes, are handed to the new lifecycle.
                    await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables);

                    _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic,
                            _siteStatusProvider);

                    _sitesLogic.OnAllSitesUnavailable += HandleOnCollectiveFailoverTriggered;
                    _clientAppLogic =
                        _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic,
                            _userActionLifeCycleLogic);
                    _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

                    _controllerLogic = _connectedLogicFactory.CreateControllerLogic(
                        _loginData,
                        _userActionLifeCycleLogic,
                        _siteStatusProvider
                    );

                    _controllerLogic.OnLogout += Logout;
                    _controllerLogic.OnCollectiveFailoverTriggered += HandleOnCollectiveFailoverTriggered;
                    _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;

                    // Site config is refreshed only after every handler is attached, so the first
                    // site update reaches all listeners.
                    _siteStatusProvider.UpdateSiteConfig();
                    break;
            }
        }

        /// <summary>
        /// Does nothing when the platform says the client should not run. The device network is
        /// processed even while suspended, so suspend and resume events keep arriving. Otherwise
        /// the order is user actions, controller, VPN driver, site synchronization using the
        /// provider's change flag, client apps, and finally publishing the enriched site list.
        /// </summary>
        internal async Task ProcessSubLogicAsync(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _deviceNetworkLogic.Process(currentTime);
            if (IsSuspended)
            {
                return;
            }

            await _userActionLifeCycleLogic.ProcessAsync();

            await _controllerLogic.ProcessAsync(currentTime);

            ProcessVpnDriver(currentTime);

            var sitesChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
            _sitesLogic.SynchronizeSites(sites, sitesChanged, currentTime);

            await _clientAppLogic.ProcessAsync();

            UpdateAvailableSites();
        }

        /// <summary>
        /// An incompatible driver is only logged. A malfunction queues a logout that keeps
        /// credentials and shows the exception message.
        /// </summary>
        private void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
            }
            catch (VpnDriverMalfunctionException e)
            {
                Log.Error("Error in TUN driver. Error: " + e.Message);
                Logout(false, new ErrorMessage(e.Message));
            }
        }

        /// <summary>
        /// The stored logout error is shown on one login pass only, because it is cleared whether
        /// or not login finished. When login completes, the state moves to LoggedIn with the
        /// connecting timeout, and the connected sub-logics get a first run in the same tick.
        /// </summary>
        internal async Task ProcessLoggingInAsync(Time currentTime)
        {
            var done = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
            _logoutErrorMessage = null;

            if (!done)
            {
                return;
            }

            Log.Debug("Login finished.");
            await UpdateInternalStateAsync(new LoggedInState(this,
                _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

            _deviceNetworkLogic?.Process(currentTime);
            ProcessVpnDriver(currentTime);
            await ProcessSubLogicAsync(currentTime);
        }

        /// <summary>
        /// Wipes credentials only if the logout asked for it, then clears tokens and session UI
        /// state. The disk profile configuration is reapplied without awaiting, and the state
        /// returns to LoggingIn. Auto-login is switched off after that transition; the new login
        /// logic still sees the change because it reads the flag through its lambda.
        /// </summary>
        internal async Task ProcessDisconnectingAsync()
        {
            Log.Info("Disconnecting.");

            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _platformTools.ClearCookies();
                _statusProvider.AppSettings.Setup.ClearRememberMe();

                if (Profile.IdentityProvider is IdentityProviders.CertificateProvider certificateProvider)
                {
                    certificateProvider.SecureCertificate.RemoveCertificatePin();
                }
            }

            Logout();

            // Carries the controller's keep-me-signed-in policy into the login data used by the
            // next login.
            _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

            ActionCenter.CleanUp();
            SessionDetailsHandler.CleanUp();

            // Revert applied configuration on disconnect
            _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
            
            await UpdateInternalStateAsync(new LoggingInState(this));
            _statusProvider.ShouldAutoLogin = false;

            // Reset retry info of the selected profile group to ensure that after disconnect, the 
            // controller login is attempted immediately.
            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();

            Log.Debug($"Disconnect complete, internal state '{_internalState}'");
        }

        /// <summary>
        /// Teardown is staged. Leaving LoggingIn only drops the login logic reference. Leaving
        /// LoggedIn removes the controller and user-action lifecycle, which sends new consumables
        /// back to the buffer, and detaches the idle handler. The device network, VPN driver, site
        /// status provider, sites and client apps are disposed only when Disconnecting is
        /// discarded.
        /// </summary>
        public void DiscardState(IInternalState internalState)
        {
            Log.Debug("Discard state '" + internalState.PrintClassName() + "'");
            switch (internalState)
            {
                case LoggingInState:
                    _loginLogic = null;
                    break;
                case LoggedInState:
                    _controllerLogic.OnLogout -= Logout;
                    _controllerLogic.OnCollectiveFailoverTriggered -= HandleOnCollectiveFailoverTriggered;
                    _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                    _controllerLogic.Dispose();
                    _controllerLogic = null;

                    _userActionLifeCycleLogic.Dispose();
                    _userActionLifeCycleLogic = null;

                    _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                    break;
                case DisconnectingState:
                    _deviceNetworkLogic.OnSuspend -= HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;

                    _deviceNetworkLogic.Dispose();
                    _deviceNetworkLogic = null;

                    _vpnDriverLogic.Dispose();
                    _vpnDriverLogic = null;

                    _siteStatusProvider.Dispose();
                    _siteStatusProvider = null;

                    _sitesLogic.OnAllSitesUnavailable -= HandleOnCollectiveFailoverTriggered;
                    _sitesLogic.Dispose();
                    _sitesLogic = null;

                    _clientAppLogic.Dispose();
                    _clientAppLogic = null;
                    break;
            }
        }

        /// <summary>
        /// Overwrites entitlements.json in the given directory with indented JSON, then adds VPN
        /// driver details if a driver exists.
        /// </summary>
        public void LogExtraInfo(string systemTempDir)
        {
            var entitlements = SessionDetailsHandler.GetEntitlementsContracts();
            var jsonEntitlements = entitlements.ToJson(Serializer.IndentedJson);
            File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), jsonEntitlements);

            _vpnDriverLogic?.LogExtraInfo();
        }

        /// <summary>
        /// The queue is cleared even if the current state rejects the transition, so a rejected
        /// logout is not retried.
        /// </summary>
        private async Task UpdateToQueuedStateAsync()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
            await UpdateInternalStateAsync(_queuedState);
            _queuedState = null;
        }

        /// <summary>
        /// The current state decides through DoTransitionAsync whether the new state replaces it.
        /// On refusal, _internalState is unchanged and nothing is logged.
        /// </summary>
        private async Task UpdateInternalStateAsync(SessionLogicState newState)
        {
            var overrideLogicState = await _internalState.DoTransitionAsync(newState);
            if (!overrideLogicState)
            {
                return;
            }

            Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");

            _internalState = newState;
        }
    }
}
