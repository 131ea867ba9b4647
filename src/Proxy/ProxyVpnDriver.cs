/*
 * Adapts an in-process proxy device to the VPN driver contract. The constructor builds the device
 * on localhost and relays its site status, control channel message and control channel error
 * events through this class's own events. Connect starts the device and marks the driver connected
 * and out of sync. While connected, SynchronizeSiteConfig turns a new site config into JSON and
 * hands it to the device with its certificates. Close, Dispose and UnDeploy all clear that state
 * and log out of the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using ErrorDelegate = Shared.Client.Logic.Components.VpnDriver.Interfaces.ErrorDelegate;

namespace Shared.Proxy;

public class ProxyVpnDriver : IVpnDriver, IDisposable, IVpnDriverControlChannelCommunication
{
    public event ErrorDelegate OnError;
    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate OnConnectionChanged;
    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    private bool _connected;
    public bool OutOfSync { get; private set; }

    private SiteConfig _siteConfig;
    private readonly ProxyVpnDevice _proxyVpnDevice;


    public bool Connected
    {
        get => _connected;
        // Fire OnConnectionChanged whenever Connected is set
        private set
        {
            // The field is set before the event fires, so handlers that read Connected see the new
            // value. The event fires on every set, even when the value does not change.
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public string DriverName => "SDP_PROXY Driver";

    public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
    {
        _proxyVpnDevice = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }


    public void Connect()
    {
        _proxyVpnDevice.Connect();
        // Marks that no site config has been deployed on this connection yet;
        // SynchronizeSiteConfig clears it.
        OutOfSync = true;
        // Set only after the device's Connect returns, so a throwing Connect leaves the driver
        // disconnected and raises no event.
        Connected = true;
    }

    /// <summary>
    /// Dispose and Close both end in UnDeploy, so each call logs out of the device again.
    /// </summary>
    public void Dispose()
    {
        Log.Info($"Disposing ProxyVpnDriver");
        Close();
    }

    public void Close()
    {
        UnDeploy();
    }

    public void UnDeploy()
    {
        // Forgetting the deployed config lets the same config be deployed again after a reconnect.
        Connected = false;
        OutOfSync = false;
        _siteConfig = null;
        _proxyVpnDevice.Logout(true);
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // A config that arrives while disconnected is dropped without being stored. A config equal
        // by == to the last deployed one is skipped.
        if (!Connected || _siteConfig == siteConfig)
        {
            return;
        }

        _siteConfig = siteConfig;
        Log.Debug($"Site Config received to deploy '{siteConfig}'");
        var json = SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig).ToJson();
        Log.Debug($"Deploying '{json}'.");
        
        // OutOfSync is cleared once Deploy has been started, without waiting for its result. A
        // deploy that fails sets it again and forgets the config, so the next pass deploys it anew.
        OutOfSync = false;
        _ = _proxyVpnDevice.Deploy(json, _siteConfig.ClientCertificateP12, _siteConfig.CaCert).ContinueWith(deploy =>
        {
            Log.Warn($"Deploying the site config failed: {deploy.Exception?.GetBaseException().Message}");
            _siteConfig = null;
            OutOfSync = true;
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The proxy runs in-process and logs to the service's own log, so there is nothing extra to write.
    /// </summary>
    public void LogExtraInfo()
    {
    }

    public void SetLogLevel(LogLevel logLevel)
    {
    }

    /// <summary>
    /// Disconnected gateways are ignored by this driver.
    /// </summary>
    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
    {
        
    }

    /// <summary>
    /// After forwarding the statuses, each site whose state is Disconnected also raises
    /// OnControlChannelErrorReceived. For example, with two sites where one is Disconnected, one
    /// error event fires. If Statuses is null, only the status event fires.
    /// </summary>
    private void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        var statuses = sites.Statuses?.ToArrayString();
        Log.Debug($"Notifying sites status change. {statuses}");
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        if (sites.Statuses == null)
        {
            return;
        }
        foreach(var erroredSites in sites.Statuses.Where(sitesStatus =>  sitesStatus.Value.SiteState == SiteState.Disconnected))
        {
            OnControlChannelErrorReceived?.Invoke(erroredSites.Key);
        }
    }
    
    private void NotifyOnControlChannelMessageReceived(string siteId, object message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    private void NotifyOnControlChannelErrorReceived(string siteId)
    {
        
        OnControlChannelErrorReceived?.Invoke(siteId);
    }
    /// <summary>
    /// Passes the contract straight to the device, which sends it to the server.
    /// </summary>
    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
    {
        _proxyVpnDevice.SendToServer(contract);

    }
}
