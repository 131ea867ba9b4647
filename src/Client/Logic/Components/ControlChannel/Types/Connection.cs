/*
 * The two states a control channel reports: connected or disconnected.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public enum Connection
{
    Connected,
    Disconnected
}
