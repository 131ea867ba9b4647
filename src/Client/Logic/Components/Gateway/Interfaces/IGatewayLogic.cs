using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// Keeps the control channel to one gateway of a site logged in.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    /// <summary>
    /// Logged in on a connected control channel.
    /// </summary>
    bool IsConnected { get; }

    bool NeedsUpdate { get; }
    string GatewayName { get; }

    /// <summary>
    /// Logs in again on the next pass.
    /// </summary>
    void ForceReconnect();

    void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
    void Process(Time currentTime);
}
