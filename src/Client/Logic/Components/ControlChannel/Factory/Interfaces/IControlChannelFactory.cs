using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

public interface IControlChannelFactory
{
    /// <summary>
    /// Opens a control channel for the gateway logic; the gateway's session-removed makes it log in again.
    /// </summary>
    IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

    /// <summary>
    /// Closes the text channel of the last control channel created.
    /// </summary>
    void CleanUp();
}
