using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The state a session is created in; it only moves on to LoggingInState.
/// </summary>
public class IdleState : SessionLogicState
{
    public IdleState(IStateLogic stateLogic) : base(stateLogic, ConnectionStatus.Idle)
    {
    }

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    protected override bool CanMoveTo(SessionLogicState newState) => newState is LoggingInState;
}
