/*
 * Adapts VpnDriverCommunication to both driver interfaces. The constructor re-raises each
 * communication event on this object's matching event, but link status first passes through a
 * check that raises OnConnectionChanged only on a real change. Connect forgets the deployed config
 * and marks the driver out of sync. SynchronizeSiteConfig then deploys only while connected, and
 * only when it gets a config instance other than the last one deployed. Close undeploys before it
 * closes the link.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The TUN driver daemon as an IVpnDriver and as the carrier of the sites' control channels, over
/// VpnDriverCommunication. A site config is deployed once per Connect and again when it changes.
/// </summary>
public class JsonRpcVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication
{
    private readonly VpnDriverCommunication _communication;
    /// <summary>
    /// The config instance last passed to Deploy. It is null after Connect or Close, so the next
    /// synchronize deploys whatever instance it is given.
    /// </summary>
    private SiteConfig _deployedSiteConfig;

    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ErrorDelegate OnError;
    public event ConnectionChangedDelegate OnConnectionChanged;
    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    public JsonRpcVpnDriver(VpnDriverCommunication communication)
    {
        _communication = communication;
        // Status goes through HandleStatusChanged instead of straight through, so repeated reports
        // of the same state raise OnConnectionChanged only once.
        _communication.OnStatusChanged += HandleStatusChanged;
        _communication.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        _communication.OnError += (code, message) => OnError?.Invoke(code, message);
        _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        _communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public string DriverName => "TUN Driver";
    public bool Connected { get; private set; }
    public bool OutOfSync { get; private set; }

    public void Connect()
    {
        // Clearing this makes the first SynchronizeSiteConfig after a reconnect deploy again, even
        // when it is given the same instance as before.
        _deployedSiteConfig = null;
        OutOfSync = true;
        _communication.Connect();
    }

    /// <summary>
    /// Undeploys the sites when still connected, then closes the link.
    /// </summary>
    public void Close()
    {
        if (Connected)
        {
            try
            {
                _communication.UnDeploy();
            }
            catch (IOException e)
            {
                // A failed undeploy is only logged, so the link below still gets closed.
                Log.Debug($"Undeploy failed: {e.Message}");
            }
        }
        _communication.Close();
        _deployedSiteConfig = null;
        OutOfSync = false;
    }

    public void SetLogLevel(LogLevel logLevel) => _communication.SetLogLevel(logLevel);

    /// <summary>
    /// The site status provider keeps one instance per distinct config, so a reference check
    /// tells a new config apart.
    /// </summary>
    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // While disconnected the call does nothing and OutOfSync keeps its value. An instance
        // identical to the last one deployed is skipped too.
        if (!Connected || ReferenceEquals(siteConfig, _deployedSiteConfig))
        {
            return;
        }
        // If Deploy throws, the two fields below are left unchanged, so a later call with this
        // same config tries again.
        _communication.Deploy(siteConfig);
        _deployedSiteConfig = siteConfig;
        OutOfSync = false;
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
        disconnectedGateways.ForEach(_communication.Disconnect);
    }

    public void LogExtraInfo() => _communication.LogExtraInfo();

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _communication.SendToMessage(contract);

    private void HandleStatusChanged(VpnDriverCommunicationStatus status)
    {
        var connected = status == VpnDriverCommunicationStatus.Connected;
        if (connected == Connected)
        {
            return;
        }
        Connected = connected;
        OnConnectionChanged?.Invoke(connected);
    }
}
