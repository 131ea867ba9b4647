using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Gives each site a text channel to its gateway through the VPN driver.
/// </summary>
public class VpnDriverControlChannelFactory : ITextMessageCommunicationFactory
{
    private readonly IVpnDriverControlChannelCommunication _communication;

    public VpnDriverControlChannelFactory(IVpnDriverControlChannelCommunication communication)
    {
        _communication = communication;
    }

    public ITextMessageCommunication Create(string siteId) => new VpnDriverControlChannel(_communication, siteId);
}
