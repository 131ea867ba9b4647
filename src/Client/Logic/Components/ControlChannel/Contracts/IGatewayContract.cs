namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A request body to a gateway; every one carries the site's API version.
/// </summary>
public interface IGatewayContract
{
    int Version { set; }
}
