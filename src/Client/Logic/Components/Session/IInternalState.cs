namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Marker for a state of a session's state machine.
/// </summary>
public interface IInternalState
{
}
