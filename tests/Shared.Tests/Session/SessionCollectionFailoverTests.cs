/*
 * Tests selection within a profile group using FakeSession objects in place of real sessions.
 * Group puts a weight 1 primary and a weight 0 fallback of group g, together with their sessions,
 * into a SessionCollection and builds a SessionCollectionLogic over it. Each test selects a
 * profile on the collection and runs the logic's ProcessAsync, which probes controllers through
 * IsControllerReachable and decides which session is current. The fakes record probes, processing,
 * suspension and disposal for the assertions.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Xunit;

namespace Shared.Tests.Session;

/// <summary>
/// Selection within a profile group through SessionCollection and SessionCollectionLogic, with
/// in-process sessions whose controllers answer as told.
/// </summary>
public class SessionCollectionFailoverTests
{
    /// <summary>
    /// An ISessionLogic whose reachability answer the test sets; beyond the counters and flags
    /// below, its members do nothing or return null.
    /// </summary>
    private sealed class FakeSession : ISessionLogic
    {
        public FakeSession(Profile profile, bool? reachable)
        {
            Profile = profile;
            Reachable = reachable;
        }

        /// <summary>
        /// The answer each probe gives: true for reachable, false for unreachable, and null, which
        /// the local network test uses.
        /// </summary>
        public bool? Reachable { get; set; }
        /// <summary>
        /// Runs inside every probe; one test uses it to abort the selection while the primary is
        /// being probed.
        /// </summary>
        public Action? OnProbe { get; set; }
        public int Probes { get; private set; }
        public int Processed { get; private set; }
        public bool Suspended { get; private set; }
        public bool Disposed { get; private set; }

        public ConnectionStatus ConnectionStatus { get; set; } = ConnectionStatus.Idle;
        public IActionCenter ActionCenter { get; } = new ActionCenter();
        public SessionDetailsHandler SessionDetailsHandler { get; } = new();
        public bool IsSuspended => Suspended;
        public Profile Profile { get; }
        public DateTimeOffset UnavailableAt { get; set; }
        public ControllerDefinedClientSettings ClientSettings => null!;
        public string HelpUrl => null!;

        /// <summary>
        /// Counts the probe and, only when the answer is false, sets UnavailableAt to the current
        /// time, which tests read to see that the primary was marked down.
        /// </summary>
        public Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
        {
            Probes++;
            OnProbe?.Invoke();
            if (Reachable == false)
            {
                UnavailableAt = DateTimeOffset.UtcNow;
            }

            return Task.FromResult(Reachable);
        }

        /// <summary>
        /// Counts passes so a test can see that the logic processed the session it switched to.
        /// </summary>
        public Task ProcessAsync(Time currentTime)
        {
            Processed++;
            return Task.CompletedTask;
        }

        public Task SuspendAsync(bool byPolicy = false)
        {
            Suspended = true;
            return Task.CompletedTask;
        }

        public void Resume() => Suspended = false;
        public void Dispose() => Disposed = true;
        public void Logout(bool removeCredentials, ErrorMessage errorMessage = null) { }
        public void PortalBannerShown() { }
        public void ResetAllSitesDownTimeStamp() { }
        public Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration) => Task.CompletedTask;
        public void AbortPendingUserActions(Type type) { }
        public Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime) => Task.CompletedTask;
        public bool IsLicenseExpiredErrorMessage() => false;
        public void ClearLoginErrorMessage() { }
        public void LogExtraInfo(string systemTempDir) { }
    }

    /// <summary>
    /// Does nothing on idle, so the outcome of ProcessAsync depends on selection alone.
    /// </summary>
    private sealed class NoIdleLogic : IClientIdleLogic
    {
        public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics) => Task.CompletedTask;
    }

    /// <summary>
    /// One base time for all tests; later passes add seconds, as in Now + 1.
    /// </summary>
    private static readonly Time Now = Time.GetTimeInSecondsSinceStart();

    /// <summary>
    /// A primary (weight 1) and a fallback (weight 0) profile of group "g", with their sessions in the
    /// collection so that no session needs to be created.
    /// </summary>
    private static (SessionCollection, SessionCollectionLogic, FakeSession primary, FakeSession fallback) Group(
        bool? primaryReachable, bool? fallbackReachable)
    {
        var collection = new SessionCollection();
        var primary = new FakeSession(TestProfiles.Create("primary", "g", 1), primaryReachable);
        var fallback = new FakeSession(TestProfiles.Create("fallback", "g", 0), fallbackReachable);
        collection.SessionLogics.Add(primary);
        collection.SessionLogics.Add(fallback);
        collection.AddProfile(primary.Profile);
        collection.AddProfile(fallback.Profile);
        return (collection, new SessionCollectionLogic(null, collection, new NoIdleLogic()), primary, fallback);
    }

    [Fact]
    public async Task UnreachableController_FailsOverToTheNextProfileOfTheGroup()
    {
        // Primary unreachable, fallback reachable.
        var (collection, logic, primary, fallback) = Group(false, true);
        ISessionLogic? changingTo = null;
        // Records which session OnSessionChanging announces.
        collection.OnSessionChanging += session => changingTo = session;

        collection.SelectProfile(primary.Profile);
        Assert.True(await logic.ProcessAsync(Now));

        Assert.Same(fallback, collection.CurrentSessionLogic);
        Assert.Same(fallback, changingTo);
        // A single probe was enough to mark the primary down; the fallback was then processed once
        // in the same pass, and selection has ended.
        Assert.Equal(1, primary.Probes);
        Assert.NotEqual(default, primary.UnavailableAt);
        Assert.True(logic.IsFallbackSession());
        Assert.Equal(1, fallback.Processed);
        Assert.False(logic.ProfileSelectionOngoing);
    }

    [Fact]
    public async Task ReachableController_KeepsThePrimary_AndTheFallbackIsNotProbed()
    {
        // The primary answers reachable, so selection stops there.
        var (collection, logic, primary, fallback) = Group(true, true);

        collection.SelectProfile(primary.Profile);
        await logic.ProcessAsync(Now);

        Assert.Same(primary, collection.CurrentSessionLogic);
        Assert.Equal(0, fallback.Probes);
        Assert.False(logic.IsFallbackSession());
    }

    [Fact]
    public async Task CollectiveFailover_SuspendsTheLoggedInPrimaryAndTriesTheFallbackFirst_ResetGoesBack()
    {
        var (collection, logic, primary, fallback) = Group(true, true);
        collection.SelectProfile(primary.Profile);
        await logic.ProcessAsync(Now);
        // The primary is connected before the collective failover.
        primary.ConnectionStatus = ConnectionStatus.Connected;

        // What SessionLogic does on a collective failover: mark itself unavailable, select again.
        primary.UnavailableAt = DateTimeOffset.UtcNow;
        // The connected primary is suspended rather than probed again, as Probes stays at 1, and
        // the fallback becomes current.
        collection.SelectProfile(primary.Profile);
        await logic.ProcessAsync(Now + 1);

        Assert.True(primary.Suspended);
        Assert.Same(fallback, collection.CurrentSessionLogic);
        Assert.Equal(1, primary.Probes);

        // Resetting the group's unavailability makes the primary first again.
        primary.UnavailableAt = default;
        // With UnavailableAt back at default, selection returns to the primary and resumes it.
        collection.SelectProfile(primary.Profile);
        await logic.ProcessAsync(Now + 2);

        Assert.Same(primary, collection.CurrentSessionLogic);
        Assert.False(primary.Suspended);
    }

    [Fact]
    public async Task LocalNetworkProblem_StaysWithThePrimaryWithoutProbingFurther()
    {
        // A null answer from the primary keeps selection there.
        var (collection, logic, primary, fallback) = Group(null, true);

        collection.SelectProfile(primary.Profile);
        await logic.ProcessAsync(Now);

        Assert.Same(primary, collection.CurrentSessionLogic);
        Assert.Equal(0, fallback.Probes);
    }

    [Fact]
    public async Task AbortedSelection_PicksOnWeightWhenThereWasNoSession()
    {
        var (collection, logic, primary, fallback) = Group(false, true);
        // Aborting from inside the primary's probe ends selection before the fallback is tried;
        // since no session had been chosen before, the higher-weight primary stays current
        // although it answered unreachable.
        primary.OnProbe = logic.AbortProfileSelection;

        collection.SelectProfile(primary.Profile);
        await logic.ProcessAsync(Now);

        Assert.Same(primary, collection.CurrentSessionLogic);
        Assert.Equal(0, fallback.Probes);
    }

    [Fact]
    public async Task RemovingTheCurrentProfile_DisposesItsSessionAndSelectsAGroupMate()
    {
        var (collection, logic, primary, fallback) = Group(true, true);
        collection.SelectProfile(primary.Profile);
        await logic.ProcessAsync(Now);

        // The assertions follow one more pass, after which the removed session is disposed and
        // dropped and its group mate is current.
        collection.RemoveProfile(primary.Profile);
        await logic.ProcessAsync(Now + 1);

        Assert.True(primary.Disposed);
        Assert.DoesNotContain(primary, collection.SessionLogics);
        Assert.Same(fallback, collection.CurrentSessionLogic);
        Assert.Equal(new[] { "fallback" }, collection.Profiles.Select(p => p.Name));
    }
}
