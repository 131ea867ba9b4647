using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The driver's carriage of the sites' control-channel messages to and from their gateways.
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    /// <summary>
    /// The site's control channel is lost.
    /// </summary>
    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    event ConnectionChangedDelegate OnConnectionChanged;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
