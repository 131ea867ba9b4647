namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The gateways a site's gateway says the site now has.
/// </summary>
public class GatewayConfigRelay
{
    public GatewayConfigRelay(List<Gateway.Types.Gateway> gateways)
    {
        Gateways = gateways;
    }

    public List<Gateway.Types.Gateway> Gateways { get; }
}
