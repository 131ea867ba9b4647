/*
 * The two states the driver link reports: connected or disconnected.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}
