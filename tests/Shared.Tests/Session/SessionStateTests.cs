/*
 * Drives the session states directly against RecordingStateLogic, which logs each prepare and
 * discard call and counts connection status changes. The first test walks the allowed cycle and
 * checks that the outgoing state is discarded before the incoming one is prepared. The second
 * shows that refused moves return false and call nothing. The remaining tests feed ProcessAsync
 * with times and site status to follow the status of LoggedInState, including the connecting limit
 * passed as 30. The last shows that a state without a connection ignores status writes.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Xunit;

namespace Shared.Tests.Session;

/// <summary>
/// The session states against a recording IStateLogic: which moves are allowed, what each move
/// discards and prepares, and the connection status each state shows.
/// </summary>
public class SessionStateTests
{
    /// <summary>
    /// Logs calls as "prepare X" or "discard X", where X is the state's ToString (here its type
    /// name), and counts HandleConnectionStatusChanged calls; tests set IsSuspended and
    /// ConnectedSites.
    /// </summary>
    private sealed class RecordingStateLogic : IStateLogic
    {
        public List<string> Calls { get; } = new();
        public bool IsSuspended { get; set; }
        public SessionLogic.ConnectedSitesStatus ConnectedSites { get; set; } = SessionLogic.ConnectedSitesStatus.None;
        public int StatusChanges { get; private set; }

        public Task PrepareStateAsync(IInternalState internalState)
        {
            Calls.Add($"prepare {internalState}");
            return Task.CompletedTask;
        }

        public void DiscardState(IInternalState internalState) => Calls.Add($"discard {internalState}");
        public SessionLogic.ConnectedSitesStatus GetConnectedSites() => ConnectedSites;
        public void HandleConnectionStatusChanged() => StatusChanges++;
    }

    /// <summary>
    /// Base time of 100; later passes add to it, as in Start + 29.
    /// </summary>
    private static readonly Time Start = new(100);

    [Fact]
    public async Task FullCycle_LoggingInLoggedInDisconnectingAndBackToLoggingIn()
    {
        var logic = new RecordingStateLogic();
        SessionLogicState state = new IdleState(logic);
        Assert.Equal(ConnectionStatus.Idle, state.ConnectionStatus);

        var moves = new SessionLogicState[]
        {
            new LoggingInState(logic), new LoggedInState(logic, 30), new DisconnectingState(logic), new LoggingInState(logic)
        };
        var statuses = new List<ConnectionStatus>();
        foreach (var next in moves)
        {
            // Each move starts from the state reached by the one before.
            Assert.True(await state.DoTransitionAsync(next));
            state = next;
            statuses.Add(state.ConnectionStatus);
        }

        // Statuses of the states moved into: LoggedInState reads Connecting before any
        // ProcessAsync, and LoggingInState shows Idle.
        Assert.Equal(new[] { ConnectionStatus.Idle, ConnectionStatus.Connecting, ConnectionStatus.Disconnecting, ConnectionStatus.Idle },
            statuses);
        // Every accepted move discards the old state before preparing the new one.
        Assert.Equal(new[]
        {
            "discard IdleState", "prepare LoggingInState",
            "discard LoggingInState", "prepare LoggedInState",
            "discard LoggedInState", "prepare DisconnectingState",
            "discard DisconnectingState", "prepare LoggingInState"
        }, logic.Calls);
        // The moves themselves reported no status change.
        Assert.Equal(0, logic.StatusChanges);
    }

    [Fact]
    public async Task RefusedMoves_TouchNothing()
    {
        var logic = new RecordingStateLogic();

        // Each refused move, including LoggingIn to LoggingIn, returns false with no discard or
        // prepare.
        Assert.False(await new IdleState(logic).DoTransitionAsync(new LoggedInState(logic, 30)));
        Assert.False(await new LoggingInState(logic).DoTransitionAsync(new DisconnectingState(logic)));
        Assert.False(await new LoggingInState(logic).DoTransitionAsync(new LoggingInState(logic)));
        Assert.False(await new LoggedInState(logic, 30).DoTransitionAsync(new LoggingInState(logic)));
        Assert.False(await new DisconnectingState(logic).DoTransitionAsync(new LoggedInState(logic, 30)));
        Assert.Empty(logic.Calls);
    }

    [Fact]
    public async Task LoggedIn_ConnectedWhenAllSitesAre_SuspendedWhileSuspended_ConnectingAgainOnResume()
    {
        var logic = new RecordingStateLogic();
        var state = new LoggedInState(logic, 30);

        // With no connected sites, the first pass stays at Connecting.
        await state.ProcessAsync(Start);
        Assert.Equal(ConnectionStatus.Connecting, state.ConnectionStatus);

        // All sites connected gives Connected, which counts as logged in and not disconnected.
        logic.ConnectedSites = SessionLogic.ConnectedSitesStatus.All;
        await state.ProcessAsync(Start + 1);
        Assert.Equal(ConnectionStatus.Connected, state.ConnectionStatus);
        Assert.True(state.ConnectionStatus.IsLoggedIn());
        Assert.False(state.ConnectionStatus.IsDisconnected());

        // Suspended counts as both logged in and disconnected.
        logic.IsSuspended = true;
        await state.ProcessAsync(Start + 2);
        Assert.Equal(ConnectionStatus.Suspended, state.ConnectionStatus);
        Assert.True(state.ConnectionStatus.IsLoggedIn());
        Assert.True(state.ConnectionStatus.IsDisconnected());

        logic.IsSuspended = false;
        // After resuming with only some sites connected, the status goes back to Connecting.
        logic.ConnectedSites = SessionLogic.ConnectedSitesStatus.Partially;
        await state.ProcessAsync(Start + 3);
        Assert.Equal(ConnectionStatus.Connecting, state.ConnectionStatus);

        // Three changes: to Connected, to Suspended and back to Connecting; the first pass stayed
        // at Connecting and reported none.
        Assert.Equal(3, logic.StatusChanges);
    }

    [Fact]
    public async Task LoggedIn_LeavesConnectingAfterTheTimeoutEvenWithSitesDown_AndAResumeRestartsIt()
    {
        var logic = new RecordingStateLogic();
        var state = new LoggedInState(logic, 30);

        // The limit is timed from the first pass at 100: at 129 the status is still Connecting,
        // and at 130 it becomes Connected although no site is connected.
        await state.ProcessAsync(Start);
        await state.ProcessAsync(Start + 29);
        Assert.Equal(ConnectionStatus.Connecting, state.ConnectionStatus);
        await state.ProcessAsync(Start + 30);
        Assert.Equal(ConnectionStatus.Connected, state.ConnectionStatus);

        // SessionLogic.Resume writes Connecting into the current state.
        state.ConnectionStatus = ConnectionStatus.Connecting;
        // After Connecting is written back, the pass at 140 restarts the timing, so 169 still
        // shows Connecting and 170 shows Connected.
        await state.ProcessAsync(Start + 40);
        await state.ProcessAsync(Start + 69);
        Assert.Equal(ConnectionStatus.Connecting, state.ConnectionStatus);
        await state.ProcessAsync(Start + 70);
        Assert.Equal(ConnectionStatus.Connected, state.ConnectionStatus);
    }

    [Fact]
    public void StatesWithoutAConnection_KeepTheirStatus()
    {
        var logic = new RecordingStateLogic();
        var loggingIn = new LoggingInState(logic);

        // The write has no effect on LoggingInState: it still reads Idle, and no status change is
        // reported.
        loggingIn.ConnectionStatus = ConnectionStatus.Connecting;

        Assert.Equal(ConnectionStatus.Idle, loggingIn.ConnectionStatus);
        Assert.True(loggingIn.ConnectionStatus.IsDisconnected());
        Assert.False(loggingIn.ConnectionStatus.IsLoggedIn());
        Assert.Equal(0, logic.StatusChanges);
    }
}
