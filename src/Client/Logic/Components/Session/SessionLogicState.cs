using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of a session. The current state decides which move is allowed; an allowed move
/// discards this state and prepares the new one.
/// </summary>
public abstract class SessionLogicState : IInternalState
{
    private ConnectionStatus _connectionStatus;

    protected SessionLogicState(IStateLogic stateLogic, ConnectionStatus connectionStatus)
    {
        StateLogic = stateLogic;
        _connectionStatus = connectionStatus;
    }

    protected IStateLogic StateLogic { get; }

    /// <summary>
    /// Only states that track a connection take a new status; a change is reported to the session.
    /// </summary>
    protected virtual bool HasFixedStatus => true;

    public ConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            if (HasFixedStatus || value == _connectionStatus)
            {
                return;
            }

            _connectionStatus = value;
            StateLogic.HandleConnectionStatusChanged();
        }
    }

    public abstract Task ProcessAsync(Time currentTime);

    protected abstract bool CanMoveTo(SessionLogicState newState);

    /// <summary>
    /// False when the move is not allowed from this state; nothing is discarded or prepared then.
    /// </summary>
    public async Task<bool> DoTransitionAsync(SessionLogicState newState)
    {
        if (!CanMoveTo(newState))
        {
            Log.Warn($"Refused move from '{this}' to '{newState}'.");
            return false;
        }

        StateLogic.DiscardState(this);
        await StateLogic.PrepareStateAsync(newState);
        return true;
    }

    public override string ToString() => GetType().Name;
}
