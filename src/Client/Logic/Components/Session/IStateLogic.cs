namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the session states need from the session they run: set up and tear down per state, and
/// the facts the logged-in state derives its connection status from.
/// </summary>
public interface IStateLogic
{
    bool IsSuspended { get; }

    Task PrepareStateAsync(IInternalState internalState);

    void DiscardState(IInternalState internalState);

    SessionLogic.ConnectedSitesStatus GetConnectedSites();

    void HandleConnectionStatusChanged();
}
