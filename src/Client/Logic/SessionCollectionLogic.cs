/*
 * Drives the per-profile session logics held in a SessionCollection. Each ProcessAsync tick first
 * applies queued removals, additions and profile selections, then makes sure some session is
 * current, and then runs the idle logic and the current session. A profile switch suspends a
 * logged-in current session, asks the profile's group of session logics to pick one under a
 * cancellable token, and then notifies listeners. The collection is the shared state, and this
 * class changes its list and its current session directly. User calls such as logout, suspend and
 * resume are passed on to the current session.
 */
using System.Linq;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;

using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic;

public class SessionCollectionLogic : IDisposable
{
    private readonly SessionLogicFactory _sessionLogicFactory;
    private readonly SessionCollection _sessionCollection;
    private readonly IClientIdleLogic _idleLogic;
    private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;

    /// <summary>
    /// Non-null only while ProcessSwitchSessionAsync is choosing a session; AbortProfileSelection
    /// cancels it.
    /// </summary>
    private CancellationTokenSource _profileSelectionCts;

    public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
    {
        _sessionLogicFactory = sessionLogicFactory;
        _sessionCollection = sessionCollection;
        _idleLogic = idleLogic;
    }

    public event Action OnSendCurrentState;
    public event FinishProfileSwitchDelegate OnFinishProfileSwitch;

    public event Action<string> OnProfileSelected;

    private ISessionLogic CurrentSessionLogic
    {
        get => _sessionCollection.CurrentSessionLogic;
        set => _sessionCollection.CurrentSessionLogic = value;
    }

    public void AbortProfileSelection()
    {
        _profileSelectionCts?.Cancel();
    }

    /// <summary>
    /// True while a selection is running and not cancelled, or while more selections are queued.
    /// After a cancel it reads false even before the selection finishes.
    /// </summary>
    public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || _sessionCollection.HasQueuedSessionSelections();

    /// <summary>
    /// A weight of 0 marks the fallback profile. With no current session, profile or grouping, the
    /// comparison is false.
    /// </summary>
    public bool IsFallbackSession() => CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;

