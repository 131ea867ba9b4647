/*
 * Drives a session while it signs in by passing each processing pass on to the session's login
 * step; its status stays Idle, since HasFixedStatus is not overridden.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signing in; shown as Idle. Moves on only to LoggedInState.
/// </summary>
public class LoggingInState : SessionLogicState
{
    public LoggingInState(IStateLogic stateLogic) : base(stateLogic, ConnectionStatus.Idle)
    {
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        // When the state logic is not a SessionLogic, the pass does nothing.
        if (StateLogic is SessionLogic sessionLogic)
        {
            await sessionLogic.ProcessLoggingInAsync(currentTime);
        }
    }

    protected override bool CanMoveTo(SessionLogicState newState) => newState is LoggedInState;
}
