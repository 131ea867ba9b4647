using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Where the sites' gateways deliver their app lists; ClientAppLogic takes them from here.
/// </summary>
public class ClientAppSource
{
    /// <summary>
    /// Raised on the control channel's thread with the site id and its apps by app id.
    /// </summary>
    public event Action<string, Dictionary<string, AppContract>> OnAppsUpdated;

    public void UpdateApps(string siteId, Dictionary<string, AppContract> apps) => OnAppsUpdated?.Invoke(siteId, apps);
}