    /// <summary>
    /// Requires a current session. Returns the earliest UnavailableAt among the current profile's
    /// session logics, or MinValue when the collection has none for that profile.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        var currentProfile = CurrentSessionLogic.Profile;
        if (!_sessionCollection.TryGetSessionLogics(currentProfile, out var sessionLogics))
        {
            return DateTimeOffset.MinValue;
        }
        return sessionLogics.Min(s => s.UnavailableAt);
    }

    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Removals run first, so removing the current session queues a new selection that the
        // selection loop below handles in the same call.
        while (_sessionCollection.TryDequeueSessionRemoval(out var sessionLogic))
        {
            RemoveSession(sessionLogic);
        }

        while (_sessionCollection.TryDequeueSessionAddition(out var profile))
        {
            await CreateSessionLogicAsync(profile);
        }

        while (_sessionCollection.TryDequeueSessionSelection(out var profileToSelect))
        {
            await ProcessSwitchSessionAsync(currentTime, profileToSelect);
        }

        // With nothing current and nothing queued, the highest prioritized profile is chosen.
        if (CurrentSessionLogic == null)
        {
            var profile = _sessionCollection.GetFirstPrioritizedProfile();
            if (profile != null)
            {
                Log.Info("No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, profile);
            }
        }

        // Returns false when no session could be made current; in that case neither the idle logic
        // nor any session is processed.
        if (CurrentSessionLogic == null)
        {
            return false;
        }
        await _idleLogic.ProcessAsync(currentTime, SessionLogics);
        await CurrentSessionLogic.ProcessAsync(currentTime);

        return true;
    }

    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info($"Switching to {profile.ToLogString()}");

        // A fresh token is created for this switch, and the state event right after it lets
        // listeners see ProfileSelectionOngoing as true.
        _profileSelectionCts = new CancellationTokenSource();
        
        OnSendCurrentState?.Invoke();

        var lastProfileId = CurrentSessionLogic?.Profile?.ExtractedId;

        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
        {
            Log.Info($"Suspending the previous {CurrentSessionLogic.Profile.ToLogString()}");
            await CurrentSessionLogic.SuspendAsync(false);
            // A processing pass after suspending lets the previous session act on the suspension
            // before another one is chosen.
            await CurrentSessionLogic.ProcessAsync(currentTime);
        }

        var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

        try
        {
            CurrentSessionLogic =
                await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(), _profileSelectionCts.Token);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
            if (CurrentSessionLogic == null)
            {
                Log.Info("No previous profile. Selecting profile in group.");
                // With no previous session to keep, one is picked at random by weight, so a
                // session is still current.
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
            }
        }
        finally
        {
            // Runs on success, on cancel or on any other exception, so the token never outlives
            // the switch and ProfileSelectionOngoing falls back to the queue check.
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;

            if (CurrentSessionLogic?.Profile?.ExtractedId != null)
            {
                OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
            }

            // Login errors are cleared only when the profile actually changed and the current
            // message is not a license-expired one.
            if (CurrentSessionLogic?.Profile?.ExtractedId != lastProfileId)
            {
                if (CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
                {
                    CurrentSessionLogic?.ClearLoginErrorMessage();
                }
            }

            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();
        }

        // A session left suspended by an earlier switch is resumed once it becomes current.
        if (CurrentSessionLogic?.IsSuspended??false)
        {
            Log.Info($"Resuming {CurrentSessionLogic.Profile.ToLogString()}.");
            CurrentSessionLogic.Resume();
        }

        Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString()??"[NO PROFILE]"}.");
    }

    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        // If the collection has no logics for the profile, a single new one is created, so
        // selection always has a candidate.
        if (!_sessionCollection.TryGetSessionLogics(profile, out var sessionLogics))
        {
            // Let's at least create a SessionLogic if non exists.
            sessionLogics = new List<ISessionLogic>(1)
            {
                await CreateSessionLogicAsync(profile)
            };
        }

        return sessionLogics;
    }

    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        // A profile that is already present is not added twice.
        if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
        {
            return;
        }

        SessionLogics.Add(sessionLogic);
    }

    /// <summary>
    /// Returns the existing logic when the profile already has one, so a queued addition for an
    /// existing profile only logs a warning.
    /// </summary>
    private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
    {
        if (_sessionCollection.TryGetSessionLogic(profile, out var sessionLogic))
        {
            Log.Warn($"Session for {profile.ToLogString()} already exists ");
            return sessionLogic;
        }

        Log.Info($"Creating session for {profile.ToLogString()}.");
        var newSession = await _sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(newSession);

        return newSession;
    }

    private void RemoveSession(ISessionLogic session)
    {
        Log.Info($"Removing session {session.Profile.ToLogString()}.");
        // A session that is not in the list is not disposed and does not trigger a new selection.
        if (!SessionLogics.Remove(session))
        {
            Log.Info("Could not find the session.");
            return;
        }

        // Removing the current session clears it and queues a selection from
        // GetFirstPrioritizedProfile given the removed profile; ProcessAsync picks that up in its
        // selection loop.
        if (ReferenceEquals(session, CurrentSessionLogic))
        {
            CurrentSessionLogic = null;
            _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
        }

        session.Dispose();
        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        // The current session is read once, so the null check and the call use the same instance.
        var currentSessionLogic = CurrentSessionLogic;
        if (currentSessionLogic != null)
        {
            await currentSessionLogic.SuspendAsync(false);
        }
    }

    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    public void Logout(bool removeCredentials, ErrorMessage errorMessage)
    {
        CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
        // Listeners are notified even when there is no current session.
        OnFinishProfileSwitch?.Invoke();
    }

    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }

    /// <summary>
    /// Requires a current session, which receives the apply callback.
    /// </summary>
    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        await CurrentSessionLogic.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
    }

    public void RemoveProfileConfigurationUserAction()
    {
        // Aborts only pending actions of the profile configuration update type.
        CurrentSessionLogic.AbortPendingUserActions(typeof (Components.Ui.ProviderActions.ProfileConfigurationUpdateAction));
    }

    public void Dispose()
    {
        // Clears the sessions held by the shared collection.
        _sessionCollection.ClearSessions();
    }
}
