using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signed in. Starts Connecting and becomes Connected once every site is connected or the
/// connecting timeout has passed; Suspended while the session is suspended. Moves on only to
/// DisconnectingState.
/// </summary>
public class LoggedInState : SessionLogicState
{
    private readonly int _connectingStatusTimeoutSeconds;
    private Time? _connectingSince;

    public LoggedInState(IStateLogic stateLogic, int connectingStatusTimeoutSeconds)
        : base(stateLogic, ConnectionStatus.Connecting)
    {
        _connectingStatusTimeoutSeconds = connectingStatusTimeoutSeconds;
    }

    protected override bool HasFixedStatus => false;

    public override async Task ProcessAsync(Time currentTime)
    {
        if (StateLogic is SessionLogic sessionLogic)
        {
            await sessionLogic.ProcessSubLogicAsync(currentTime);
        }

        UpdateConnectionStatus(currentTime);
    }

    protected override bool CanMoveTo(SessionLogicState newState) => newState is DisconnectingState;

    private void UpdateConnectionStatus(Time currentTime)
    {
        if (StateLogic.IsSuspended)
        {
            ConnectionStatus = ConnectionStatus.Suspended;
        }
        else if (ConnectionStatus == ConnectionStatus.Suspended)
        {
            ConnectionStatus = ConnectionStatus.Connecting;
        }

        // The timeout counts from the first pass that sees Connecting, so a resume restarts it.
        if (ConnectionStatus != ConnectionStatus.Connecting)
        {
            _connectingSince = null;
            return;
        }

        _connectingSince ??= currentTime;
        if (StateLogic.GetConnectedSites() == SessionLogic.ConnectedSitesStatus.All ||
            (currentTime - _connectingSince.Value).Seconds >= _connectingStatusTimeoutSeconds)
        {
            ConnectionStatus = ConnectionStatus.Connected;
            _connectingSince = null;
        }
    }
}
