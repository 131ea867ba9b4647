/*
 * Keeps a client's profile setup in step with stored settings, disk configurations and
 * collective-pushed profile configurations, with every change deferred as work. Public methods
 * wrap each change in an unstarted Task and put it on a shared FIFO queue. They raise
 * OnSetupWillBeUpdated at once and leave the actual change to Process. Process runs the queued
 * tasks synchronously on the caller's thread, raising OnSetupUpdated after each one. In service or
 * web mode, Process also re-runs setup retrieval on an increasing retry timer whenever the queue
 * is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Base.Utils;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic.Components.Setup;

public class SetupLogic
{
    public delegate void InitializeSetupResult(string errorMessage);

    public delegate void SetupUpdated();

    private readonly Setup _currentSetup;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;

    /// <summary>
    /// Holds unstarted tasks that only Process runs, in enqueue order. Tasks enqueued while the
    /// queue is being drained, such as removals queued by ApplyProfileConfiguration, are picked up
    /// by the same drain loop.
    /// </summary>
    private readonly ConcurrentQueue<Task> _taskProcessingQueue = new();

    /// <summary>
    /// Starts inactive and waits from 1 up to 30 seconds between headless retries.
    /// RetrieveSetupAsync restarts it in service or web mode, and CreateProfile resets it once a
    /// profile has been stored.
    /// </summary>
    private readonly RetryTimer _headlessRetryTimer;
    private readonly ISettingsManager _settingsManager;

    public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;
        _headlessRetryTimer = new RetryTimerIncreasing((TimePassed)1d, (TimePassed)30d, RetryTimer.Behavior.Inactive);
        // Only queues the first retrieval, so the setup is not loaded until Process is first
        // called.
        RetrieveSetupAsync();
    }

    /// <summary>
    ///     Flag that is raised if there are old profiles to migrate.
    /// </summary>
    public bool WillMigrate { get; private set; }

    public event Action OnSetupWillBeUpdated;
    public event SetupUpdated OnSetupUpdated;
    public event InitializeSetupResult OnInitializeSetupResult;

    /// <summary>
    /// Queues a full load: apply pending disk configurations, preload, then select a profile or
    /// fall back to InitializeSetup when none exist. OnSetupWillBeUpdated fires before the task has
    /// run.
    /// </summary>
    public void RetrieveSetupAsync()
    {
        _taskProcessingQueue.Enqueue(new Task(() =>
        {
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                // Re-arms the headless retry on every attempt, so Process calls this method again
                // after the timer's delay unless something else stops it first.
                _headlessRetryTimer.RestartTimer(Time.GetTimeInSecondsSinceStart(), RetryTimer.Behavior.Normal);
            }

            ApplyProfileConfigurationsFromDisk();

            _currentSetup.Preload();

            var profileIds = _currentSetup.Profiles.Select(p => p.ExtractedId).ToList();

            var profileId = _settingsManager.Profile;
            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                InitializeSetup();
            }
            else
            {
                // If the profile stored in settings no longer exists, the first loaded profile is
                // selected and written back to settings. For example, ids [A, B] with stored id C
                // selects A.
                if (!profileIds.Contains(profileId))
                {
                    var profile = profileIds.First();
                    _settingsManager.Profile = profile;
                    profileId = profile;
                }
                _currentSetup.SetProfile(profileId);
            }
        }));
        OnSetupWillBeUpdated?.Invoke();
    }

    /// <summary>
    ///     Initialize profiles if there is any that is stored.
    ///     The profiles could be stored in the settings file or in the setup.
    /// </summary>
    private void InitializeSetup()
    {
        // Clears the message first, so the reported result only carries errors raised during this
        // attempt.
        _currentSetup.ErrorMessage = null;

        var defaultProfiles = _settingsManager.DefaultProfiles ?? new List<string>();

        var controllerUrl = _settingsManager.ControllerUrl?.ToString();

        // The controller URL is appended to the default profiles and treated as one more
        // candidate; a null URL is dropped by the empty-string filter. CheckProfile also drops
        // invalid candidates, leaving its user-friendly error in ErrorMessage.
        var defaultRawProfiles = defaultProfiles.Append(controllerUrl)
            .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x))
            .ToList();

        if (!defaultRawProfiles.Any())
        {
            Log.Info("No setup is stored.");
            // Separates "configured but invalid", which reports the last validation error or the
            // generic invalid-URL text, from "nothing configured at all".
            if (defaultProfiles.Any() || !string.IsNullOrEmpty(controllerUrl)) //Something is configured but it is not working!
            {
                OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl);
                return;
            }

            OnInitializeSetupResult?.Invoke("No profiles configured.");
            return;
        }

        Log.Info($"Found stored default profile(s).");
        // Set once at least one stored candidate passes validation, even if creating every profile
        // later fails.
        WillMigrate = true;

        var profiles = new List<Profile>();
        foreach (var rawProfile in defaultRawProfiles)
        {
            try
            {
                var profile = CreateProfile(rawProfile);
                profiles.Add(profile);
            }
            catch (ErrorMessageException e)
            {
                // A failing candidate does not stop the others; only the last failure's message is
                // kept.
                _currentSetup.ErrorMessage = e.ErrorMessage.Message;
            }
        }

        if (profiles.Count > 0)
        {
            _currentSetup.Preload();

            // Prefers the profile whose id matches the one stored in settings, otherwise the last
            // one created, which for inputs [a, url] is the profile built from the controller URL.
            var profile = profiles.Find(profile => profile.ExtractedId == _settingsManager.Profile) ?? profiles.Last();
            _currentSetup.SetProfile(profile);
        }

        // Reports null on full success; otherwise a validation or creation message is reported
        // even when some profiles were created.
        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    /// <summary>
    /// Validates against the collectives listed in settings as controlling profiles. On failure it
    /// logs, records the user-friendly error on the setup and returns false instead of throwing.
    /// </summary>
    private bool CheckProfile(string url)
    {
        try
        {
            UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out UrlConfigContract _);
        }
        catch (UrlException e)
        {
            if (e.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin)
            {
                Log.Warn("Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the" +
                         " configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(e.Message);
            }
            _currentSetup.ErrorMessage = e.UserFriendlyError;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The returned awaiter completes only after Process has dequeued and run the approval.
    /// </summary>
    public TaskAwaiter AcceptUserApprovalAsync()
    {
        var task = new Task(() =>
        {
            _currentSetup.AcceptUserApproval();
        });

        _taskProcessingQueue.Enqueue(task);

        return task.GetAwaiter();
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return _currentSetup.FindProfile(controllerUrl, identityProviderName);
    }

    #region Create profile

    /// <summary>
    ///     List already configured profiles.
    /// </summary>
    /// <returns>Profiles list.</returns>
    public IList<Profile> ListProfiles()
    {
        return _currentSetup.FetchAllProfiles();
    }

    /// <summary>
    ///     Create and validate a new profile by Controller url.
    ///     Store the new profile in setup and will invoke the OnSetupUpdated event.
    /// </summary>
    /// <param name="url">Controller url.</param>
    public TaskAwaiter<Profile> CreateNewProfileAsync(string url)
    {
        OnSetupWillBeUpdated?.Invoke();

        var task = new Task<Profile>(() =>
        {
            var profile = CreateProfile(url);

            // Selects the new profile before synchronizing it.
            _currentSetup.SetProfile(profile);

            _currentSetup.SynchronizeProfile(profile);

            return profile;
        });

        _taskProcessingQueue.Enqueue(task);

        return task.GetAwaiter();
    }

    /// <summary>
    /// Validates the URL and contacts the controller through a fresh login API instance to resolve
    /// the identity provider and CA certificate, then stores the profile. URL errors become
    /// ErrorMessageException carrying user-friendly text; any other error is logged and rethrown
    /// unchanged.
    /// </summary>
    private Profile CreateProfile(string url)
    {
        Log.Info("Creating a profile.");
        try
        {
            // Collectives already owning stored profiles are passed to validation, so URLs for
            // profiles under their control can be rejected.
            var profilesControlledByCollectives = _currentSetup.FetchAllProfiles()
                .Select(x => x.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            var uri = UrlFormatter.ValidateControllerUrl(url, profilesControlledByCollectives, out var urlConfig);

            var controllerUrl = new ControllerUrl(uri, urlConfig.Spa);
            // The login API is disposed when this method exits, including on exceptions.
            using var controllerLoginApi = _controllerLoginApiFactory();
            controllerLoginApi.InitializeController(controllerUrl, urlConfig.CaFingerprint, urlConfig.IdentityProviderName, urlConfig.NextCaFingerprint, out var identityProvider,
                out var caCertificate, out var nextCaFingerprint);

            // Without a configured name, host "controller" and provider "ldap" produce
            // "controller-ldap". A next CA fingerprint returned by the controller takes precedence
            // over the configured one.
            var profile = new Profile(urlConfig.ProfileName ?? $"{uri.Host}-{identityProvider.Name}", controllerUrl, nextCaFingerprint ?? urlConfig.CaFingerprint,
                identityProvider);

            _currentSetup.StoreProfile(profile, caCertificate);

            _headlessRetryTimer.Reset();

            return profile;
        }
        catch (UrlException e)
        {
            Log.Info(e.Message);
            throw new ErrorMessageException(e.UserFriendlyError);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to create profile: {e.Message}");
            throw;
        }
    }

    /// <summary>
    /// Check if there are profile configurations on disk and apply them.
    /// Profile configurations is applied directly at startup but should not be applied again when the user logs in.
    /// </summary>
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        var task = new Task(ApplyProfileConfigurationsFromDisk);
        _taskProcessingQueue.Enqueue(task);
        OnSetupWillBeUpdated?.Invoke();
        return task;
    }

    private void ApplyProfileConfigurationsFromDisk()
    {
        // Each collective's configuration is applied independently, so one failure is logged and
        // the rest still run.
        foreach (var (configuringCollectiveIdentifier, profiles) in _currentSetup.GetAndDeleteProfileConfigurations())
        {
            try
            {
                ApplyProfileConfiguration(profiles.ToProfileConfigurations(), configuringCollectiveIdentifier);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to apply profile configuration: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Decides what to do with a collective's profile settings. Returns true only when changes were
    /// stored for later and the settings are not marked silent, which lets the caller notify the
    /// user. Every other path returns false.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        if (!profileSettings.ControlledByAdmin)
        {
            // The collective gave up control, so its fingerprint is removed from the setup and
            // from the admin-controlled list in settings.
            _currentSetup.RemoveConfiguringCollectiveForCaFingerprint(configuringCollectiveIdentifier.CaFingerprint);
            _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint);
            return false;
        }

        var configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();

        var existingProfiles = _currentSetup.Profiles;

        try
        {
            // Any of four differences counts as a change: new profiles, profiles to update,
            // profiles the user added, or profiles the collective removed.
            if (configuredProfiles.SelectNewProfiles(existingProfiles).Any() ||
                configuredProfiles.SelectProfilesToBeUpdated(existingProfiles, configuringCollectiveIdentifier.CaFingerprint).Any() ||
                existingProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any() ||
                existingProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).Any())
            {
                if (applyProfilesDirectly)
                {
                    // Queued rather than run here. The returned task is discarded and the method
                    // still returns false.
                    _ = ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier);
                }
                else
                {
                    _currentSetup.StoreProfileConfiguration(configuringCollectiveIdentifier, profileSettings.Profiles);
                    return !profileSettings.Silent;
                }
            }
            else
            {
                // Nothing differs, so any previously stored pending configuration is discarded.
                _currentSetup.DeleteProfileConfigurations();
            }
        }
        catch (ArgumentException e)
        {
            Log.Error($"Failed to receive profile configuration: {e.Message}");
        }

        return false;
    }

    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        OnSetupWillBeUpdated?.Invoke();

        var task = new Task(() => { ApplyProfileConfiguration(configuredProfiles, configuringCollectiveIdentifier); });

        _taskProcessingQueue.Enqueue(task);

        return task;
    }

    /// <summary>
    ///    This ProfileSettingsContract contains the known configubed profiles to the collective. (CCP update)
    /// </summary>
    /// <param name="configuredProfiles">Contains the known configubed profiles to the collective.</param>
    /// <param name="configuringCollectiveIdentifier">Configure Collective Identifier</param>
    private void ApplyProfileConfiguration(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        Log.Info("Applying profile configuration from collective");

        // Marks the collective as controlling profiles before any profile changes, so later URL
        // validation rejects user-created profiles under it.
        _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);

        var existingProfiles = _currentSetup.FetchAllProfiles().ToList();
        var profilesToStore = new List<Profile>();
        var profilesToInitialize = new List<ProfileConfiguration>();

        var newProfiles = configuredProfiles.SelectNewProfiles(existingProfiles);
        var updatedProfiles = configuredProfiles.SelectProfilesToBeUpdated(existingProfiles, configuringCollectiveIdentifier.CaFingerprint);
        var addedProfiles = existingProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        var removedProfiles = existingProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();
        profilesToInitialize.AddRange(newProfiles);
        profilesToStore.AddRange(updatedProfiles);

        foreach (var profile in addedProfiles)
        {
            var configuredProfile = configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(profile));
            if (configuredProfile == null)
            {
                removedProfiles.Add(profile);
            }
            else if (profile.IdentityProvider.Name.Equals(configuredProfile.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase))
            {
                profilesToStore.Add(new Profile(configuredProfile, profile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
            }
            else
            {
                profilesToInitialize.Add(configuredProfile);
            }
        }

        foreach (var profile in profilesToInitialize)
        {
            Log.Info($"Initializing new {profile.ToLogString()}.");

            InitializeAndStoreProfile(profile, configuringCollectiveIdentifier.CaFingerprint);
        }

        // Removals are only queued here, so they take effect after the Preload below. When this
        // runs inside Process, the same drain loop executes them afterwards.
        foreach (var profile in removedProfiles)
        {
            Log.Info($"Adding {profile.ToLogString()} to remove queue.");
            RemoveProfileAsync(profile);
        }

        foreach (var profile in profilesToStore)
        {
            Log.Info($"Updating {profile.ToLogString()}.");
            // Updates are stored with no CA certificate.
            _currentSetup.StoreProfile(profile, null);
        }

        _currentSetup.Preload();
        // The return value is ignored; the call only clears stored configurations once this one
        // has been applied.
        _currentSetup.GetAndDeleteProfileConfigurations();
    }

    /// <summary>
    /// Initialize (get providers, caFingerprint etc.) from profile config with the controller and store the profile config in store.
    /// </summary>
    /// <param name="profile"> The ProfileConfiguration to load from the controller.</param>
    /// <param name="configuringCollective">CA fingerprint of the configuring collective</param>
    private void InitializeAndStoreProfile(ProfileConfiguration profile, string configuringCollective)
    {
        // Contacts the controller with the configuration's CA fingerprint and provider name, then
        // stores the profile tagged with the collective's fingerprint. Controller errors propagate
        // to the caller.
        using var controllerLoginApi = _controllerLoginApiFactory();
        controllerLoginApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProviderName, null,
            out var identityProvider, out var caCertificate, out var nextCaFingerprint);
        _currentSetup.StoreProfile(new Profile(profile, identityProvider, configuringCollective), caCertificate);
    }

    /// <summary>
    ///     Set default profile selected by user.
    ///     Validate and apply profile from default profile settings.
    /// </summary>
    /// <param name="profileId">Selected profile id</param>
    public void SetProfileAsync(string profileId)
    {
        OnSetupWillBeUpdated?.Invoke();

        var task = new Task(() =>
        {
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Log.Info("Ignoring profile change to the same profile.");
                return;
            }
            _currentSetup.SetProfile(profileId);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    /// <summary>
    ///     Validates and applies the default profile settings.
    /// </summary>
    public void RefreshSelectedProfileAsync()
    {
        // Returns without raising any event when there is no selection or it has no grouping.
        if (_currentSetup.SelectedProfile?.ExtractedId == null || _currentSetup.SelectedProfile.Grouping == null)
        {
            return;
        }

        OnSetupWillBeUpdated?.Invoke();

        var task = new Task(() =>
        {
            // Re-checked because the selection can change before the task runs. The exception
            // faults only this task, since RunSynchronously stores it in the task and the task is
            // not returned to anyone.
            if (_currentSetup.SelectedProfile == null)
            {
                throw new NoNullAllowedException("SelectedProfile is null");
            }
            _currentSetup.SetProfile(_currentSetup.SelectedProfile.ExtractedId);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    /// <summary>
    /// Checks the last time any of the sessions of the profile became unavailable, then try to reconnect if the result is greater than 5 minutes.
    /// </summary>
    /// <returns>True if the latest unavailability is more than 5 minutes ago.</returns>
    public bool ShouldTryReconnectOnTokenRenewal()
    {
        // Uses the most recent UnavailableAt across the current profile's sessions. Six minutes
        // ago gives 6 > 5 and true; exactly five minutes gives false.
        var last = _currentSetup.GetSessionsForCurrentProfile().Max(s => s.UnavailableAt);
        return (DateTimeOffset.Now - last).TotalMinutes > 5;
    }

    /// <summary>
    /// Resets the unavailableAt of all the sessions of all profiles in the group.
    /// </summary>
    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
    }

    #endregion

    /// <summary>
    /// Removes the provided profile from the backing store.
    /// </summary>
    /// <param name="profile">The profile to be removed.</param>
    public void RemoveProfileAsync(Profile profile)
    {
        OnSetupWillBeUpdated?.Invoke();

        // The profile object is captured at queue time and removed when Process runs the task.
        var task = new Task(() => { _currentSetup.RemoveProfile(profile); });

        _taskProcessingQueue.Enqueue(task);
    }

    /// <summary>
    ///     Process the queue of tasks awaiting processing and updates Setup
    /// </summary>
    /// <returns>True if the queue is empty and the setup has been created</returns>
    public bool Process(Time currentTime)
    {
        if (!_taskProcessingQueue.IsEmpty)
        {
            while (_taskProcessingQueue.TryDequeue(out var task))
            {
                // Each task runs on the calling thread. OnSetupUpdated fires after every task,
                // even one that faulted.
                task.RunSynchronously();
                OnSetupUpdated?.Invoke();
            }
        }
        else if (_settingsManager.IsService || _settingsManager.IsWeb)
        {
            if (!_headlessRetryTimer.HasTimedOut(currentTime))
            {
                // Returning here skips the Loading check below while waiting for the next retry.
                return false;
            }

            RetrieveSetupAsync();
        }

        // Loading is cleared only once nothing is queued, with one extra update event announcing
        // the change.
        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            _currentSetup.Loading = false;
            OnSetupUpdated?.Invoke();
        }

        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    #region Web client

    /// <summary>
    ///     Make sure all profiles are refreshed.
    ///     When entering profile webpage we need to make sure that we always display all profiles.
    /// </summary>
    public void ReloadProfilesForWebAsync()
    {
        // Skipped while a load is still in progress.
        if (_currentSetup.Loading)
        {
            return;
        }

        OnSetupWillBeUpdated?.Invoke();

        var task = new Task(() =>
        {
            Log.Info("Reloading profiles.");
            _currentSetup.ReloadProfilesForWeb();
            // Queues a full retrieval from inside the running task; the same Process drain loop
            // executes it right after the reload.
            RetrieveSetupAsync();
        });

        _taskProcessingQueue.Enqueue(task);
    }

    #endregion
}
