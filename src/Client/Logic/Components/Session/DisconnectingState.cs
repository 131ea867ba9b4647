/*
 * Session state that runs SessionLogic's disconnect processing on each pass and keeps a fixed
 * Disconnecting status.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Tearing down after a logout; moves back to LoggingInState.
/// </summary>
public class DisconnectingState : SessionLogicState
{
    public DisconnectingState(IStateLogic stateLogic) : base(stateLogic, ConnectionStatus.Disconnecting)
    {
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        // With any other IStateLogic, a pass does nothing, because HasFixedStatus is not
        // overridden and so no status change can happen.
        if (StateLogic is SessionLogic sessionLogic)
        {
            await sessionLogic.ProcessDisconnectingAsync();
        }
    }

    protected override bool CanMoveTo(SessionLogicState newState) => newState is LoggingInState;
}
